using System.Collections.Generic;
using EsWeb.Utility.ESWebCore;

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

        public MbFormProp MbFormProp { get => sesData.MbFormProp; set => sesData.MbFormProp = value; }
        public MbFormData MbFormData { get => sesData.MbFormData; set => sesData.MbFormData = value; }
        public MbFuncInfo MbFuncInfo { get => sesData.MbFuncInfo; set => sesData.MbFuncInfo = value; }
        public MbScenario MbScenarioObj { get => sesData.MbScenario; set => sesData.MbScenario = value; }
        public List<MbChart> Charts { get => sesData.Charts; set => sesData.Charts = value; }

        /// <summary>The form book's engine (null before the form is loaded).</summary>
        public WebBookRepo WebBook => innerBook?.WebBook;

        /// <summary>The form from its session state and the case book kept for it in the session.</summary>
        public static MbForm LoadSesData(MbSessionData data, SessionCaseBook caseBook)
        {
            MbForm fm = new MbForm { sesData = data, innerBook = new EsFuncBook(data.thisConn, null) };
            fm.innerBook.Init(data.MbTables, caseBook);
            return fm;
        }
    }
}
