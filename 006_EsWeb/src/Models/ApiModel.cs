/*
 * Holds per-folder document permission flags, with a compact letter encoding, and a data condition
 * record built on ESRtField.
 */
namespace EsWeb.Models
{
    //用户的文件夹权限
    public class DocAuth
    {
        //是否可以Check Out
        public bool CanCheckOut = false;
        //是否可以CheckIn
        public bool CanCheckIn = false;
        //是否可以取消Check Out
        public bool CanCancelCheckOut = false;
        //是否可以移动
        public bool CanMove = false;
        //是否可以删除
        public bool CanDelete = false;
        //是否可以改名
        public bool CanRename = false;

        public bool CanSaveAs = false;

        /// <summary>
        /// Builds the code from one letter per true flag, in the fixed order o, i, c, m, d, r, s.
        /// For example, only CanCheckOut and CanDelete true gives "od", and all flags false gives
        /// an empty string.
        /// </summary>
        public string ToAuthString()
        {
            return (CanCheckOut ? "o" : "") + (CanCheckIn ? "i" : "") + (CanCancelCheckOut ? "c" : "") + (CanMove ? "m" : "") + (CanDelete ? "d" : "") + (CanRename ? "r" : "") + (CanSaveAs ? "s" : "");
        }
    }

    public class DataCond : ESRtField
    {
        public int rtfid;
        public string op1;
        public string v1;
        public string v2;
        public int type = 0;                            // 0 :  普通的 type=1：时间区域  type=2 自定义的日期选择
    }
}
