/*
 * Holds one sheet property: its type, its keys Sh and RtId, its name, two values and display text,
 * plus _0 copies of the key fields.
 */
using CLDBCommon;
using static DBHelper;
using static SqlHelper;

namespace ESCore.BO.ES
{
    public class ESSheetProp : BOItem
    {
        public int PropType = 0;
        internal int PropType_0;
        public int Sh = 0;
        internal int Sh_0;
        public string RtId = "";
        internal string RtId_0 = "";
        public string PropName = "";
        internal string PropName_0 = "";
        public string PropValue1 = "";
        public string PropValue2 = "";
        public string DisplayValue = "";

        internal override void AfterSave_()
        {
        }

        /// <summary>
        /// 重置对象属性
        /// </summary>
        public void Reset()
        {
            // Clears type, name and values, but leaves Sh, RtId and every _0 field untouched.
            this.PropType = 0;
            this.PropName = "";
            this.PropValue1 = "";
            this.PropValue2 = "";
            this.DisplayValue = "";
        }
    }
}
