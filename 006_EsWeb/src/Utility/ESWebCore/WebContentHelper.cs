using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using CLDBCommon;

namespace EsWeb.Utility.ESWebCore
{
    /// <summary>
    /// 电子表格使用web内容表帮助类
    /// </summary>
    internal class WebContentHelper
    {
        /// <summary>
        /// Every read and write in the class goes through this one accessor, so the transactions
        /// begun in LoadWebContent2DB and ExpandTableForWeb also cover all the private helpers they
        /// call.
        /// </summary>
        private IDBAccessor m_oDba;
        /// <summary>
        /// The accessor is stored without a check; a null dba surfaces as a NullReferenceException
        /// at the first database call, not here.
        /// </summary>
        internal WebContentHelper(IDBAccessor dba)
        {
            this.m_oDba = dba;
        }

        /// <summary>
        /// 执行多条sql语句（如CreateTab）
        /// </summary>
        /// <param name="sql"></param>
        private void ExcelMultiSql(string sql)
        {
            // A null or empty script is ignored rather than sent to the database.
            if (string.IsNullOrEmpty(sql)) return;
            // Each statement of a script runs as its own ExecSql call because the text is cut at
            // every ';'. A ';' inside a string literal would also cut, and none of the CreateTab
            // scripts contains one.
            string[] arr = sql.Split(';');
            for (int i = 0; i < arr.Length; i++)
            {
                // No parameters are bound; each piece is passed by ref exactly as cut, including
                // the whitespace left after the final ';'.
                m_oDba.ExecSql(ref arr[i]);
            }
        }

        /// <summary>
        /// 创建相关表，如已存在则忽略
        /// </summary>
        internal void CreateTab()
        {
            // The three scripts are independent and each uses 'if not exists', so calling
            // CreateTab on a database that already holds the tables leaves the tables and their
            // rows untouched.
            CreateTab_fs();
            CreateTab_fcs();
            CreateTab_dvs();
        }
        /// <summary>
        /// Builds wc_fm, one row per formula cell with its type t, and wc_fm_pa, one row per range
        /// a formula references, tied to wc_fm by kk, id and t. Neither table has a primary key, so
        /// writing the same cell twice gives two rows; LoadWebContent_fm deletes rows with matching
        /// ids and t=0 before it inserts.
        /// </summary>
        private void CreateTab_fs()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" create table if not exists wc_fm ( ");
            sb.Append(" kk varchar(50) not null ");//计算模型key，由计算模型部分生成
            sb.Append(" ,id varchar(50) not null ");//sheet-r-c
            sb.Append(" ,t integer null ");//1,2,3,4
            sb.Append(" ,sh integer null ");//sheet编号
            sb.Append(" ,i integer null ");
            sb.Append(" ,txt text null ");//公式
            sb.Append(" ,txt1 text null ");//原始公式
            sb.Append(" ,r integer null ");//rng.r1
            sb.Append(" ,c integer null ");//rng.c1
            sb.Append(" ,deep integer null ");//深度，最大引用层数，用于通过深度并发计算
            sb.Append(");");
            // The (kk, id, t) index serves the id lookups in GetOneFormula and the correlated
            // exists subqueries in GetFs_NotExistsPc and DeleteFs.
            sb.Append(" create index if not exists IE1_wc_fm ");
            sb.Append(" on wc_fm ");
            sb.Append(" ( ");
            sb.Append(" kk ");
            sb.Append(" ,id ");
            sb.Append(" ,t ");
            sb.Append(" ); ");

            // Reference rows carry no key of their own; their owner is found only through the same
            // kk, id and t as a wc_fm row.
            sb.Append(" create table if not exists wc_fm_pa ( ");
            sb.Append(" kk varchar(50) not null ");//计算模型key，由计算模型部分生成
            sb.Append(" ,id varchar(50) not null ");//sheet-r-c，指向wc_fm.id
            sb.Append(" ,t integer null ");//1,2,3,4，指向wc_fm.t
            // The _pc integers hold the resolved sheet and corner cells of the referenced range;
            // MoveFsByRow, MoveFsByCol and CopyFs rewrite them when rows or columns move.
            sb.Append(" ,sh_pc integer null ");
            sb.Append(" ,r1_pc integer null ");
            sb.Append(" ,c1_pc integer null ");
            sb.Append(" ,r2_pc integer null ");
            sb.Append(" ,c2_pc integer null ");
            // The _pa text columns keep a marker per corner. CopyFs shifts a corner whose marker
            // is "0" or starts with '+' or '-', and the last statements of MoveFsByRow and
            // MoveFsByCol overwrite every other marker with the current _pc value.
            sb.Append(" ,r1_pa varchar(20) null ");
            sb.Append(" ,c1_pa varchar(20) null ");
            sb.Append(" ,r2_pa varchar(20) null ");
            sb.Append(" ,c2_pa varchar(20) null ");
            sb.Append(" ,i integer null ");
            sb.Append(" ,txt_pa text null ");   //备用
            // MoveFsByRow and MoveFsByCol set flag to 1 on rows a statement has already changed,
            // so later statements of the same pass skip them, and afterwards reset every 1 back to
            // 0 for that kk.
            sb.Append(" ,flag integer null "); //调整行列使用的标注
            sb.Append(" ); ");
            sb.Append(" create index if not exists IE1_wc_fm_pa ");
            sb.Append(" on wc_fm_pa ");
            sb.Append(" ( ");
            sb.Append(" kk ");
            sb.Append(" ,id ");
            sb.Append(" ,t ");
            sb.Append(" ); ");

