/*
 * Business-layer access to the drill records of BI chart components. Each add, update, delete and
 * get call passes straight to ES_BIAnalyseDrillDAL, with the database name from
 * ES_ApplicationBLL.GetDBName(0). SyncDrill rebuilds a component's AnalyseDrillList from the table
 * objects behind the component, using three groups. Type 5 drills come from the grouping settings
 * (rtts/rtfs) of those objects, and type 4 drills come from their statistical reports (FillStd).
 * Both groups are added to or deleted from the database while the sync runs. Type below 4 drills
 * are carried over unchanged.
 */
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System.Collections.Generic;
using System.Linq;

namespace MiviBex.BLL
{
    //Drill格子表（图表设计）
    public class ES_BIAnalyseDrillBLL
    {
        #region 添加ES_BIAnalyseDrill数据
        /// <summary>
        /// 添加ES_BIAnalyseDrill底层数据
        /// </summary>
        /// <param name="model">ES_BIAnalyseDrill数据实体</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int Add(ES_BIAnalyseDrillModel model)
        {
            // Null Name and CodeRange are stored as empty strings. SyncDrill keeps the returned
            // value as the DrillId of the new record.
            model.Name = model.Name ?? string.Empty;
            model.CodeRange = model.CodeRange ?? string.Empty;
            return ES_BIAnalyseDrillDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 更新ES_BIAnalyseDrill数据
        /// <summary>
        /// 更新ES_BIAnalyseDrill底层数据
        /// </summary>
        /// <param name="model">ES_BIAnalyseDrill数据实体</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int Update(ES_BIAnalyseDrillModel model)
        {
            return ES_BIAnalyseDrillDAL.Update(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 删除数据
        /// <summary>
        /// 删除ES_BIAnalyseDrill底层数据
        /// </summary>
        /// <param name="drillId">ES_BIAnalyseDrill数据主键</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int Delete(int drillId)
        {
            return ES_BIAnalyseDrillDAL.Delete(drillId, ES_ApplicationBLL.GetDBName(0));
        }

        /// <summary>
        /// 删除ES_BIAnalyseDrill底层数据
        /// </summary>
        /// <param name="CId">ES_BIAnalyseDrill数据主键</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int DeleteByCId(int CId)
        {
            // Deletes by the component id CId rather than by the drill key, so every drill row the
            // DAL matches on that CId goes.
            return ES_BIAnalyseDrillDAL.DeleteByCId(CId, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 获取ES_BIAnalyseDrill数据
        /// <summary>
        /// 获取ES_BIAnalyseDrill数据实体
        /// </summary>
        /// <param name="model">ES_BIAnalyseDrill条件实体</param>
        /// <returns>ES_BIAnalyseDrill数据实体</returns>
        public static ES_BIAnalyseDrillModel Get(ES_BIAnalyseDrillModel model)
        {
            return ES_BIAnalyseDrillDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// 获取ES_BIAnalyseDrill数据实体集合
        /// </summary>
        /// <param name="model">ES_BIAnalyseDrill条件实体</param>
        /// <returns>ES_BIAnalyseDrill数据实体集合</returns>
        public static List<ES_BIAnalyseDrillModel> GetList(ES_BIAnalyseDrillModel model)
        {
            return ES_BIAnalyseDrillDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 同步Drill
        public static void SyncDrill(ES_BIComponentModel component)
        {
            List<ES_BIAnalyseDrillModel> newAnalyseDrillList = new List<ES_BIAnalyseDrillModel>();
            // The component's current list is used as it stands, and it must be non-null because
            // Where is called on it. Type 5 entries form the working list and are matched to
            // derived drills only by Name.
            List<ES_BIAnalyseDrillModel> oldAnalyseDrillList = component.AnalyseDrillList;
            //同步布局原数据
            List<ES_BIAnalyseDrillModel> ruleAnalyses = oldAnalyseDrillList.Where(o => o.Type == 5).ToList();
            List<ES_BITableReNodeModel> reNodes = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel()
            {
                TableId = component.TableId
            });
            // The drill objects are the component table's ObjId plus the ObjIds of its related
            // node tables, each only when positive. Distinct keeps one copy of each, so a main
            // table and a node table that share ObjId 7 are processed once.
            List<int> drillObjIds = new List<int>();
            if (component.Table.ObjId > 0)
            {
                drillObjIds.Add(component.Table.ObjId);
            }
            if (reNodes.Count > 0)
            {
                drillObjIds.AddRange(reNodes.Where(o => o.NodeTable.ObjId > 0).Select(o => o.NodeTable.ObjId));
            }
            drillObjIds = drillObjIds.Distinct().ToList();
            // All data tables are loaded once (null condition) and then looked up by DtId inside
            // the loop.
            List<ES_DataTableModel> dataTables = ES_DataTableBLL.GetList(null);
            foreach (var objId in drillObjIds)
            {
                List<ES_RttsModel> rttSet = ES_RttsBLL.GetList(objId);
                // An object is processed only if at least one of its rtts entries has HasGrp == 1.
                // Type 5 drills for any other object are left as they were.
                if (rttSet != null && rttSet.Count(o => o.HasGrp == 1) > 0)
                {
                    foreach (var rtts in rttSet)
                    {
                        ES_RttsModel ES_RttsModel = rtts;
                        var tmpDataTable = dataTables.FirstOrDefault(o => o.DtId == ES_RttsModel.DtId);
                        if (tmpDataTable == null)
                        {
                            // A rtts entry whose DtId matches no data table ends the loop over all
                            // the remaining rtts of this object, not just this entry.
                            break;
                        }
                        // The name is localized text, then "-", then the data table name. It is
                        // the only key used to find an existing type 5 drill.
                        var newAnalyseDrillName = LangHelper.GetString("R65451") + "-" + tmpDataTable.DtName;
                        ES_BIAnalyseDrillModel newAnalyseDrill = ruleAnalyses.FirstOrDefault(o => o.Name == newAnalyseDrillName);
                        if (rtts.HasGrp > 0)
                        {
                            if (newAnalyseDrill == null)
                            {
                                newAnalyseDrill = new ES_BIAnalyseDrillModel()
                                {
                                    Name = newAnalyseDrillName,
                                    Type = 5,
                                    CId = component.CId,
                                    Auto = true,
                                };
                                ruleAnalyses.Add(newAnalyseDrill);
                            }
                            // isChangedFld turns false if any grouped field (GrpNo > 0, same
                            // RttId) is missing from the component table's FieldList. Fields that
                            // are found are still appended.
                            bool isChangedFld = true;
                            foreach (var fld in ES_RtfsBLL.GetListByObjId(objId).Where(o => o.GrpNo > 0 && o.RttId == ES_RttsModel.RttId))
                            {
                                var tbf = component.Table.FieldList.FirstOrDefault(o => o.FldId == fld.FldId);
                                if (tbf == null)
                                {
                                    isChangedFld = false;
                                    continue;
                                }
                                newAnalyseDrill.DrillFldList.Add(tbf);
                            }
                            // A new drill is inserted only when every grouped field was found. If
                            // one was missing, the drill stays in the list with DrillId 0 and is
                            // never saved. An existing drill only gains fields in memory here and
                            // is not updated in the database.
                            if (isChangedFld && newAnalyseDrill.DrillId == 0)
                            {
                                newAnalyseDrill.DrillId = ES_BIAnalyseDrillBLL.Add(newAnalyseDrill);
                            }
                        }
                        else if (rtts.HasGrp == 0 && newAnalyseDrill != null)
                        {
                            // When grouping is turned off, the drill is deleted in the database
                            // and taken out of ruleAnalyses, so it stays out of the rebuilt
                            // list.
                            ES_BIAnalyseDrillBLL.Delete(newAnalyseDrill.DrillId);
                            ruleAnalyses.Remove(newAnalyseDrill);
                        }
                    }
                }
            }
            newAnalyseDrillList.AddRange(ruleAnalyses);
            //同步统计报表
            List<ES_FillStdModel> fillStdSet = new List<ES_FillStdModel>();
            // The reports of every drill object (queried with 4) give stdIds, the set of StdIds
            // that type 4 drills may keep.
            foreach (int objID in drillObjIds)
            {
                fillStdSet.AddRange(ES_FillStdBLL.GetListByObjId(objID, 4));// 查询Std             
            }
            List<int> stdIds = fillStdSet.Select(o => o.StdId).ToList();
            List<ES_BIAnalyseDrillModel> AnalyseDrillSet = oldAnalyseDrillList.Where(o => o.Type == 4).ToList();
            // analyseStdIds is taken before any removal or addition, so it holds the StdIds of the
            // type 4 drills as they were on entry.
            List<int> analyseStdIds = AnalyseDrillSet.Select(o => o.StdId).ToList();
            foreach (var objID in drillObjIds)
            {
                // The same report query is run again per object to decide which drills to create
                // for that object.
                List<ES_FillStdModel> tmpi_feStds = ES_FillStdBLL.GetListByObjId(objID, 4);
                foreach (var o in AnalyseDrillSet)
                {
                    // A type 4 drill whose StdId is no longer among the reports of any drill
                    // object is deleted, and the drill is then taken out of AnalyseDrillSet.
                    if (!stdIds.Contains(o.StdId))
                    {
                        Delete(o.DrillId);
                    }
                }
                AnalyseDrillSet.RemoveAll(o => !stdIds.Contains(o.StdId));
                foreach (var std in tmpi_feStds)
                {
                    // A drill is created only if the report's StdId was not among the original
                    // type 4 drills and no drill left in the set has the same Name. A Name match
                    // blocks creation even when the StdIds differ.
                    if (!analyseStdIds.Contains(std.StdId) && AnalyseDrillSet.FirstOrDefault(o => o.Name == std.StdName) == null)
                    {
                        ES_BIAnalyseDrillModel AnalyseDrill = new ES_BIAnalyseDrillModel()
                        {
                            Name = std.StdName,
                            Type = 4,
                            CId = component.CId,
                            StdId = std.StdId
                        };
                        AnalyseDrill.DrillId = ES_BIAnalyseDrillBLL.Add(AnalyseDrill);
                        AnalyseDrillSet.Add(AnalyseDrill);
                    }
                }
            }
            // Field lists are all-or-nothing. If any report field is missing from the component
            // table, the drill's list is cleared and the loop stops, so the drill ends with no
            // fields.
            foreach (ES_BIAnalyseDrillModel drill in AnalyseDrillSet)
            {
                foreach (var fld in ES_StdFldBLL.GetListByStdId(drill.StdId))
                {
                    var tbf = component.Table.FieldList.FirstOrDefault(o => o.FldId == fld.FldId);
                    if (tbf == null)
                    {
                        drill.DrillFldList.Clear();
                        break;
                    }
                    drill.DrillFldList.Add(tbf);
                }
            }
            // The result lists type 5 drills first, then type 4, then old drills with Type below
            // 4. Old drills of any type above 5 are not carried over.
            newAnalyseDrillList.AddRange(AnalyseDrillSet);

            newAnalyseDrillList.AddRange(oldAnalyseDrillList.Where(o => o.Type < 4));


            // Only the in-memory list is replaced here; the inserts and deletes were already
            // written during the sync.
            component.AnalyseDrillList = newAnalyseDrillList;
        }
        #endregion
    }
}
