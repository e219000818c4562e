/*
 * Gives CAx writer classes a display path. The SuperFullName getter puts a fixed writer label,
 * chosen by ClassType, in front of the stored value. The setter stores the raw value that the
 * repository loads.
 */
using CLDBCommon;

namespace ESCore
{
    /// <summary>
    /// 重用之大類別，主要是對應Class。 原先是寫在 cBO_ESCore.cs 中， 因為有時候需要增加屬性，所以重頭寫，方便管理及維護。與之前 c BOClass 內容無任何差異;　　SuperId=0; 就是一般資料夾,系統可用來分辨出根目錄的，只是用在這裡的 ClassRepo中。
    /// </summary>
    public class ESCaxWriterClass : cBOClass 
    {
        public override string SuperFullName
        {
            get
            {
                // At the root (SuperId 0) only the label is returned. Below the root the label and
                // a comma are prepended: for a Pro/Engineer class whose stored value is "A,B", the
                // getter yields "Pro/Engineer Writer,A,B". Other class types return the stored
                // value unchanged.
                if ((SuperId == 0) && ClassType == ESClassType.CaxWriterCAD)
                    return "AutoCad Writer";
                else if ((SuperId == 0) && ClassType == ESClassType.CaxWriterProe)
                    return "Pro/Engineer Writer";
                else if ((SuperId == 0) && ClassType == ESClassType.CaxWriterSolidWorks)
                    return "SolidWorks Writer";
                else if (ClassType == ESClassType.CaxWriterCAD)
                    return "AutoCad Writer," + this.m_SuperFullName;
                else if (ClassType == ESClassType.CaxWriterProe)
                    return "Pro/Engineer Writer," + this.m_SuperFullName;
                else if (ClassType == ESClassType.CaxWriterSolidWorks)
                    return "SolidWorks Writer," + this.m_SuperFullName;

                return this.m_SuperFullName;
            }
            set {
                this.m_SuperFullName = value;
            }
        }

        private string m_SuperFullName;

        public ESCaxWriterClass(): base()
        {
        }
    }
}
