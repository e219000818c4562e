/*
 * Builds a repository for a class type: the three CaxWriter types and None each get a new
 * ESCaxWriterClassRepo connected through the caller's connection state, and every other value,
 * menu included, throws ArgumentException.
 */
using System;
using CLDBCommon;

namespace CLESBLL
{
    public sealed class cBOClassRepoFacotry
    {
        /// <summary>
        /// 创建一个ESClassRepo对象及其派生类的对象. 注意值是new的。
        /// </summary>
        /// <param name="classType"></param>
        /// <param name="st"></param>
        /// <returns></returns>
        public static IcBOClassRepo Create(ESClassType classType,CESTypeConnState st)
        {
             switch (classType)
            {
		        case ESClassType.CaxWriterCAD:
                case ESClassType.CaxWriterProe:
                case ESClassType.CaxWriterSolidWorks:
                case ESClassType.None:
                {
                    ESCaxWriterClassRepo aRepo = new ESCaxWriterClassRepo();
                    // The repository is connected before it is returned, with empty strings for
                    // the two remaining arguments.
                    aRepo.Connect( st, "", "" );
                    return aRepo;
                }

				default:
								throw new ArgumentException();
            }
        }
    }
}
