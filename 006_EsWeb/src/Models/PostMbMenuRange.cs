/*
 * Declares four classes with public fields and no logic: a mode node, a function entry, a kpi
 * entry and a list entry. showTitle is the only field with an initializer, defaulting to true.
 */
using System.Collections.Generic;
using System.Web;
using ESBasic;
using ESWeb10;
using System.Data.Common;
using System.Text.Json;


namespace EsWeb.Models
{
    public class PostMbMenuRangeMode
    {
        public string id;

        public string name;
        public string typ; //tab-page/ s-block/ func-button/
        public object prop;

        /// <summary>
        /// The children are untyped, so any object shape can be stored, as with prop.
        /// </summary>
        public List<object> sub;

        public int coln;

        public string icoPos;

        public bool showTitle = true;
    }

    public class PostMbMenuRangeFunc
    {
        public string name;
        public string id;
        public int act;

        public string rtId;
        public int n;

        public string icon;
        public object iconProp;
        public string iconUrl;
        public string style;

        public string link;
    }

    public class PostMbMenuRangeKpi
    {
        public string id;
        public string name;
    }

    public class PostMbMenuRangeList
    {
        public string id;
        public string objId;

        public string name;

        public int layout;

        public int maxN;
        public string cond;

        public int funcId;

    }
}
