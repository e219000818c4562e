namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// An open case kept in the session under its key (kk): the book's data, its Excel data and its
    /// tables, from which WebBookRepo is made again on the next call. Written from its callers.
    /// </summary>
    public class SessionCaseBook
    {
        public CaseBookInfo bookInfo;
        public EsWeb.Models.XlBookData xlBookData;
        public XlTables xlTables;
    }

    /// <summary>
    /// The open case's book data (key kk, template RtId, case RcId, work item, the rules and options
    /// of the form). Its members are written from their callers (WebBookRepo, XlCaseBook, JsCaseBook,
    /// RepCaseController) with the form-filling work; here it only gives the session its type.
    /// </summary>
    public partial class CaseBookInfo
    {
    }
}
