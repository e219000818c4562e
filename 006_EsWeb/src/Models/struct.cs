/*
 * Declares plain data classes for menu items and blocks, chart items, submissions, list filters
 * and form settings. Only MbFormProp computes anything, deriving NeedBottomPopMenu from its other
 * properties.
 */
using ESBasic;
using System;
using System.Collections.Generic;
using System.Web;

using System.Net.WebSockets;

namespace EsWeb.Models
{
    public class SubItem
    {
        public int act;
        public IconColorProp iconProp;
        public string id;
        public int n;
        public bool folded;
        public bool rtQryOnly;
        public int classId;
        /// <summary>
        /// The string fields from icon onward default to "", while id and iconProp default to null.
        /// </summary>
        public string icon = "";
        public string name = "";
        public string rtId = "";
        public string qryId = "";
        public string className = "";
        public string link = "";
        public string style = "";
    }

    public class Blk
    {
        public object prop;
        public string id = "";
        public string name = "";
        /// <summary>
        /// sub starts as an empty list and expand defaults to true, so a new block can take items
        /// straight away.
        /// </summary>
        public List<SubItem> sub = new List<SubItem>();
        public string typ = "";
        public bool expand = true;
    }

    public class ChartItem
    {
        public string Name;
        public int RtfId;
        public string Type = "";
    }

    public class submitInfo
    {
        public string wiId { get; set; }
        public string db { get; set; }
    }

    public class MbListFilter
    {
        public int FldId { get; set; }
        public bool UseText { get; set; }
        public List<string> Vals { get; set; }
        public int ItemData { get; set; }
    }

    public class MbFormProp
    {
        public string kk { get; set; }
        public string RtId { get; set; }
        public string RtName { get; set; }
        public string RcId { get; set; }
        public string WiId { get; set; }
        public string DftRtId { get; set; }
        public bool ReadOnly { get; set; }
        public bool IsNewForm { get; set; }
        public List<ESWeb10.RuleItem> ManualRules { get; set; }
        public List<ESWeb10.RuleItem> PreSaveRules { get; set; }
        public bool CanSaveTempWi { get; set; }
        public bool ReadOnlyTask { get; set; }

        /// <summary>
        /// 是否需要底部弹出菜单
        /// </summary>
        public bool NeedBottomPopMenu
        {
            // Checked in order: any manual rule gives true; otherwise CanSaveTempWi true with
            // ReadOnlyTask false; otherwise a non-empty WiId on a form that is not new.
            // ManualRules must be set, since its Count is read first. Example: no rules,
            // CanSaveTempWi false, WiId "7" and IsNewForm false give true, and an empty WiId gives
            // false.
            get
            {
                if (ManualRules.Count > 0)
                    return true;

                if (CanSaveTempWi && !ReadOnlyTask)
                    return true;

                return !string.IsNullOrEmpty(WiId) && !IsNewForm;
            }
        }

        public bool CanUpdate { get; set; }
        public bool CanDeleteDetails { get; set; }
        public bool CanUntreadWi { get; set; }
        public bool QryOnly { get; set; }
        public bool DirectFill { get; set; }
        public Enum_ScenarioShowType ScenarioShowType { get; set; }
        public Enum_ScenarioLayout ScenarioLayout { get; set; }
    }


}
