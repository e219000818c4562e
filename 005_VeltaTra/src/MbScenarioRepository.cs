/*
 * Loads, saves, deletes, imports and exports mobile scenarios, mapping each row of MainTable to an
 * MbScenario. The connected constructor also creates page, range and scenario-link repositories,
 * and JoinTrans hands its transaction to all three so that Delete's cascade shares one
 * transaction. Reads attach pages and ranges to each scenario, and GetAll fetches the ranges for
 * all scenarios of a function in a single query. FromXml and ToXml convert scenarios to and from
 * XML, turning trigger field ids into full field names and workflow task ids into task names on
 * export, and back again on import.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;

using Newtonsoft.Json;

public class MbScenarioRepository : BOSet
{
    /// <summary>
    /// These stay null when the parameterless constructor is used; _GetBO, GetAll, Delete and
    /// JoinTrans need the constructor that takes a connection state.
    /// </summary>
    private MbPageRepository m_oMbPageRep;
    private MbRangeRepository m_oMbRangeRep;
    private MbScenarioLinkRepository m_oScenarioLinkRepo;
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbScenario", "ES_v_MbScenario");
        MainTable.AddField("ScenarioId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.SysIdMbScenarioId);
        MainTable.AddField("FuncId", ESDataTypes.ESInt);
        MainTable.AddField("ScenarioType", ESDataTypes.ESInt);
        MainTable.AddField("ShowType", ESDataTypes.ESInt);
        // _SetBO never writes TId, TName, FuncName, LinkId or LinkType, so these values are only
        // read back from queries and Save leaves them untouched.
        MainTable.AddField("TId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.none, true);
        MainTable.AddField("TName", ESDataTypes.ESString,"", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("State", ESDataTypes.ESInt);
        MainTable.AddField("FuncName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("LinkId", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("LinkType", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("Layout", ESDataTypes.ESInt);
        MainTable.AddField("UpdTime", ESDataTypes.ESDateTime);
        MainTable.AddField("ActionBar", ESDataTypes.ESString);
    }

    public MbScenarioRepository()
    {
        Init_();        
    }

    public  MbScenarioRepository(CESTypeConnState st)
        :this()
    {
        Connect(st, "", "");
        m_oMbPageRep = new MbPageRepository(st);
        m_oMbRangeRep = new MbRangeRepository(st);
        m_oScenarioLinkRepo = new MbScenarioLinkRepository(st);
    }

    /// <summary>
    /// Calls the base JoinTrans and reconnects the tables before passing the same operator on to
    /// the child repositories. Without this, their writes during Delete would not share the
    /// caller's transaction.
    /// </summary>
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        _ConnectTablesToDba();
        m_oMbPageRep.JoinTrans(x);
        m_oMbRangeRep.JoinTrans(x);
        m_oScenarioLinkRepo.JoinTrans(x);
    }

    /// <summary>
    /// Fills an MbScenario from row i of the current result. Pages are always loaded, with one
    /// query per call. Ranges are loaded only when withRange is true, and a ScenarioId of 0 gets an
    /// empty list without any query.
    /// </summary>
    private MbScenario _GetBO(int i = 0, bool withRange = true)
    {
        MbScenario x = new MbScenario();
        x.ScenarioId = MainTable.GetFldValue<int>("ScenarioId", i);
        x.FuncId = MainTable.GetFldValue<int>("FuncId", i);
        x.ScenarioType = (Enum_ScenarioType)MainTable.GetFldValue<int>("ScenarioType", i);
        x.ShowType = (Enum_ScenarioShowType)MainTable.GetFldValue<int>("ShowType", i);
        x.TId = MainTable.GetFldValue<int>("TId", i);
        x.TName = MainTable.GetFldValue<string>("TName", i);
        x.State = MainTable.GetFldValue<int>("State", i);
        x.FuncName = MainTable.GetFldValue<string>("FuncName", i);
        x.LinkId = MainTable.GetFldValue<string>("LinkId", i);
        x.LinkType = MainTable.GetFldValue<int>("LinkType", i);
        x.Layout = (Enum_ScenarioLayout)MainTable.GetFldValue<int>("Layout", i);
        x.ActionBar = MainTable.GetFldValue<string>("ActionBar", i);

        List<MbPage> pageList = m_oMbPageRep.GetAll(x.ScenarioId);
        x.PageList = pageList;

        if (withRange)
        {
            if (x.ScenarioId > 0)
            {
                x.RangeList = m_oMbRangeRep.GetAll(x.ScenarioId);
            } else
            {
                x.RangeList = new List<MbRange>();
            }
            
        }

        return x;
    }

    private void _SetBO(MbScenario x)
    {
        MainTable.SetFldValue("ScenarioId", x.ScenarioId, (object)x.ScenarioId);
        MainTable.SetFldValue("FuncId", x.FuncId);
        MainTable.SetFldValue("ScenarioType", x.ScenarioType);
        MainTable.SetFldValue("ShowType", x.ShowType);
        MainTable.SetFldValue("State", x.State);
        MainTable.SetFldValue("Layout", x.Layout);
        MainTable.SetFldValue("ActionBar", x.ActionBar);
    }

    /// <summary>
    /// Returns null with ErrInfo set if the scenario or range query fails. It returns an empty list
    /// when the function has no scenarios. All scenario ids are collected first so that ranges come
    /// from a single query rather than one query per scenario.
    /// </summary>
    public List<MbScenario> GetAll(int funcId)
    {
        ClearErr();
        var scenarios = new List<MbScenario>();
        ClearValuesAndFilter();
        MainTable.SetFilter("FuncId", funcId);
        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        List<int> sId = new List<int>();
        for (int i=0;i< MainTable.RecordNum;i++)
        {
            sId.Add(MainTable.GetFldValue<int>("ScenarioId", i));
        }

        if (sId.Count > 0)
        {
            // The ids are passed as one comma-joined string, for example "4,9" for scenarios 4 and
            // 9.
            List<MbRange> ranges = m_oMbRangeRep.GetAll(string.Join(",", sId));
            if (ranges == null)
            {
                SetErr(m_oMbRangeRep.ErrInfo);
                return null;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                // Passing false skips the per-row range query, because the ranges are assigned
                // from the batch below. For example, a range with ScenarioId 9 ends up only in
                // scenario 9's list.
                MbScenario scenario = _GetBO(i, false);
                scenario.RangeList = ranges.Where(o => o.ScenarioId == scenario.ScenarioId).ToList();
                scenarios.Add(scenario);
            }
        }

        return scenarios;
    }

    /// <summary>
    /// Returns null with ErrInfo set when no row matches or the query fails; otherwise it returns
    /// the scenario with both pages and ranges loaded.
    /// </summary>
    public MbScenario GetOne(int scenarioId)
    {
        var scenario = new MbScenario();
        ClearValuesAndFilter();
        MainTable.SetFilter("ScenarioId", scenarioId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        return _GetBO(0, true);
    }

    /// <summary>
    /// 根据link获取方案
    /// </summary>
    /// <param name="linkId"></param>
    /// <param name="scenarioType"></param>
    /// <param name="tId">任务Id。对于工作流方案，link是工作流的id，在工作流方案里区分不同任务</param>
    /// <returns></returns>
    public MbScenario GetOne(string linkId, Enum_ScenarioType scenarioType=Enum_ScenarioType.FillRc,int tId=0)
    {
        var scenario = new MbScenario();
        ClearValuesAndFilter();
        // Workflow scenarios are looked up by task id alone and linkId is ignored. All other types
        // are matched on LinkId together with ScenarioType.
        if (scenarioType == Enum_ScenarioType.WorkFlow)
        {
            MainTable.SetFilter("TId", tId);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
        } else
        {
            MainTable.SetFilter("LinkId", linkId);
            MainTable.SetFilter("ScenarioType", scenarioType);
            if (!MainTable.GetOne())
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
        }


        return _GetBO(0, true);
    }

    /// <summary>
    /// A ScenarioId of 0 means insert; any other value updates the row whose ScenarioId matches.
    /// Only the fields written in _SetBO are stored.
    /// </summary>
    public bool Save(MbScenario x)
    {
        bool TransFlag = false;
        try
        {
            BeginTrans(ref TransFlag);

            ClearValuesAndFilter();
            _SetBO(x);            

            if (x.ScenarioId == 0)
            {
                if (!MainTable.Add2DB())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // Copies the generated id back into the caller's object; AddEmptyScenario and
                // _FromXml rely on it to return the id or to attach children.
                x.ScenarioId = MainTable.GetFldValue<int>("ScenarioId");
            } else
            {
                if (!MainTable.Update2DB(-1, "ScenarioId"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
            }
            if (!CommitTrans(ref TransFlag))
            {
                // ErrInfo must be set already
                return false;
            }
            
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in MbScenarioRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(TransFlag);
        }
    }

    /// <summary>
    /// Deletes the scenario row, then its pages, then the ranges listed in x.RangeList together
    /// with their charts, then its task links. The first failure returns false before CommitTrans,
    /// and the finally block closes the transaction. Ranges come from x itself, so x should be
    /// loaded with ranges, as GetOne(int) does.
    /// </summary>
    public bool Delete(MbScenario x)
    {
        bool TransFlag = false;
        try
        {
            BeginTrans(ref TransFlag);

            ClearValuesAndFilter();
            MainTable.SetFilter("ScenarioId", x.ScenarioId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!DeletePages(x.ScenarioId))
            {
                return false;
            }

            // DeleteRanges reads ranges.Count, so x.RangeList must not be null here.
            if (!DeleteRanges(x.RangeList))
            {
                return false;
            }

            if (!m_oScenarioLinkRepo.Delete(x.ScenarioId))
            {
                SetErr(m_oScenarioLinkRepo.ErrInfo);
                return false;
            }

            if (!CommitTrans(ref TransFlag))
            {
                // ErrInfo must be set already
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in MbScenarioRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(TransFlag);
        }
    }

    /// <summary>
    /// Loads the scenario with its ranges so the cascade can see them. Whenever GetOne returns
    /// null, including for an unknown id, this method returns true without deleting anything.
    /// </summary>
    public bool Delete(int scenarioId)
    {
        ClearFilter();
        var scenario = GetOne(scenarioId);
        if (scenario == null) return true;
        return Delete(scenario);
    }

    public bool DeletePages(int scenarioId)
    {
        // Delete page boxes
        if (!m_oMbPageRep.Clear(scenarioId))
        {
            // Copies the page repository's error number and description into this repository's
            // ErrInfo so the caller sees the cause.
            ErrInfo.SetError(m_oMbPageRep.ErrInfo.ErrNumber, m_oMbPageRep.ErrInfo.ErrDescription, "", CESEnum_ErrType.Customed);
            return false;
        }

        return true;
    }

    /// <summary>
    /// An empty list returns true without creating the chart repository. For each range, charts
    /// referenced by items with a positive ChartId are deleted if they still exist, then the range
    /// itself is deleted. The chart repository joins this repository's transaction.
    /// </summary>
    public bool DeleteRanges(List<MbRange> ranges)
    {
        if (ranges.Count == 0) return true;

        var oMbChartRep = new MbChartRepository(st);
        oMbChartRep.JoinTrans(this);

        foreach (var range in ranges)
        {
            foreach (var item in range.Items)
            {
                if (item.ChartId > 0)
                {                    
                    var mach = oMbChartRep.GetOne(item.ChartId);
                    if (mach != null)
                    {
                        if (!oMbChartRep.Delete(mach))
                        {
                            SetErr(oMbChartRep.ErrInfo);
                            return false;
                        }
                    }
                }
            }

            if (!m_oMbRangeRep.Delete(range))
            {
                SetErr(m_oMbRangeRep.ErrInfo);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 根据funcId新增方案
    /// </summary>
    /// <param name="funcId">移动端功能Id</param>
    /// <param name="scenarioType"></param>
    /// <returns>返回方案的Id</returns>
    public int AddEmptyScenario(int funcId, Enum_ScenarioType scenarioType=Enum_ScenarioType.FillRc)
    {
        // Returns -1 if Save fails; otherwise it returns the id that Save wrote back into the new
        // scenario.
        var scenario = new MbScenario();
        scenario.ScenarioId = 0;
        scenario.FuncId = funcId;
        scenario.ScenarioType = scenarioType;
        scenario.ShowType = Enum_ScenarioShowType.page;
        scenario.State = 0;

        if (!Save(scenario))
        {
            return -1;
        }
            
        return scenario.ScenarioId;
    }

    protected override void GetBO_()
    {
        throw new NotImplementedException();
    }

    protected override void SetBO_()
    {
        throw new NotImplementedException();
    }


    /// <summary>
    /// A null node counts as success with nothing imported. Only child elements named MbScenario
    /// are imported, and the loop stops at the first one that fails.
    /// </summary>
    public bool FromXml(XmlElement node, int funcId, ESRtTables rtts, string rtId)
    {
        if (node == null) return true;
        foreach(XmlElement sceNode in node.ChildNodes)
        {
            if (sceNode.Name != "MbScenario") continue;
            if (!_FromXml(sceNode,funcId, rtts, rtId)) return false;
        }
        return true;
    }

    /// <summary>
    /// Always inserts a new scenario for funcId, because ScenarioId is 0. A missing numeric
    /// attribute makes GetAttribute return an empty string, and int.Parse then throws
    /// FormatException.
    /// </summary>
    public bool _FromXml(XmlElement node, int funcId, ESRtTables rtts, string rtId)
    {
        var obj = new MbScenario();
        obj.ScenarioId = 0;
        obj.FuncId = funcId;
        obj.ScenarioType = (Enum_ScenarioType)(int.Parse(node.GetAttribute("ScenarioType")));
        obj.ShowType = (Enum_ScenarioShowType)(int.Parse(node.GetAttribute("ShowType")));
        obj.State = int.Parse(node.GetAttribute("State"));
        obj.Layout = (Enum_ScenarioLayout)(int.Parse(node.GetAttribute("Layout")));

        // Tasks of the given rtId map exported task names back to local task ids, for both the
        // action bar and the MbTasks links.
        WfTaskRepository oTaskRepo = new WfTaskRepository(st);
        var tasks = oTaskRepo.GetAll(rtId);

        if (node.HasAttribute("ActionBar"))
        {
            obj.ActionBar = node.GetAttribute("ActionBar");
            if (!string.IsNullOrEmpty(obj.ActionBar))
            {
                ActionBars actionBars = JsonConvert.DeserializeObject<ActionBars>(obj.ActionBar);
                foreach(var btn in actionBars.btns)
                {
                    foreach(var trigger in btn.triggers)
                    {
                        // A full name such as "Orders.Qty" is resolved to table and field ids,
                        // giving a fid like "12.305". When fname is empty or no match is found,
                        // both ids stay 0 and fid becomes "0.0".
                        int tableId = 0;
                        int fieldId = 0;

                        string fname = trigger.fname;
                        if (!string.IsNullOrEmpty(fname))
                        {
                            rtts.FindRtfsByFullName(fname.Split('.')[0], fname.Split('.')[1], ref tableId, ref fieldId);
                        }

                        trigger.fid = tableId.ToString() + "." + fieldId.ToString();
                    }
                }

                // The exported task name is replaced by the matching local task id; a name with no
                // matching task is kept unchanged.
                if (tasks.Exists(o => o.TaskName == actionBars.wftid))
                {
                    actionBars.wftid = tasks.Find(o => o.TaskName == actionBars.wftid).TaskId.ToString();
                }               

                obj.ActionBar = JsonConvert.SerializeObject(actionBars);
            }
        }

        // Saving before the children are imported gives obj.ScenarioId its new value, which the
        // links, ranges and pages below need.
        if (!Save(obj))
        {
            return false;
        }

        // Each child's text is matched against a task name; unmatched names are skipped. Each link
        // is saved through its own repository instance.
        var ele = node.SelectSingleNode("MbTasks");
        if (ele != null)
        {
            var oLinkRepo = new MbScenarioLinkRepository(st);
            foreach (XmlElement taskNode in ele.ChildNodes)
            {
                if (tasks.Exists(o => o.TaskName == taskNode.InnerText))
                {
                    var link = new MbScenarioLink();
                    link.ScenarioId = obj.ScenarioId;
                    link.TId = tasks.Find(o => o.TaskName == taskNode.InnerText).TaskId;
                    if (!oLinkRepo.Save(link))
                    {
                        SetErr(oLinkRepo.ErrInfo);
                        return false;
                    }
                }
            }
        }

        // Scenarios without an ActionBar attribute import only pages. Those with one import ranges
        // first and then pages, both tied to the new ScenarioId.
        if (!node.HasAttribute("ActionBar"))
        {
            XmlElement pagesNode = (XmlElement)node.SelectSingleNode("MbPages");
            MbPageRepository oPageRep = new MbPageRepository(st);
            if (!oPageRep.FromXml(pagesNode, obj.ScenarioId, rtts)) {
                SetErr(oPageRep.ErrInfo);
                return false;
            }
        }
        else
        {
            XmlElement rangesNode = (XmlElement)node.SelectSingleNode("MbRanges");
            MbRangeRepository oRangeRep = new MbRangeRepository(st);
            if (!oRangeRep.FromXml(rangesNode, 0, rtts, obj.ScenarioId))
            {
                SetErr(oRangeRep.ErrInfo);
                return false;
            }

            XmlElement pagesNode = (XmlElement)node.SelectSingleNode("MbPages");
            MbPageRepository oPageRep = new MbPageRepository(st);
            if (!oPageRep.FromXml(pagesNode, obj.ScenarioId, rtts))
            {
                SetErr(oPageRep.ErrInfo);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Task ids are turned into names using the tasks of x.LinkId. Each scenario is serialized by
    /// _ToXml and collected under an MbScenarios element. The returned string is that MbScenarios
    /// element, because the outer MbScenario wrapper is dropped through InnerXml.
    /// </summary>
    internal string ToXml(MbFuncInfo x, ESRtTables rtts)
    {
        try
        {
            var oTaskRepo = new WfTaskRepository(st);
            var tasks = oTaskRepo.GetAll(x.LinkId);

            var xmlDoc = new XmlDocument();
            XmlElement rootNode = null;
            var scenarios = GetAll(x.FuncId);

            var sceNode = xmlDoc.CreateElement("MbScenario");
            var rootEle = xmlDoc.CreateElement("MbScenarios");
            foreach (var o in scenarios)
            {
                xmlDoc.LoadXml(_ToXml(o, rtts, tasks));
                rootNode = xmlDoc.DocumentElement;
                rootEle.AppendChild(rootNode);
            }
            sceNode.AppendChild(rootEle);
            return sceNode.InnerXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Reverses the name mapping done by _FromXml. A fid such as "12.305" has its field part 305
    /// turned into a full field name, and the table part is ignored. A numeric wftid matching a
    /// task id becomes that task's name. x.ActionBar is overwritten on the object passed in.
    /// </summary>
    private string _ToXml(MbScenario x, ESRtTables rtts,List<WfTask> wfts)
    {
        if (!string.IsNullOrEmpty(x.ActionBar))
        {
            ActionBars actionBars = JsonConvert.DeserializeObject<ActionBars>(x.ActionBar);
            foreach (var btn in actionBars.btns)
            {
                foreach (var trigger in btn.triggers)
                {
                    string fieldId = trigger.fid.Split('.')[1];
                    trigger.fname = rtts.FindFldFullName(int.Parse(fieldId));
                }
            }
            if (Pubfunc.IsNumeric(actionBars.wftid) && wfts.Exists(o => o.TaskId == int.Parse(actionBars.wftid)))
            {
                actionBars.wftid= wfts.Find(o => o.TaskId == int.Parse(actionBars.wftid)).TaskName;
            }

           
            x.ActionBar = JsonConvert.SerializeObject(actionBars);
        }

        var xmlDoc = new XmlDocument();
        var ele = xmlDoc.CreateElement("MbScenario");
        ele.SetAttribute("ScenarioType", ((int)x.ScenarioType).ToString());
        ele.SetAttribute("ShowType", ((int)x.ShowType).ToString());        
        ele.SetAttribute("State", x.State.ToString());
        ele.SetAttribute("Layout", ((int)x.Layout).ToString());
        ele.SetAttribute("ActionBar", x.ActionBar);

        // A linked task name is exported so that _FromXml can rebuild the link through MbTasks.
        if (!string.IsNullOrEmpty(x.TName))
        {
            var taskNode = ele.AppendChild(xmlDoc.CreateElement("MbTasks"));
            taskNode.AppendChild(xmlDoc.CreateElement("TaskName")).InnerText = x.TName;
        }

        MbPageRepository oPageRep = new MbPageRepository(st);
        string strPages = oPageRep.ToXml(x, rtts);
        // When the page repository produces no XML and ShowType is normal, ranges are exported in
        // place of pages.
        if (string.IsNullOrEmpty(strPages) && x.ShowType == Enum_ScenarioShowType.normal)
        {
            MbRangeRepository oRangeRep = new MbRangeRepository(st);
            strPages = oRangeRep.ToXml_ByScenario(x.ScenarioId, rtts);
        }
        // Appending through InnerXml reparses the child XML text into element nodes under ele.
        ele.InnerXml += strPages;


        return ele.OuterXml;
    }
}
