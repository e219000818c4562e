using System;

using System.Collections.Generic;

using Newtonsoft.Json;
using System.Linq;
using System.Dynamic;

namespace VeltaTra
{
    /// <summary>
    /// 表-微信消息回复配置信息。
    /// </summary>
    public class WxMpReply
    {
        /// <summary>
        /// key_id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// key_bak_id
        /// </summary>
        internal int Id_0 { get; set; }
        /// <summary>
        /// 外键预留
        /// </summary>
        public int WxMpId { get; set; }
        /// <summary>
        /// 外键预留_bak
        /// </summary>
        internal int WxMpId_0 { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// 名称_bak
        /// </summary>
        internal String Name_0 { get; set; }
        /// <summary>
        /// 回复类型
        /// </summary>
        public int ReplyType { get; set; }
        /// <summary>
        /// 使用说明
        /// </summary>
        public String UseDesc { get; set; }
        /// <summary>
        /// 是否需要输入索引
        /// </summary>
        public Boolean NeedInputKey { get; set; }
        /// <summary>
        /// 触发关键字或者索引
        /// </summary>
        public String RuleKey { get; set; }
        /// <summary>
        /// 触发关键字或者索引_bak
        /// </summary>
        internal String RuleKey_0 { get; set; }
        /// <summary>
        /// 输入参数列表：空格分割,输入的比这个项多则忽略,少则用null填充
        /// </summary>
        public String InputParams { get; set; }
        /// <summary>
        /// JSON数据
        /// </summary>
        public String Dts { get; set; }
        /// <summary>
        /// 条件
        /// </summary>
        public String Filter { get; set; }
        /// <summary>
        /// 创建人
        /// </summary>
        public int CreUId { get; set; }
        /// <summary>
        /// 创建人
        /// </summary>
        public String CreUName { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreTime { get; set; }
        /// <summary>
        /// 更新人
        /// </summary>
        public int UpdUId { get; set; }
        /// <summary>
        /// 更新人
        /// </summary>
        public String UpdUName { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdTime { get; set; }
        /// <summary>
        /// 其他人是否可以修改
        /// </summary>
        public Boolean OtherCanUpd { get; set; }
        /// <summary>
        /// 当输入值为NULL时是否采用这个规则
        /// </summary>
        public Boolean UseIsNull { get; set; }
        /// <summary>
        /// 返回的消息体模板 
        /// </summary>
        public String ReplyContent { get; set; }
        /// <summary>
        /// 是否使用微信关注人个人登记上来的信息
        /// </summary>
        public Boolean UsePersonalRegInfo { get; set; }
        /// <summary>
        /// 规约类型
        /// </summary>
        public String Spec { get; set; }
        /// <summary>
        /// TopN菜单值
        /// </summary>
        public int TopN { get; set; }
        /// <summary>
        /// Fills are not mapped to any column shown here, and the constructor starts them empty, so
        /// they are never null.
        /// </summary>
        public List<WxMpReplyFill> Fills { get; set; }
        /// <summary>
        /// 构造函数
        /// </summary>
        public WxMpReply()
        {
            // New rules are editable by others, apply to a null input, and need an input key
            // unless the caller changes it.
            OtherCanUpd = true;
            UseIsNull = true;
            NeedInputKey = true;
            Fills = new List<WxMpReplyFill>();
        }

        /// <summary>
        /// 打印输入的参数列表
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public string MakeInputVals(string val)
        {
            // Without declared parameters the result is empty, whatever the input.
            if (string.IsNullOrEmpty(this.InputParams)) return string.Empty;

            if (val == null) val = "";
            // Repeated spaces are collapsed, so empty words never shift the values onto the wrong
            // parameter.
            var inputs = val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            return string.Join(",", this.InputParams.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select((t, i) =>
            {
                
                return string.Format("{0}:{1}", t, inputs.Length > i ? inputs[i] : "");
            }));
        }
    }

    /// <summary>
    /// 表-消息回复小表，限定了需要填充到消息内容中的区域
    /// </summary>
    public class WxMpReplyFill
    {
        /// <summary>
        /// 返回模板中的变量名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 同个小表内，返回 结果***表达式***的内容
        /// </summary>
        public string Expr { get; set; }
    }
}
