using CLDBCommon;

namespace VeltaTra
{
    /// <summary>
    /// 模板属性值---新建相关业务中的单据属性
    /// </summary>
    public class cTmpCaxProp
    {
        public string RtId = "";
        public string BindDocType = "";//被绑定的类型用逗号隔开
        public int Op; //abcdefgj
        /// <summary>
        /// 1 means fuzzy, 2 means loose and 3 means exact, according to the comment on this field.
        /// </summary>
        public int DocMatch; //没有设置默认模糊匹配:1 精准匹配:2 更改为:模糊匹配:1 宽松匹配:2 精准匹配:3
        
    }
}
