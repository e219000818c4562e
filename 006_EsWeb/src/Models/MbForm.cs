using System.Collections.Generic;
using System.IO;
using System.Linq;
using EsWeb.Utility;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Http;

namespace EsWeb.Models
{
    /// <summary>
    /// A form open on the mobile client (written from its callers): its state kept in the session
    /// (sesData: properties, scene, function, data, tables, charts) over the form book (innerBook,
    /// with the web form engine's WebBookRepo under it). StateManager keeps and restores it by kk.
    /// </summary>
    public class MbForm
    {
        public MbSessionData sesData = new MbSessionData();
        public EsFuncBook innerBook;
        private HttpContext m_oContext;

        public MbFormProp MbFormProp { get => sesData.MbFormProp; set => sesData.MbFormProp = value; }
        public MbFormData MbFormData { get => sesData.MbFormData; set => sesData.MbFormData = value; }
        public MbFuncInfo MbFuncInfo { get => sesData.MbFuncInfo; set => sesData.MbFuncInfo = value; }
        public MbScenario MbScenarioObj { get => sesData.MbScenario; set => sesData.MbScenario = value; }
        public List<MbChart> Charts { get => sesData.Charts; set => sesData.Charts = value; }

        /// <summary>The form book's engine (null before the form is loaded).</summary>
        public WebBookRepo WebBook => innerBook?.WebBook;

        /// <summary>The form's tables by name (the form data's tables).</summary>
        public Dictionary<string, MbFormTable> Tables => MbFormData.FormTables;

        /// <summary>The session's working folder, where the form's files are put.</summary>
        public string WorkDir => sesData.thisConn.m_stateForBradeTix.SesWorkDir();

        private CESError m_err = new CESError();

        /// <summary>The last error of the form (its book's, once it has one).</summary>
        public CESError ErrInfo => innerBook?.err() ?? m_err;

        /// <summary>The value of the field (rtfId) in row index of its table.</summary>
        public void SetFldValue(string v, int rtfId, int index = 0, string source = "")
        {
            MbFormData.GetTableAndFldNameByRtfId(rtfId, out string tableName, out string fldName, out int rttId);
            Tables[tableName].SetFldValue(v, fldName, index, source);
        }

        /// <summary>The form from its session state and the case book kept for it in the session.</summary>
        public static MbForm LoadSesData(MbSessionData data, SessionCaseBook caseBook)
        {
            MbForm fm = new MbForm { sesData = data, innerBook = new EsFuncBook(data.thisConn, null) };
            fm.innerBook.Init(data.MbTables, caseBook);
            return fm;
        }

        /// <summary>The form lives in the session across requests: it works with the request now running.</summary>
        public void BindContext(HttpContext ctx)
        {
            m_oContext = ctx;
        }

        /// <summary>Withdraws the form's work item (its book saved and checked in first), as the web form does.</summary>
        public bool BackWorkItem(ISession session)
        {
            int errNum = 0;
            string errDesc = "";
            if (innerBook.BackWorkItem(innerBook.GetBaseBook(MbFormProp.kk), session, ref errNum, ref errDesc))
                return true;
            innerBook.err().SetError(errNum, errDesc);
            return false;
        }

        /// <summary>
        /// Puts the file at path into the cell of field rtfId, row index, of the case book (a picture for an image
        /// field, else a file), shown as displayName (the file's own name when empty).
        /// </summary>
        public bool SetFile2Fld(string path, int rtfId, int index, string des, string displayName)
        {
            MbFormData.GetTableAndFldNameByRtfId(rtfId, out string tableName, out string _, out int rttId);
            RtFld fld = Tables[tableName].Flds().First(f => f.RtfId == rtfId);
            WebBookRepo book = innerBook.GetBaseBook(MbFormProp.kk);
            int r = 0, c = 0;
            innerBook.GetRCByFldId(book.xlTables, rttId, rtfId, index, ref r, ref c);
            XlTable tab = book.xlTables.Tables.First(t => t.TabId == rttId);
            int sh = tab.Fld(XlField.MakeLocalName(rtfId)).Rng.sheetIdx;
            string name = string.IsNullOrEmpty(displayName) ? Path.GetFileName(path) : displayName;
            book.UpdateFile(fld.BaseType == CESEnum_BaseType.图像 ? "pic" : "file", sh, r - 1, c - 1, name, path, name);
            return book.ErrNumber == 0;
        }
    }
}
