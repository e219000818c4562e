/*
 * Plain data holders with public fields and empty constructors, and no other logic. An
 * ESWebFormula owns a list of ESWebFormulaPa, ESWebFmtCond owns a list of ESWebFmtCondItem, and
 * ESWebDv and ESWebFmtCondItem each point to up to two ESWebFormula objects.
 */
using EsWeb.Utility.ESWebCore ;
using System.Security.Cryptography ;
using System.Collections.Generic ;

namespace EsWeb.Utility.ESWebCore {
	public class ESWebFormula {
		public string id = "" ;
		public int t, i, sh, r, c ;
		public string txt = "", txt1 = "" ;

		public List<ESWebFormulaPa> pas = new List<ESWebFormulaPa>() ;

		public int deep ;

		public ESWebFormula() {
		}

		/// <summary>
		/// True once pas has at least one entry; pas starts as an empty list rather than null.
		/// </summary>
		public bool HasPa { get { return pas.Count > 0 ; } }
	}

	public class ESWebFormulaPa {
		public string id = "" ;
		public int t, sh, r1_pc, c1_pc, r2_pc, c2_pc, i ;
		public string r1_pa = "", c1_pa = "", r2_pa = "", c2_pa = "", txt = "" ;

		public ESWebFormulaPa() {
		}
	}

	public class ESWebDv {
		public string id = "" ;
		public int sh, r, c, t, op, as_ ;
		public string it = "", im = "", et = "", em = "", ib = "", si = "", se = "", ime = "" ;
		/// <summary>
		/// Both start null and nothing here sets them, so readers must check before use.
		/// </summary>
		public ESWebFormula fm1, fm2 ;

		public ESWebDv() {
		}
	}

	public class ESWebFmtCond {
		public string id = "", xl = "" ;
		public int sh, r, c ;
		/// <summary>
		/// Starts empty, so a new ESWebFmtCond has no items.
		/// </summary>
		public List<ESWebFmtCondItem> fcs = new List<ESWebFmtCondItem>() ;

		public ESWebFmtCond() {
		}
	}

	public class ESWebFmtCondItem {
		public string id = "", xl = "", t = "", top = "" ;
		public int i, type, op, stopIfTrue ;
		/// <summary>
		/// Null until assigned, as in ESWebDv.
		/// </summary>
		public ESWebFormula fm1, fm2 ;

		public ESWebFmtCondItem() {
		}
	}
}
