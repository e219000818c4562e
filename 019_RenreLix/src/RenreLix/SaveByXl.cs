/*
 * Turns a filled Excel workbook back into record XML, guided by a table-style XML whose t elements
 * describe tables and whose f children bind fields to 1-based cell ranges. GetXmls runs a fixed
 * order: load the style into m_oTs, open the workbook, overwrite field ranges from workbook names
 * starting "_ESF", optionally grow listed by-row tables downward while cells below them hold data,
 * then read values. GetData dispatches on each table's s attribute to the single-record, list or
 * cross-table reader, and each builds a t element of r records holding f values. Failures end as
 * an empty string with the error recorded through SetErr.
 */
using RenreLix.Public;
using NPOI.HSSF.UserModel;
using NPOI.SS.Formula.PTG;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Xml;

namespace RenreLix
{
    public class SaveByXl : Base
    {
        /// <summary>
        /// The ts root of the style XML; RefreshFldRng and ExpandRngByData edit its range
        /// attributes in place, and the GetData readers then read them.
        /// </summary>
        private XmlElement m_oTs;
        /// <summary>
        /// Extension of the workbook path, dot included; only ".xls" selects the older binary
        /// workbook reader.
        /// </summary>
        private string m_sExt;
        /// <summary>
        /// The opened workbook; sheets are addressed by the 1-based sh attribute minus one.
        /// </summary>
        private IWorkbook m_oBook;
        /// <summary>
        /// One document reused throughout: it parses the style, then the names XML, then the
        /// finished data, and it creates every new element. m_oTs is held as a reference, so later
        /// reloads don't stop it being edited and read.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();
        /// <summary>
        /// Returns "&lt;rc&gt;&lt;d&gt;...&lt;/d&gt;&lt;/rc&gt;" with one t per table, or "" when a
        /// required value is missing or anything throws. expandByDataTbls holds table i values;
        /// null or an empty list skips the growth step.
        /// </summary>
        public string GetXmls(string ts, string fileName, List<string> expandByDataTbls = null)
        {
            #region 
            //这个 expandByDataTbls 是拿来进行特别控制的
            //==> 用于全指标采集的时候，需要对网格的范围进行扩充。
            //  ××因为指标采集中，网格的范围是根据 分类标识 又可能加上指标的最高年限所创建出来的
            #endregion
            try
            {
                string tsx = ts;
                // The style string must have a ts root; otherwise m_oTs is null and a later use of
                // it throws into the catch below.
                m_oXml.LoadXml(tsx);
                m_oTs = (XmlElement)m_oXml.SelectSingleNode("ts");

                m_sExt = Pubfunc.GetFileExt(fileName);
                System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                if (Pubfunc.IsExcel2003(m_sExt))
                {
                    m_oBook = new HSSFWorkbook(fs);
                }
                else
                {
                    m_oBook = new XSSFWorkbook(fs, false);
                }
                fs.Close();//已经读取了，关闭文件

                // Names are collected before RefreshFldRng reloads m_oXml, and ranges are
                // refreshed before expansion so the downward scan starts from the workbook's own
                // r2.
                RefreshFldRng(Tmp_GetFldRng());

                // 特别处理
                if (expandByDataTbls != null)
                {
                    if (expandByDataTbls.Count > 0)
                    {
                        ExpandRngByData(expandByDataTbls);
                    }
                }

                //●● 现在已经完成了 `制表样式` 的绑定瞄点工作，接下来开始数据同步，水到渠成哈
                string dataSpec = "";
                if (!GetData(ref dataSpec)) { return ""; }
                // The data string is parsed back so its d root can be moved under a new rc
                // element; appending a node already in the document moves it rather than copying
                // it.
                m_oXml.LoadXml(dataSpec);
                XmlElement rootNode = m_oXml.DocumentElement;//根节点 ds
                XmlElement rc = m_oXml.CreateElement("rc");
                rc.AppendChild(rootNode);
                return rc.OuterXml;
            }
            catch (Exception e)
            {
                SetErr(e);
            }
            return "";
        }
        /// <summary>
        /// Builds the d element from every t under m_oTs in document order. Each s attribute must
        /// parse as an integer, and the first reader returning false stops the loop and discards
        /// the whole result.
        /// </summary>
        private bool GetData(ref string dataSpec)
        {
            XmlElement allTabs, dsTNode = null;
            allTabs = m_oXml.CreateElement("d");
            foreach (XmlElement tabNx in m_oTs.ChildNodes)
            {
                switch ((CESEnum_TabStyle)int.Parse(tabNx.GetAttribute("s")))
                {
                    case CESEnum_TabStyle.simple:
                        if (!GetData_1(tabNx, ref dsTNode)) { return false; }
                        break;
                    case CESEnum_TabStyle.byRow:
                    case CESEnum_TabStyle.byCol:
                        if (!GetData_n(tabNx, ref dsTNode)) { return false; }
                        break;
                    case CESEnum_TabStyle.cross:
                        if (!GetData_x(tabNx, ref dsTNode)) { return false; }
                        break;
                }

                if (dsTNode != null)
                {
                    // dsTNode belongs to no tree, so a deep copy is placed under d and the next
                    // reader replaces the reference.
                    allTabs.AppendChild(dsTNode.CloneNode(true));
                }
            }
            dataSpec = allTabs.OuterXml;
            return true;
        }
        /// <summary>
        /// Single-record table: each f child names one cell by r1,c1, read with its bt type; a
        /// required (nn=1) field with an empty value aborts, naming the field's n in the message.
        /// </summary>
        private bool GetData_1(XmlElement tsTNode, ref XmlElement dsTNode)
        {
            int sh = 0, r, c;
            //==>2.3 通过 r1,c1 的位置获取绑定的 cell 值
            //       FldCell 数据
            sh = int.Parse(tsTNode.GetAttribute("sh"));
            string sv;
            ISheet oSheet = m_oBook.GetSheetAt(sh - 1);
            dsTNode = m_oXml.CreateElement("t");
            dsTNode.SetAttribute("i", tsTNode.GetAttribute("i"));
            dsTNode.SetAttribute("rn", "1");
            XmlElement record = m_oXml.CreateElement("r");
            record.SetAttribute("n", "1");
            dsTNode.AppendChild(record);
            XmlElement fldOne;
            foreach (XmlElement fld in tsTNode.ChildNodes)
            {
                r = int.Parse(fld.GetAttribute("r1"));
                c = int.Parse(fld.GetAttribute("c1"));
                // r1 and c1 are 1-based sheet coordinates, so r1=3, c1=2 passes 0-based indexes 2
                // and 1, cell B3.
                sv = GtCellValue(oSheet, r - 1, c - 1, int.Parse(fld.GetAttribute("bt")));

                if (string.IsNullOrEmpty(sv) && int.Parse(fld.GetAttribute("nn")) == 1)
                {
                    SetErr(3, ResourceExternal1.ErrMsg(ResourceExternal1.LoadResString(3, "字段 @ 必填。"), fld.GetAttribute("n")));
                    return false;
                }
                fldOne = m_oXml.CreateElement("f");
                fldOne.SetAttribute("i", fld.GetAttribute("i"));
                fldOne.SetAttribute("v", sv);
                fldOne.SetAttribute("bt", fld.GetAttribute("bt"));
                fldOne.SetAttribute("s", "0");//状态为0：外界输完

                record.AppendChild(fldOne);
            }
            return true;
        }
        private bool GetData_n(XmlElement tsTNode, ref XmlElement dsTNode)
        {
            #region 
            //---- 这主要是固定列项n个列字段的样式，但是可以增加列记录
            //例如  固定列字段
            //      村名  需求说明  ...
            //      村1   ...
            //      村1   ...
            //      村2   ...
            #endregion

            //第一步 确定绑定区域行数和列数
            int sh = 0, r1 = 0, c1 = 0, r2 = 0, c2 = 0, fldValType = 0;//FldRng, FldVal
            long recordMax = 0;
            string tbVal = "";

            sh = int.Parse(tsTNode.GetAttribute("sh"));
            ISheet oSheet = m_oBook.GetSheetAt(sh - 1);
            // Only the first f child sets the record count, so every field in the list is expected
            // to span as many rows or columns as that one.
            XmlElement fRng = (XmlElement)tsTNode.SelectSingleNode("f"); // the records span each field's range
            r1 = int.Parse(fRng.GetAttribute("r1"));
            c1 = int.Parse(fRng.GetAttribute("c1"));
            r2 = int.Parse(fRng.GetAttribute("r2"));
            c2 = int.Parse(fRng.GetAttribute("c2"));

            fldValType = int.Parse(tsTNode.GetAttribute("s"));// 这个地方用来区分 列表样式，是 '按列' (3) 还是 '按行' (2)

            // The record count comes from the field's range, e.g. r1=5, r2=9 gives 5 records. Ranges
            // enlarged earlier therefore add records here.
            if (fldValType == 2)
            {
                recordMax = r2 - r1 + 1;//r2 - r1 + 1
            }
            else if (fldValType == 3)
            {
                recordMax = c2 - c1 + 1;//c2-c1+1
            }

            dsTNode = m_oXml.CreateElement("t");
            dsTNode.SetAttribute("i", tsTNode.GetAttribute("i"));
            dsTNode.SetAttribute("rn", recordMax.ToString());

            XmlElement record, fldOne;
            bool CanDeleteFlag_1;///主要员来自于扩充表格范围等原因所造成的数据值都为空的行。

            string nouValFldName = "";//当必填字段为空时，能显示出是哪些字段的值为空

            // Record i reads, for each field, the cell i steps past that field's own start: for
            // s=2 row r1+i at column c1, for s=3 row r1 at column c1+i, both converted to 0-based.
            for (int i = 0; i < recordMax; i++)
            {
                record = m_oXml.CreateElement("r");
                record.SetAttribute("n", (i + 1).ToString());
                CanDeleteFlag_1 = true;
                nouValFldName = "";

                foreach (XmlElement fld in tsTNode.ChildNodes)
                {
                    r1 = int.Parse(fld.GetAttribute("r1"));
                    c1 = int.Parse(fld.GetAttribute("c1"));

                    int.Parse(fld.GetAttribute("r2"));
                    int.Parse(fld.GetAttribute("c2"));

                    int fldReqstFlag = int.Parse(fld.GetAttribute("nn"));

                    if (fldValType == 2)
                        tbVal = GtCellValue(oSheet, r1 + i - 1, c1 - 1, int.Parse(fld.GetAttribute("bt")));
                    else if (fldValType == 3)
                        tbVal = GtCellValue(oSheet, r1 - 1, c1 + i - 1, int.Parse(fld.GetAttribute("bt")));

                    // A record stays deletable while every value so far is blank or parses as a
                    // number equal to zero: values "0" and "" leave nu=1, while "0" and "x" give
                    // nu=0.
                    if (CanDeleteFlag_1)
                    {
                        //- 如果都是数字，而且，当前值不等于0 ,就不再删除
                        if (Pubfunc.IsNumeric(tbVal))
                        {
                            if (double.Parse(tbVal) != 0)
                            {
                                CanDeleteFlag_1 = false;
                            }
                        }
                        else//- 字符串类型的非0 、非null ,就不再删除
                        {
                            if (!string.IsNullOrEmpty(tbVal))
                                CanDeleteFlag_1 = false;
                        }
                    }
                    //--- 此处增加添加 必填瞄点判断，例如：水印瞄点不全这种错误。
                    if (fldReqstFlag == 1)
                    {
                        // Missing required names are gathered for the whole record, comma-joined
                        // without repeats, so one message lists them all.
                        if (string.IsNullOrEmpty(tbVal))
                        {
                            Pubfunc.f_appItemToList(fld.GetAttribute("n"), ref nouValFldName);//能显示出是哪些字段的值为空
                        }
                    }


                    fldOne = m_oXml.CreateElement("f");
                    fldOne.SetAttribute("i", fld.GetAttribute("i"));
                    fldOne.SetAttribute("v", tbVal);
                    fldOne.SetAttribute("bt", fld.GetAttribute("bt"));
                    fldOne.SetAttribute("s", "0");
                    record.AppendChild(fldOne);
                }
                //--- 在一个td同级的情况下，只要有一项字段绑定的单元格中没有数据，就抛出错误
                if (!CanDeleteFlag_1)
                {
                    // Required fields are enforced only on records holding some data; a record
                    // left blank by range expansion passes and is flagged nu=1 instead.
                    if (!string.IsNullOrEmpty(nouValFldName))
                    {
                        SetErr(3, ResourceExternal1.ErrMsg(ResourceExternal1.LoadResString(3, "字段 @ 必填。"), nouValFldName));
                        return false;
                    }
                }

                // nu=1 marks the record as empty so it can be dropped downstream; rn on the t
                // still counts it.
                record.SetAttribute("nu", CanDeleteFlag_1 ? "1" : "0");
                dsTNode.AppendChild(record);
            }
            return true;
        }
        private bool GetData_x(XmlElement tsTNode, ref XmlElement dsTNode)
        {
            #region 
            //一个交叉表格式的时候
            //此处存放的是'交叉部分'的数据，
            //'行首'的数据在主表那个地方读取呢！
            //---------------------
            //——？
            //   PSchm 中指定了表格的区域了，但是 FldRng 并没有传输一个具体的区域，
            //   还是需要 FldCell 中的行列来做为数据传输的依据(如下采集直接传结果数据的xml，可以通过服务端解析为数据操作后就好了几)
            //  j() 中传来的数据直接只是结果数据，所以，页面上看不到样式(如下直接拿客户端的数据xml传输，不可以通过服务端解析为数据操作后就好了几)
            #endregion

            //第一步 确定绑定区域行数和列数
            int sh = 0;
            int r1 = 0, c1 = 0, r2 = 0, c2 = 0, row = 0, col = 0, arrRow = 0, cellRow = 0, cellCol = 0;//FldRng, FldVal

            sh = int.Parse(tsTNode.GetAttribute("sh"));
            ISheet oSheet = m_oBook.GetSheetAt(sh - 1);

            dsTNode = m_oXml.CreateElement("t");
            dsTNode.SetAttribute("i", tsTNode.GetAttribute("i"));

            //✔ 在ds 中维护的是 '交叉表' 所有行和列与交叉点的绑定数据
            XmlNodeList fldNodes;
            // The hm=0 field is the intersection block; only the first such field is used, and its
            // range fixes the grid of rows r1..r2 by columns c1..c2.
            XmlElement recInd = (XmlElement)tsTNode.SelectSingleNode("f[./@hm=0]");//只有一个

            ///1 交叉区域
            int fldIndex;
            string fldBtVal;
            r1 = int.Parse(recInd.GetAttribute("r1"));
            c1 = int.Parse(recInd.GetAttribute("c1"));
            r2 = int.Parse(recInd.GetAttribute("r2"));
            c2 = int.Parse(recInd.GetAttribute("c2"));
            fldIndex = int.Parse(recInd.GetAttribute("i"));
            fldBtVal = int.Parse(recInd.GetAttribute("bt")).ToString();
            row = r2 - r1 + 1;
            col = c2 - c1 + 1;
            // rn1 is the grid's row count, rn2 its column count and rn their product, one record
            // per cell; a 3-by-4 grid gives rn=12.
            arrRow = row * col;
            dsTNode.SetAttribute("rn1", row.ToString());
            dsTNode.SetAttribute("rn2", col.ToString());
            dsTNode.SetAttribute("rn", arrRow.ToString());
            ///2 行字段
            fldNodes = tsTNode.SelectNodes("f[./@hm=1]");// 获取制表时的非交叉区域的 '行' 类型的子项f
            int colX = fldNodes.Count;

            // Row-header fields (hm=1) are flattened into a 5-by-count table of i, c1, bt, nn and
            // n; each is later read on the current grid row at its own column.
            string[,] arrFldX = new string[5, colX];
            for (int i = 0; i < colX; i++)
            {
                recInd = (XmlElement)fldNodes.Item(i);
                arrFldX[0, i] = recInd.GetAttribute("i");//i 字段在样式表中存储的ID, 是 acc_fld_def 中的 ID
                arrFldX[1, i] = recInd.GetAttribute("c1");
                arrFldX[2, i] = recInd.GetAttribute("bt");// baseType 是字段的类型， 在 acc_fld_def 中
                arrFldX[3, i] = recInd.GetAttribute("nn");//nn字段是否“必填” required
                arrFldX[4, i] = recInd.GetAttribute("n");//n 字段名称
            }
            //---
            ///3 列字段
            fldNodes = tsTNode.SelectNodes("f[./@hm=2]");//获取交叉表绑定的 '列' 类型的子项f
            int rowX = fldNodes.Count;
            // Column-header fields (hm=2) keep r1 instead of c1, since they are read on their own
            // row at the current grid column.
            string[,] arrFldY = new string[5, rowX];
            for (int i = 0; i < rowX; i++)
            {
                recInd = (XmlElement)fldNodes.Item(i);
                arrFldY[0, i] = recInd.GetAttribute("i");
                arrFldY[1, i] = recInd.GetAttribute("r1");
                arrFldY[2, i] = recInd.GetAttribute("bt");
                arrFldY[3, i] = recInd.GetAttribute("nn");
                arrFldY[4, i] = recInd.GetAttribute("n");
            }
            //------------ 循环数据值
            XmlElement record, fldOne;
            string fldVal = "";
            bool CanDeleteFlag_1;///主要员来自于扩充表格范围等原因所造成的数据值都为空的行。
            string nouValFldName = "";
            for (int ir = r1; ir <= r2; ir++)
            {
                for (int ic = c1; ic <= c2; ic++)
                {
                    record = m_oXml.CreateElement("r");
                    // Records are numbered row by row from 1: with r1=3, c1=2 and 4 columns, the
                    // cell at row 4, column 3 gets 1*4+1+1 = 6.
                    record.SetAttribute("n", ((ir - r1) * col + ic - c1 + 1).ToString());
                    // x and y keep the 1-based sheet row and column of the intersection cell.
                    record.SetAttribute("x", ir.ToString());//2024.05.12 新增的网格值是基于 Excel中的行索引开始的
                    record.SetAttribute("y", ic.ToString());//2024.05.12 新增的网格值是基于 Excel中的列索引开始的
                    record.SetAttribute("nu", "0");

                    CanDeleteFlag_1 = true;
                    nouValFldName = "";

                    for (int i = 0; i < colX; i++)
                    {
                        fldOne = m_oXml.CreateElement("f");
                        cellRow = ir;//->
                        cellCol = int.Parse(arrFldX[1, i]);// <-
                        // The header value is read with the row header's own type; unlike the list
                        // reader, any non-empty value, "0" included, marks the record as holding
                        // data.
                        fldVal = GtCellValue(oSheet, cellRow - 1, cellCol - 1, int.Parse(arrFldX[2, i]));

                        // 一个td同级的情况下，只要有一项字段绑定的单元格中有值，该列就要判断为有数据值
                        if (!(string.IsNullOrEmpty(fldVal))) { CanDeleteFlag_1 = false; }
                        // 此处增加添加 必填瞄点判断，例如：水印瞄点不全这种错误。
                        if (int.Parse(arrFldX[3, i]) == 1 && string.IsNullOrEmpty(fldVal))
                        {
                            Pubfunc.f_appItemToList(arrFldX[4, i], ref nouValFldName);//能显示出是哪些行字段的值为空
                        }

                        fldOne.SetAttribute("i", arrFldX[0, i]);
                        fldOne.SetAttribute("v", fldVal);
                        fldOne.SetAttribute("bt", arrFldX[2, i]);
                        fldOne.SetAttribute("s", "0");
                        record.AppendChild(fldOne);
                    }
                    for (int i = 0; i < rowX; i++)
                    {
                        fldOne = m_oXml.CreateElement("f");
                        cellRow = int.Parse(arrFldY[1, i]);// <-
                        cellCol = ic;//->
                        fldVal = GtCellValue(oSheet, cellRow - 1, cellCol - 1, int.Parse(arrFldY[2, i]));
                        // 一个td同级的情况下，只要有一项字段绑定的单元格中有值，该列就要判断为有数据值
                        if (!string.IsNullOrEmpty(fldVal))
                            CanDeleteFlag_1 = false;
                        // 此处增加添加 必填瞄点判断，例如：水印瞄点不全这种错误。
                        if (int.Parse(arrFldY[3, i]) == 1 && string.IsNullOrEmpty(fldVal))
                        {
                            Pubfunc.f_appItemToList(arrFldY[4, i], ref nouValFldName);//能显示出是哪些列字段的值为空
                        }
                        fldOne.SetAttribute("i", arrFldY[0, i]);
                        fldOne.SetAttribute("v", fldVal);
                        fldOne.SetAttribute("bt", arrFldY[2, i]);
                        fldOne.SetAttribute("s", "0");
                        record.AppendChild(fldOne);
                    }

                    // The intersection value is appended last, after all header fields; its nn is
                    // not consulted, as only header fields are checked for being required.
                    fldVal = GtCellValue(oSheet, ir - 1, ic - 1, int.Parse(fldBtVal));//交叉区域的样式
                    fldOne = m_oXml.CreateElement("f");
                    fldOne.SetAttribute("i", fldIndex.ToString());
                    fldOne.SetAttribute("v", fldVal);
                    fldOne.SetAttribute("bt", fldBtVal);
                    fldOne.SetAttribute("s", "0");
                    record.AppendChild(fldOne);
                    //---- 在一个td同级的情况下，只要有一项字段绑定的单元格中有值，该列就要判断为有数据值
                    if (!string.IsNullOrEmpty(fldVal))
                        CanDeleteFlag_1 = false;

                    //--- 此处增加添加 必填瞄点判断，例如：水印瞄点不全这种错误。
                    if (!CanDeleteFlag_1)
                    {
                        // As in the list reader, missing required headers raise an error only when
                        // something in the record holds a value.
                        if (!string.IsNullOrEmpty(nouValFldName))
                        {
                            SetErr(3, ResourceExternal1.ErrMsg(ResourceExternal1.LoadResString(3, "字段 @ 必填。"), nouValFldName));
                            return false;
                        }
                    }
                    record.SetAttribute("nu", CanDeleteFlag_1 ? "1" : "0");

                    dsTNode.AppendChild(record);
                }
            }
            return true;
        }
        #region
        //● 当新建的多张数据表，并且绑定了指标(或者自己多建表暂时没有考虑绑定的时候) 的时候
        //  服务器后台会根据指标数据的情况，存储数据，从而扩充制表样式中的 '网格'区域。
        //  但是，这个'扩充'是服务器后台操作xml文件基础上进行的，不会直接影响客户端的 标样xml ！
        //  当客户端根据服务器后台传来的设置二维指标xml文件再次解释后，就会将整张表的样式扩充，此地他称作 客户端用的 制表样式xml文件
        //---

