using System.Collections.Generic;

namespace EsWeb.Models
{
    // Interfaces over the classes that implement them (MbFormTable, MbFormList, DingHelper and
    // DingHelperMock, WxHelper, FsHelper), with the members their callers use through them.

    public interface IESFormTable
    {
        CESError ErrInfo { get; }
        int RttId { get; }
        bool MultiRecords { get; }
        int RecordNum { get; }
        int FldNum { get; }
        int LayoutStyle { get; set; }
        int MaxRn { get; set; }
        string SummaryFldIds { get; set; }
        void SetTable(int rttId, string name, bool multiRecords);
        void AddField(RtFld f);
        int AddRow();
        RtFld Flds(int index);
        RtFld Flds(string fldName);
        IEnumerable<RtFld> Flds();
        string FldValue(string fldName, int i = 0);
        string FldValue(int rtfId, int i = 0);
        void SetFldValue(string v, string fldName, int i = 0, string source = "");
        void SetFldValue(string v, int rtfId, int i = 0, string source = "");
        FldUiProp GetFldUiProp(string fldName, int i);
        FldUiProp GetFldUiProp(int rtfId, int i);
        object Record2JsonObj(int i = -1, string rtfIds = "");
        string Record2JsonString(int i = -1, string rtfIds = "");
    }

    public interface IESFormList
    {
        CESError ErrInfo { get; }
    }

    public interface IDingHelper
    {
        CESError ErrInfo { get; }
        string GetUserId(string code);
        string GetJsApiSignature(string url);
        string GetDepts();
        string GetDeptUsers(int deptId);
        bool SendDingMessage(long agentId, string msg);
    }

    public interface IWxHelper
    {
        CESError ErrInfo { get; }
        string GetUserId(string code);
        string GetMiniProgramOpenId(string code);
        string GetJsApiSignature(string url);
        string DownloadMediaFromWxServer(string mediaId);
        string GetWxDepts();
        string GetWxUsers(int deptId = 1, bool fetch_child = true, int status = 0, bool simple = false);
        bool CreateMenu(int agentId, string menus);
        bool SendWxMessage(int agentId, string msg);
    }

    public interface IFsHelper
    {
        CESError ErrInfo { get; }
        string GetUserId(string code, string redirectUri);
        string GetJsApiSignature(string url);
        bool SendFsMessage(string appId, string msg);
    }
}
