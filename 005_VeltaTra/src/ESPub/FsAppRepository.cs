/*
 * Maps table ES_FsApp, read through view ES_v_FsApp, to FsApp_ objects. Init_ declares the
 * columns, and the constructors call it before connecting to the ESSystem database. Each lookup
 * clears earlier values and filters, sets one filter and turns the first matching row into an
 * object, while Save2DB and Delete wrap their writes in a transaction. The object's Existing and
 * Id0 decide whether a save inserts or updates.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using System.Runtime.InteropServices;

namespace ESPub
{
    /// <summary>
    /// operator FsApp database
    /// </summary>
    [Guid("45D52272-BE9C-4e20-8112-04D95CE53A20")]
    public class FsAppRepository : BOSet
    {
        /// <summary>
        /// initialize FsApp table
        /// </summary>
        protected override void Init_()
        {
            MainTable.SetTableName("ES_FsApp", "ES_v_FsApp", "飞书应用", "");

            // Id is the key column tied to CESEnum_SysId.SysIdFsApp; Save2DB reads Id back from
            // MainTable after Add2DB, so the number set during the insert reaches the object.
            MainTable.AddField("Id", ESDataTypes.ESInt, "", "编号", 0, true, CESEnum_SysId.SysIdFsApp);
            MainTable.AddField("AppId", ESDataTypes.ESInt);
            MainTable.AddField("FsAppId", ESDataTypes.ESText, "", "飞书中的应用号", 50);
            MainTable.AddField("FsAppName", ESDataTypes.ESText, "", "飞书中的应用名称", 100);
            MainTable.AddField("FsAppSecret", ESDataTypes.ESText, "", "", 100);
            MainTable.AddField("Db", ESDataTypes.ESText, "", "", 0, false, CESEnum_SysId.none, true);
            MainTable.AddField("Url", ESDataTypes.ESText, "", "", 100);
            MainTable.AddField("ScanLogin", ESDataTypes.ESInt);

            MainTable.AddAk("FsAppId");
            MainTable.AddAk("FsAppName");

        }
        /// <summary>
        /// construction function
        /// </summary>
        public FsAppRepository()
        {
            // The CESTypeConnState constructor chains here, so the table definition exists before
            // Connect runs.
            Init_();
        }
        /// <summary>
        /// construction function
        /// </summary>
        /// <param name="st">status</param>
        public FsAppRepository(CESTypeConnState st) :
            this()
        {
            Connect(st, "ESSystem", "");
        }

        /// <summary>
        /// Returns null both when the query fails and when no row matches; only row 0 is read, so
        /// extra matches are ignored.
        /// </summary>
        private FsApp_ _GetOneFilterExists()
        {
            FsApp_ o = null;

            if (MainTable.GetOne())
            {
                if (MainTable.RecordNum != 0)
                {
                    o = _GetBO();
                }
            }

            return o;
        }
        /// <summary>
        /// get one FsApp object by AppId
        /// </summary>
        /// <param name="appId">appId of FsApp table</param>
        /// <returns>FsApp</returns>
        public FsApp_ GetOneByAppId(int appId)
        {
            ClearErr();
            // The previous lookup's values and filter are cleared first so only the new filter
            // applies.
            ClearValuesAndFilter();
            MainTable.SetFilter("AppId", appId);

            return _GetOneFilterExists();
        }
        /// <summary>
        /// get one FsApp object by Id
        /// </summary>
        /// <param name="id">Id of FsApp table</param>
        /// <returns>FsApp</returns>
        public FsApp_ GetOne(int id)
        {
            ClearErr();
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", id);

            return _GetOneFilterExists();
        }
        /// <summary>
        /// get one FsApp object by name
        /// </summary>
        /// <param name="name">name of FsApp table</param>
        /// <returns>FsApp</returns>
        public FsApp_ GetOne(string name)
        {
            ClearErr();
            ClearValuesAndFilter();
            MainTable.SetFilter("FsAppName", name);

            return _GetOneFilterExists();
        }
        /// <summary>
        /// save data to database
        /// </summary>
        /// <param name="FsApp">object to save</param>
        /// <returns>if save successfully</returns>
        public bool Save2DB(FsApp_ FsApp)
        {
            bool rtn = false;

            bool bInTrans = false;
            try
            {
                // BeginTrans sets bInTrans by reference, and the finally block passes it to
                // EndTrans on every exit, including the early return false where CommitTrans was
                // never reached.
                BeginTrans(ref bInTrans);

                ClearValuesAndFilter();
                _SetBO(FsApp);

                // Existing means Id != 0, so an Id of 0 inserts and any other Id updates; after an
                // insert both Id and Id0 take the new key, so saving the same object again updates
                // instead of inserting.
                if (!FsApp.Existing)
                {
                    rtn = MainTable.Add2DB(-1, "", true, -1, false, true);
                    if (rtn)
                    {
                        FsApp.Id = MainTable.GetFldValue<int>("Id");
                        FsApp.SetKeyValue(MainTable.GetFldValue<int>("Id"));
                    }
                }
                else
                {
                    rtn = MainTable.Update2DB();
                    if (rtn)
                    {
                        // Text is refreshed only after an update; an insert leaves it unchanged.
                        FsApp.SetText(MainTable.ToString());
                    }
                }
                if (!rtn)
                {
                    return false;
                }

                return CommitTrans(ref bInTrans);
            }
            catch (System.Exception e)
            {
                this.SetErr("Error in FsAppRepository.Save2DB: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bInTrans);
            }
        }
        /// <summary>
        /// delete data from database
        /// </summary>
        /// <param name="FsApp">object to delete</param>
        /// <returns>if delete successfully</returns>
        public bool Delete(FsApp_ FsApp)
        {
            bool bInTrans = false;
            try
            {
                BeginTrans(ref bInTrans);

                ClearValuesAndFilter();
                MainTable.SetFilter("Id", FsApp.Id);
                // The row is picked by FsApp.Id alone; a failed delete returns false before
                // CommitTrans.
                if (!Delete(true, true, true))
                {
                    return false;
                }

                return CommitTrans(ref bInTrans);
            }
            catch (System.Exception e)
            {
                this.SetErr("Error in FsAppRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bInTrans);
            }
        }

        private void _SetBO(FsApp_ FsApp)
        {
            // Both Id and Id0, the key last recorded by SetKeyValue on load or insert, are handed
            // to SetFldValue.
            MainTable.SetFldValue("Id", FsApp.Id, FsApp.Id0, 0);
            MainTable.SetFldValue("AppId", FsApp.AppId);
            MainTable.SetFldValue("Db", FsApp.Db);
            MainTable.SetFldValue("FsAppId", FsApp.FsAppId);
            MainTable.SetFldValue("FsAppName", FsApp.FsAppName);
            MainTable.SetFldValue("FsAppSecret", FsApp.FsAppSecret);
            MainTable.SetFldValue("Url", FsApp.Url);
            // ScanLogin is stored as 1 or 0; _GetBO treats only 1 as true, so a stored 2 would
            // load as false.
            MainTable.SetFldValue("ScanLogin", FsApp.ScanLogin ? 1 : 0);
        }
        private FsApp_ _GetBO(int i = 0)
        {
            FsApp_ FsApp = new FsApp_();

            // Records the loaded Id as Id0, the original key later saves pass along.
            FsApp.SetKeyValue(MainTable.GetFldValue<int>("Id", i));

            FsApp.Id = MainTable.GetFldValue<int>("Id", i);
            FsApp.AppId = MainTable.GetFldValue<int>("AppId", i);
            FsApp.Db = MainTable.GetFldValue<string>("Db", i);
            FsApp.FsAppId = MainTable.GetFldValue<string>("FsAppId", i);
            FsApp.FsAppName = MainTable.GetFldValue<string>("FsAppName", i);
            FsApp.FsAppSecret = MainTable.GetFldValue<string>("FsAppSecret", i);
            FsApp.Url = MainTable.GetFldValue<string>("Url", i);
            FsApp.ScanLogin = MainTable.GetFldValue<int>("ScanLogin", i) == 1;

            // Text holds MainTable's string form of row i.
            FsApp.SetText(MainTable.ToString(i));

            return FsApp;
        }

        /// <summary>
        /// get all objects
        /// </summary>
        /// <returns>all object list of FsApp</returns>
        public List<FsApp_> GetAll()
        {
            List<FsApp_> listAll = new List<FsApp_>();
            // One FsApp_ is built per record in row order; a failed query gives an empty list.
            if (GetList(true))
            {
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    listAll.Add(_GetBO(i));
                }
            }
            return listAll;
        }
        /// <summary>
        /// get all objects
        /// </summary>
        /// <param name="appId">appId</param>
        /// <returns>all object list of FsApp</returns>
        public List<FsApp_> GetAll(int appId)
        {
            List<FsApp_> listAll = new List<FsApp_>();
            ClearValuesAndFilter();
            MainTable.SetFilter("AppId", appId);
            // Same loop as GetAll(), restricted to rows whose AppId matches.
            if (MainTable.GetList(false, "", "", false, 0, false))
            {
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    listAll.Add(_GetBO(i));
                }
            }
            return listAll;
        }

        /// <summary>
        /// Fields are mapped by the private _GetBO and _SetBO, so these base hooks stay empty.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
