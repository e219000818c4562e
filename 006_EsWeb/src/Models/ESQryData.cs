/*
 * Turns a back-end query definition into data the web pages can show. Init loads the query by id
 * through the query repository and copies it into the serializable Qry20 form. GetSubTabData then
 * builds one in-memory form table per sub-table: it filters each sub-table by the main-table
 * fields named in that sub-table's join XML, using values taken from a field-id map. OpenLink
 * finds link information for a cell of the main table (MainTabData) or of a sub-table that has
 * already been loaded. The database work uses the connection held in thisConn, so thisConn must be
 * set first, and Init must run before the other two methods because they read m_oQry20 and
 * SubTables.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using System.Xml;
using System.Collections;
using ESWeb10;
using EsWeb.Utility.ESWebCore;
using Newtonsoft.Json;
using System.Linq;
using System.Data;
using CLDBCommon;
using EsWeb.Utility;

namespace EsWeb.Models
{
    /// <summary>
    /// 查询数据读取
    /// </summary>
    public class ESQryData : ESBaseObj
    {
        #region 属性

        /// <summary>
        /// 数据库类型属性
        /// </summary>
        public override DBMSTypes DBMSType2
        {
            get;set;
        }

        /// <summary>
        /// Read from thisConn on every access, so any method that touches the database throws
        /// NullReferenceException while thisConn is null.
        /// </summary>
        CESTypeConnState m_oSt => thisConn.m_stateForBradeTix;

        /// <summary>
        /// 记录连接 创建ESRecords时需要
        /// </summary>
        public ConnInfo thisConn
        {
            get;set;
        }

        /// <summary>
        /// 查询
        /// </summary>
        public Qry20 Qry20
        {
            get
            {
                return m_oQry20;
            }
        }
        /// <summary>
        /// 获取图片路径
        /// </summary>
        /// <param name="picNo"></param>
        /// <returns></returns>
        public string GetPicFldPath(string picNo)
        {
            // A null or empty picture number returns "" without creating a repository or touching
            // the database.
            if (string.IsNullOrEmpty(picNo))
            {
                return "";
            }
            ESCasePic oPic = new ESCasePic();
            oPic.Connect(m_oSt,"","");
            // The pictures are fetched into the session work directory; the result maps each
            // picture number to a local path, which MakeRelative converts to a relative path; a
            // number missing from the result gives "".
            Dictionary<string, string> p = oPic.GetPicsToLocal(picNo, Util.SesWorkDir(m_oSt), true);
            if (p.ContainsKey(picNo))
            {
                return Util.MakeRelative(p[picNo]);
            }
            return "";
        }

        /// <summary>
        /// 获取附件路径
        /// </summary>
        /// <param name="linkNo"></param>
        /// <returns></returns>
        public string GetLinkFldPath(string linkNo)
        {
            // A new empty dictionary is made on each call and passed to GetLinksToLocal; only the
            // returned dictionary is read afterwards.
            Dictionary<string, string> filedToDog = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(linkNo))
            {
                return "";
            }
            ESCasePic oLink = new ESCasePic();
            oLink.Connect(m_oSt,"","");
            Dictionary<string, string> p = oLink.GetLinksToLocal(linkNo, Util.SesWorkDir(m_oSt), filedToDog);
            if (p.ContainsKey(linkNo))
            {
                return Util.MakeRelative(p[linkNo]);
            }
            return "";
        }
        #endregion

        #region 变量
        /// <summary>
        /// 后端查询
        /// </summary>
        [JsonProperty]
        Qry20 m_oQry20 = new Qry20();
        /// <summary>
        /// 主表数据
        /// </summary>
        public Dictionary<int, string> MainTabData;
        /// <summary>
        /// 子表
        /// </summary>
        public Dictionary<int, MbFormTable> SubTables = new Dictionary<int, MbFormTable>();
        #endregion

        #region 构造函数
        /// <summary>
        /// Private, so code outside this class must go through the constructor that supplies a
        /// connection.
        /// </summary>
        private ESQryData()
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="conn"></param>
        public ESQryData(ConnInfo conn):this()
        {
            thisConn = conn;
        }
        #endregion

        #region 初始化和获取数据
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="stdId">查询编号</param>
        /// <param name="userId">权限验证</param>
        /// <param name="dgn"></param>
        /// <returns></returns>
        public bool Init(int stdId, int userId, bool dgn = false)
        {
            // Loads the query with its sub-tables for stdId, checking access rights for userId;
            // dgn is not read here.
            ESQryRepo oRepository = new ESQryRepo();
            oRepository.Connect(m_oSt,"","");
            //得到后台查询
            cESQry oQry = oRepository.GetOne(stdId, true, userId, false);

            // On a repository error the message and number are copied into this object as a system
            // error, and m_oQry20 keeps its previous value.
            if (oRepository.ErrNumber != 0)
            {
                SetErr(oRepository.ErrDescription, oRepository.ErrNumber, CESEnum_ErrType.cSys);
                return false;
            }

            m_oQry20 = new Qry20(oQry);
            return true;
        }

        /// <summary>
        /// 获取主表连接条件的字段
        /// </summary>
        /// <param name="joinCond"></param>
        /// <param name="mainTab"></param>
        /// <returns></returns>
        public List<cESQryFld> GetMainTabConfFld(string joinCond,Qry20 mainTab)
        {
            // joinCond is XML whose root children each carry left and right attributes of the form
            // table.field. For each side whose table part equals the main table's DtName, the main
            // field with that name is added. Example: left="Main.A" right="Sub.B" with DtName
            // "Main" adds field A. A field can be added more than once, and null or empty joinCond
            // gives an empty list. Each matching side must contain a dot.
            List<cESQryFld> r = new List<cESQryFld>();
            if (!string.IsNullOrEmpty(joinCond))
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(joinCond);
                for (int i = 0; i < xmldoc.DocumentElement.ChildNodes.Count; i++)
                {
                    XmlElement oElem;
                    oElem = (XmlElement)xmldoc.DocumentElement.ChildNodes[i];
                    string[] ssTmp = oElem.GetAttribute("left").Split('.');
                    if (ssTmp[0] == mainTab.Ds.DtName)
                    {
                        var fld = mainTab.Fld(ssTmp[1]);
                        if (fld != null)
                        {
                            r.Add(fld);
                        }
                    }
                    ssTmp = oElem.GetAttribute("right").Split('.');
                    if (ssTmp[0] == mainTab.Ds.DtName)
                    {
                        var fld = mainTab.Fld(ssTmp[1]);
                        if (fld != null)
                        {
                            r.Add(fld);
                        }
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// 通过后台查询获取FilterXML，之后跟其他查询一样调用service的模板界面，
        /// 获取对应子表的数据
        /// </summary>
        /// <returns></returns>
        CLDBCommon.IESRecordset GetQrySubTabData(CESTypeConnState st,int qryId,int dtId, string dataFilter, string rcId)
        {
            // Reloads the query definition on every call and asks GetData for the rows of
            // sub-table dtId that match the filter XML; recordCount and sFreeOrder receive output
            // values that this method does not use.
            string sFreeOrder = "";
            int recordCount = 0;
            ESQryRepo oRepository = new ESQryRepo();
            oRepository.Connect(st, "", "");
            //获取指定流程的（包含可用字段、子表）对象，如果stdid不是流程将没有子表信息
            var oQry = oRepository.GetOne(qryId, true, 0);
            var rs = oRepository.GetData(oQry, ref recordCount, ref sFreeOrder, 0, 1, dataFilter
                     , "", false, "", CESEnum_OrdType.EqGe, "", 0, dtId, "", rcId);
            return rs;
        }

        /// <summary>
        /// 获取子表数据
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public bool GetSubTabData(int qryId, Dictionary<int, string> map, string rcId)
        {
            // Any exception is recorded through SetErr and produces false; SubTables then holds
            // only the sub-tables completed before the failure.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement filter = xmlDoc.CreateElement("filter");
                filter.SetAttribute("op", "and");
                XmlElement cond;

                List<cESQryFld> list = new List<cESQryFld>();
                cRepCaseRepo oBCD = new cRepCaseRepo();
                oBCD.Connect(m_oSt,"","");
                // Cleared first so that a repeated call replaces the tables; otherwise adding the
                // same DtId again would throw.
                SubTables.Clear();
                IESRecordset resDt;//子表数据
                cESQryFld qryfld;
                for (int i = 0; i < m_oQry20.SubTabs.Count; i++)
                {
                    MbFormTable subTable = new MbFormTable();
                    QrySubTab20 tab = m_oQry20.SubTabs[i];
                    subTable.SetTable(tab.DtId, tab.DtName, true);
                    // These are the main-table fields whose current values will restrict this
                    // sub-table's rows.
                    list = GetMainTabConfFld(tab.JoinCond, m_oQry20);
               
                    RtFld fld;
                    for (int j = 0; j < tab.Flds.Count; j++)
                    {
                        qryfld = tab.Flds[j];
                        fld = new RtFld();
                        fld.RtfId = qryfld.FldId;
                        // The column name shown is the alias when one is set, otherwise the field
                        // name.
                        fld.FldName = string.IsNullOrEmpty(qryfld.Alias)?qryfld.FldName:qryfld.Alias;
                        fld.BaseType = qryfld.BaseType;
                        fld.SpecialBaseType = qryfld.SpecialBaseType;
                        //系统Id系统名只读
                        if (qryfld.BaseType == CESEnum_BaseType.cSysFld
                            || qryfld.BaseType == CESEnum_BaseType.cSysWFld)
                        {
                            fld.UiProp.InputDsType = CESEnum_InputDsType.locked;
                        }
                        // This check comes after the system-field check, so a hidden system field
                        // ends up hidden rather than locked.
                        if (qryfld.Hidden)
                        {
                            fld.UiProp.InputDsType = CESEnum_InputDsType.hidden;
                        }
                        //设置为链接样式
                        fld.UiProp.Link =qryfld.LinkType!=Enum_LinkType.None? tab.DtId + ":" + qryfld.FldId:"";
                        // The Link value set above has the form dtId:fldId, for example "12:5",
                        // and is empty when the field has no link type.
                        subTable.AddField(fld);
                    }
                    // A fresh filter for each sub-table keeps conditions from carrying over
                    // between tables. Only join fields whose id is in map add a condition.
                    // Example: map {7:"A001"} with join field 7 gives <filter op="and"><cond
                    // rtfId="7" v1="A001"/></filter>. If no field matches, the filter has no
                    // conditions.
                    filter = xmlDoc.CreateElement("filter");
                    filter.SetAttribute("op", "and");
                    for (int k = 0; k < list.Count(); k++)
                    {
                        if (map.ContainsKey(list[k].FldId))
                        {
                            cond = xmlDoc.CreateElement("cond");
                            cond.SetAttribute("rtfId", list[k].FldId.ToString());
                            cond.SetAttribute("v1", map[list[k].FldId]);

                            filter.AppendChild(cond);//加入查询条件
                        }
                    }

                    resDt = GetQrySubTabData(m_oSt, qryId, tab.DtId, filter.OuterXml, rcId);
                    int rowIndex = 0;
                    while (!resDt.eof)
                    {
                        rowIndex = subTable.AddRow();
                        // Recordset column j is paired with form field j, so the code depends on
                        // the columns coming back in the same order the fields were added; every
                        // field is made read-only.
                        for (int j = 0; j < resDt.fieldCount; j++)
                        {
                            
                            string path = "";
                            subTable.Flds(j).UiProp.Readonly = true;
                            //图片
                            if (subTable.Flds(j).BaseType == CESEnum_BaseType.cImgFld)
                            {
                                // For image fields the cell value is treated as a picture number
                                // and turned into a relative local path.
                                path = GetPicFldPath(resDt.get_fields(j, null)?.ToString());
                            }
                            string sNo;
                            // A null cell becomes "", which is the value stored and also what
                            // skips the attachment lookup below.
                            if (resDt.get_fields(j, null) == null)
                            {
                                sNo = "";
                            }
                            else
                            {
                                sNo = resDt.get_fields(j, null).ToString();
                            }

                            //附件
                            if (subTable.Flds(j).BaseType == CESEnum_BaseType.cAttFld && !string.IsNullOrEmpty(sNo))
                            {
                                // Attachment paths are looked up only for non-empty attachment
                                // numbers; other fields keep path "".
                                path = GetLinkFldPath(sNo);
                            }

                            // The value is set by the recordset's column name, together with any
                            // file path found for that cell.
                            subTable.SetFldValue(sNo, resDt.get_fieldName(j), rowIndex, path);
                        }
                        resDt.MoveNext();
                    }
                    // Stored by DtId, which is the key OpenLink uses to find the table.
                    SubTables.Add(tab.DtId, subTable);
                }
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            return true;
        }
        #endregion

        #region 链接相关
        /// <summary>
        /// 打开链接
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dtId"></param>
        /// <param name="fldId"></param>
        /// <param name="rowIndex"></param>
        /// <param name="session"></param>
        /// <param name="linkRtId">返回类型为指定流程直接打开时需要使用rctId，与其他流程公用一个接口</param>
        public object OpenLink(HttpContext ctx, int dtId, int fldId, int rowIndex, ISession session,ref string linkRtId)
        {
            // Builds a map of field id to value for the target row. The main table uses
            // MainTabData as given. A sub-table reads every query field at rowIndex from
            // SubTables[dtId], which must have been loaded by GetSubTabData. The map and the query
            // go to QryOpenLink. The result is a Hashtable with the link data plus err and msg,
            // and linkRtId is set as a side result.
            DataOpenLinkToMb m_oOpenInfo = null;
            EsFuncBook oEsFunc = null;
            try
            {
                oEsFunc = new EsWeb.Models.EsFuncBook(thisConn, ctx);
                Dictionary<int, string> rowData = null;
                //主表
                if (m_oQry20.Ds.DtId == dtId)
                {
                    rowData = MainTabData;
                }
                //子表
                else
                {
                    rowData = new Dictionary<int, string>();
                    string fldValue;
                    IESFormTable table = SubTables[dtId];
                    foreach (cESQryFld fld in m_oQry20.SubTabById(dtId).Flds)
                    {
                        fldValue = table.FldValue(fld.FldId, rowIndex);
                        rowData.Add(fld.FldId, fldValue);
                    }
                }
                m_oOpenInfo = oEsFunc.QryOpenLink(dtId, fldId, rowData, m_oQry20);//获取链接信息，只有对该条记录有权限才能获取到链接信息
                // On error the message is copied here with a prefix and linkRtId is left
                // unchanged.
                if (oEsFunc.err().ErrNumber != 0)
                {
                    SetErr("ESQry.OpenLink: " + oEsFunc.err().ErrDescription, oEsFunc.err().ErrNumber);
                }
                else if (m_oOpenInfo.iLinkType != Enum_LinkType.SpecifiedRt)//若为指定流程则不需要rtid
                {
                    // For link types other than SpecifiedRt, the caller receives the route id from
                    // the link info; SpecifiedRt yields "0".
                    linkRtId = m_oOpenInfo.sRtId;
                }
                else
                {
                    linkRtId = "0";
                }
            }
            catch (Exception oError)
            {
                SetErr("ESQry.OpenLink: " + oError.Message, -1);
            }
            // With no link info the result is an empty Hashtable; err and msg always come from
            // oEsFunc's error object, not from this object's error.
            var r =m_oOpenInfo==null? new Hashtable(): m_oOpenInfo.ToJson();
            r.Add("err", oEsFunc.err().ErrNumber);
            r.Add("msg", oEsFunc.err().ErrDescription);
            return r;
        }
        #endregion

    }
}
