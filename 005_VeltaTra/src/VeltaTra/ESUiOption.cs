// The system-wide interface defaults of the home settings row: ESHomeRepo reads and writes it,
// ESUserRepo copies it onto new users.
namespace VeltaTra
{
    public class ESUiOption
    {
        public string PrimaryTitle;
        public CESEnum_UserContentType PrimaryContentType;
        public int PrimaryContent;
        public bool AdminDisplayAssistant;
        public string AssistantTitle;
        public CESEnum_UserContentType AssistantContentType;
        public int AssistantContent;
        public bool ShowRecentUse;
        public int RecentUseNum;
        public bool ShowTodo;
        public bool ShowDoing;
        public CESEnum_ShowDoneWi ShowDoneWi;
        public int TodoOrderBy;
        public int TodoOrd;
        public int WiDateNum;
        public CESEnum_TimeUnit WiDateUnit;
        public bool MultiPage;
        public int PageSize;
        public int ShowOffLineFillIn;
        public CESEnum_MbFirstPage MbFirstPage;
        public bool UseDateObj;
        public bool UseTreeObj;
        public bool UsePicObj;
        public string GridStyle;
        public string DirLogoPath;
        public bool CloseBookAutoRefresh;
        public int DftBanner;
        public string DftRtId;
        public bool SynLogin;
        public bool ExitOnNewLogin;
    }
}
