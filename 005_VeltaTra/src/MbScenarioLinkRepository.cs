/*
 * Stores links between a scenario and tasks as (ScenarioId, TId) rows in ES_MbScenarioLink,
 * reading and writing them through the MainTable that BOSet provides. Save inserts one link inside
 * a BeginTrans/CommitTrans/EndTrans bracket, SetLinks feeds Save from a comma-separated id list,
 * and Delete removes every link of one scenario. Only the constructor taking a connection state
 * calls Connect, so that constructor is the one to use before any database call.
 */
using CLDBCommon;
using System;
using System.Web;

using Newtonsoft.Json;

/// <summary>
/// One link row: the scenario and the task it is tied to.
/// </summary>
public class MbScenarioLink
{
    /// <summary>
    /// 方案Id
    /// </summary>
    public int ScenarioId { get; set; }
    /// <summary>
    /// 任务Id
    /// </summary>
    public int TId { get; set; }
}

public class MbScenarioLinkRepository : BOSet
{
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbScenarioLink");
        MainTable.AddField("ScenarioId", ESDataTypes.ESInt, "", "", 0, true);
        MainTable.AddField("TId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.none, false);
        MainTable.AddField("UpdTime", ESDataTypes.ESDateTime);
    }

    public MbScenarioLinkRepository()
    {
        Init_();
    }

    /// <summary>
    /// Runs Init_ through the parameterless constructor before connecting, so the table layout
    /// exists when Connect runs.
    /// </summary>
    public MbScenarioLinkRepository(CESTypeConnState st)
        :this()
    {
        Connect(st, "", "");
    }

    private  MbScenarioLink _GetBO(int i = 0)
    {
        return new MbScenarioLink()
        {
            ScenarioId = MainTable.GetFldValue<int>("ScenarioId", i),
            TId = MainTable.GetFldValue<int>("TId", i),
        };
    }

    private void _SetBO(MbScenarioLink x)
    {
        MainTable.SetFldValue("ScenarioId", x.ScenarioId);
        MainTable.SetFldValue("TId", x.TId);
    }

    public bool Save(MbScenarioLink x)
    {
        bool TransFlag = false;
        try
        {
            BeginTrans(ref TransFlag);

            // Clears values and filters left over from earlier calls, so only the fields set by
            // _SetBO are written.
            ClearValuesAndFilter();
            _SetBO(x);

            if (!MainTable.Add2DB())
            {
                SetErr(MainTable.ErrInfo);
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
            SetErr("Error in MbScenarioLinkRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns and the catch path, so the
            // transaction bracket opened above is always closed.
            EndTrans(TransFlag);
        }
    }

    /// <summary>
    /// Each id gets its own Save call, and the loop stops at the first failure; links saved before
    /// that point are not removed here. For "3,,7", the empty entry is dropped and two links are
    /// saved, with TId 3 and 7. A non-numeric entry makes int.Parse throw FormatException.
    /// </summary>
    public bool SetLinks(int scenarioId,string tIds)
    {
        var ids = tIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach(var id in ids)
        {
            if (!Save(new MbScenarioLink() { ScenarioId = scenarioId, TId = int.Parse(id) }))
            {
                return false;
            };
        }

        return true;
    }

    public bool Delete(int scenarioId)
    {
        bool TransFlag = false;
        try
        {
            BeginTrans(ref TransFlag);

            ClearValuesAndFilter();
            // The filter is only ScenarioId, so every link row of that scenario is deleted,
            // whatever its TId.
            MainTable.SetFilter("ScenarioId", scenarioId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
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
            SetErr("Error in MbScenarioLinkRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(TransFlag);
        }
    }

    protected override void GetBO_()
    {
        throw new NotImplementedException();
    }

    protected override void SetBO_()
    {
        throw new NotImplementedException();
    }
}