        //⋯⋯ `RefreshFldRng` 函数
        //是为了刷新客户端的 制表样式xml 中的 InEdit 网格对应的区域和该表的区域的。
        //  【】
        //  在此处的 '交叉表' 的区域有多种情况会被扩充：
        //      1) 当交叉表的行是 '分类行类型' 的时候（标识为 ChgType=1 ）：
        //          服务器后台会根据指标数据的情况，存储数据，从而扩充制表样式中的 '网格'区域。
        //          由于客户端页面的表格值存储在 '交叉表' 区域的行索引上(第二行)，
        //          因此 '交叉表' 的行字段区域（应该也包括了原有可能是静态文本框架在上面）也会被等比例扩张。
        //      2) 当交叉表的行是 '分类列类型' 的时候（标识为 ChgType=2 ）：
        //          服务器后台会根据指标数据的情况，存储数据，从而扩充制表样式中的 '网格'区域。
        //          由于客户端页面的表格值存储在 '交叉表' 区域的行索引上(第三列上)，
        //          因此 '交叉表' 的列字段区域（应该也包括了原有可能是静态文本框架在上面）也会被等比例扩张。
        //  【】
        //  依据目前的逻辑，不会存在第 3+ 种情况了。
        // √
        #endregion
        private void RefreshFldRng(string nameXml)
        {
            // An empty string, or a names root without children, leaves the style ranges
            // untouched.
            if (string.IsNullOrEmpty(nameXml)) { return; }
            // Loading replaces m_oXml's content, but m_oTs is already held, so its subtree can
            // still be changed below.
            m_oXml.LoadXml(nameXml);
            XmlElement rootNode = m_oXml.DocumentElement;//根节点 names
            if (rootNode.HasChildNodes == false) { return; }
            XmlElement fldT = null, recInd = null;
            int rn1, rn2, tr1, tr2, tc1, tc2;
            foreach (XmlElement nameN in rootNode.ChildNodes)
            {
                //名字 以“F”开始
                string name = nameN.GetAttribute("n");

                if (name.StartsWith("F"))
                {
                    string num = name.Substring(1);
                    if (Pubfunc.IsNumeric(num))
                    {
                        // Only the first field whose i equals the number is updated; a name such
                        // as "F12_3" fails the numeric test and is skipped.
                        fldT = (XmlElement)m_oTs.SelectSingleNode("t/f" + "[./@i=" + num + "]");//当然是因为可以根据 F num 找到它
                        if (fldT != null)
                        {
                            tr1 = int.Parse(nameN.GetAttribute("r1"));
                            tr2 = int.Parse(nameN.GetAttribute("r2"));
                            tc1 = int.Parse(nameN.GetAttribute("c1"));
                            tc2 = int.Parse(nameN.GetAttribute("c2"));
                            // 如果两者的值不相同，就采用 '真实' 的格式绑定的 F**

                            if ((int.Parse(fldT.GetAttribute("r1")) != tr1) ||
                                (int.Parse(fldT.GetAttribute("r2")) != tr2) ||
                                (int.Parse(fldT.GetAttribute("c1")) != tc1) ||
                                (int.Parse(fldT.GetAttribute("c2")) != tc2))
                            {
                                // A differing workbook range replaces all four bounds of the
                                // field, whether it grew or shrank.
                                fldT.SetAttribute("r1", tr1.ToString());
                                fldT.SetAttribute("r2", tr2.ToString());
                                fldT.SetAttribute("c1", tc1.ToString());
                                fldT.SetAttribute("c2", tc2.ToString());
                                recInd = (XmlElement)fldT.ParentNode;
                                if (int.Parse(recInd.GetAttribute("s")) == 2)
                                {
                                    //★(1) 是否为 `按行的列表` 内部结构，其他形式的扩充，暂时先不考虑。
                                    ///  这一段代码是很重要的，关系到 行表的区域扩充问题
                                    ///  此处对 交叉表进行调整后，对 客户端使用的 交叉表 和 其子项f 都进行了调整
                                    rn1 = tr2 - tr1 + 1;
                                    // For a by-row table only growth applies: table rows 5..9 (5
                                    // rows) with a field now spanning 5..12 (8 rows) move the
                                    // table's r2 to 12; a shorter field never shrinks it.
                                    rn2 = int.Parse(recInd.GetAttribute("r2")) - int.Parse(recInd.GetAttribute("r1")) + 1;
                                    if (rn1 > rn2)//行扩充了
                                    {
                                        recInd.SetAttribute("r2", (int.Parse(recInd.GetAttribute("r2")) + (rn1 - rn2)).ToString());
                                        //通过扩充记录集，达到扩张 按行列表 区域的效果
                                    }
                                }
                                else if (int.Parse(recInd.GetAttribute("s")) == 3)
                                {
                                    //★(2) 类似的问题，应当存在于 `按列的列表` 的范畴中。
                                    rn1 = tc2 - tc1 + 1;
                                    // The by-column case does the same with columns, moving the
                                    // table's c2; other table styles keep their range.
                                    rn2 = int.Parse(recInd.GetAttribute("c2")) - int.Parse(recInd.GetAttribute("c1")) + 1;
                                    if (rn1 > rn2)
                                    {
                                        recInd.SetAttribute("c2", (int.Parse(recInd.GetAttribute("c2")) + (rn1 - rn2)).ToString());
                                        //通过扩充记录集，达到扩张 按列列表 区域的效果
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } // `RefreshFldRng` 函数
        private void ExpandRngByData(List<string> expandByDataTbls)
        {
            /**
             * ○ 看了下算法
             * (1) 要定位的数据表为 第一列是固定项 的制表 按行的网格(带固定列) 
             * (2) 根据 XL 的内容 ( 如果是从数据库中获取的指标值并预先填充后类似) 自动扩充 网格的区域
            */
            foreach (string sTblID in expandByDataTbls)
            {
                // Each id is matched against the i of a t directly under m_oTs; unknown ids are
                // skipped.
                XmlElement oTab = (XmlElement)m_oTs.SelectSingleNode("t" + "[./@i=" + sTblID + "]");
                if (oTab != null)
                {
                    int sh = int.Parse(oTab.GetAttribute("sh"));
                    ISheet oSheet = m_oBook.GetSheetAt(sh - 1);
                    int increaseLen = 0;
                    bool aFlag = true;
                    do
                    {
                        aFlag = true;
                        foreach (XmlElement fldNd in oTab.SelectNodes("./f"))
                        {
                            // r2 is 1-based, so used unchanged as a 0-based index it names the row
                            // just below the field's range; increaseLen walks further down, and
                            // c1-1 is the field's first column.
                            int r = int.Parse(fldNd.GetAttribute("r2")) + increaseLen;
                            int c = int.Parse(fldNd.GetAttribute("c1")) - 1;// 当前内容必定在与 绑定区域一样的下一行，但是 c1 列

                            // Any field with a value in that row counts the row as data and
                            // restarts the scan one row lower; the loop stops at the first row
                            // where every field's cell is empty. With r2=9 and rows 10 and 11
                            // filled, increaseLen ends at 2.
                            if (!(string.IsNullOrEmpty(GtCellValue(oSheet, r, c, 0))))
                            {
                                aFlag = false;
                                increaseLen++;
                                break;
                            }
                        }

                    } while (aFlag == false);

                    //⋯⋯ 扩充 列表样式 的区域
                    if (increaseLen > 0)
                    {
                        // The same offset goes onto every field's r2 and the table's r2, so
                        // GetData_n later yields that many more records.
                        foreach (XmlElement fldNode in oTab.SelectNodes("./f"))
                        {
                            fldNode.SetAttribute("r2", (int.Parse(fldNode.GetAttribute("r2")) + increaseLen).ToString());
                        }
                        oTab.SetAttribute("r2", (int.Parse(oTab.GetAttribute("r2")) + increaseLen).ToString());
                    }

                }
            }
        }

        // FldRng 数据是做为`制表样式数据`的开始点
        private string Tmp_GetFldRng()
        {
            //当制表中的自定义区域(均以_ESF开头)是
            //指标数据绑定区域(在制作制表软件时确保 _ESFF<指标ID>_<指标的分类标识>_<指标年份>的格式正确)
            //Document Format 这时，将这些区域替换为 F<指标ID> 形式，FldRng 的解析系统可以解析

            XmlElement names = m_oXml.CreateElement("names");
            XmlElement name;
            int r1 = 0, r2 = 0, c1 = 0, c2 = 0;//行 列

            // Every defined name in the workbook is visited; names starting "_ESF" lose their
            // first three characters, so "_ESF12" becomes "F12", the form RefreshFldRng resolves.
            int cnt1 = m_oBook.NumberOfNames;
            IName nameClsType;
            for (int i = 0; i < cnt1; i++)
            {
                nameClsType = m_oBook.GetNameAt(i);
                //显示属性_ESFF***的名称及其对应的网格范围
                if (nameClsType.NameName.StartsWith("_ESF") && GetRCFromRefers(nameClsType, ref r1, ref c1, ref r2, ref c2))
                {
                    name = m_oXml.CreateElement("name");
                    name.SetAttribute("n", nameClsType.NameName.Substring(3));
                    name.SetAttribute("r1", r1.ToString());
                    name.SetAttribute("r2", r2.ToString());
                    name.SetAttribute("c1", c1.ToString());
                    name.SetAttribute("c2", c2.ToString());
                    names.AppendChild(name);
                }
            }
            // The names element is never added to m_oXml; only its text is returned, and
            // RefreshFldRng parses it back.
            return names.OuterXml;
        }
        private bool GetRCFromRefers(IName name, ref int r1, ref int c1, ref int r2, ref int c2)
        {
            //返回指定名的网格范围
            try
            {
                // Only the reference after '!' is parsed, so "Sheet1!$B$3:$D$7" gives "$B$3:$D$7";
                // a formula without '!' makes tmp_more[1] throw.
                var tmp_more = name.RefersToFormula.Split('!');
                Area3DPtg tmp_oo = new Area3DPtg(tmp_more[1], 1);
                // Area3DPtg reports 0-based bounds, so one is added to each: $B$3:$D$7 gives r1=3,
                // c1=2, r2=7, c2=4.
                r1 = tmp_oo.FirstRow + 1;
                c1 = tmp_oo.FirstColumn + 1;
                r2 = tmp_oo.LastRow + 1;
                c2 = tmp_oo.LastColumn + 1;
                return true;

            }
            catch (Exception e)
            {
                // Failures are rethrown and never turned into false, so a malformed _ESF name ends
                // GetXmls through its catch with an empty result.
                throw e;
            }
        }
    }//C SaveByXl
}