            ExcelMultiSql(sb.ToString());
        }
        /// <summary>
        /// Builds wc_fcs, one row per conditional-format anchor cell, and wc_fcs_fc, the rules of
        /// each anchor with their order i, joined by kk and id. The rule formulas themselves go to
        /// wc_fm with t 3 or 4. The same script builds wc_ifsts, the only table here with a primary
        /// key, so a second st with the same kk and id makes the insert in LoadWebContent_ifsts
        /// fail.
        /// </summary>
        private void CreateTab_fcs()
        {
            StringBuilder sb = new StringBuilder();
            // Like wc_fm, this table has no primary key; MoveFcs and DeleteFcs find rows through
            // kk, sh and the r or c column.
            sb.Append(" create table if not exists wc_fcs ( ");
            sb.Append(" kk varchar(50) not null ");
            sb.Append(" ,id varchar(50) not null ");    //sheet-r-c
            sb.Append(" ,sh integer null ");            //sheet编号
            sb.Append(" ,r integer null ");             //起始行
            sb.Append(" ,c integer null ");             //起始列
            sb.Append(" ,xl varchar(10) null ");        //计算模型
            sb.Append(");");
            sb.Append(" create index if not exists IE1_wc_fcs ");
            sb.Append(" on wc_fcs ");
            sb.Append(" ( ");
            sb.Append(" kk ");
            sb.Append(" ,id ");
            sb.Append(" ); ");

            // Rules hold no coordinates; their cell comes only from the id they share with a
            // wc_fcs row, which MoveFcs rewrites along with the anchor.
            sb.Append(" create table if not exists wc_fcs_fc ( ");
            sb.Append(" kk varchar(50) not null ");
            sb.Append(" ,id varchar(50) not null ");    //sheet-r-c
            sb.Append(" ,i integer null ");
            sb.Append(" ,type integer null ");
            sb.Append(" ,op integer null ");
            sb.Append(" ,xl varchar(10) null ");        //计算模型
            sb.Append(" ,stopIfTrue integer null ");
            sb.Append(" ,t text null ");                //条件表达式字符串
            sb.Append(" ,top text null ");              //条件表达式操作符字符串
            sb.Append(" ,flag integer null ");          //调整行列使用的标注
            sb.Append(");");
            sb.Append(" create index if not exists IE1_wc_fcs_fc ");
            sb.Append(" on wc_fcs_fc ");
            sb.Append(" ( ");
            sb.Append(" kk ");
            sb.Append(" ,id ");
            sb.Append(" ); ");

            //相关数据访问接口定义
            sb.Append(" create table if not exists wc_ifsts ( ");
            sb.Append(" kk varchar(50) not null ");
            // Unlike the sheet-row-column text ids of the other tables, this id is the integer
            // read from the st element's id attribute.
            sb.Append(" ,id integer null ");
            sb.Append(" ,nf text null ");               //插件名称
            sb.Append(" ,nfl text null ");              //插件名称，有版本信息
            sb.Append(" ,t integer null ");             //类型
            sb.Append(" ,flds text null ");             //为“,”分隔的fld列头字段列表
            sb.Append(" ,d integer null ");             //1:数据口，2:参数口
            sb.Append(" ,c integer null ");             //关联图表ID
            sb.Append(" ,m text null ");                //传入参数约定
            sb.Append(" ,s text null ");                //传回参数约定
            sb.Append(" ,primary key (kk,id) ");        //主键
            sb.Append(");");

            ExcelMultiSql(sb.ToString());
        }
        /// <summary>
        /// Builds wc_dvs, one row per validated cell keyed by kk and the sheet-row-column id; the
        /// two formulas of a validation live in wc_fm with t 1 and 2, under the same id.
        /// </summary>
        private void CreateTab_dvs()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" create table if not exists wc_dvs ( ");
            sb.Append(" kk varchar(50) not null ");
            sb.Append(" ,id varchar(50) not null ");
            sb.Append(" ,sh integer null ");
            sb.Append(" ,r integer null ");
            sb.Append(" ,c integer null ");
            sb.Append(" ,t integer null ");
            sb.Append(" ,op integer null ");            //in/set/exp
            sb.Append(" ,it varchar(10) null ");        //initial title
            sb.Append(" ,im varchar(10) null ");        //initial message
            // The brackets quote the column name because AS is an SQL keyword; every insert into
            // and select from wc_dvs brackets it the same way.
            sb.Append(" ,[as] integer null ");          //allow-空值
            sb.Append(" ,et varchar(10) null ");        //error-title
            sb.Append(" ,em varchar(10) null ");        //error-message
            sb.Append(" ,ib varchar(10) null ");        //stop/warning/information
            sb.Append(" ,si varchar(10) null ");        //formula1
            sb.Append(" ,se varchar(10) null ");        //formula2
            sb.Append(" ,ime varchar(10) null ");       //输入法模式
            sb.Append(");");
            sb.Append(" create index if not exists IE1_wc_dvs ");
            sb.Append(" on wc_dvs ");
            sb.Append(" ( ");
            sb.Append(" kk ");
            sb.Append(" ,id ");
            sb.Append(" ); ");

            ExcelMultiSql(sb.ToString());
        }

        /// <summary>
        /// 将wc_doc.xml文档存储到相关数据表
        /// </summary>
        /// <param name="fs">wc_doc.xml文档的内容</param>
        private void SplitFm(ref XmlNode fs)
        {
            // Rebuilds fs so that each fm it holds covers exactly one cell: a range formula is
            // copied once per cell and its references are shifted per copy. A null fs, or one
            // without children, is left as it is.
            if (fs == null || fs.HasChildNodes == false) return;
            XmlDocument ownerDoc = fs.OwnerDocument;
            // The deep clone is walked while fs itself is refilled; XmlNode.RemoveAll on an
            // element also drops its attributes, not only its children.
            XmlNode fs0 = fs.CloneNode(true);
            fs.RemoveAll();
            // i numbers the output fm elements from 1 in output order, across all source fm
            // elements.
            int i = 1;
            int r1, r2;
            // rc comes from the clone, so ParentNode.ParentNode below reaches the cloned fm, never
            // the node being rebuilt.
            foreach (XmlElement rc in fs0.SelectNodes("fm/rcs/rc"))
            {
                // Each coordinate falls back to the 0 passed to getNodeAttr.
                int sh = Pubfunc.getNodeAttr(rc, "sh", 0);
                r1 = Pubfunc.getNodeAttr(rc, "r1", 0);
                int c1 = Pubfunc.getNodeAttr(rc, "c1", 0);
                r2 = Pubfunc.getNodeAttr(rc, "r2", 0);
                int c2 = Pubfunc.getNodeAttr(rc, "c2", 0);
                int deep = Pubfunc.getNodeAttr(rc, "deep", 0);
                // An fm passes through whole only when its rcs holds this single rc and that rc
                // covers one cell. An rcs with several single-cell rc children still goes through
                // the loop below, giving one output fm per rc.
                if (rc.ParentNode.ChildNodes.Count == 1 && r1 == r2 && c1 == c2)
                {//只有一个rc
                    // The i attribute is set on the source rc before its fm is cloned, so the
                    // appended clone carries it.
                    Util.SetAttribute(rc, "i", i);
                    fs.AppendChild(rc.ParentNode.ParentNode.CloneNode(true));
                    i++;
                    continue;
                }
                //多个rc，则拆分
                int j = 0;
                // Rows and columns run inclusively from corner to corner, so a 2 by 3 block
                // produces six fm elements. If r2 is below r1 or c2 below c1, for example r2
                // missing and read as 0 while r1 is 5, no fm is written for this rc.
                for (int r = r1; r <= r2; r++)
                {
                    for (int c = c1; c <= c2; c++)
                    {
                        // Each copy starts from the untouched source rc, so the j-based shifts
                        // below never build on an earlier copy.
                        XmlNode rc0 = rc.CloneNode(true);
                        Util.SetAttribute(rc0, "i", i);
                        Util.SetAttribute(rc0, "r1", r);
                        Util.SetAttribute(rc0, "c1", c);
                        Util.SetAttribute(rc0, "r2", r);
                        Util.SetAttribute(rc0, "c2", c);
                        ((XmlElement)rc0).RemoveAttribute("step");
                        // Every child of the copied rc is cast to XmlElement, so a text or comment
                        // child here throws InvalidCastException.
                        foreach (XmlElement item in rc0.ChildNodes)
                        {
                            // A reference corner moves only when its _n marker is at or beyond the
                            // current cell's row or column, and it then gains j. Example: rc rows
                            // 5 to 6 in one column, child r1=10 with r1_n=7: the copy for row 5
                            // keeps r1=10, the copy for row 6 gets r1=11.
                            if (item.HasAttribute("r1_n") && int.Parse(item.GetAttribute("r1_n")) >= r)
                            {
                                Util.SetAttribute(item, "r1", int.Parse(item.GetAttribute("r1")) + j);
                            }
                            if (item.HasAttribute("r2_n") && int.Parse(item.GetAttribute("r2_n")) >= r)
                            {
                                Util.SetAttribute(item, "r2", int.Parse(item.GetAttribute("r2")) + j);
                            }
                            // j counts produced cells across rows and columns together, so in a 2
                            // by 2 block the fourth cell adds 3 to a shifted column corner, not 1.
                            if (item.HasAttribute("c1_n") && int.Parse(item.GetAttribute("c1_n")) >= c)
                            {
                                Util.SetAttribute(item, "c1", int.Parse(item.GetAttribute("c1")) + j);
                            }
                            if (item.HasAttribute("c2_n") && int.Parse(item.GetAttribute("c2_n")) >= c)
                            {
                                Util.SetAttribute(item, "c2", int.Parse(item.GetAttribute("c2")) + j);
                            }
                            // The markers are dropped after use, so the output references hold
                            // only plain coordinates.
                            item.RemoveAttribute("r1_n");
                            item.RemoveAttribute("r2_n");
                            item.RemoveAttribute("c1_n");
                            item.RemoveAttribute("c2_n");
                        }
                        // j advances once per produced cell, right after that cell's references
                        // are shifted.
                        j++;
                        // The whole fm is cloned to keep its txt and other children; its rcs is
                        // then emptied and given only the single-cell copy.
                        XmlNode rcs0 = rc.ParentNode.ParentNode.CloneNode(true);
                        XmlNode rcs1 = rcs0.SelectSingleNode("rcs");
                        rcs1.RemoveAll();
                        rcs1.AppendChild(rc0);
                        fs.AppendChild(rcs0);
                        // i advances once per appended fm, continuing the numbering of the
                        // pass-through branch.
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds dvsall with each dv's formula elements anchored on its own validated cell. When
        /// a dvs lacks an fm with t=1 or t=2, one is borrowed from any dvs whose rc covers the
        /// cell, and references with _n markers are shifted by the cell's distance from that rc's
        /// first row or column.
        /// </summary>
        private void SplitDvs(ref XmlNode dvsallNode)
        {
            if (dvsallNode == null || !dvsallNode.HasChildNodes) return;
            XmlDocument ownerDoc = dvsallNode.OwnerDocument;
            // As in SplitFm, the clone is read while the emptied dvsall is refilled; the lookups
            // below search the clone, including formulas that belong to other dvs.
            XmlNode dvs0 = dvsallNode.CloneNode(true);
            dvsallNode.RemoveAll();
            foreach (XmlNode dvs in dvs0.SelectNodes("dvs"))
            {
                XmlNode dvs1 = dvs.CloneNode(true);
                XmlNode rng = dvs1.SelectSingleNode("rng");
                // sh, r and c stay strings because they are pasted into the XPath predicates below
                // and into attributes at the end.
                string sh = Util.GetAttribute(rng, "sh");
                string r = Util.GetAttribute(rng, "r1");
                string c = Util.GetAttribute(rng, "c1");
                // Only the first fm with t=1 under the first dv counts.
                XmlNode fm1 = dvs1.SelectSingleNode("dv/fm[@t=1]");
                if (fm1 == null)
                {
                    // The match is the first rc in document order on the same sheet whose
                    // rectangle holds row r and column c; its fm is cloned and appended to this
                    // dv.
                    XmlNode fm1_ = dvs0.SelectSingleNode("dvs/dv/fm[@t=1]/rcs/rc[@sh=" + sh + " and @r1<=" + r + " and @r2>=" + r + " and @c1<=" + c + " and @c2>=" + c + "]");
                    if (fm1_ != null)
                    {
                        fm1 = fm1_.ParentNode.ParentNode.CloneNode(true);
                        dvs1.SelectSingleNode("dv").AppendChild(fm1);
                    }
                }
                // References are adjusted only when the formula has at least one pc.
                if (fm1!=null && fm1.SelectSingleNode("rcs/rc/pc")!=null)
                {
                    //获取范围
                    XmlElement rc = (XmlElement)fm1.SelectSingleNode("rcs/rc");
                    // Only the first rc and its first pc are read and rewritten.
                    XmlElement pc = (XmlElement)rc.SelectSingleNode("pc");
                    int i_r1 = Pubfunc.getNodeAttr(pc, "r1", 0);
                    int i_c1 = Pubfunc.getNodeAttr(pc, "c1", 0);
                    int i_r2 = Pubfunc.getNodeAttr(pc, "r2", 0);
                    int i_c2 = Pubfunc.getNodeAttr(pc, "c2", 0);

                    //原生成规则的判断
                    if (Convert.ToInt64(rc.HasAttribute("r2") ? rc.GetAttribute("r2") : "0") > Convert.ToInt64(rc.GetAttribute("r1"))
                        && pc.Attributes.GetNamedItem("r1_n")!=null
                        )
                    {
                        // When the rc spans several rows and the pc has an r1_n marker, each pc
                        // row corner below its _n marker moves by the cell's offset from rc.r1.
                        // Example: rc rows 3 to 5, cell on row 4, pc r1=10 with r1_n=12: the
                        // offset is 1, so r1 becomes 11.
                        if (i_r1 < Convert.ToInt64(pc.GetAttribute("r1_n"))) { i_r1 += Convert.ToInt32(r) - Convert.ToInt32(rc.GetAttribute("r1")); }
                        if (i_r2 < Convert.ToInt64(pc.GetAttribute("r2_n"))) { i_r2 += Convert.ToInt32(r) - Convert.ToInt32(rc.GetAttribute("r1")); }
                    }
                    if (Convert.ToInt64(rc.HasAttribute("c2") ? rc.GetAttribute("c2") : "0") > Convert.ToInt64(rc.GetAttribute("c1"))
                        && pc.Attributes.GetNamedItem("c1_n")!=null
                        )
                    {
                        // Same rule for columns, using the offset of c from rc.c1 and the c1_n and
                        // c2_n markers.
                        if (i_c1 < Convert.ToInt64(pc.GetAttribute("c1_n"))) { i_c1 += Convert.ToInt32(c) - Convert.ToInt32(rc.GetAttribute("c1")); }
                        if (i_c2 < Convert.ToInt64(pc.GetAttribute("c2_n"))) { i_c2 += Convert.ToInt32(c) - Convert.ToInt32(rc.GetAttribute("c1")); }
                    }

                    // After shifting, a second corner left before the first is pulled up to it, so
                    // the range never inverts.
                    if (i_r2 < i_r1) i_r2 = i_r1;
                    if (i_c2 < i_c1) i_c2 = i_c1;
                    Util.SetAttribute(pc,"r1",i_r1);
                    Util.SetAttribute(pc,"c1",i_c1);
                    Util.SetAttribute(pc,"r2",i_r2);
                    Util.SetAttribute(pc,"c2",i_c2);
                }

                // The t=2 formula goes through the same borrow, shift and clamp steps as t=1.
                XmlNode fm2 = dvs1.SelectSingleNode("dv/fm[@t=2]");
                if (fm2 == null)
                {
                    XmlNode fm2_ = dvs0.SelectSingleNode("dvs/dv/fm[@t=2]/rcs/rc[@sh=" + sh + " and @r1<=" + r + " and @r2>=" + r + " and @c1<=" + c + " and @c2>=" + c + "]");
                    if (fm2_ != null)
                    {
                        fm2 = fm2_.ParentNode.ParentNode.CloneNode(true);
                        dvs1.SelectSingleNode("dv").AppendChild(fm2);
                    }
                }
                if (fm2!=null && fm2.SelectSingleNode("rcs/rc/pc")!=null) 
                {
                    //获取范围
                    XmlElement rc = (XmlElement)fm2.SelectSingleNode("rcs/rc");
                    XmlElement pc = (XmlElement)rc.SelectSingleNode("pc");
                    int i_r1 = Pubfunc.getNodeAttr(pc, "r1", 0);
                    int i_c1 = Pubfunc.getNodeAttr(pc, "c1", 0);
                    int i_r2 = Pubfunc.getNodeAttr(pc, "r2", 0);
                    int i_c2 = Pubfunc.getNodeAttr(pc, "c2", 0);

                    //原生成规则的判断
                    if (Convert.ToInt64(rc.HasAttribute("r2") ? rc.GetAttribute("r2") : "0") > Convert.ToInt64(rc.GetAttribute("r1"))
                        && pc.Attributes.GetNamedItem("r1_n")!=null
                        )
                    {
                        if (i_r1 < Convert.ToInt64(pc.GetAttribute("r1_n"))) { i_r1 += Convert.ToInt32(r) - Convert.ToInt32(rc.GetAttribute("r1")); }
                        if (i_r2 < Convert.ToInt64(pc.GetAttribute("r2_n"))) { i_r2 += Convert.ToInt32(r) - Convert.ToInt32(rc.GetAttribute("r1")); }
                    }
                    if (Convert.ToInt64(rc.HasAttribute("c2") ? rc.GetAttribute("c2") : "0") > Convert.ToInt64(rc.GetAttribute("c1"))
                        && pc.Attributes.GetNamedItem("c1_n")!=null
                        )
                    {
                        if (i_c1 < Convert.ToInt64(pc.GetAttribute("c1_n"))) { i_c1 += Convert.ToInt32(c) - Convert.ToInt32(rc.GetAttribute("c1")); }
                        if (i_c2 < Convert.ToInt64(pc.GetAttribute("c2_n"))) { i_c2 += Convert.ToInt32(c) - Convert.ToInt32(rc.GetAttribute("c1")); }
                    }

                    if (i_r2 < i_r1) i_r2 = i_r1;
                    if (i_c2 < i_c1) i_c2 = i_c1;
                    Util.SetAttribute(pc, "r1", i_r1);
                    Util.SetAttribute(pc, "c1", i_c1);
                    Util.SetAttribute(pc, "r2", i_r2);
                    Util.SetAttribute(pc, "c2", i_c2);
                }

                // The rebuilt dvs goes to dvsall; lookups use only dvs0, so a borrowed formula
                // always comes from the unmodified original.
                dvsallNode.AppendChild(dvs1);
            }

            //在范围的范围界点的数据
            foreach (XmlNode dvs in dvsallNode.ChildNodes)
            {
                XmlNode rng = dvs.SelectSingleNode("rng");
                string r = Util.GetAttribute(rng, "r1");
                string c = Util.GetAttribute(rng, "c1");

                XmlNode rc = dvs.SelectSingleNode("dv/fm[@t=1]/rcs/rc");
                if (rc != null)
                {
                    Util.SetAttribute(rc, "r1", r);
                    Util.SetAttribute(rc, "c1", c);
                    Util.SetAttribute(rc, "r2", r);
                    Util.SetAttribute(rc, "c2", c);
                }

                rc = dvs.SelectSingleNode("dv/fm[@t=2]/rcs/rc");
                if (rc != null)
                {
                    Util.SetAttribute(rc, "r1", r);
                    Util.SetAttribute(rc, "c1", c);
                    Util.SetAttribute(rc, "r2", r);
                    Util.SetAttribute(rc, "c2", c);
                }
            }
        }

        /// <summary>
        /// 将wc_doc.xml文档的2大部分（fs和fcsall）内容存储到相关数据表
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="kk"></param>
        /// <param name="change">内部更新标志</param>
        internal void LoadWebContent2DB(ref XmlElement tp, string kk, ref bool change)
        {//写入数据
            // Everything up to the commit runs in one transaction, so a failure in any insert
            // rolls back the rows of every kind written by this call.
            try
            {
                this.m_oDba.BeginTrans();

                float verNum = 1f;
                // float.TryParse leaves verNum at 0 when ver cannot be parsed, so an unreadable
                // version is handled like an old one and split.
                float.TryParse(Pubfunc.getNodeAttr(tp.SelectSingleNode("WebContent"), "ver", "1.0"), out verNum);

                // change is cleared first so it reports only what this call did.
                change = false;

                //数据处理
                if (verNum <= 1f)//1.1.3m前
                {
                    // change tells the caller that tp itself was rewritten, not only the tables.
                    change = true;

                    //1.fm拆分
                    XmlNode fs = tp.SelectSingleNode("WebContent/fs");
                    // The splits work on the nodes inside tp, so the SelectNodes calls that follow
                    // see the per-cell form.
                    SplitFm(ref fs);
                    //1.1.4后支持dvsall中的切割
                    XmlNode dvsall = tp.SelectSingleNode("WebContent/dvsall");
                    SplitDvs(ref dvsall);

                    // Writing ver 1.1 into tp means a later load of this same XML skips the split.
                    Util.SetAttribute(tp.SelectSingleNode("WebContent"), "ver", "1.1");
                }

                //公式
                XmlNodeList fms = tp.SelectNodes("WebContent/fs/fm");
                //条件格式
                XmlNodeList fcsList = tp.SelectNodes("WebContent/fcsall/fcs");
                //数据口定义（实时数据展现起点）
                XmlNodeList ifsts = tp.SelectNodes("WebContent/ifsts/st");
                //数据有效性
                XmlNodeList dvsList = tp.SelectNodes("WebContent/dvsall/dvs");


                // Each kind goes to its own tables; conditional-format rule formulas are written
                // to wc_fm with t 3 or 4 inside LoadWebContent_fcs.
                this.LoadWebContent_fs(fms, kk);
                this.LoadWebContent_fcs(fcsList, kk);
                this.LoadWebContent_ifsts(ifsts, kk);
                this.LoadWebContent_dvs(dvsList, kk);

                //数据有效性中的公式
                fms = tp.SelectNodes("WebContent/dvsall/dvs/dv/fm");
                // Validation formulas keep the t attribute they carry in the XML, and after
                // SplitDvs their rc is the validation cell, so they share the wc_dvs id.
                this.LoadWebContent_fs(fms, kk);

                m_oDba.CommitTrans();
            }
            catch (System.Exception ex)
            {
                // The rollback discards every insert of this call before the exception is passed
                // on.
                m_oDba.RollbackTrans();
                throw ex;
            }
        }

        /// <summary>
        /// 将计算模型的xml存储到db
        /// </summary>
        /// <param name="fms"></param>
        /// <param name="kk"></param>
        /// <returns></returns>
        private void LoadWebContent_fs(XmlNodeList fms, string kk)
        {
            // Writes one wc_fm row per fm and one wc_fm_pa row per pc, pairing the pc at position
            // j with the pa at the same position. The i column is always written as 0 here. Each
            // fm must have txt and txt1 children, since their InnerText is read without a null
            // check.
            if (fms == null || fms.Count == 0) return;
            cESParams para = new cESParams();
            cESParams para0 = new cESParams();

            for (int i = 0; i < fms.Count; i++)
            {
                XmlElement fm = (XmlElement)fms.Item(i);
                XmlNode rcNode = fm.SelectSingleNode("rcs/rc");
                XmlNode riNode = fm.SelectSingleNode("txt");
                XmlNode riNode1 = fm.SelectSingleNode("txt1");
                // The id joins sheet, first row and first column of the fm's first rc: sheet 1,
                // row 5, column 3 gives "1-5-3".
                string id = joinId(Pubfunc.getNodeAttr(rcNode, "sh", 0), Pubfunc.getNodeAttr(rcNode, "r1", 0), Pubfunc.getNodeAttr(rcNode, "c1", 0));

                para.SetText(0, "", kk);
                para.SetText(1, "", id);
                para.SetInt(2, "", Pubfunc.getNodeAttr(fm, "t", 0));
                para.SetInt(3, "", Pubfunc.getNodeAttr(rcNode, "sh", 0));
                // The i column is stored as 0 for these formulas, whatever i attribute the rc
                // carries.
                para.SetInt(4, "", 0);
                para.SetText(5, "", riNode.InnerText);
                para.SetText(6, "", riNode1.InnerText);
                para.SetInt(7, "", Pubfunc.getNodeAttr(rcNode, "r1", 0));
                para.SetInt(8, "", Pubfunc.getNodeAttr(rcNode, "c1", 0));
                para.SetInt(9, "", Pubfunc.getNodeAttr(rcNode, "deep", 0));

                if (rcNode.HasChildNodes)
                {
                    // pcs come from the rc and pas from the fm; a pc without a pa at the same
                    // position makes pas.Item(j) null and pa.InnerText throw.
                    XmlNodeList pcs = rcNode.SelectNodes("pc");
                    XmlNodeList pas = fm.SelectNodes("pas/pa");
                    for (int j = 0; j < pcs.Count; j++)
                    {
                        XmlElement pc = (XmlElement)pcs.Item(j);
                        XmlElement pa = (XmlElement)pas.Item(j);

                        para0.SetText(0, "", kk);
                        para0.SetText(1, "", id);
                        para0.SetInt(2, "", Pubfunc.getNodeAttr(fm, "t", 0));
                        para0.SetInt(3, "", Pubfunc.getNodeAttr(pc, "sh", 0));
                        para0.SetInt(4, "", Pubfunc.getNodeAttr(pc, "r1", 0));
                        para0.SetInt(5, "", Pubfunc.getNodeAttr(pc, "c1", 0));
                        para0.SetInt(6, "", Pubfunc.getNodeAttr(pc, "r2", 0));
                        para0.SetInt(7, "", Pubfunc.getNodeAttr(pc, "c2", 0));
                        para0.SetText(8, "", Pubfunc.getNodeAttr(pa, "r1", ""));
                        para0.SetText(9, "", Pubfunc.getNodeAttr(pa, "c1", ""));
                        para0.SetText(10, "", Pubfunc.getNodeAttr(pa, "r2", ""));
                        para0.SetText(11, "", Pubfunc.getNodeAttr(pa, "c2", ""));
                        para0.SetInt(12, "", Pubfunc.getNodeAttr(pc, "i", 0));
                        para0.SetText(13, "", pa.InnerText);
                    }
                }
            }

            // Both inserts run once, after the loop, with whatever para and para0 hold; the count
            // check skips a statement with nothing bound.
            string sql = "insert into wc_fm(kk,id,t,sh,i,txt,txt1,r,c,deep)values(?,?,?,?,?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }

            sql = "insert into wc_fm_pa(kk,id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa)values(?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            if (para0.count > 0) { m_oDba.ExecSql(ref sql, para0); }
        }

        /// <summary>
        /// 将计算，模型的对象写入db
        /// </summary>
        /// <param name="fms"></param>
        /// <param name="kk"></param>
        private void LoadWebContent_fm(List<ESWebFormula> fms, string kk)
        {
            // Writes formula objects and their references, first deleting any wc_fm and wc_fm_pa
            // rows that share an id with an incoming formula and have t=0. Deleting before
            // inserting keeps one row per id when a formula is written again.
            if (fms == null || fms.Count == 0) return;
            cESParams para = new cESParams();
            cESParams para0 = new cESParams();

            cESParams pa0 = new cESParams();
            pa0.SetText(0, "", kk);
            // t is fixed at 0 for both deletes, so rows with the same id and another t survive.
            pa0.SetInt(1, "", 0);
            string sql;
            // {0} receives a comma-separated list of quoted ids; kk and t are bound as parameters.
            string sql_del1 = "delete from wc_fm_pa where kk=? and id in ({0}) and t=?";
            string sql_del2 = "delete from wc_fm where kk=? and id in ({0}) and t=?";
            string ids = "";
            string id;
            int i = 0;
            foreach (ESWebFormula fm in fms)
            {
                i++;
                id = fm.id;

                para.SetText(0, "", kk);
                para.SetText(1, "", id);
                para.SetInt(2, "", fm.t);
                para.SetInt(3, "", fm.sh);
                // As in LoadWebContent_fs, the i column is written as 0.
                para.SetInt(4, "", 0);
                para.SetText(5, "", fm.txt);
                para.SetText(6, "", fm.txt1);
                para.SetInt(7, "", fm.r);
                para.SetInt(8, "", fm.c);
                para.SetInt(9, "", fm.deep);

                if (fm.pas.Count > 0)
                {
                    foreach (ESWebFormulaPa pa in fm.pas)
                    {
                        para0.SetText(0, "", kk);
                        para0.SetText(1, "", id);
                        // Reference rows take the formula's t, not the pa's own t.
                        para0.SetInt(2, "", fm.t);
                        para0.SetInt(3, "", pa.sh);
                        para0.SetInt(4, "", pa.r1_pc);
                        para0.SetInt(5, "", pa.c1_pc);
                        para0.SetInt(6, "", pa.r2_pc);
                        para0.SetInt(7, "", pa.c2_pc);
                        para0.SetText(8, "", pa.r1_pa);
                        para0.SetText(9, "", pa.c1_pa);
                        para0.SetText(10, "", pa.r2_pa);
                        para0.SetText(11, "", pa.c2_pa);
                        para0.SetInt(12, "", pa.i);
                        para0.SetText(13, "", pa.txt);
                    }
                }

                //整合where条件
                ids += string.Format(",'{0}'", EscapeSql(id));
                // Ids are deleted in batches of 2000 to bound the IN list. For 4500 formulas the
                // deletes run after the 2000th and the 4000th, and the last 500 are deleted after
                // the loop.
                if (i >= 2000)
                {
                    // Substring(1) drops the leading comma of the first ",'id'" item.
                    ids = ids.Substring(1);
                    sql = string.Format(sql_del1, ids);
                    m_oDba.ExecSql(ref sql, pa0);
                    sql = string.Format(sql_del2, ids);
                    m_oDba.ExecSql(ref sql, pa0);
                    ids = "";
                    i = 0;
                }
            }
            // i above 0 means ids of the last partial batch are still pending.
            if (i > 0)
            {
                ids = ids.Substring(1);
                sql = string.Format(sql_del1, ids);
                m_oDba.ExecSql(ref sql, pa0);
                sql = string.Format(sql_del2, ids);
                m_oDba.ExecSql(ref sql, pa0);
            }

            // The inserts follow all deletes, so no later batch can remove the new rows.
            sql = "insert into wc_fm(kk,id,t,sh,i,txt,txt1,r,c,deep)values(?,?,?,?,?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }

            sql = "insert into wc_fm_pa(kk,id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa)values(?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            if (para0.count > 0) { m_oDba.ExecSql(ref sql, para0); }
        }

        /// <summary>
        /// 将条件格式的xml存储到db
        /// </summary>
        /// <param name="fcsList"></param>
        /// <param name="kk"></param>
        private void LoadWebContent_fcs(XmlNodeList fcsList, string kk)
        {
            // Walks fcs, fc and fm and fills four parameter sets: the anchor for wc_fcs, one
            // wc_fcs_fc row per rule, one wc_fm row per rule formula and one wc_fm_pa row per
            // reference. Every row takes the id of the rng's first cell.
            if (fcsList == null || fcsList.Count == 0) return;
            cESParams para = new cESParams();
            cESParams para1 = new cESParams();
            cESParams para2 = new cESParams();
            cESParams para3 = new cESParams();

            for (int i = 0; i < fcsList.Count; i++)
            {
                XmlElement fcs = (XmlElement)fcsList.Item(i);
                XmlNode rng = fcs.SelectSingleNode("rng");
                string id = joinId(Pubfunc.getNodeAttr(rng, "sh", 0), Pubfunc.getNodeAttr(rng, "r1", 0), Pubfunc.getNodeAttr(rng, "c1", 0));

                para.SetText(0, "", kk);
                para.SetText(1, "", id);
                para.SetInt(2, "", Pubfunc.getNodeAttr(rng, "sh", 0));
                para.SetInt(3, "", Pubfunc.getNodeAttr(rng, "r1", 0));
                para.SetInt(4, "", Pubfunc.getNodeAttr(rng, "c1", 0));
                // xl is read from rng here, while each rule below reads its own xl from fc.
                para.SetText(5, "", Pubfunc.getNodeAttr(rng, "xl", ""));

                XmlNodeList fcList = fcs.SelectNodes("fc");
                for (int j = 0; j < fcList.Count; j++)
                {
                    XmlElement fc = (XmlElement)fcList.Item(j);

                    para1.SetText(0, "", kk);
                    para1.SetText(1, "", id);
                    para1.SetInt(2, "", Pubfunc.getNodeAttr(fc, "i", 0));
                    para1.SetInt(3, "", Pubfunc.getNodeAttr(fc, "type", 0));
                    para1.SetInt(4, "", Pubfunc.getNodeAttr(fc, "op", 0));
                    para1.SetText(5, "", Pubfunc.getNodeAttr(fc, "xl", ""));
                    para1.SetInt(6, "", Pubfunc.getNodeAttr(fc, "stopIfTrue", 0));
                    para1.SetText(7, "", Pubfunc.getNodeAttr(fc, "t", ""));
                    para1.SetText(8, "", Pubfunc.getNodeAttr(fc, "top", ""));

                    XmlNodeList fms = fc.SelectNodes("fm");
                    for (int k = 0; k < fms.Count; k++)
                    {
                        XmlElement fm = (XmlElement)fms.Item(k);

                        para2.SetText(0, "", kk);
                        para2.SetText(1, "", id);
                        // A rule formula with i=1 is stored as t=3, any other as t=4; GetAllFcs
                        // uses that t to hang it on fm1 or fm2.
                        para2.SetInt(2, "", Pubfunc.getNodeAttr(fm, "i", 0) == 1 ? 3 : 4);
                        para2.SetInt(3, "", Pubfunc.getNodeAttr(rng, "sh", 0));
                        // The rule's own i is stored in wc_fm.i; GetAllFcs compares it with the
                        // rule's i to find the owner.
                        para2.SetInt(4, "", Pubfunc.getNodeAttr(fc, "i", 0));
                        // Here txt and txt1 are attributes of fm, unlike the child elements read
                        // by LoadWebContent_fs.
                        para2.SetText(5, "", Pubfunc.getNodeAttr(fm, "txt", ""));
                        para2.SetText(6, "", Pubfunc.getNodeAttr(fm, "txt1", ""));
                        para2.SetInt(7, "", Pubfunc.getNodeAttr(rng, "r1", 0));
                        para2.SetInt(8, "", Pubfunc.getNodeAttr(rng, "c1", 0));
                        // deep is written as 0 for rule formulas.
                        para2.SetInt(9, "", 0);

                        //引用
                        if (fm.HasChildNodes)
                        {
                            XmlNodeList pcs = fm.SelectNodes("pc");
                            for (int l = 0; l < pcs.Count; l++)
                            {
                                XmlElement pc = (XmlElement)pcs.Item(l);
                                // The pa is found by the same i as the pc, not by position; when
                                // none matches, pa is null and the InnerText read below throws.
                                XmlElement pa = (XmlElement)fm.SelectSingleNode("pa[@i='" + pc.GetAttribute("i") + "']");

                                para3.SetText(0, "", kk);
                                para3.SetText(1, "", id);
                                para3.SetInt(2, "", Pubfunc.getNodeAttr(fm, "i", 0) == 1 ? 3 : 4);
                                para3.SetInt(3, "", Pubfunc.getNodeAttr(pc, "sh", 0));
                                para3.SetInt(4, "", Pubfunc.getNodeAttr(pc, "r1", 0));
                                para3.SetInt(5, "", Pubfunc.getNodeAttr(pc, "c1", 0));
                                para3.SetInt(6, "", Pubfunc.getNodeAttr(pc, "r2", 0));
                                para3.SetInt(7, "", Pubfunc.getNodeAttr(pc, "c2", 0));
                                para3.SetText(8, "", Pubfunc.getNodeAttr(pa, "r1", ""));
                                para3.SetText(9, "", Pubfunc.getNodeAttr(pa, "c1", ""));
                                para3.SetText(10, "", Pubfunc.getNodeAttr(pa, "r2", ""));
                                para3.SetText(11, "", Pubfunc.getNodeAttr(pa, "c2", ""));
                                para3.SetInt(12, "", Pubfunc.getNodeAttr(pc, "i", 0));
                                para3.SetText(13, "", pa.InnerText);
                            }
                        }
                    }
                }
            }

            // The four inserts run in this order after the loop; each is skipped when its
            // parameter set is empty.
            string sql = "insert into wc_fcs(kk,id,sh,r,c,xl)values(?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }
            sql = "insert into wc_fcs_fc(kk,id,i,type,op,xl,stopIfTrue,t,top)values(?,?,?,?,?,?,?,?,?)";
            if (para1.count > 0) { m_oDba.ExecSql(ref sql, para1); }
            sql = "insert into wc_fm(kk,id,t,sh,i,txt,txt1,r,c,deep)values(?,?,?,?,?,?,?,?,?,?)";
            if (para2.count > 0) { m_oDba.ExecSql(ref sql, para2); }
            sql = "insert into wc_fm_pa(kk,id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa)values(?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            if (para3.count > 0) { m_oDba.ExecSql(ref sql, para3); }
        }

        /// <summary>
        /// 将数据接口相关信息写入db
        /// </summary>
        /// <param name="ifsts"></param>
        /// <param name="kk"></param>
        private void LoadWebContent_ifsts(XmlNodeList ifsts, string kk)
        {
            // One wc_ifsts row per st element; its id is an integer and (kk, id) is the table's
            // primary key, so duplicates fail the insert.
            if (ifsts == null || ifsts.Count == 0) return;
            cESParams para = new cESParams();

            for (int i = 0; i < ifsts.Count; i++)
            {
                XmlElement st = (XmlElement)ifsts.Item(i);
                para.SetText(0, "", kk);
                para.SetInt(1, "", Pubfunc.getNodeAttr(st, "id", 0));
                para.SetText(2, "", Pubfunc.getNodeAttr(st, "nf", ""));
                para.SetText(3, "", Pubfunc.getNodeAttr(st, "nfl", ""));
                para.SetInt(4, "", Pubfunc.getNodeAttr(st, "t", 0));
                para.SetText(5, "", Pubfunc.getNodeAttr(st, "flds", ""));
                para.SetInt(6, "", Pubfunc.getNodeAttr(st, "d", 0));
                para.SetInt(7, "", Pubfunc.getNodeAttr(st, "c", 0));
                para.SetText(8, "", Pubfunc.getNodeAttr(st, "m", ""));
                para.SetText(9, "", Pubfunc.getNodeAttr(st, "s", ""));
            }

            string sql = "insert into wc_ifsts(kk,id,nf,nfl,t,flds,d,c,m,s)values(?,?,?,?,?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }
        }

        /// <summary>
        /// 将数据有效性相关内容写入db
        /// </summary>
        /// <param name="dvsList"></param>
        /// <param name="kk"></param>
        private void LoadWebContent_dvs(XmlNodeList dvsList, string kk)
        {
            // One wc_dvs row per dvs, taken from its first dv; the validation's formulas are
            // written by a separate LoadWebContent_fs call in LoadWebContent2DB.
            if (dvsList == null || dvsList.Count == 0) return;
            cESParams para = new cESParams();

            for (int i = 0; i < dvsList.Count; i++)
            {
                XmlElement dvs = (XmlElement)dvsList.Item(i);
                XmlNode dv = dvs.SelectSingleNode("dv");
                XmlNode rng = dvs.SelectSingleNode("rng");
                string id = joinId(Pubfunc.getNodeAttr(rng, "sh", 0), Pubfunc.getNodeAttr(rng, "r1", 0), Pubfunc.getNodeAttr(rng, "c1", 0));

                para.SetText(0, "", kk);
                para.SetText(1, "", id);
                para.SetInt(2, "", Pubfunc.getNodeAttr(rng, "sh", 0));
                para.SetInt(3, "", Pubfunc.getNodeAttr(rng, "r1", 0));
                para.SetInt(4, "", Pubfunc.getNodeAttr(rng, "c1", 0));
                para.SetInt(5, "", Pubfunc.getNodeAttr(dv, "t", 0));
                para.SetInt(6, "", Pubfunc.getNodeAttr(dv, "op", 0));
                para.SetText(7, "", Pubfunc.getNodeAttr(dv, "it", ""));
                para.SetText(8, "", Pubfunc.getNodeAttr(dv, "im", ""));
                // A missing as attribute is stored as 0 through getNodeAttr's fallback.
                para.SetInt(9, "", Pubfunc.getNodeAttr(dv, "as", 0));
                para.SetText(10, "", Pubfunc.getNodeAttr(dv, "et", ""));
                para.SetText(11, "", Pubfunc.getNodeAttr(dv, "em", ""));
                para.SetText(12, "", Pubfunc.getNodeAttr(dv, "ib", ""));
                para.SetText(13, "", Pubfunc.getNodeAttr(dv, "si", ""));
                para.SetText(14, "", Pubfunc.getNodeAttr(dv, "se", ""));
                para.SetText(15, "", Pubfunc.getNodeAttr(dv, "ime", ""));
            }

            string sql = "insert into wc_dvs(kk,id,sh,r,c,t,op,it,im,[as],et,em,ib,si,se,ime)values(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }
        }

        /// <summary>
        /// The move methods build the same id in SQL as sh || '-' || r || '-' || c, so both forms
        /// must stay identical; sheet 2, row 10, column 4 gives "2-10-4".
        /// </summary>
        private string joinId(int sh, int r, int c)
        {
            return sh.ToString() + "-" + r.ToString() + "-" + c.ToString();
        }

        /// <summary>
        /// 拼入sql字符串常量前转义单引号
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string EscapeSql(string s)
        {
            // Doubles each single quote, so a'b becomes a''b, and turns null into an empty string;
            // callers paste the result between quotes in SQL text.
            return s == null ? "" : s.Replace("'", "''");
        }

        #region 读取db中web内容信息

        /// <summary>
        /// Returns the bounding box of all t=0 references on sheet sh for kk: smallest r1_pc and
        /// c1_pc, largest r2_pc and c2_pc. The outputs start at 0.
        /// </summary>
        internal void GetParmasRng_fs(string kk, int sh, ref int r1, ref int c1, ref int r2, ref int c2)
        {
            r1 = 0;
            c1 = 0;
            r2 = 0;
            c2 = 0;
            string sql = "select min(r1_pc),min(c1_pc),max(r2_pc),max(c2_pc) from wc_fm_pa where kk=? and sh_pc=? and t=0";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetInt(1, "", sh);

            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                // An aggregate query returns one row even when nothing matches, so eof is false
                // then and the outputs take whatever get_fieldsInt yields for NULL.
                if (!rs.eof)
                {
                    r1 = rs.get_fieldsInt(0);
                    c1 = rs.get_fieldsInt(1);
                    r2 = rs.get_fieldsInt(2);
                    c2 = rs.get_fieldsInt(3);
                }
            }
        }

        /// <summary>
        /// Returns only the largest row end and column end over t 3 and t 4 references, the
        /// conditional-format formulas, on sheet sh.
        /// </summary>
        internal void GetParmasRng_fcs(string kk, int sh, ref int rn, ref int cn)
        {
            rn = 0;
            cn = 0;
            string sql = "select max(r2_pc),max(c2_pc) from wc_fm_pa where kk=? and sh_pc=? and t in (3,4)";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetInt(1, "", sh);


            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                if (!rs.eof)
                {
                    rn = rs.get_fieldsInt(0);
                    cn = rs.get_fieldsInt(1);
                }
            }
        }

        /// <summary>
        /// 从db中取出sheet0中的fml，前提是由计算模型生成的webContent
        /// </summary>
        /// <param name="kk">计算模型key</param>
        /// <returns>sheet0中的fml，按[sh]-[r1]-[c1]方式组织</returns>
        internal Dictionary<string, ESWebFormula> GetFs_NotExistsPc(string kk)
        {
            // Returns t=0 formulas that have no reference row with the same kk, id and t, keyed by
            // id.
            string sql = "select id,t,sh,r,c,deep,txt,txt1,i from wc_fm where kk=? and t=0";
            sql += " and not exists (select 1 from wc_fm_pa where wc_fm_pa.id = wc_fm.id and wc_fm_pa.kk = wc_fm.kk and wc_fm_pa.t = wc_fm.t)";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                // The dictionary is built in full before the using block disposes the recordset.
                return Rs2ESWebFormulas(rs);
            }
        }

        /// <summary>
        /// Loads every t=0 formula of kk, then its references, and wraps the result in
        /// ESWebAllFormula.
        /// </summary>
        internal ESWebAllFormula GetAllFormula(string kk)
        {
            Dictionary<string, ESWebFormula> formulas = new Dictionary<string, ESWebFormula>();

            string sql = "select id,t,sh,txt,txt1,r,c,deep,i";
            sql += " from wc_fm";
            sql += " where kk=? and t=0";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                formulas = Rs2ESWebFormulas(rs);
            }

            // References arrive sorted by id and i, so each formula's pas list ends up in i order;
            // rows whose id has no formula are skipped by Rs2ESWebFormulaPa.
            sql = "select id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa";
            sql += " from wc_fm_pa";
            sql += " where kk=? and t=0";
            sql += " order by id,i";
            para = new cESParams();
            para.SetText(0, "", kk);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                Rs2ESWebFormulaPa(rs, ref formulas);
            }

            return new ESWebAllFormula(formulas);
        }

        /// <summary>
        /// Returns null when wc_fm has no row for the cell and type; otherwise the formula with its
        /// references in i order.
        /// </summary>
        internal ESWebFormula GetOneFormula(string kk, int sh, int r, int c, int t)
        {
            ESWebFormula formula = new ESWebFormula();
            string sql = "select id,t,sh,i,txt,txt1,r,c,deep";
            sql += " from wc_fm";
            sql += " where kk=? and id=? and t=?";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetText(1, "", joinId(sh, r, c));
            para.SetInt(2, "", t);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                // Only the row under the cursor is read, so duplicate wc_fm rows for the same cell
                // and t yield the first one returned.
                formula = Rs2ESWebFormula(rs);
            }
            if (formula == null) return null;

            sql = "select id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa";
            sql += " from wc_fm_pa";
            sql += " where kk=? and id=? and t=?";
            sql += " order by id,i";
            para = new cESParams();
            para.SetText(0, "", kk);
            para.SetText(1, "", joinId(sh, r, c));
            para.SetInt(2, "", t);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                Rs2ESWebFormulaPa(rs, ref formula);
            }

            return formula;
        }

        /// <summary>
        /// 获取所有的fs，所有的fs都在一起
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="t"></param>
        /// <param name="sh"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private List<ESWebFormula> GetAllFs(string kk, string t = "", int sh = 0, int r = 0, int c = 0)
        {
            // Returns formulas of kk filtered by an optional t list and by sheet, row and column,
            // where 0 means no filter, so row 0 or column 0 cannot be selected. Reference rows are
            // fetched for kk and t only, then attached by id.
            List<ESWebFormula> formulas = new List<ESWebFormula>();

            string sql = "select id,t,sh,i,txt,txt1,r,c,deep";
            sql += " from wc_fm";
            sql += " where kk=?";
            // t is pasted into the IN list as given, for instance "1,2" or "3,4".
            if (!string.IsNullOrEmpty(t)) sql += " and t in (" + t + ")";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            // i tracks the next placeholder index so bound values follow the order in which the
            // optional conditions are appended.
            int i = 1;
            if (sh != 0)
            {
                sql += " and sh=?";
                para.SetInt(i, "", sh);
                i++;
            }
            if (r != 0)
            {
                sql += " and r=?";
                para.SetInt(i, "", r);
                i++;
            }
            if (c != 0)
            {
                sql += " and c=?";
                para.SetInt(i, "", c);
                i++;
            }
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                formulas = Rs2Fs(rs);
            }

            sql = "select id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa";
            sql += " from wc_fm_pa";
            sql += " where kk=?";
            if (!string.IsNullOrEmpty(t)) sql += " and t in (" + t + ")";
            sql += " order by id,i";
            para = new cESParams();
            para.SetText(0, "", kk);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                // Rs2FsPa attaches each reference row to every listed formula with an equal id,
                // whatever its t.
                Rs2FsPa(rs, ref formulas);
            }

            return formulas;
        }

        internal Dictionary<string, ESWebFormula> GetFsByFunc(string kk, string func)
        {
            // func is pasted into a LIKE pattern with quotes doubled, so any '%' or '_' in it act
            // as wildcards.
            string sql = "select id,t,sh,r,c,deep,txt,txt1,i from wc_fm where kk=? and t=0 and txt like '%" + EscapeSql(func) + "%'";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                return Rs2ESWebFormulas(rs);
            }
        }

        /// <summary>
        /// LoadWebContent_fm deletes existing t=0 rows for the same ids first, so this replaces t=0
        /// formulas.
        /// </summary>
        internal void InsertFormula(string kk, List<ESWebFormula> fms)
        {
            this.LoadWebContent_fm(fms, kk);
        }

        /// <summary>
        /// Returns the open recordset; the caller owns and must dispose it.
        /// </summary>
        internal IESRecordset GetAllDvsRs(string kk)
        {
            string sql = " select id,t,si,it,im,ime from wc_dvs where kk=?";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            return m_oDba.ExecQuery(sql, para);
        }

        /// <summary>
        /// 在wc_dvs取model中的数据验证内容
        /// </summary>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal Dictionary<string, ESWebDv> GetAllDvs(string kk, int sh = 0, int r = 0, int c = 0, bool getFs = true)
        {
            // Reads validations of kk, optionally narrowed by sheet, row and column with 0 meaning
            // no filter, keyed by id; with getFs set, their t=1 and t=2 formulas are attached. si
            // appears twice in the select list, and the mapping reads columns by name.
            string sql = "select id,sh,r,c,t,si,it,im,ime,[as],et,em,ib,si,se,op from wc_dvs where kk=?";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            int i = 1;
            if (sh != 0)
            {
                sql += " and sh=?";
                para.SetInt(i, "", sh);
                i++;
            }
            if (r != 0)
            {
                sql += " and r=?";
                para.SetInt(i, "", r);
                i++;
            }
            if (c != 0)
            {
                sql += " and c=?";
                para.SetInt(i, "", c);
                i++;
            }
            Dictionary<string, ESWebDv> folders;
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                folders = Rs2ESWebDvs(rs);
            }
            // With no validations, the formula query is skipped.
            if (folders.Count == 0) return folders;
            if (getFs)
            {
                //验证公式
                foreach (ESWebFormula fm in this.GetAllFs(kk, "1,2"))
                {
                    // GetAllFs is not narrowed by sheet, row or column, so every t=1 and t=2
                    // formula of kk is loaded and those without a matching validation id are
                    // dropped here.
                    if (folders.ContainsKey(fm.id))
                    {
                        ESWebDv dv = folders[fm.id];
                        // t=1 fills fm1; any other t fills fm2.
                        if (fm.t == 1)
                        {
                            dv.fm1 = fm;
                        }
                        else
                        {
                            dv.fm2 = fm;
                        }
                    }
                }
            }

            return folders;
        }

        /// <summary>
        /// Returns null when the cell has no validation; otherwise both formulas are added through
        /// GetOneFormula, each null when absent.
        /// </summary>
        internal ESWebDv GetOneDvs(string kk, int sh, int r, int c)
        {
            string sql = "select id,sh,r,c,t,si,it,im,ime,[as],et,em,ib,si,se,op from wc_dvs where kk=? and id=?";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetText(1, "", joinId(sh, r, c));
            ESWebDv dv;
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                dv = Rs2ESWebDv(rs);
            }
            if (dv == null) return null;
            dv.fm1 = GetOneFormula(kk, sh, r, c, 1);
            dv.fm2 = GetOneFormula(kk, sh, r, c, 2);
            return dv;
        }

        /// <summary>
        /// 在wc_fmt_cond中取model中的格式条件
        /// </summary>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal Dictionary<string, ESWebFmtCond> GetAllFcs(string kk, int sh = 0, int r = 0, int c = 0, bool getFs = true)
        {
            // Reads conditional formats of kk with the same optional filters as GetAllDvs, then
            // loads all rules of kk in i order and attaches each to its anchor by id. With getFs
            // set, t 3 and 4 formulas are hung on the rule whose i equals the formula's i.
            string sql = "select id,sh,r,c,xl from wc_fcs where kk=?";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            int i = 1;
            if (sh != 0)
            {
                sql += " and sh=?";
                para.SetInt(i, "", sh);
                i++;
            }
            if (r != 0)
            {
                sql += " and r=?";
                para.SetInt(i, "", r);
                i++;
            }
            if (c != 0)
            {
                sql += " and c=?";
                para.SetInt(i, "", c);
                i++;
            }
            Dictionary<string, ESWebFmtCond> folders;
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                folders = Rs2ESWebFcs(rs);
            }
            if (folders.Count == 0) return folders;

            // Rules are fetched for the whole kk, not for the filtered set; those whose id is not
            // in folders are skipped.
            sql = "select id,i,type,op,xl,stopIfTrue,t,top from wc_fcs_fc where kk=? order by i";
            para = new cESParams();
            para.SetText(0, "", kk);
            using (IESRecordset rs = m_oDba.ExecQuery(sql, para))
            {
                while (!rs.eof)
                {
                    // Rs2ESWebFcsItem reads only the current row; this loop advances the cursor.
                    ESWebFmtCondItem fcsi = Rs2ESWebFcsItem(rs);
                    if (fcsi != null && folders.ContainsKey(fcsi.id))
                    {
                        folders[fcsi.id].fcs.Add(fcsi);
                    }
                    rs.MoveNext();
                }
            }
            if (getFs)
            {
                //验证公式
                foreach (ESWebFormula fm in this.GetAllFs(kk, "3,4"))
                {
                    if (folders.ContainsKey(fm.id))
                    {
                        ESWebFmtCond f = folders[fm.id];
                        // A format without rules has nothing to receive the formula.
                        if (f.fcs.Count == 0) continue;
                        foreach (ESWebFmtCondItem fc in f.fcs)
                        {
                            // fm.i holds the rule's i as LoadWebContent_fcs wrote it; t=3 fills
                            // fm1 and any other t fills fm2.
                            if (fc.i == fm.i)
                            {
                                if (fm.t == 3)
                                {
                                    fc.fm1 = fm;
                                }
                                else
                                {
                                    fc.fm2 = fm;
                                }
                                // Only the first rule with that i receives the formula.
                                break;
                            }
                        }
                    }
                }
            }

            return folders;
        }

        /// <summary>
        /// 在wc_ifsts取model中的数据接口
        /// </summary>
        /// <param name="kk"></param>
        /// <returns></returns>
        internal IESRecordset GetIfsts(string kk)
        {
            string sql = "select id,nf,nfl,t,flds,d,c,m,s from wc_ifsts where kk=?";
            cESParams para = new cESParams();
            para.SetText(0, "", kk);

            // Returns the open recordset; the caller disposes it.
            return m_oDba.ExecQuery(sql, para);
        }
        #endregion

        /// <summary>
        /// 在sh中的r行插入n行
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="sh"></param>
        /// <param name="r"></param>
        /// <param name="n"></param>
        private void MoveFsByRow(string kk, int sh, int r, int n)
        {
            // Shifts formula rows and their references on sheet sh for rows below r by n, n being
            // negative on deletion. Formula rows are renamed first, reference rows follow the new
            // ids, and then reference ranges are moved, stretched or shrunk around row r.
            string sql = "";
            string sql_ = "";
            // kk is escaped once here because every statement below pastes it between quotes.
            kk = EscapeSql(kk);

            // Selects each formula below row r with the id it will have after the shift, built in
            // SQL the same way joinId builds it.
            sql = string.Format(
            "select sh || '-' || (r+{0}) || '-' || c as newId,id as oldId from wc_fm where r>{1} and sh={2} and kk='{3}'",
            n, r, sh, kk
            );
            // This select runs without parameters; all values are pasted into its text.
            using (IESRecordset rs = m_oDba.ExecQuery(sql))
            {
                if (!rs.eof)
                {
                    // flag=1 marks renamed rows so a later pair cannot rename them again. Example
                    // with n=1 and formulas on rows 5 and 6: renaming 1-5-2 to 1-6-2 would
                    // otherwise let the pair 1-6-2 to 1-7-2 catch the rows just renamed.
                    sql_ = "update wc_fm_pa set id='{0}',flag=1 where id='{1}' and kk='{2}' and (flag is null or flag=0)";
                    while (!rs.eof)
                    {
                        sql = string.Format(sql_, EscapeSql(rs.get_fieldsText("newId")), EscapeSql(rs.get_fieldsText("oldId")), kk);
                        m_oDba.ExecSql(ref sql);
                        rs.MoveNext();
                    }
                    // Clears the marks so the next pass starts with every row eligible.
                    sql = string.Format("update wc_fm_pa set flag=0 where kk='{0}' and flag=1", kk);
                    m_oDba.ExecSql(ref sql);
                }
            }
            // wc_fm is updated after its references because the select above had to read the old
            // ids and rows.
            sql = string.Format(
            "update wc_fm set id=sh || '-' || (r+{0}) || '-' || c,r=r+{0} where r>{1} and sh={2} and kk='{3}'",
            n, r, sh, kk
            );
            m_oDba.ExecSql(ref sql);

            //r1_pc及c1_pc，区别于r1和c1
            if (n > 0)
            {//整体下移，不过如果是r==r2且引用r2，则r2跟着下移
                // On insertion, a reference starting below r moves down by n.
                sql = string.Format("update wc_fm_pa set r1_pc=r1_pc+{0} where sh_pc={1} and kk='{2}' and r1_pc>{3}", n, sh, kk, r);
                m_oDba.ExecSql(ref sql);

                // A range end below r moves down; one ending exactly at r also moves when the
                // range spans several rows and the formula itself is not on row r of this sheet.
                // Example r=10, n=2: a range 5 to 10 used by a formula on row 20 ends at 12.
                sql = string.Format("update wc_fm_pa set r2_pc=r2_pc+{0} where sh_pc={1} and kk='{2}' and (r2_pc>{3} or (r1_pc<>r2_pc and r2_pc={3} and id not like '{1}-{3}-%'))", n, sh, kk, r);//计算模型
                m_oDba.ExecSql(ref sql);
                // Since r1_pa must be '-1', r1_pc - r1_pa works out as r1_pc + 1, so together with
                // r1_pc <= r this picks single-row references sitting exactly on row r and moves
                // them down by n.
                sql = string.Format("update wc_fm_pa set r1_pc=r1_pc+{0},r2_pc=r2_pc+{0} where sh_pc={1} and kk='{2}' and r1_pc<={3} and r1_pc = r2_pc and r1_pc - r1_pa >{3} and r1_pa ='-1'", n, sh, kk, r);//计算模型
                m_oDba.ExecSql(ref sql);
            }
            else
            {//部分行删除后下移，要注意引用部分不要删除
                //区域整体下移
                sql = string.Format("update wc_fm_pa set r1_pc=r1_pc+{0},r2_pc=r2_pc+{0},flag=1 where sh_pc={1} and kk='{2}' and r1_pc>{3} and (flag is null or flag=0)", n, sh, kk, r - n);
                // On deletion the removed rows are r+1 to r-n; for r=10 and n=-3 they are 11 to
                // 13. The statement above moves references starting after 13 up by 3, and its flag
                // keeps them out of the statements below.
                m_oDba.ExecSql(ref sql);
                //参照行（双行引用）
                sql = string.Format("update wc_fm_pa set r1_pc=r1_pc+{0},r2_pc=r2_pc+{0},flag=1 where sh_pc={1} and kk='{2}' and r1_pc=r2_pc and r1_pc={3} and (r1_pa like '-%') and (flag is null or flag=0)", n, sh, kk, r - n);
                // The statement above moves a single-row reference on the last removed row whose
                // r1_pa starts with '-' up by 3 as well, from 13 to 10 in the example.
                m_oDba.ExecSql(ref sql);
                //参照行（r1为单行引用，r2为双行引用）区域往上移
                sql = string.Format("update wc_fm_pa set r1_pc=r1_pc-(r1_pc-{0}),r2_pc=r2_pc+{1},flag=1 where sh_pc={2} and kk='{3}' and r1_pc>{4} and r1_pc<={5} and r2_pc>{5} and (flag is null or flag=0)",
                    r + 1, n, sh, kk, r, r - n
                    );
                // The statement above handles a range starting inside the removed rows and ending
                // after them: its start becomes r+1 and its end moves up, so 12 to 20 becomes 11
                // to 17.
                m_oDba.ExecSql(ref sql);
                //参照行（r1为单行引用，r2为双行引用）区域伸缩
                sql = string.Format("update wc_fm_pa set r2_pc=r2_pc+{0},flag=1 where sh_pc={1} and kk='{2}' and r1_pc<={3} and r2_pc>{3} and r2_pc>={4} and (flag is null or flag=0)", n, sh, kk, r, r - n);
                // The statement above keeps the start of a range beginning at or above r and
                // ending on or after the last removed row, and pulls its end up: 5 to 20 becomes 5
                // to 17.
                m_oDba.ExecSql(ref sql);
                //参照行（r1为单行引用，r2为双行引用）引用范围往r1靠拢
                sql = string.Format("update wc_fm_pa set r2_pc=r2_pc-(r2_pc-{0}),flag=1 where sh_pc={1} and kk='{2}' and r1_pc<={3} and r2_pc>{3} and r2_pc<{4} and (flag is null or flag=0)", r, sh, kk, r, r - n);
                // The statement above cuts a range beginning at or above r and ending inside the
                // removed rows back to end at r: 5 to 12 becomes 5 to 10.
                m_oDba.ExecSql(ref sql);

                sql = string.Format("update wc_fm_pa set flag=0 where kk='{0}' and flag=1", kk);
                m_oDba.ExecSql(ref sql);
            }

            // r1_pa values other than "0" or ones starting with '+' or '-' are refreshed to the
            // new r1_pc across all sheets of kk.
            sql = string.Format("update wc_fm_pa set r1_pa=r1_pc where kk='{0}' and not (r1_pa like '0%' or r1_pa like '+%' or r1_pa like '-%')", kk);
            m_oDba.ExecSql(ref sql);
            // r2_pa follows the same rule, but null and empty values are also kept, so a reference
            // without a second corner stays without one.
            sql = string.Format("update wc_fm_pa set r2_pa=r2_pc where kk='{0}' and not (r2_pa like '0%' or r2_pa like '+%' or r2_pa like '-%' or r2_pa is null or r2_pa = '')", kk);
            m_oDba.ExecSql(ref sql);
        }

        /// <summary>
        /// 在sh中的c列插入n列
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="sh"></param>
        /// <param name="c"></param>
        /// <param name="n"></param>
        private void MoveFsByCol(string kk, int sh, int c, int n)
        {
            // Column counterpart of MoveFsByRow: renames formulas right of column c by n columns,
            // moves their reference rows with them, then adjusts c1_pc and c2_pc.
            string sql = "";
            string sql_ = "";
            kk = EscapeSql(kk);

            sql = string.Format(
            "select sh || '-' || r || '-' || (c+{0}) as newId,id as oldId from wc_fm where c>{1} and sh={2} and kk='{3}'",
            n, c, sh, kk
            );
            // The renaming uses the same flag guard as MoveFsByRow, for the same reason.
            using (IESRecordset rs = m_oDba.ExecQuery(sql))
            {
                if (!rs.eof)
                {
                    sql_ = "update wc_fm_pa set id='{0}',flag=1 where id='{1}' and kk='{2}' and (flag is null or flag=0)";
                    while (!rs.eof)
                    {
                        sql = string.Format(sql_, EscapeSql(rs.get_fieldsText("newId")), EscapeSql(rs.get_fieldsText("oldId")), kk);
                        m_oDba.ExecSql(ref sql);
                        rs.MoveNext();
                    }
                    sql = string.Format("update wc_fm_pa set flag=0 where kk='{0}' and flag=1", kk);
                    m_oDba.ExecSql(ref sql);
                }
            }
            sql = string.Format(
            "update wc_fm set id=sh || '-' || r || '-' || (c+{0}),c=c+{0} where c>{1} and sh={2} and kk='{3}'",
            n, c, sh, kk
            );
            // Formula rows are renamed after their references, as in MoveFsByRow.
            m_oDba.ExecSql(ref sql);

            //r1_pc及c1_pc，区别于r1和c1
            if (n > 0)
            {
                // On insertion, a reference starting right of c moves right by n.
                sql = string.Format("update wc_fm_pa set c1_pc=c1_pc+{0} where sh_pc={1} and kk='{2}' and c1_pc>{3}", n, sh, kk, c);
                m_oDba.ExecSql(ref sql);
                // A range end right of c moves; one ending exactly at c moves only when the range
                // spans several columns. Example c=4, n=1: 2 to 4 becomes 2 to 5, while a single
                // column 4 stays.
                sql = string.Format("update wc_fm_pa set c2_pc=c2_pc+{0} where sh_pc={1} and kk='{2}' and (c2_pc>{3} or (c1_pc<>c2_pc and c2_pc={3}))", n, sh, kk, c);
                m_oDba.ExecSql(ref sql);
            }
            else
            {
                // The deleted columns are c+1 .. c-n, and references starting after them move left
                // by -n. The first statement sets flag so the next one skips what it has moved.
                sql = string.Format("update wc_fm_pa set c1_pc=c1_pc+{0},c2_pc=c2_pc+{0},flag=1 where sh_pc={1} and kk='{2}' and c1_pc>{3} and (flag is null or flag=0)", n, sh, kk, c - n);
                // Example c=4, n=-2: the removed columns are 5 and 6, and a reference at 8 to 9
                // becomes 6 to 7.
                m_oDba.ExecSql(ref sql);
                //参照列（c1为单列引用，c2为双列引用）区域往上移
                sql = string.Format("update wc_fm_pa set c1_pc=c1_pc-(c1_pc-{0}),c2_pc=c2_pc+{1} where sh_pc={2} and kk='{3}' and c1_pc>{4} and c1_pc<={5} and c2_pc>{5} and (flag is null or flag=0)",
                    c + 1, n, sh, kk, c, c - n
                    );
                // The statement above handles a range starting inside the removed columns and
                // ending after them: it starts at c+1 and ends n earlier, so 5 to 9 becomes 5 to
                // 7.
                m_oDba.ExecSql(ref sql);
                // A range starting at or left of c and ending at or after the last removed column
                // loses those columns: 2 to 9 becomes 2 to 7.
                sql = string.Format("update wc_fm_pa set c2_pc=c2_pc+{0} where sh_pc={1} and kk='{2}' and c1_pc<={3} and c2_pc>{3} and c2_pc>={4}", n, sh, kk, c, c - n);
                m_oDba.ExecSql(ref sql);
                //参照列（c1为单列引用，c2为双列引用）引用范围往r1靠拢
                sql = string.Format("update wc_fm_pa set c2_pc=c2_pc-(c2_pc-{0}) where sh_pc={1} and kk='{2}' and c1_pc<={3} and c2_pc>{3} and c2_pc<{4}", c, sh, kk, c, c - n);
                m_oDba.ExecSql(ref sql);

                sql = string.Format("update wc_fm_pa set flag=0 where kk='{0}' and flag=1", kk);
                m_oDba.ExecSql(ref sql);
            }

            // Column markers are refreshed by the same rule as the row markers in MoveFsByRow.
            sql = string.Format("update wc_fm_pa set c1_pa=c1_pc where kk='{0}' and not (c1_pa like '0%' or c1_pa like '+%' or c1_pa like '-%')", kk);
            m_oDba.ExecSql(ref sql);
            sql = string.Format("update wc_fm_pa set c2_pa=c2_pc where kk='{0}' and not (c2_pa like '0%' or c2_pa like '+%' or c2_pa like '-%' or c2_pa is null or c2_pa = '')", kk);
            m_oDba.ExecSql(ref sql);
        }
        /// <summary>
        /// 在行或列的首部或尾部插入n，则把该行或列的数据复制到其它新增的行或列
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="sh"></param>
        /// <param name="baserc"></param>
        /// <param name="n"></param>
        /// <param name="insertAt"></param>
        private void CopyFs(string kk, int sh, int baserc, int n, string insertAt)
        {
            // After the move step has opened n empty rows or columns after baserc, copies every
            // formula on baserc, of any t, into each of them. Copy i goes to baserc+i+1, and its
            // same-sheet references move by the same amount on corners whose marker is "0" or
            // starts with '+' or '-'. Example: baserc 8, n 2, formula 1-8-3 with such a reference
            // on row 8 gives 1-9-3 and 1-10-3 referencing rows 9 and 10.
            int r, c;
            if (insertAt == "r")
            {
                r = baserc;
                c = 0;
            }
            else
            {
                r = 0;
                c = baserc;
            }
            // Passing 0 for the other axis leaves it unfiltered, and the empty t loads every type.
            List<ESWebFormula> fms = GetAllFs(kk, "", sh, r, c);//fms从数据库中获取
            if (fms == null || fms.Count == 0) return;
            List<ESWebFormula> fmsN = new List<ESWebFormula>();
            for (int i = 0; i < n; i++)
            {
                foreach (ESWebFormula fm in fms)
                {
                    // Each copy comes from Util.Clone of the loaded formula, and the offsets below
                    // are applied to fm1 and the pas it holds.
                    ESWebFormula fm1 = Util.Clone(fm);
                    if (insertAt == "r")
                    {
                        fm1.r += i + 1;
                    }
                    else
                    {
                        fm1.c += i + 1;
                    }
                    // The id is rebuilt after the move so it matches the new row or column.
                    fm1.id = joinId(fm1.sh, fm1.r, fm1.c);

                    foreach (ESWebFormulaPa pa in fm1.pas)
                    {
                        // Each reference row takes the copy's id, so it is inserted under the new
                        // cell.
                        pa.id = fm1.id;
                        // References to other sheets keep their coordinates.
                        if (pa.sh != sh) continue;
                        //行或列跟CopyFs指示的不一样就需要改引用
                        if (insertAt == "r")
                        {
                            // A corner with any other marker keeps its row.
                            if (pa.r1_pa == "0" || pa.r1_pa.StartsWith("+") || pa.r1_pa.StartsWith("-"))
                            {
                                pa.r1_pc += i + 1;
                            }
                            if (pa.r2_pa == "0" || pa.r2_pa.StartsWith("+") || pa.r2_pa.StartsWith("-"))
                            {
                                pa.r2_pc += i + 1;
                            }
                            // If only the first corner moved, the second is pulled up to it so the
                            // range never inverts.
                            if (pa.r2_pc < pa.r1_pc) pa.r2_pc = pa.r1_pc;
                        }
                        else
                        {
                            if (pa.c1_pa == "0" || pa.c1_pa.StartsWith("+") || pa.c1_pa.StartsWith("-"))
                            {
                                pa.c1_pc += i + 1;
                            }
                            if (pa.c2_pa == "0" || pa.c2_pa.StartsWith("+") || pa.c2_pa.StartsWith("-"))
                            {
                                pa.c2_pc += i + 1;
                            }
                            if (pa.c2_pc < pa.c1_pc) pa.c2_pc = pa.c1_pc;
                        }
                    }

                    fmsN.Add(fm1);
                }
            }
            // Formula2Db only inserts; the target cells hold no formulas because the move step has
            // just vacated them.
            Formula2Db(kk, fmsN);//fmsN写入数据库
        }

        //在行或列中间部分删除后，需要删除表达式中键的引用，行或列中间部分插入后，需要删除表达式中键的引用
        private void DeleteFs(string kk, int sh, string insertAt, int baserc, int n)
        {
            // Both statements bind kk, sh, baserc and baserc+n in that order, so one parameter set
            // serves both; the removed window is baserc+1 to baserc+n.
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetInt(1, "", sh);
            para.SetInt(2, "", baserc);
            para.SetInt(3, "", baserc + n);

            // References are deleted first because the exists subquery finds them through the
            // wc_fm rows that the second statement removes.
            string sql = "delete from wc_fm_pa where kk=?";
            sql += " and exists (select 1 from wc_fm where wc_fm_pa.id = wc_fm.id and wc_fm_pa.kk = wc_fm.kk and wc_fm_pa.t = wc_fm.t and wc_fm.sh=?";
            if (insertAt == "r")
            {
                sql += " and wc_fm.r>? and wc_fm.r<=?";
            }
            else
            {
                sql += " and wc_fm.c>? and wc_fm.c<=?";
            }
            sql += ")";
            m_oDba.ExecSql(ref sql, para);

            sql = "delete from wc_fm where kk=? and sh=?";
            if (insertAt == "r")
            {
                sql += " and r>? and r<=?";
            }
            else
            {
                sql += " and c>? and c<=?";
            }
            m_oDba.ExecSql(ref sql, para);
        }

        /// <summary>
        /// 数据验证公式的移动
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="sh"></param>
        /// <param name="baserc"></param>
        /// <param name="n"></param>
        /// <param name="insertAt"></param>
        private void MoveDv(string kk, int sh, int baserc, int n, string insertAt)
        {
            // Moves every validation after baserc by n along the chosen axis and rebuilds its id
            // in SQL; inserting 2 rows after row 10 turns a validation at 1-12-3 into 1-14-3.
            string updSql = "update wc_dvs set id=sh || '-' || (r+{0}) || '-' || (c+{1}),r=r+{0},c=c+{1} where {2}>{3} and sh={4} and kk='{5}'";
            int r, c;
            if (insertAt == "r")
            {
                r = n;
                c = 0;
            }
            else
            {
                r = 0;
                c = n;
            }
            // The axis column and kk are pasted into the text; only r or c is ever used.
            updSql = string.Format(updSql, r, c, insertAt == "r" ? "r" : "c", baserc, sh, EscapeSql(kk));
            m_oDba.ExecSql(ref updSql);
        }

        /// <summary>
        /// Copies validations on baserc into the n new rows or columns. getFs is false because
        /// their formulas sit on the same cells in wc_fm and are copied by CopyFs, which takes
        /// every type.
        /// </summary>
        private void CopyDv(string kk, int sh, int baserc, int n, string insertAt)
        {
            int r, c;
            if (insertAt == "r")
            {
                r = baserc;
                c = 0;
            }
            else
            {
                r = 0;
                c = baserc;
            }
            Dictionary<string, ESWebDv> dvs = GetAllDvs(kk, sh, r, c, false);
            if (dvs == null || dvs.Count == 0) return;
            List<ESWebDv> dvsN = new List<ESWebDv>();
            for (int i = 0; i < n; i++)
            {
                foreach (string dvKey in dvs.Keys)
                {
                    ESWebDv dv = Util.Clone(dvs[dvKey]);
                    if (insertAt == "r")
                    {
                        dv.r += i + 1;
                    }
                    else
                    {
                        dv.c += i + 1;
                    }
                    // The id is rebuilt after the move so it matches the new cell.
                    dv.id = joinId(dv.sh, dv.r, dv.c);
                    dvsN.Add(dv);
                }
            }
            Dv2Db(kk, dvsN);//dvsN写入数据库
        }

        private void DeleteDv(string kk, int sh, string insertAt, int baserc, int n)
        {
            // Deletes validations in baserc+1 to baserc+n on sheet sh.
            string sql = "delete from wc_dvs where kk=? and sh=?";
            if (insertAt == "r")
            {
                sql += " and r>? and r<=?";
            }
            else
            {
                sql += " and c>? and c<=?";
            }
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetInt(1, "", sh);
            para.SetInt(2, "", baserc);
            para.SetInt(3, "", baserc + n);

            m_oDba.ExecSql(ref sql, para);
        }

        /// <summary>
        /// Like MoveFsByRow for conditional formats: renames rule rows under the flag guard, then
        /// moves anchors after baserc by n and rebuilds their ids. Their formulas in wc_fm are
        /// moved by MoveFsByRow or MoveFsByCol.
        /// </summary>
        private void MoveFcs(string kk, int sh, int baserc, int n, string insertAt)
        {
            int r, c;
            if (insertAt == "r")
            {
                r = n;
                c = 0;
            }
            else
            {
                r = 0;
                c = n;
            }
            kk = EscapeSql(kk);
            string col = insertAt == "r" ? "r" : "c";

            string sql = string.Format(
                "select sh || '-' || (r+{0}) || '-' || (c+{1}) as newId,id as oldId from wc_fcs where {2}>{3} and sh={4} and kk='{5}'",
                r, c, col, baserc, sh, kk
                );
            using (IESRecordset rs = m_oDba.ExecQuery(sql))
            {
                if (!rs.eof)
                {
                    // flag=1 keeps a rule renamed to an id that is still an old id later in the
                    // cursor from being renamed twice.
                    string sql_ = "update wc_fcs_fc set id='{0}',flag=1 where id='{1}' and kk='{2}' and (flag is null or flag=0)";
                    while (!rs.eof)
                    {
                        sql = string.Format(sql_, EscapeSql(rs.get_fieldsText("newId")), EscapeSql(rs.get_fieldsText("oldId")), kk);
                        m_oDba.ExecSql(ref sql);
                        rs.MoveNext();
                    }
                    sql = string.Format("update wc_fcs_fc set flag=0 where kk='{0}' and flag=1", kk);
                    m_oDba.ExecSql(ref sql);
                }
            }
            sql = "update wc_fcs set id=sh || '-' || (r+{0}) || '-' || (c+{1}),r=r+{0},c=c+{1} where {2}>{3} and sh={4} and kk='{5}'";
            sql = string.Format(sql, r, c, col, baserc, sh, kk);
            m_oDba.ExecSql(ref sql);
        }

        /// <summary>
        /// Copies conditional formats anchored on baserc, with their rules, into the n new rows or
        /// columns; GetAllFcs loads rules even with getFs false, while rule formulas are copied by
        /// CopyFs.
        /// </summary>
        private void CopyFcs(string kk, int sh, int baserc, int n, string insertAt)
        {
            int r, c;
            if (insertAt == "r")
            {
                r = baserc;
                c = 0;
            }
            else
            {
                r = 0;
                c = baserc;
            }
            Dictionary<string, ESWebFmtCond> fcses = GetAllFcs(kk, sh, r, c, false);
            if (fcses == null || fcses.Count == 0) return;
            List<ESWebFmtCond> fcsesN = new List<ESWebFmtCond>();
            for (int i = 0; i < n; i++)
            {
                foreach (string fcsKey in fcses.Keys)
                {
                    ESWebFmtCond fcs = Util.Clone(fcses[fcsKey]);
                    if (insertAt == "r")
                    {
                        fcs.r += i + 1;
                    }
                    else
                    {
                        fcs.c += i + 1;
                    }
                    fcs.id = joinId(fcs.sh, fcs.r, fcs.c);

                    // Each rule takes the new id so it is inserted under the copied anchor.
                    foreach (ESWebFmtCondItem fcsi in fcs.fcs)
                    {
                        fcsi.id = fcs.id;
                    }
                    fcsesN.Add(fcs);
                }
            }
            Fcs2Db(kk, fcsesN);
        }

        private void DeleteFcs(string kk, int sh, string insertAt, int baserc, int n)
        {
            // Rules are deleted before anchors because the exists subquery joins through wc_fcs;
            // both statements share these four parameters in order.
            cESParams para = new cESParams();
            para.SetText(0, "", kk);
            para.SetInt(1, "", sh);
            para.SetInt(2, "", baserc);
            para.SetInt(3, "", baserc + n);

            string sql = "delete from wc_fcs_fc where kk=?";
            sql += " and exists (select 1 from wc_fcs where wc_fcs_fc.id = wc_fcs.id and wc_fcs_fc.kk = wc_fcs.kk and wc_fcs.sh=?";
            if (insertAt == "r")
            {
                sql += " and wc_fcs.r>? and wc_fcs.r<=?";
            }
            else
            {
                sql += " and wc_fcs.c>? and wc_fcs.c<=?";
            }
            sql += ")";
            m_oDba.ExecSql(ref sql, para);

            sql = "delete from wc_fcs where kk=? and sh=?";
            if (insertAt == "r")
            {
                sql += " and r>? and r<=?";
            }
            else
            {
                sql += " and c>? and c<=?";
            }
            m_oDba.ExecSql(ref sql, para);
        }

        /// <summary>
        /// 从数据库中读取的List，向数据库中回写替换
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="fs"></param>
        private void Formula2Db(string kk, List<ESWebFormula> fs)
        {
            // Inserts formulas and references exactly as held, keeping fm.i and each pa.t; nothing
            // is deleted first.
            if (fs == null || fs.Count == 0) return;
            cESParams para = new cESParams();
            cESParams para0 = new cESParams();

            foreach (ESWebFormula fm in fs)
            {
                para.SetText(0, "", kk);
                para.SetText(1, "", fm.id);
                para.SetInt(2, "", fm.t);
                para.SetInt(3, "", fm.sh);
                para.SetInt(4, "", fm.i);
                para.SetText(5, "", fm.txt);
                para.SetText(6, "", fm.txt1);
                para.SetInt(7, "", fm.r);
                para.SetInt(8, "", fm.c);
                para.SetInt(9, "", fm.deep);

                if (fm.pas != null && fm.pas.Count > 0)
                {
                    foreach (ESWebFormulaPa pa in fm.pas)
                    {
                        para0.SetText(0, "", kk);
                        para0.SetText(1, "", fm.id);
                        para0.SetInt(2, "", pa.t);
                        para0.SetInt(3, "", pa.sh);//sh_pc
                        para0.SetInt(4, "", pa.r1_pc);//r1_pc
                        para0.SetInt(5, "", pa.c1_pc);//c1_pc
                        para0.SetInt(6, "", pa.r2_pc);//r2_pc
                        para0.SetInt(7, "", pa.c2_pc);//c2_pc
                        para0.SetText(8, "", pa.r1_pa);
                        para0.SetText(9, "", pa.c1_pa);
                        para0.SetText(10, "", pa.r2_pa);
                        para0.SetText(11, "", pa.c2_pa);
                        para0.SetInt(12, "", pa.i);
                        para0.SetText(13, "", pa.txt);
                    }
                }
            }

            string sql = "insert into wc_fm(kk,id,t,sh,i,txt,txt1,r,c,deep)values(?,?,?,?,?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }
            sql = "insert into wc_fm_pa(kk,id,t,sh_pc,r1_pc,c1_pc,r2_pc,c2_pc,r1_pa,c1_pa,r2_pa,c2_pa,i,txt_pa)values(?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            if (para0.count > 0) { m_oDba.ExecSql(ref sql, para0); }
        }

        /// <summary>
        /// 数据验证从数据库中读取的List，向数据库中回写替换
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="dvs"></param>
        private void Dv2Db(string kk, List<ESWebDv> dvs)
        {
            // Inserts validations as held, without deleting existing rows.
            if (dvs == null || dvs.Count == 0) return;
            cESParams para = new cESParams();

            foreach (ESWebDv dv in dvs)
            {
                para.SetText(0, "", kk);
                para.SetText(1, "", dv.id);
                para.SetInt(2, "", dv.sh);
                para.SetInt(3, "", dv.r);
                para.SetInt(4, "", dv.c);
                para.SetInt(5, "", dv.t);
                para.SetInt(6, "", dv.op);
                para.SetText(7, "", dv.it);
                para.SetText(8, "", dv.im);
                para.SetInt(9, "", dv.as_);
                para.SetText(10, "", dv.et);
                para.SetText(11, "", dv.em);
                para.SetText(12, "", dv.ib);
                para.SetText(13, "", dv.si);
                para.SetText(14, "", dv.se);
                para.SetText(15, "", dv.ime);
            }

            string sql = "insert into wc_dvs(kk,id,sh,r,c,t,op,it,im,[as],et,em,ib,si,se,ime)values(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }
        }

        private void Fcs2Db(string kk, List<ESWebFmtCond> fcs)
        {
            // Inserts anchors and their rules; rule formulas are written by Formula2Db through
            // CopyFs.
            if (fcs == null || fcs.Count == 0) return;
            cESParams para = new cESParams();
            cESParams para1 = new cESParams();

            foreach (ESWebFmtCond folder in fcs)
            {
                para.SetText(0, "", kk);
                para.SetText(1, "", folder.id);
                para.SetInt(2, "", folder.sh);//rng.sh
                para.SetInt(3, "", folder.r);
                para.SetInt(4, "", folder.c);
                para.SetText(5, "", folder.xl);

                foreach (ESWebFmtCondItem fci in folder.fcs)
                {
                    para1.SetText(0, "", kk);
                    para1.SetText(1, "", folder.id);
                    para1.SetInt(2, "", fci.i);
                    para1.SetInt(3, "", fci.type);
                    para1.SetInt(4, "", fci.op);
                    para1.SetText(5, "", fci.xl);
                    para1.SetInt(6, "", fci.stopIfTrue);
                    para1.SetText(7, "", fci.t);
                    para1.SetText(8, "", fci.top);
                }
            }
            string sql = "insert into wc_fcs(kk,id,sh,r,c,xl)values(?,?,?,?,?,?)";
            if (para.count > 0) { m_oDba.ExecSql(ref sql, para); }
            sql = "insert into wc_fcs_fc(kk,id,i,type,op,xl,stopIfTrue,t,top)values(?,?,?,?,?,?,?,?,?)";
            if (para1.count > 0) { m_oDba.ExecSql(ref sql, para1); }
        }
        #region Recordset的实体化
        /// <summary>
        /// 无PC的ESWebFormulaPa的List
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private List<ESWebFormula> Rs2Fs(IESRecordset rs)
        {
            // Builds one ESWebFormula per row in query order without deduplication; references are
            // attached later by Rs2FsPa.
            List<ESWebFormula> formulas = new List<ESWebFormula>();
            while (!rs.eof)
            {
                ESWebFormula pa = new ESWebFormula();
                pa.id = rs.get_fieldsText("id", "");
                pa.t = rs.get_fieldsInt("t", 0);
                pa.i = rs.get_fieldsInt("i", 0);
                pa.txt = rs.get_fieldsText("txt", "");
                pa.txt1 = rs.get_fieldsText("txt1", "");
                pa.sh = rs.get_fieldsInt("sh", 0);
                pa.r = rs.get_fieldsInt("r", 0);
                pa.c = rs.get_fieldsInt("c", 0);
                pa.deep = rs.get_fieldsInt("deep", 0);
                formulas.Add(pa);
                rs.MoveNext();
            }
            return formulas;
        }
        /// <summary>
        /// 无PA的ESWebFormulaPa的List
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private void Rs2FsPa(IESRecordset rs, ref List<ESWebFormula> list)
        {
            // For each row the whole list is scanned, so the cost grows with rows times formulas;
            // a row whose id matches no formula is skipped.
            while (!rs.eof)
            {
                string id = rs.get_fieldsText("id", "");
                foreach (ESWebFormula w in list)
                {
                    if (w.id == id)
                    {
                        ESWebFormulaPa f = new ESWebFormulaPa();
                        f.id = rs.get_fieldsText("id", "");
                        f.t = rs.get_fieldsInt("t", 0);
                        f.sh = rs.get_fieldsInt("sh_pc", 0);
                        f.r1_pc = rs.get_fieldsInt("r1_pc", 0);
                        f.c1_pc = rs.get_fieldsInt("c1_pc", 0);
                        f.r2_pc = rs.get_fieldsInt("r2_pc", 0);
                        f.c2_pc = rs.get_fieldsInt("c2_pc", 0);
                        f.r1_pa = rs.get_fieldsText("r1_pa", "");
                        f.c1_pa = rs.get_fieldsText("c1_pa", "");
                        f.r2_pa = rs.get_fieldsText("r2_pa", "");
                        f.c2_pa = rs.get_fieldsText("c2_pa", "");
                        f.i = rs.get_fieldsInt("i", 0);
                        f.txt = rs.get_fieldsText("txt_pa", "");
                        w.pas.Add(f);
                    }
                }
                rs.MoveNext();
            }
        }
        /// <summary>
        /// 单个ESWebFormula
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private ESWebFormula Rs2ESWebFormula(IESRecordset rs)
        {
            // Reads only the row under the cursor; null when the query returned nothing.
            if (rs.eof) return null;
            return new ESWebFormula()
                {
                    id = rs.get_fieldsText("id", ""),
                    t = rs.get_fieldsInt("t", 0),
                    i = rs.get_fieldsInt("i", 0),
                    txt = rs.get_fieldsText("txt", ""),
                    txt1 = rs.get_fieldsText("txt1", ""),
                    sh = rs.get_fieldsInt("sh", 0),
                    r = rs.get_fieldsInt("r", 0),
                    c = rs.get_fieldsInt("c", 0),
                    deep = rs.get_fieldsInt("deep", 0)
                };
        }
        /// <summary>
        /// 单个ESWebFormula的PA
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private void Rs2ESWebFormulaPa(IESRecordset rs, ref ESWebFormula f)
        {
            // Appends every remaining row to f.pas without checking its id; the callers' queries
            // already select a single id and t.
            while (!rs.eof)
            {
                string id = rs.get_fieldsText("id", "");
                ESWebFormulaPa a = new ESWebFormulaPa();
                a.id = rs.get_fieldsText("id", "");
                a.t = rs.get_fieldsInt("t", 0);
                a.sh = rs.get_fieldsInt("sh_pc", 0);
                a.r1_pc = rs.get_fieldsInt("r1_pc", 0);
                a.c1_pc = rs.get_fieldsInt("c1_pc", 0);
                a.r2_pc = rs.get_fieldsInt("r2_pc", 0);
                a.c2_pc = rs.get_fieldsInt("c2_pc", 0);
                a.r1_pa = rs.get_fieldsText("r1_pa", "");
                a.c1_pa = rs.get_fieldsText("c1_pa", "");
                a.r2_pa = rs.get_fieldsText("r2_pa", "");
                a.c2_pa = rs.get_fieldsText("c2_pa", "");
                a.i = rs.get_fieldsInt("i", 0);
                a.txt = rs.get_fieldsText("txt_pa", "");
                f.pas.Add(a);
                rs.MoveNext();
            }
        }
        /// <summary>
        /// 无PC的ESWebFormula字典
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private Dictionary<string, ESWebFormula> Rs2ESWebFormulas(IESRecordset rs)
        {
            // The first row per id wins; later rows with the same id are skipped.
            Dictionary<string, ESWebFormula> d = new Dictionary<string, ESWebFormula>();
            if (rs.eof) return d;
            ESWebFormula f = null;
            while (!rs.eof)
            {
                string id = rs.get_fieldsText("id", "");
                if (d.ContainsKey(id))
                {
                    rs.MoveNext();
                    continue;
                }
                f = new ESWebFormula();
                f.id = rs.get_fieldsText("id", "");
                f.t = rs.get_fieldsInt("t", 0);
                f.txt = rs.get_fieldsText("txt", "");
                f.txt1 = rs.get_fieldsText("txt1", "");
                f.i = rs.get_fieldsInt("i", 0);
                f.sh = rs.get_fieldsInt("sh", 0);
                f.r = rs.get_fieldsInt("r", 0);
                f.c = rs.get_fieldsInt("c", 0);
                f.deep = rs.get_fieldsInt("deep", 0);
                d.Add(id, f);
                rs.MoveNext();
            }
            return d;
        }
        /// <summary>
        /// 无PA的ESWebFormulaPa的字典
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private void Rs2ESWebFormulaPa(IESRecordset rs, ref Dictionary<string, ESWebFormula> formulas)
        {
            // Adds each reference to the formula with the same id; unknown ids are skipped.
            while (!rs.eof)
            {
                string id = rs.get_fieldsText("id", "");
                if (!formulas.ContainsKey(id))
                {
                    rs.MoveNext();
                    continue;
                }
                ESWebFormula w = formulas[id];
                ESWebFormulaPa f = new ESWebFormulaPa();
                f.id = rs.get_fieldsText("id", "");
                f.t = rs.get_fieldsInt("t", 0);
                f.sh = rs.get_fieldsInt("sh_pc", 0);
                f.r1_pc = rs.get_fieldsInt("r1_pc", 0);
                f.c1_pc = rs.get_fieldsInt("c1_pc", 0);
                f.r2_pc = rs.get_fieldsInt("r2_pc", 0);
                f.c2_pc = rs.get_fieldsInt("c2_pc", 0);
                f.r1_pa = rs.get_fieldsText("r1_pa", "");
                f.c1_pa = rs.get_fieldsText("c1_pa", "");
                f.r2_pa = rs.get_fieldsText("r2_pa", "");
                f.c2_pa = rs.get_fieldsText("c2_pa", "");
                f.i = rs.get_fieldsInt("i", 0);
                f.txt = rs.get_fieldsText("txt_pa", "");
                w.pas.Add(f);
                rs.MoveNext();
            }
        }
        /// <summary>
        /// ESWebDv的字典
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private Dictionary<string, ESWebDv> Rs2ESWebDvs(IESRecordset rs)
        {
            // The first row per id wins, as in Rs2ESWebFormulas.
            Dictionary<string, ESWebDv> d = new Dictionary<string, ESWebDv>();
            if (rs.eof) return d;
            while (!rs.eof)
            {
                string id = rs.get_fieldsText("id", "");
                if (d.ContainsKey(id)) 
                {
                    rs.MoveNext();
                    continue;
                }
                ESWebDv f = new ESWebDv();
                f.id = id;
                f.sh = rs.get_fieldsInt("sh", 0);
                f.r = rs.get_fieldsInt("r", 0);
                f.c = rs.get_fieldsInt("c", 0);
                f.t = rs.get_fieldsInt("t", 0);
                f.op = rs.get_fieldsInt("op", 0);
                f.it = rs.get_fieldsText("it", "");
                f.im = rs.get_fieldsText("im", "");
                f.as_ = rs.get_fieldsInt("as", 0);
                f.et = rs.get_fieldsText("et", "");
                f.em = rs.get_fieldsText("em", "");
                f.ib = rs.get_fieldsText("ib", "");
                f.si = rs.get_fieldsText("si", "");
                f.se = rs.get_fieldsText("se", "");
                f.ime = rs.get_fieldsText("ime", "");
                d.Add(id, f);
                rs.MoveNext();
            }
            return d;
        }
        /// <summary>
        /// 单个ESWebDv
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private ESWebDv Rs2ESWebDv(IESRecordset rs)
        {
            // Reads only the row under the cursor; null when nothing matched.
            if (rs.eof) return null;
            return new ESWebDv()
            {
                id = rs.get_fieldsText("id", ""),
                sh = rs.get_fieldsInt("sh", 0),
                r = rs.get_fieldsInt("r", 0),
                c = rs.get_fieldsInt("c", 0),
                t = rs.get_fieldsInt("t", 0),
                op = rs.get_fieldsInt("op", 0),
                it = rs.get_fieldsText("it", ""),
                im = rs.get_fieldsText("im", ""),
                as_ = rs.get_fieldsInt("as", 0),
                et = rs.get_fieldsText("et", ""),
                em = rs.get_fieldsText("em", ""),
                ib = rs.get_fieldsText("ib", ""),
                si = rs.get_fieldsText("si", ""),
                se = rs.get_fieldsText("se", ""),
                ime = rs.get_fieldsText("ime", "")
            };
        }
        /// <summary>
        /// ESWebFmtCond的字典
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private Dictionary<string, ESWebFmtCond> Rs2ESWebFcs(IESRecordset rs)
        {
            // The first row per id wins; rules are attached later by GetAllFcs.
            Dictionary<string, ESWebFmtCond> d = new Dictionary<string, ESWebFmtCond>();
            if (rs.eof) return d;
            while (!rs.eof)
            {
                string id = rs.get_fieldsText("id", "");
                if (d.ContainsKey(id))
                {
                    rs.MoveNext();
                    continue;
                }
                ESWebFmtCond f = new ESWebFmtCond();
                f.id = id;
                f.sh = rs.get_fieldsInt("sh", 0);
                f.r = rs.get_fieldsInt("r", 0);
                f.c = rs.get_fieldsInt("c", 0);
                f.xl = rs.get_fieldsText("xl", "");
                d.Add(id, f);
                rs.MoveNext();
            }
            return d;
        }
        /// <summary>
        /// 单个ESWebFmtCondItem
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        private ESWebFmtCondItem Rs2ESWebFcsItem(IESRecordset rs)
        {
            // Reads only the row under the cursor; null at the end.
            if (rs.eof) return null;
            return new ESWebFmtCondItem
            {
                id = rs.get_fieldsText("id", ""),
                i = rs.get_fieldsInt("i", 0),
                type = rs.get_fieldsInt("type", 0),
                op = rs.get_fieldsInt("op", 0),
                xl = rs.get_fieldsText("xl", ""),
                stopIfTrue = rs.get_fieldsInt("stopIfTrue", 0),
                t = rs.get_fieldsText("t", ""),
                top = rs.get_fieldsText("top", "")
            };
        }
        #endregion

        #region 伸缩相关接口
        /// <summary>
        /// 按指定插入或删除第一行(第一列)的话，会同时更新相关xml部分中的"r1n/r2n/r1/r2"或"c1n/c2n/c1/c2"属性
        /// 按指定插入或删除第二行(第二列)的话，会同时更新相关xml部分中的"r1/r2"或"c1/c2"属性，对于原生成的规则
        /// 相关xml包括：cs/cssh注意oCsNode[@i = nInsertAt]中c和fc，charts中caption和item
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="tpXml"></param>
        /// <param name="tId">对应的t</param>
        /// <param name="lockAreaXml"></param>
        /// <param name="printProp"></param>
        /// <param name="insertRowNum"></param>
        /// <param name="insertAt"></param>
        /// <param name="insertBase"></param>
        /// <param name="deleteAt"></param>
        /// <param name="belowLastRow"></param>
        /// <param name="sD"></param>
        /// <returns></returns>
        public bool ExpandTableForWeb(string kk,ref string tpXml, int tId, ref string lockAreaXml, ref string printProp,
            int insertRowNum, string insertAt, ref int insertBase, int deleteAt, bool belowLastRow = false, string sD = "")
        {
            // Parses the template, optional lock-area, print-property and data XML, lets
            // ExpandTable0 shift everything by insertRowNum rows or columns, and writes the
            // changed XML back through the ref strings. Database updates made by ExpandTable0
            // share this transaction, so an exception rolls them back while the ref strings keep
            // their input values.
            try
            {
                this.m_oDba.BeginTrans();

                XmlDocument mDoc = new XmlDocument();
                // All four documents are loaded into the same XmlDocument; each LoadXml replaces
                // its content, and the elements taken earlier stay usable as detached nodes whose
                // OuterXml is read at the end.
                mDoc.LoadXml(tpXml);

                XmlElement tpRoot = mDoc.DocumentElement;
                // tId selects the t element by its i attribute; a missing one leaves tNode null
                // and makes ExpandTable0 throw.
                XmlElement tNode = (XmlElement)(tpRoot.SelectSingleNode("ts/t[@i=" + tId.ToString() + "]"));
                XmlElement lockAreaRoot = null;
                XmlElement printPropRoot = null;

                // Both "*" and an empty string mean there is no lock area to update.
                if (!string.IsNullOrEmpty(lockAreaXml) && lockAreaXml != "*")
                {
                    mDoc.LoadXml(lockAreaXml);
                    lockAreaRoot = mDoc.DocumentElement;
                }
                if (!string.IsNullOrEmpty(printProp))
                {
                    mDoc.LoadXml(printProp);
                    printPropRoot = mDoc.DocumentElement;
                }
                XmlElement Dnode;
                if (!string.IsNullOrEmpty(sD))
                {
                    mDoc.LoadXml(sD);
                    Dnode = mDoc.DocumentElement;
                }
                else
                {
                    // Without sD an empty d element is passed, so merge-range splitting finds no
                    // data cells.
                    Dnode = mDoc.CreateElement("d");
                }

                // useForPrint is false here, so ExpandTable0 always goes on to charts and the
                // database.
                bool useForPrint = false;

                bool res = ExpandTable0(kk, ref tpRoot, ref tNode, ref lockAreaRoot, ref printPropRoot, insertRowNum, insertAt, ref insertBase, deleteAt, belowLastRow, useForPrint, Dnode);

                // The XML is written back only after ExpandTable0 succeeds.
                tpXml = tpRoot.OuterXml;
                if (lockAreaRoot != null) lockAreaXml = lockAreaRoot.OuterXml;
                if (printPropRoot != null) printProp = printPropRoot.OuterXml;

                this.m_oDba.CommitTrans();
                return res;
            }
            catch (System.Exception ex)
            {
                // The rollback undoes every database change of this resize before the exception is
                // passed on.
                this.m_oDba.RollbackTrans();
                throw ex;
            }
        }

        /// <summary>
        /// Works out the insertion base, extends the target t node, shifts or stretches other t and
        /// f ranges, lock areas, row heights or column widths, cs ranges, print properties and
        /// chart ranges on the same sheet, then updates formula, conditional-format and validation
        /// rows. insertAt is "r" or "c" and selects attribute names such as r1 and r2 or c1 and c2;
        /// a negative insertRowNum removes rows or columns.
        /// </summary>
        private bool ExpandTable0(string kk, ref XmlElement tpRoot, ref XmlElement tNode, ref XmlElement lockAreaRoot, ref XmlElement printProp, int insertRowNum, string insertAt, ref int insertBase, int deleteAt, bool belowLastRow = false, bool useForPrint = false, XmlElement DNode = null)
        {
            try
            {
                XmlNodeList ts1;
                XmlElement t1;
                XmlElement tB;
                int iOldR1;
                int iOldR2;
                int iTid;
                int iInsertBase;
                int iInsertAt;

                // iInsertAt first holds the hm value compared in the child loop below, 2 for rows
                // and 1 for columns; later it is reused for the database base.
                if (insertAt == "r") { iInsertAt = 2; } else { iInsertAt = 1; }
                //获取t（这个也就是ts/t的那个t节点）的r1、r2(列效是c1、c2)
                if (tNode.GetAttribute("s") == "3")
                {//i 在ts[i="2"] 中的s="3"，则需要取f[@hm = 0]
                    // For an s="3" node the range comes from its f child with hm=0, which must
                    // exist.
                    iOldR1 = int.Parse(tNode.SelectSingleNode("f[@hm=0]").Attributes.GetNamedItem(insertAt + "1").InnerText);
                    iOldR2 = int.Parse(tNode.SelectSingleNode("f[@hm=0]").Attributes.GetNamedItem(insertAt + "2").InnerText);
                }
                else
                {
                    iOldR1 = int.Parse(tNode.GetAttribute(insertAt + "1"));
                    iOldR2 = int.Parse(tNode.GetAttribute(insertAt + "2"));
                }

                iTid = int.Parse(tNode.GetAttribute("i"));//注意insertBase是不大于第一点的值

                //获取插入点的位置
                if (insertBase <= 0)
                {
                    // With no base given, a deletion starts just after the range's first row and
                    // an insertion just before its last row. Example: range 44 to 45 with 3
                    // inserted rows gives base 44.
                    if (insertRowNum < 0) { iInsertBase = int.Parse(tNode.GetAttribute(insertAt + "1")) + 1; }
                    else { iInsertBase = int.Parse(tNode.GetAttribute(insertAt + "2")) - 1; }
                }
                else
                {
                    // A given insertBase is reduced by one, since every later test acts on what
                    // lies strictly after the base.
                    iInsertBase = insertBase - 1;
                }

                /*
                 * 在中间部位插行
                 * 跟excel不一致的地方，excel操作在选择好区域后插入的行实际上是留空的行，
                 * 我的处理是选择了的区块向下递延
                 * 举例：
                 *     一般的合并数据表区域默认设置44-45，
                 *     但是实际上填充数据的允许是可以很多行的，而且隔行插入行后，
                 *     我希望还保持区域默认的格式要求，
                 *     如果按excel操作，则中间插入的行的格式样式按44-45的样式要求，跟44-45的是一样的
                 */
                if (iOldR1 > iInsertBase)
                {
                    // A base above the range's first row is moved to just after it, so the first
                    // row is never shifted away. Example: range 44 to 45 with base 40 gives base
                    // 45.
                    iInsertBase = iOldR1 + 1;
                }

                // sh is kept as a string because it is pasted into the XPath predicates below.
                string sh = tNode.GetAttribute("sh");

                //分析tSNode
                XmlElement tB0 = tNode;
                int m;
                // The target's end always grows by insertRowNum, from 45 to 48 in the example,
                // whatever the base.
                m = int.Parse(tNode.GetAttribute(insertAt + "2")) + insertRowNum;
                tB0.SetAttribute(insertAt + "2", m.ToString());
                //解析t
                for (int i = 0; i < tNode.ChildNodes.Count; i++)
                {
                    tB = (XmlElement)(tNode.ChildNodes[i]);
                    // Children whose hm differs from iInsertAt only grow at their end.
                    if (tB.GetAttribute("hm") != iInsertAt.ToString())
                    {
                        tB.SetAttribute(insertAt + "2", (int.Parse(tB.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                    }
                    else
                    {//当是指示区域时，原生成规则为，如果node.s == "4"，且nsc.n1 > oldR2 - 1，那么node要向下移动(insertRowNum)行
                        //原生成规则：
                        if (tNode.GetAttribute("s") == "4")
                        {
                            // This test uses the caller's insertBase, not iInsertBase; indicator
                            // areas of an s="4" node beyond it move as a whole.
                            if (int.Parse(tB.GetAttribute(insertAt + "1")) > insertBase)
                            {
                                tB.SetAttribute(insertAt + "1", (int.Parse(tB.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                                tB.SetAttribute(insertAt + "2", (int.Parse(tB.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                            }
                        }
                    }
                }

                //同一sh中iOldR1及下的区域下移
                ts1 = tpRoot.SelectNodes("ts/t[@i!='" + iTid + "' and @sh = '" + sh + "' and @" + insertAt + "1 > " + iInsertBase + "]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    // Other t ranges of this sheet starting after the base move whole: with base
                    // 44 and 3 rows, 50 to 60 becomes 53 to 63.
                    t1.SetAttribute(insertAt + "1", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }
                //同一sh中包含iOldR1的区域r2伸缩
                ts1 = tpRoot.SelectNodes("ts/t[@i!='" + iTid + "' and @sh = '" + sh + "' and (@" + insertAt + "1<=" + iInsertBase + " and @" + insertAt + "2>" + iInsertBase + ")]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    // A range that contains the base and ends after it grows at its end: 40 to 46
                    // becomes 40 to 49, while one ending exactly at the base, 40 to 44, is
                    // untouched.
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }

                //f
                //同一sh中iOldR1及下的区域下移
                ts1 = tpRoot.SelectNodes("ts/t/f[../@i!='" + iTid + "' and @sh='" + sh + "' and @" + insertAt + "1>" + iInsertBase + "]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    // The f children of other t nodes follow the same two rules as their parents.
                    t1.SetAttribute(insertAt + "1", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }
                //同一sh中包含iInsertBase的区域r2伸缩
                ts1 = tpRoot.SelectNodes("ts/t/f[../@i!='" + iTid + "' and @sh='" + sh + "' and (@" + insertAt + "1<=" + iInsertBase + " and @" + insertAt + "2>" + iInsertBase + ")]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }

                //处理lockArea
                if (lockAreaRoot != null)
                {
                    int LockBase;
                    // When belowLastRow is set and the given base equals the old last row, lock
                    // cells shift from that row instead of from iInsertBase.
                    if (belowLastRow && insertBase == iOldR2) LockBase = iOldR2; else LockBase = iInsertBase;

                    ts1 = lockAreaRoot.SelectNodes("sh/cell[../@i=" + sh + " and @" + insertAt + "1>" + LockBase + "]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        // Cells starting after the base move their first row.
                        t1.SetAttribute(insertAt + "1", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    }
                    ts1 = lockAreaRoot.SelectNodes("sh/cell[../@i=" + sh + " and @" + insertAt + "2>=" + LockBase + "]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        // Ends at or after the base grow, so a cell ending on the base row
                        // stretches over the new rows, unlike the t ranges above.
                        t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                    }
                    ts1 = lockAreaRoot.SelectNodes("sh/cell[../@i=" + sh + " and @" + insertAt + "1=" + LockBase + " and not(@" + insertAt + "2)]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        // A single-row lock cell on the base gets an end n rows further, which
                        // turns it into a range.
                        t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    }
                }
                //处理默认格式数据
                XmlElement bkSh = (XmlElement)tpRoot.SelectSingleNode("WebContent/bk/sh[@i='" + sh + "']");
                // rn or cn holds the sheet's row or column count and changes by insertRowNum; the
                // bk sh element for the sheet must exist.
                m = int.Parse(bkSh.GetAttribute(insertAt + "n")) + insertRowNum;
                bkSh.SetAttribute(insertAt + "n", m.ToString());

                if (insertAt == "r")
                {//row
                    ts1 = bkSh.SelectNodes("att/rows/rowheight/row[@r1>" + iInsertBase + "]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        // Row height entries move start and end separately, each when it lies
                        // after the base.
                        m = int.Parse(t1.GetAttribute("r1")) + insertRowNum;
                        t1.SetAttribute("r1", m.ToString());
                    }
                    ts1 = bkSh.SelectNodes("att/rows/rowheight/row[@r2>" + iInsertBase + "]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        m = int.Parse(t1.GetAttribute("r2")) + insertRowNum;
                        t1.SetAttribute("r2", m.ToString());
                    }

                    t1 = (XmlElement)bkSh.SelectSingleNode("att/rows[@useStandardHeight]");
                    if (t1 != null)
                    {
                        if (!string.IsNullOrEmpty(t1.GetAttribute("useStandardHeight")))
                        {
                            List<int> rs = new List<int>();
                            // useStandardHeight is a comma list of row numbers rebuilt in order.
                            // Rows before the base stay; the base row on insertion expands to
                            // itself plus the n rows after it and on deletion is dropped; later
                            // rows shift by n and are kept only if they do not land before the
                            // base. Example: "3,44,50" with base 44 and 2 inserted rows gives
                            // "3,44,45,46,52".
                            foreach (int r in t1.GetAttribute("useStandardHeight").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select<string, int>(t => { return int.Parse(t); }))
                            {
                                if (r < iInsertBase)
                                {
                                    rs.Add(r);//原样
                                    continue;
                                }
                                else if (r == iInsertBase)
                                {
                                    if (insertRowNum >= 0)
                                    {
                                        for (int rr = 0; rr <= insertRowNum; rr++) rs.Add(r + rr);
                                    }
                                    continue;
                                }
                                else if (r > iInsertBase)
                                {
                                    if (r + insertRowNum >= iInsertBase)
                                    {
                                        rs.Add(r + insertRowNum);
                                    }
                                    continue;
                                }
                            }
                            t1.SetAttribute("useStandardHeight", string.Join(",", rs));
                        }
                    }
                }
                else if (insertAt == "c")
                {//col
                    // Column widths follow the same start and end rule; there is no standard-width
                    // list for columns.
                    ts1 = bkSh.SelectNodes("att/cols/colwidth/col[@c1>" + iInsertBase + "]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        m = int.Parse(t1.GetAttribute("c1")) + insertRowNum;
                        t1.SetAttribute("c1", m.ToString());
                    }
                    ts1 = bkSh.SelectNodes("att/cols/colwidth/col[@c2>" + iInsertBase + "]");
                    for (int i = 0; i < ts1.Count; i++)
                    {
                        t1 = (XmlElement)ts1.Item(i);
                        m = int.Parse(t1.GetAttribute("c2")) + insertRowNum;
                        t1.SetAttribute("c2", m.ToString());
                    }
                }


                //处理cs，同时dvsall等涉及引用内部区域也是走到这段代码中来了
                //规则：插入区域或在单元格处理
                XmlElement oCsNode = (XmlElement)tpRoot.SelectSingleNode("WebContent/cs/cssh[@i=" + sh + "]");
                // cs ranges of this sheet are handled by ExpandTable0_cs with iInsertBase as its
                // base.
                if (oCsNode != null) ExpandTable0_cs(oCsNode, insertAt, sh, iInsertBase, insertRowNum, ref tpRoot, ref DNode);


                //处理printProp
                if (printProp != null)
                {
                    t1 = (XmlElement)printProp.SelectSingleNode("RT/Sheet[@sh=" + sh + "]");
                    if (t1 != null)
                    {
                        // Print properties of this sheet go through ExpandTable0_print with the
                        // same base.
                        ExpandTable0_print(t1, insertAt, sh, iInsertBase, insertRowNum);
                    }
                }

                // A print-only pass stops here, before charts and the database.
                if (useForPrint) return true;

                //处理charts
                XmlElement chartsNode = (XmlElement)tpRoot.SelectSingleNode("WebContent/charts");
                // chartsNode must exist; captions after the base move only their first row or
                // column.
                ts1 = chartsNode.SelectNodes(".//caption[@sheet=" + sh + " and @" + insertAt + "1>" + iInsertBase + "]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    t1.SetAttribute(insertAt + "1", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                }

                // Chart items after the base move both ends.
                ts1 = chartsNode.SelectNodes(".//item[@sheet=" + sh + " and @" + insertAt + "1>" + iInsertBase + "]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    t1.SetAttribute(insertAt + "1", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }
                // Items spanning the base grow at the end; before that, the first of them sets ins
                // on the element four levels up to 1 + n/(r2 - r1), so 40 to 50 with 5 new rows
                // gives 1.5. The selection needs r2 above r1, so the division never sees zero.
                ts1 = chartsNode.SelectNodes(".//item[@sheet=" + sh + " and (@" + insertAt + "1<=" + iInsertBase + " and @" + insertAt + "2>" + iInsertBase + ")]");
                if (ts1.Count > 0)
                {
                    t1 = (XmlElement)ts1.Item(0);
                    double ins = 1.0d + (double)insertRowNum / (double)(int.Parse(t1.GetAttribute(insertAt + "2")) - int.Parse(t1.GetAttribute(insertAt + "1")));
                    t1 = (XmlElement)(t1.ParentNode.ParentNode.ParentNode.ParentNode);
                    t1.SetAttribute("ins", ins.ToString());
                }
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }

                //处理wc_fm表及wc_dvs表
                if (insertRowNum < 0)
                {
                    // For deletions the database base comes from deleteAt-1, for insertions from
                    // iInsertBase; the helpers act on rows strictly after it.
                    iInsertAt = deleteAt - 1;//不过在ExpandTable0_formula中如果n>0，则用不到这里的值
                }
                else
                {
                    iInsertAt = iInsertBase;
                }

                // All three run the same delete, move, copy sequence on their own tables within
                // the caller's transaction.
                this.ExpandTable0_formula(kk, insertAt, int.Parse(sh), iInsertAt, insertRowNum);
                this.ExpandTable0_formatCon(kk, insertAt, int.Parse(sh), iInsertAt, insertRowNum);
                this.ExpandTable0_formulaDataValidation(kk, insertAt, int.Parse(sh), iInsertAt, insertRowNum);

                // The computed base is handed back to the caller.
                insertBase = iInsertBase;
                return true;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 根据指定插入或删除第一行(第一列)的话，会同时更新相关表中的型的值，对于原生成的规则
        /// 相关表包括：wc_dvs
        /// </summary>
        /// <param name="kk">计算模型key</param>
        /// <param name="insertAt">插入方式：列/行</param>
        /// <param name="sh">sh编号</param>
        /// <param name="baserc">要处理的区域起始行</param>
        /// <param name="insertRowNum">插入行数</param>
        private void ExpandTable0_formulaDataValidation(string kk, string insertAt, int sh, int baserc, int insertRowNum)
        {
            //n<0则批居删除
            if (insertRowNum < 0) { DeleteDv(kk, sh, insertAt, baserc, -insertRowNum); }
            //z整体下移或上移
            MoveDv(kk, sh, baserc, insertRowNum, insertAt);
            // Deletion runs before the move, so survivors beyond the window move up into the freed
            // cells; on insertion the move first opens baserc+1 to baserc+n and the copy then
            // fills them from baserc.
            if (insertRowNum > 0) { CopyDv(kk, sh, baserc, insertRowNum, insertAt); }
        }

        /// <summary>
        /// 根据指定插入或删除第一行(第一列)的话，会同时更新相关表中的行或列的值，对于原生成的规则
        /// 相关表包括：wc_fcs、wc_fcs_fc
        /// </summary>
        /// <param name="kk">计算模型key</param>
        /// <param name="insertAt">插入方式：列/行</param>
        /// <param name="sh">sh编号</param>
        /// <param name="baserc">要处理的区域起始行</param>
        /// <param name="insertRowNum">插入行数</param>
        private void ExpandTable0_formatCon(string kk, string insertAt, int sh, int baserc, int insertRowNum)
        {
            //n<0则批居删除
            if (insertRowNum < 0) { DeleteFcs(kk, sh, insertAt, baserc, -insertRowNum); }
            //z整体下移或上移
            MoveFcs(kk, sh, baserc, insertRowNum, insertAt);
            // Same order for conditional formats: DeleteFcs, MoveFcs, then CopyFcs on insertion.
            if (insertRowNum > 0) { CopyFcs(kk, sh, baserc, insertRowNum, insertAt); }
        }

        /// <summary>
        /// 根据指定插入或删除第一行(第一列)的话，会同时更新相关表中的行或列的值，对于原生成的规则
        /// 相关表包括：wc_fm、wc_fm_pa
        /// </summary>
        /// <param name="kk">计算模型key</param>
        /// <param name="insertAt">插入方式：列/行</param>
        /// <param name="sh">sh编号</param>
        /// <param name="baserc">要处理的区域起始行</param>
        /// <param name="insertRowNum">插入行数</param>
        private void ExpandTable0_formula(string kk, string insertAt, int sh, int baserc, int insertRowNum)
        {
            //n<0则批居删除
            if (insertRowNum < 0) { DeleteFs(kk, sh, insertAt, baserc, -insertRowNum); }
            //z整体下移或上移
            if (insertAt == "r") { MoveFsByRow(kk, sh, baserc, insertRowNum); } else { MoveFsByCol(kk, sh, baserc, insertRowNum); }
            // For formulas the move is split by axis; MoveFsByRow and MoveFsByCol also fix
            // reference ranges that cross the base, which DeleteFs leaves alone.
            if (insertRowNum > 0) { CopyFs(kk, sh, baserc, insertRowNum, insertAt); }
        }

        /// <summary>
        /// 根据指定插入或删除第一行(第一列)的话，会同时更新相关xml部分中的"r1n/r2n/r1/r2"或"c1n/c2n/c1/c2"属性
        /// 按指定插入或删除第二行(第二列)的话，会同时更新相关xml部分中的"r1/r2"或"c1/c2"属性
        /// </summary>
        /// <param name="propNode">库文档中的格式信息</param>
        /// <param name="insertAt">伸缩方向</param>
        /// <param name="sh">sh编</param>
        /// <param name="iOldR2">要处理的区域起始行</param>
        /// <param name="insertRowNum">伸缩数量</param>
        private void ExpandTable0_print(XmlNode propNode, string insertAt, string sh, int iOldR2, int insertRowNum)
        {
            // On insertion, Props starting at or after the base move whole and multi-row Props
            // spanning it grow. On deletion, Props lying in the removed window are dropped and the
            // rest are adjusted by delRc_procNode in three groups.
            XmlNodeList ts1;

            //区域整体下移
            if (insertRowNum > 0)
            {
                // This uses >=, so a Prop starting on the base moves too, unlike cs entries, which
                // move only when they start after it.
                ts1 = propNode.SelectNodes("Prop[@" + insertAt + "1>=" + iOldR2.ToString() + "]");
                XmlElement t1;
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    t1.SetAttribute(insertAt + "1", (int.Parse(t1.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    if (t1.Attributes.GetNamedItem(insertAt + "2") != null)
                        t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }
                // Only a Prop whose start and end differ grows; a single-row Prop on the base
                // moved above.
                ts1 = propNode.SelectNodes("Prop[(@" + insertAt + "1<=" + iOldR2.ToString() + " and @" + insertAt + "2>=" + iOldR2.ToString() + ") and @" + insertAt + "1!=@" + insertAt + "2]");
                for (int i = 0; i < ts1.Count; i++)
                {
                    t1 = (XmlElement)ts1.Item(i);
                    t1.SetAttribute(insertAt + "2", (int.Parse(t1.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }
                return;
            }
            // From here n is the count of removed rows or columns.
            insertRowNum = System.Math.Abs(insertRowNum);
            // Removes Props lying in base to base+n-1, or starting there with no end. Example:
            // base 10 and n 3 cover rows 10, 11 and 12.
            ts1 = propNode.SelectNodes("Prop[@" + insertAt + "1>=" + iOldR2.ToString() + " and @" + insertAt + "1<" + (iOldR2 + insertRowNum).ToString() + " and (not(@" + insertAt + "2) or @" + insertAt + "2>=" + iOldR2.ToString() + " and @" + insertAt + "2<" + (iOldR2 + insertRowNum).ToString() + " ) ]");
            for (int i = 0; i < ts1.Count; i++) propNode.RemoveChild(ts1.Item(i));
            //原生成规则的判断——格式属性可能是在一行上，尽管有1行的删除，那么引用该区域的取值公式可能就变成了跨行了，所以要跟着相应调整
            ts1 = propNode.SelectNodes("Prop[@" + insertAt + "1<" + iOldR2.ToString() + " and @" + insertAt + "2>=" + iOldR2.ToString() + "]");
            // Props starting before the base and reaching it are shortened with the up rule.
            if (ts1.Count > 0) delRc_procNode(ts1, insertAt, iOldR2, insertRowNum, "up");

            //对中间行删除处理（跟excel处理不一致的地方），为实现区块本身的上移
            ts1 = propNode.SelectNodes("Prop[@" + insertAt + "1>=" + iOldR2.ToString() + "and @" + insertAt + "1<" + (iOldR2 + insertRowNum).ToString() + " and @" + insertAt + "2>=" + (iOldR2 + insertRowNum).ToString() + "]");
            // Props starting inside the window and ending after it use the middle rule.
            if (ts1.Count > 0) delRc_procNode(ts1, insertAt, iOldR2, insertRowNum, "middle");

            //表单头向上移动
            ts1 = propNode.SelectNodes("Prop[@" + insertAt + "1>=" + (iOldR2 + insertRowNum).ToString() + "]");
            // Props starting after the window move up with the down rule.
            if (ts1.Count > 0) delRc_procNode(ts1, insertAt, iOldR2, insertRowNum, "down");
        }

        /// <summary>
        /// 根据指定插入或删除第一行(第一列)的话，会同时更新相关xml部分中的"r1n/r2n/r1/r2"或"c1n/c2n/c1/c2"属性
        /// 按指定插入或删除第二行(第二列)的话，会同时更新相关xml部分中的"r1/r2"或"c1/c2"属性，对于原生成的规则
        /// 相关xml包括：cs/cssh注意oCsNode[@i = nInsertAt]中c和fc，charts中caption和item
        /// </summary>
        /// <param name="oCsNode"></param>
        /// <param name="insertAt"></param>
        /// <param name="sh"></param>
        /// <param name="oldR2"></param>
        /// <param name="insertRowNum"></param>
        /// <param name="tpNode">模板库文档</param>
        /// <param name="DNode"></param>
        private void ExpandTable0_cs(XmlNode oCsNode, string insertAt, string sh, int oldR2, int insertRowNum, ref XmlElement tpNode, ref XmlElement DNode)
        {
            // Same structure as ExpandTable0_print for cs c entries. Insertion also copies a
            // single-cell entry on the base into each new row, and a stretched entry with inf may
            // be re-split by ExpandTable0_mergeRng.
            XmlNodeList nl;
            XmlElement tempEle, t;
            int k;

            //区域整体下移
            if (insertRowNum > 0)
            {
                // Entries starting strictly after the base move whole.
                nl = oCsNode.SelectNodes("c[@" + insertAt + "1>" + oldR2.ToString() + "]");
                for (k = 0; k < nl.Count; k++)
                {
                    t = (XmlElement)nl.Item(k);
                    t.SetAttribute(insertAt + "1", (int.Parse(t.GetAttribute(insertAt + "1")) + insertRowNum).ToString());
                    if (nl.Item(k).Attributes.GetNamedItem(insertAt + "2") != null)
                        t.SetAttribute(insertAt + "2", (int.Parse(t.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                }
                // A single-cell entry on the base gets n clones at base+1 to base+n; they are
                // appended after the first step, so they are not shifted again.
                nl = oCsNode.SelectNodes("c[@" + insertAt + "1=" + oldR2.ToString() + " and not(@" + insertAt + "2) ]");
                for (k = 0; k < nl.Count; k++)
                {
                    t = (XmlElement)nl.Item(k);
                    for (int kk = 1; kk <= insertRowNum; kk++)
                    {
                        tempEle = (XmlElement)(nl.Item(k).CloneNode(true));
                        oCsNode.AppendChild(tempEle);
                        tempEle.SetAttribute(insertAt + "1", (int.Parse(tempEle.GetAttribute(insertAt + "1")) + kk).ToString());
                        if (tempEle.Attributes.GetNamedItem(insertAt + "2".ToString()) != null)
                            tempEle.SetAttribute(insertAt + "2", (int.Parse(tempEle.GetAttribute(insertAt + "2")) + kk).ToString());
                    }
                }
                // Entries spanning the base with differing ends grow; one carrying inf is then
                // re-split from DNode data.
                nl = oCsNode.SelectNodes("c[(@" + insertAt + "1<=" + oldR2.ToString() + " and @" + insertAt + "2>=" + oldR2.ToString() + ") and @" + insertAt + "1!=@" + insertAt + "2]");
                for (k = 0; k < nl.Count; k++)
                {
                    t = (XmlElement)nl.Item(k);
                    t.SetAttribute(insertAt + "2", (int.Parse(t.GetAttribute(insertAt + "2")) + insertRowNum).ToString());
                    if (nl.Item(k).Attributes.GetNamedItem("inf") != null && DNode != null)
                    {
                        //在中间位置插入行，原excel操作不一样，即cs中c节点下拉扩展类型的操作跟正常合并不一致，我是正常要求的，要做相关
                        ExpandTable0_mergeRng(nl.Item(k), tpNode, DNode, insertAt);
                    }
                }
                return;
            }
            // From here n is the count of removed rows or columns.
            insertRowNum = System.Math.Abs(insertRowNum);

            //原有行中的格式属性删掉
            nl = oCsNode.SelectNodes("c[@" + insertAt + "1>=" + oldR2.ToString() + " and @" + insertAt + "1<" + (oldR2 + insertRowNum).ToString() + " and (not(@" + insertAt + "2) or @" + insertAt + "2>=" + oldR2.ToString() + " and @" + insertAt + "2<" + (oldR2 + insertRowNum).ToString() + " ) ]");
            // Entries lying in base to base+n-1 are removed, as in ExpandTable0_print.
            if (nl.Count > 0)
            {
                for (k = 0; k < nl.Count; k++)
                {
                    oCsNode.RemoveChild(nl.Item(k));
                }
            }

            //原生成规则的判断——格式属性可能是在一行上，尽管有1行的删除，那么引用该区域的取值公式可能就变成了跨行了，所以要跟着相应调整
            nl = oCsNode.SelectNodes("c[@" + insertAt + "1<" + oldR2.ToString() + " and @" + insertAt + "2>=" + oldR2.ToString() + "]");
            if (nl.Count > 0)
            {
                // Entries starting before the base and reaching it are shortened with the up rule.
                delRc_procNode(nl, insertAt, oldR2, insertRowNum, "up");
            }

            //对中间行删除处理（跟excel处理不一致的地方，cs中c节点下拉扩展类型的操作跟正常合并不一致，我是正常要求的，要做相关处理），为实现区块本身的上移
            nl = oCsNode.SelectNodes("c[@" + insertAt + "1>=" + oldR2.ToString() + "and @" + insertAt + "1<" + (oldR2 + insertRowNum).ToString() + " and @" + insertAt + "2>=" + (oldR2 + insertRowNum).ToString() + "]");
            if (nl.Count > 0)
            {
                // Entries starting inside the window and ending after it keep only their surviving
                // part.
                delRc_procNode(nl, insertAt, oldR2, insertRowNum, "middle");
            }

            //表单头向上移动
            nl = oCsNode.SelectNodes("c[@" + insertAt + "1>=" + (oldR2 + insertRowNum).ToString() + "]");
            if (nl.Count > 0)
            {
                // Entries after the window move up by n.
                delRc_procNode(nl, insertAt, oldR2, insertRowNum, "down");
            }
        }


        /// <summary>
        /// 处理cs相关的删除指定行后，相关9个属性需要的更新处理。
        /// </summary>
        /// <param name="oNl"></param>
        /// <param name="insertAt"></param>
        /// <param name="oldR2"></param>
        /// <param name="insertRowNum"></param>
        /// <param name="flag">up:跨行拆分向上跨越一行; middle:对中间行删除处理（跟excel处理不一致的地方，cs中c节点下拉扩展类型的操作跟正常合并不一致，我是正常要求的，要做相关处理），
        /// ;down:表单头向上移动</param>
        private void delRc_procNode(XmlNodeList oNl, string insertAt, int oldR2, int insertRowNum, string flag)
        {
            // Adjusts the entries in oNl after n rows from oldR2 on have been removed. "up"
            // handles entries starting before oldR2, "middle" those starting inside the removed
            // rows and ending after them, "down" those starting after them; an end not above the
            // start is dropped, leaving a single-cell entry.
            if (oNl.Count <= 0) return;
            XmlElement t;
            int i;
            if (flag == "up")
            {
                for (i = 0; i < oNl.Count; i++)
                {
                    t = (XmlElement)oNl.Item(i);
                    // Example oldR2 10, n 3: an entry 5 to 20 ends at 12 or later, so it becomes 5
                    // to 17; an entry 5 to 11 is cut to end at 10.
                    if (int.Parse(t.GetAttribute(insertAt + "2")) >= oldR2 + insertRowNum - 1)
                        t.SetAttribute(insertAt + "2", (int.Parse(t.GetAttribute(insertAt + "2")) - insertRowNum).ToString());
                    else
                    {
                        t.SetAttribute(insertAt + "2", (oldR2).ToString());
                        if (int.Parse(t.GetAttribute(insertAt + "2")) <= int.Parse(t.GetAttribute(insertAt + "1")))
                            t.RemoveAttribute(insertAt + "2");
                    }
                }
            }
            else if (flag == "middle")
            {
                for (i = 0; i < oNl.Count; i++)
                {
                    t = (XmlElement)oNl.Item(i);
                    if (int.Parse(t.GetAttribute(insertAt + "2")) < oldR2 + insertRowNum)
                    {
                        t.ParentNode.RemoveChild(t);
                    }
                    else
                    {
                        // Example oldR2 10, n 3: an entry 11 to 20 becomes 11 to 17.
                        t.SetAttribute(insertAt + "1", (oldR2 + 1).ToString());
                        t.SetAttribute(insertAt + "2", (int.Parse(t.GetAttribute(insertAt + "2")) - insertRowNum).ToString());
                        if (int.Parse(t.GetAttribute(insertAt + "2")) <= int.Parse(t.GetAttribute(insertAt + "1")))
                            t.RemoveAttribute(insertAt + "2");
                    }
                }
            }
            else if (flag == "down")
            {
                for (i = 0; i < oNl.Count; i++)
                {
                    t = (XmlElement)oNl.Item(i);
                    // Entries after the removed rows move up by n at both ends; a missing end
                    // stays missing.
                    t.SetAttribute(insertAt + "1", (int.Parse(t.GetAttribute(insertAt + "1")) - insertRowNum).ToString());
                    if (oNl.Item(i).Attributes.GetNamedItem(insertAt + "2") != null)
                        t.SetAttribute(insertAt + "2", (int.Parse(t.GetAttribute(insertAt + "2")) - insertRowNum).ToString());
                }
            }
        }

        private void ExpandTable0_mergeRng(XmlNode node, XmlNode tpNode, XmlNode DNode, string insertAt)
        {
            // Re-splits a stretched cs entry that carries inf into one entry per run of equal data
            // values along the stretched axis. It applies only when the template field f with i
            // equal to inf sits in a t node with s=3 and has hm other than 0.
            if (node.Attributes.GetNamedItem("inf") == null) { return; }
            XmlNodeList fieldNodes;
            int index = int.Parse(((XmlElement)node).GetAttribute("inf"));
            int r1, r2, c1, c_, ttt, nr1;
            XmlNode tf, tNode, rt, f00;
            tf = tpNode.SelectSingleNode("ts/t/f[@i=" + index + "]");
            if (tf == null) return;
            tNode = tf.ParentNode;
            //获取类型，f生成模板指示区域
            if (int.Parse(((XmlElement)tNode).GetAttribute("s")) != 3) return;
            if (int.Parse(((XmlElement)tf).GetAttribute("hm")) == 0) return;

            XmlNode nf = node.CloneNode(true);
            XmlNode bnode = node.ParentNode;
            r1 = int.Parse(((XmlElement)node).GetAttribute(insertAt + "1"));
            r2 = int.Parse(((XmlElement)node).GetAttribute(insertAt + "2"));
            c1 = int.Parse(((XmlElement)tf).GetAttribute(insertAt + "1"));
            // The hm=0 field of the same t gives the fixed cross coordinate: its c1 when
            // stretching rows, its r1 when stretching columns.
            f00 = tNode.SelectSingleNode("f[@hm=0]");

            ttt = r2 - r1;
            // value0 has one slot per row from r1 to r2; rows without data, or whose value is
            // empty or "0", stay null.
            string[] value0 = new string[ttt + 1];
            //取从r1到r2之间的值
            string x0, y0, cellValue;
            if (insertAt == "r") { x0 = "x"; y0 = "y"; c1 = int.Parse(((XmlElement)f00).GetAttribute("c1")); }
            else { x0 = "y"; y0 = "x"; c1 = int.Parse(((XmlElement)f00).GetAttribute("r1")); }
            // Data cells are f elements with i equal to inf whose parent holds the row in x and
            // the column in y; for columns the roles swap.
            fieldNodes = DNode.SelectNodes(".//f[@i=" + index + " and (../@" + x0 + ">=" + r1 + " and ../@" + x0 + "<=" + r2 + ")]");
            c_ = -1;
            for (int i = 0; i < fieldNodes.Count; i++)
            {
                rt = fieldNodes.Item(i);
                // Only cells on the fixed cross coordinate count, and the loop stops after r2-r1+1
                // of them.
                if (rt.ParentNode.Attributes.GetNamedItem(y0).InnerText != c1.ToString()) continue;
                c_++;
                nr1 = int.Parse(rt.ParentNode.Attributes.GetNamedItem(x0).InnerText) - r1;
                cellValue = ((XmlElement)rt).GetAttribute("v");
                if (cellValue != "" && cellValue != "0")
                    value0[nr1] = cellValue;
                if (c_ == ttt) break;
            }
            //进行比较处理
            string sv = value0[0];
            // Example r1 10, r2 14, values A, A, B, B, B: the value changes at row 12, so the
            // original entry is removed and 10 to 11 is added; at row 14, the end, 12 to 14 is
            // added. A one-row run before a change gets no entry.
            int t_r1 = r1, t_r2;
            for (int i = 1; i < value0.Length; i++)
            {
                cellValue = value0[i];
                t_r2 = r1 + i;
                if (cellValue != sv || t_r2 == r2)
                {
                    //插入新的 mergeRng
                    if (node != null)
                    {
                        // The original entry is removed at the first change or at the end, so it
                        // is always replaced once r2 is above r1.
                        bnode.RemoveChild(node);
                        node = null;
                    }
                    // At the end the last run includes row r2 itself.
                    if (t_r2 != t_r1 && t_r2 == r2)
                    {
                        XmlNode nfNew = nf.CloneNode(true);
                        XmlElement nfRng = (XmlElement)nfNew;
                        nfRng.SetAttribute(insertAt + "1", t_r1.ToString());
                        nfRng.SetAttribute(insertAt + "2", t_r2.ToString());
                        bnode.AppendChild(nfNew);
                    }
                    else if (t_r2 - 1 != t_r1)
                    {
                        // Before a change the run ends one row earlier and is added only when it
                        // spans more than one row.
                        XmlNode nfNew = nf.CloneNode(true);
                        XmlElement nfRng = (XmlElement)nfNew;
                        nfRng.SetAttribute(insertAt + "1", t_r1.ToString());
                        nfRng.SetAttribute(insertAt + "2", (t_r2 - 1).ToString());
                        bnode.AppendChild(nfNew);

                    }
                    // The next run starts at the row where the value changed.
                    t_r1 = t_r2;
                    sv = cellValue;
                }
            }
        }
        #endregion

        /// <summary>
        /// 将数据库库中的webContent内容抽取出来生成一个临时库文件
        /// </summary>
        /// <param name="sourceDba"></param>
        /// <param name="fileName"></param>
        private void CopyDbToFile(IDBAccessor sourceDba, string fileName)
        {
            // Deletes any existing file at fileName, opens a new local database there and copies
            // the selected tables into it; the target connection is closed in finally even when
            // the copy fails.
            IDBAccessor targetDba = null;
            try
            {
                if (System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }
                targetDba = new cDBAccessorCreator().CreateAccessor_Local("dump1", fileName);
                this.CopyDB_(sourceDba, targetDba);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (targetDba != null) targetDba.CloseConn();
            }
        }

        /// <summary>
        /// 导出数据库中WebContent的内容
        /// </summary>
        /// <param name="sourceDba"></param>
        /// <param name="targetDba"></param>
        private void CopyDB_(IDBAccessor sourceDba, IDBAccessor targetDba)
        {
            // Copies the schema and rows of every table or view in sourceDba whose name starts
            // with "wc_" or "T" into targetDba. Indexes are not selected, so none are recreated.
            // The create statements come verbatim from sqlite_master, so the target must not
            // already hold these tables, which CopyDbToFile ensures by deleting the file first.
            IESRecordset rs = null;
            IESRecordset rs1 = null;
            string sql;
            string n;
            int i, j;
            bool Tran = false;
            try
            {
                sql = "select type,name,sql from sqlite_master";
                sql += " where (type='table' or type='view') and name<>'sqlite_sequence'";
                using (rs = sourceDba.ExecQuery(sql))
                {
                    if (rs.eof) return;
                    // Tran records what BeginTrans reported, and commit or rollback is called only
                    // when it is true.
                    Tran = targetDba.BeginTrans();
                    while (!rs.eof)
                    {
                        cESParams para = new cESParams();
                        string typ = rs.get_fieldsText("type");
                        n = rs.get_fieldsText("name");
                        sql = rs.get_fieldsText("sql", "");
                        //不是wc的都跳过
                        if (!n.StartsWith("wc_") && !n.StartsWith("T"))
                        {
                            rs.MoveNext();
                            continue;
                        }
                        // The source's own create statement recreates the table in the target
                        // before its rows are copied.
                        targetDba.ExecSql(ref sql);
                        sql = " SELECT * from " + n;
                        using (rs1 = sourceDba.ExecQuery(sql))
                        {
                            if (rs1 != null && !rs1.eof)
                            {
                                // Columns are set into para by index for each row; para is created
                                // once per table and handed to one InsertTable call after the last
                                // row.
                                j = rs1.fieldCount;
                                while (!rs1.eof)
                                {
                                    for (i = 0; i < j; i++)
                                    {
                                        // A null or empty value is stored as NULL, so an empty
                                        // string in the source becomes NULL in the copy; types
                                        // other than text, 32-bit integer, double and date are
                                        // written as NULL too.
                                        if (rs1.get_fields(i, null) == null || string.IsNullOrEmpty(rs1.get_fields(i, null).ToString()))
                                        {
                                            para.SetNull(i, rs1.get_fieldName(i), rs1.get_fieldType(i));
                                        }
                                        else if (rs1.get_fieldType(i) == ESDataTypes.ES_TEXT)
                                        {
                                            para.SetText(i, rs1.get_fieldName(i), rs1.get_fieldsText(i));
                                        }
                                        else if (rs1.get_fieldType(i) == ESDataTypes.ES_INT32)
                                        {
                                            para.SetInt(i, rs1.get_fieldName(i), rs1.get_fieldsInt(i));
                                        }
                                        else if (rs1.get_fieldType(i) == ESDataTypes.ES_DOUBLE)
                                        {
                                            para.SetDouble(i, rs1.get_fieldName(i), rs1.get_fieldsDouble(i));
                                        }
                                        else if (rs1.get_fieldType(i) == ESDataTypes.ES_DATE)
                                        {
                                            para.SetDate(i, rs1.get_fieldName(i), rs1.get_fieldsDate(i));
                                        }
                                        else
                                        {
                                            para.SetNull(i, rs1.get_fieldName(i), rs1.get_fieldType(i));
                                        }
                                    }
                                    rs1.MoveNext();
                                }
                                // Tables without rows get no InsertTable call, only their create
                                // statement.
                                targetDba.InsertTable(n, para);
                            }
                        }
                        rs.MoveNext();
                    }
                }
                if (Tran) targetDba.CommitTrans();
            }
            catch (System.Exception ex)
            {
                if (Tran) targetDba.RollbackTrans();
                throw ex;
            }
        }
        #region 图表插件，单元格条件格式

        /// <summary>
        /// 图表插件，单元格条件格式（服务端转换需要）
        /// 根据条件格式中引用的单元格，获取用条件格式中需要的条件格式内容
        /// </summary>
        /// <param name="fcs">所有条件格式</param>
        /// <param name="cells">条件格式</param>
        /// <returns></returns>
        internal Dictionary<string, ESWebFmtCond> getFmtConditionByParam(Dictionary<string, ESWebFmtCond> fcs, IEnumerable<string> cells)
        {

            // Selects the conditional formats that matter for the given cells: those anchored on a
            // cell, plus those whose rule formulas reference it. Rule formulas must already be
            // attached, as GetAllFcs does with getFs set.
            Dictionary<string, ESWebFmtCond> neededConds = new Dictionary<string, ESWebFmtCond>();
            //先确定格式条件
            if (fcs == null || fcs.Count == 0) return neededConds;

            // fs maps each referenced cell key to the formats whose rules reference it; every
            // reference range is expanded cell by cell, so the work grows with the referenced
            // area. Example: a format at "1-2-2" whose fm1 references rows 5 to 6 of column 3 on
            // sheet 1 adds "1-5-3" and "1-6-3".
            Dictionary<string, List<string>> fs = new Dictionary<string, List<string>>();
            foreach (string key in fcs.Keys)
            {
                foreach (ESWebFmtCondItem fci in fcs[key].fcs)
                {
                    foreach (ESWebFormula f in new ESWebFormula[] { fci.fm1, fci.fm2 })
                    {
                        if (f == null) continue;
                        foreach (ESWebFormulaPa fpa in f.pas)
                        {
                            for (int r = fpa.r1_pc; r <= fpa.r2_pc; r++)
                                for (int c = fpa.c1_pc; c <= fpa.c2_pc; c++)
                                {
                                    string cellKey = string.Format("{0}-{1}-{2}", fpa.sh, r, c);
                                    // A format can appear several times in one list; the
                                    // ContainsKey checks below keep it once in the result.
                                    if (!fs.ContainsKey(cellKey)) { fs.Add(cellKey, new List<string>() { key }); }
                                    else { fs[cellKey].Add(key); }
                                }
                        }
                    }
                }
            }

            // With the example above, asking for "1-6-3" returns the format at "1-2-2".
            foreach (string key in cells)
            {
                //1.1行列区域的条件格式
                if (fcs.ContainsKey(key) && !neededConds.ContainsKey(key)) { neededConds.Add(key, fcs[key]); }
                //1.2通过计算引用获取的条件格式，其中相关计算可能是一个范围的计算
                if (fs.ContainsKey(key))
                {
                    foreach (var item in fs[key])
                    {
                        if (!neededConds.ContainsKey(item)) { neededConds.Add(item, fcs[item]); }
                    }
                }
                //2.2数据验证公式不需要也不允许作为条件格式的台词使用
            }
            return neededConds;
        }
        #endregion



        /// <summary>
        /// 服务端计算引擎中更新公式的深度值后，应该当时将更新后的值更新至wc_fm，最后写回库引用
        /// </summary>
        /// <param name="allFormula"></param>
        internal void UpdFsDeepth(string kk, ESWebAllFormula allFormula)
        {
            // Computes depths for all formulas with a fresh memo, then writes them to wc_fm by id
            // in one ExecSql call; kk is pasted into the text with quotes doubled, while deep and
            // id are bound.
            Dictionary<string, int> deeps = new Dictionary<string, int>();
            this.CalculateFsDeepth(allFormula, deeps);

            string sql = string.Format("update wc_fm set deep=? where id=? and kk='{0}'", EscapeSql(kk));
            cESParams para = new cESParams();
            // Each key binds deep and id at indexes 0 and 1; the single ExecSql below runs with
            // what para holds.
            foreach (string key in deeps.Keys)
            {
                para.SetInt(0, "deep", deeps[key]);
                para.SetText(1, "key", key);
            }
            if (deeps.Count > 0)
                m_oDba.ExecSql(ref sql, para);
        }

        /// <summary>
        /// 计算模型中所有公式的深度（该深度标写用法为：深度小的先计算，深度大的后计算，最大深度加1等于依赖层次数）
        /// </summary>
        /// <param name="allFormula"></param>
        /// <param name="deeps"></param>
        public void CalculateFsDeepth(ESWebAllFormula allFormula, Dictionary<string, int> deeps)
        {
            // A shared memo means each formula is computed once even when reached from several
            // others.
            foreach (string key in allFormula.Keys)
            {
                this.CalculateFsDeepth(key, allFormula, deeps);
            }
        }

        /// <summary>
        /// Depth is 1 plus the largest depth among formulas inside any referenced range, so a
        /// formula referencing no formulas gets 1. Example: A references B and B references
        /// nothing, so B is 1 and A is 2.
        /// </summary>
        private int CalculateFsDeepth(string key, ESWebAllFormula allFormula, Dictionary<string, int> deeps, List<string> ids = null)
        {
            // A formula already computed returns its memoised depth without walking its references
            // again.
            if (deeps.ContainsKey(key)) return deeps[key];

            int circleNums = 0;
            int maxDeep = 0;
            ESWebFormula formula = allFormula[key];
            // ids is created by the top call and passed down; entries are added and never removed,
            // so it holds every formula visited from the top key, not only the current chain.
            if (ids == null) ids = new List<string>();
            ids.Add(formula.id);

            foreach (ESWebFormulaPa pc in formula.pas)
            {
                int r1 = pc.r1_pc;
                int c1 = pc.c1_pc;
                int r2 = pc.r2_pc;
                int c2 = pc.c2_pc;
                int sh = pc.sh;
                int deep = 0;
                // GetFsByRng supplies the keys of formulas lying in the referenced rectangle.
                List<string> fs = allFormula.GetFsByRng(sh, r1, c1, r2, c2);

                if (fs.Count() == 0) { deep = 0; }
                else
                {
                    foreach (string key0 in fs)
                    {
                        if (!deeps.ContainsKey(key0))
                        {
                            //形成死循环了，即key=1-9-2引用了1-9-3，同时kay=1-9-3的还引用了1-9-2的数据，几乎不可能
                            if (ids.Contains(allFormula[key0].id))
                            {
                                // A formula already in ids counts as a cycle: it contributes 0 and
                                // adds one to circleNums. Example: A references itself, so A gets
                                // 0 + 1 + 1 = 2.
                                deep = 0;
                                circleNums++;
                            }
                            else
                            {
                                deep = this.CalculateFsDeepth(key0, allFormula, deeps, ids);//不存在时取引用公式内部层次数
                            }
                        }
                        else { deep = deeps[key0]; }//存在时，如果以前是0，那么引用这次取出还是0

                        if (maxDeep < deep) { maxDeep = deep; }
                    }
                }
            }
            // Each cycle hit adds one on top of the largest depth found.
            maxDeep = maxDeep + circleNums + 1;//对有相互引用的情况下没有其它引用的情况做特别处理
            if (!deeps.ContainsKey(key)) deeps.Add(key, maxDeep);
            // The result goes to the memo and to the formula object, so ESWebAllFormula holds the
            // same depth UpdFsDeepth writes.
            deeps[key] = maxDeep;
            allFormula[key].deep = maxDeep;
            return maxDeep;
        }
    }
}
