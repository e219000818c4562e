/*
 * Stores mobile themes in ES_MbTheme, with booleans kept as 0/1 integers that _GetBO turns back
 * into flags. Save inserts when ThemeId is 0 and updates otherwise. When the incoming theme is
 * selected, Save first clears the Selected flag on all other rows with raw SQL, so a saved
 * selected theme ends up as the only one. CopyTheme saves a new theme, reads back its id, and
 * clones the source theme's styles through MbStyleRepository inside the same transaction.
 */
using System;
using System.Collections.Generic;

namespace ES
{
    public class MbThemeRepository : BOSet
    {
        protected override void Init_()
        {
            //主表
            MainTable.SetTableName("ES_MbTheme");
            MainTable.AddField("ThemeId", CLDBCommon.ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbThemeId);
            MainTable.AddField("Name", CLDBCommon.ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName), "", 0);
            // Name is declared an alternate key, marking it unique among themes.
            MainTable.AddAk("Name");
            MainTable.AddField("Selected", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("Readonly", CLDBCommon.ESDataTypes.Int, "", "", 0);
            MainTable.AddField("UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0);
            // Style rows in ES_MbStyle reference ThemeId with cascade delete, so deleting a theme
            // also removes its styles.
            AddFk("ES_MbStyle", "ThemeId", "ThemeId", Enum_DelAction.cascade);
        }

        public MbThemeRepository()
        {
            Init_();
        }

        public MbThemeRepository(CESTypeConnState st) : this()
        {
            Connect(st);
        }

        //业务方法
        private MbTheme _GetBO(int i = 0)
        {
            MbTheme r = new MbTheme();
            r.ThemeId =MainTable.GetFldValue<int>("ThemeId",i);
            r.Name =MainTable.GetFldValue<string>("Name",i);
            // Only a stored 1 reads as true; 0 or any other value reads as false.
            r.Selected = MainTable.GetFldValue<int>("Selected", i)==1?true:false;
            r.Readonly = MainTable.GetFldValue<int>("Readonly", i)==1?true:false;
            return r;
        }

        /// <summary>
        /// 新增MbTheme
        /// </summary>
        /// <param name="x"></param>
        private void _SetBO(MbTheme x)
        {
            MainTable.SetFldValue("ThemeId", x.ThemeId);
            MainTable.SetFldValue("Name", x.Name);
            // Booleans are written as 1 or 0, which is what _GetBO reads back.
            MainTable.SetFldValue("Selected", x.Selected?1:0);
            MainTable.SetFldValue("Readonly", x.Readonly ? 1 : 0);
        }
        public List<MbTheme> GetAll()
        {
            List<MbTheme> result = new List<MbTheme>();
            ClearValuesAndFilter();
            // A failed query returns the same empty list as a query with no rows.
            if (!GetList())
                return result;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                result.Add(_GetBO(i));
            }
            return result;
        }
        /// <summary>
        /// 复制主题
        /// </summary>
        /// <param name="fromId"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool CopyTheme(int fromId, MbTheme x)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                if (!Save(x))
                    return false;
                // After Save, MainTable holds the saved row. Its ThemeId is written back into x so
                // the copied styles below can point at the new theme.
                x.ThemeId = MainTable.GetFldValue<int>("ThemeId");//保存后取回ThemeId，顺便写回
                //复制样式表
                MbStyleRepository repo = new MbStyleRepository(st);
                // JoinTrans gives the style repository this repository's connection, so the style
                // saves run in the theme's transaction. A failed style save returns before
                // CommitTrans.
                repo.JoinTrans(m_oDba);
                foreach (MbStyle item in repo.GetAll(fromId))
                {
                    // StyleId is cleared to 0, the value this repository's own Save treats as a
                    // new row, and ThemeId is moved to the new theme.
                    item.StyleId = 0;
                    item.ThemeId = x.ThemeId;
                    if (!repo.Save(item))
                    {
                        // The style repository's error is copied up so the caller sees it through
                        // this repository.
                        SetErr(repo.ErrInfo);
                        return false;
                    }
                }
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                SetErr("Error in MbThemeRepository.CopyTheme: " + err.Message);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }
        /// <summary>
        /// 查询主题
        /// </summary>
        /// <param name="themeId"></param>
        /// <returns></returns>
        public MbTheme GetOne(int themeId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ThemeId", themeId);
            // Returns null when no theme has this id.
            if (!GetOne(false))
                return null;
            return _GetBO();
        }

        /// <summary>
        /// 删除主题
        /// </summary>
        /// <param name="themeId"></param>
        /// <returns></returns>
        public bool Delete(int themeId)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                ClearValuesAndFilter();
                MainTable.SetFilter("ThemeId", themeId);
                if (!Delete(true, true, true)) return false;
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                SetErr("Error in MbThemeRepository.Delete: " + err.Message);
                return false;
            }
            finally 
            { EndTrans(trans); }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="x"></param>
        public bool Save(MbTheme x)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                //如果新的主题是被选中的，则先修改所有其他主题为未选中
                if (x.Selected)
                {
                    // Clearing the other themes before the insert or update leaves this theme as
                    // the only selected one. Both statements run inside the same transaction as
                    // the save.
                    string sql = "update ES_MbTheme set Selected=0,UpdTime=getdate() where Selected=1;";
                    // getdate() is the SQL Server function; PostgreSql and OpenGauss use now(), so
                    // the SQL text is rewritten for those DBMS types.
                    if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.PostgreSql || m_oDba.DBMSType == CLDBCommon.DBMSTypes.OpenGauss)
                    {
                        sql = sql.Replace("getdate()", "now()");
                    }
                    m_oDba.ExecSql(ref sql);
                }
                ClearValuesAndFilter();
                _SetBO(x);
                // ThemeId 0 marks a new theme, which is inserted; any other id updates the
                // existing row.
                if (x.ThemeId == 0)
                {
                    if (!Add(true, "", true))
                        return false;
                }
                else
                {
                    MainTable.SetFldValue("ThemeId", x.ThemeId, (object)x.ThemeId);
                    if (!Update(true))
                        return false;
                }
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                SetErr("Error in MbThemeRepository.Save: " + err.Message);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }
    }
}
