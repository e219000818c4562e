/*
 * Maps a class type to a new class-tree entry: the three CaxWriter types and None each get a fresh
 * ESCaxWriterClass tagged with that type, while menu and any other value throw ArgumentException.
 */
using System;
using CLDBCommon;

namespace CLESBLL
{
    public sealed class cBOClassFactory
    {
        /// <summary>
        /// 创建一个ESClass对象及其派生类的对象，注意值是new的。 但是共享相同的数据库连接对象，所以使用过程中需要注意。
        /// </summary>
        /// <param name="classType"></param>
        /// <returns></returns>
        public static cBOClass Create(ESClassType classType)
        {

           
            switch (classType)
            {
                case ESClassType.menu:
                    throw new ArgumentException();
		        case ESClassType.CaxWriterProe:
                case ESClassType.None:
                case ESClassType.CaxWriterSolidWorks:
                case ESClassType.CaxWriterCAD:
					// ClassType keeps the requested value, so asking for None yields an entry
					// whose ClassType is None.
					return new ESCaxWriterClass() { ClassType = classType };

                default:
                    throw new ArgumentException();
            }
        }
    }
}
