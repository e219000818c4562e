/*
 * Holds one business object's identity, class and type data, plus a runtime access list and a
 * design access list. AfterSave_ copies ObjId, Name and No into their _0 fields and sets
 * ExistsInDB. RefreshDesignAcl_ rebuilds the design list from comma-separated id and name strings.
 */
using System;


namespace ES
{
    public class cBO : BOItem
    {
        #region Property
        public int ObjId { get; internal set; }
        public int ObjId_0 { get; internal set; }
        /// <summary>
        /// After this runs, the _0 fields equal the current values, so later edits can be detected
        /// by comparing the two.
        /// </summary>
        internal override void AfterSave_()
        {
            this.ObjId_0 = ObjId;
            this.Name_0 = Name;
            this.No_0 = No;
            this.ExistsInDB = true;
        }

        public string Name = "";
        public string Name_0 = "";
        public string No = "";
        internal string No_0 = "";
        public string ClassName = "";
        public string ClassFullName = "";
        public CESEnum_objType ObjType;
        public CESEnum_opType OpType;
        public string ClassPath = "";
        public int ClassId;
        public bool OtherCanUpd;
        public bool CheckOut;
        public string CheckoutByName = "";
        public int BoOrdNum;
        public string RtId = "";

        private cBOAcl m_oAcl = new cBOAcl();

        public bool HasLogo { get { return !string.IsNullOrEmpty(this.LogoPath); } }

        public string LogoPath = "";
        public cBOAcl Acl
        {
            get
            {
                return m_oAcl;
            }
            set
            {
                // The setter refills the existing list in place, so a list reference taken earlier
                // from the getter stays current.
                m_oAcl.Clear();
                foreach (cBOAci _BOAci in value)
                {
                    m_oAcl.Add(_BOAci);
                }
            }
        }

        private cBODesignAcl m_oDesignAcl = new cBODesignAcl();
        public cBODesignAcl DesignAcl
        {
            get
            {
                return m_oDesignAcl;
            }
            set
            {
                m_oDesignAcl.Clear();
                foreach (cBODesignAci _BODesignAci in value)
                {
                    m_oDesignAcl.Add(_BODesignAci);
                }
            }
        }

        public string DesignerIds = "";
        public string DesignerNames = "";

        internal void RefreshDesignAcl_(string ids, string names, bool qry = false, bool rewrite = false, bool map = false)
        {
            // If either string is empty, the current DesignAcl is kept rather than cleared.
            if (string.IsNullOrEmpty(ids) || string.IsNullOrEmpty(names))
            {
                return;
            }

            // Ids and names pair by position. For example, "3,7" with "A,B" gives designer 3 named
            // A and designer 7 named B, each with Dgn true. A non-numeric id makes int.Parse
            // throw.
            string[] idarr = ids.Split(',');
            string[] namearr = names.Split(',');
            this.DesignAcl.Clear();
            cBODesignAci oAci = null;
            for (int i = 0; i < idarr.Length; i++)
            {
                oAci = new cBODesignAci();
                oAci.DesignerId = int.Parse(idarr[i]);
                oAci.DesignerName = namearr[i];
                oAci.Dgn = true;
                oAci.Qry = qry;
                oAci.Rewrite = rewrite;
                oAci.Map = map;
                this.DesignAcl.Add(oAci);
            }
        }
        #endregion
    }
}
