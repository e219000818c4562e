/*
 * Persists mobile folder settings for template classes in ES_MbTmpClass, one row per ClassId, with
 * the icon stored as a blob. _GetBO rebuilds an MbTmpClass from a row and marks it as existing
 * when its ClassId is above zero. Save uses that flag to choose between insert and update. _SetBO
 * resolves the icon to a file path and hands that path to the blob field.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ES
{
    /// <summary>
    /// 移动表格的数据仓库
    /// </summary>
    public class MbTmpClassRepository : BOSet
    {
        protected override void Init_()
        {
            //主表
            MainTable.SetTableName("ES_MbTmpClass");
            MainTable.AddField("ClassId", CLDBCommon.ESDataTypes.Int, "", "", 0, true);
            MainTable.AddField("FolderName", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("IconProp", CLDBCommon.ESDataTypes.Varchar, "", "", 0);
            MainTable.AddField("Icon", CLDBCommon.ESDataTypes.Blob, "", "", 0, false,CESEnum_SysId.none,false,"", "",0,false,true,"",0,"","",false,false,true,true,".png");
            MainTable.AddField("UpdTime", CLDBCommon.ESDataTypes.DateTime, "", "", 0);
        }

        public MbTmpClassRepository()
        {
            Init_();
        }

        public MbTmpClassRepository(CESTypeConnState st) : this()
        {
            Connect(st);
        }

        //业务方法
        private MbTmpClass _GetBO(int i = 0)
        {
            MbTmpClass r = new MbTmpClass();
            r.ClassId = MainTable.GetFldValue<int>("ClassId", i);
            // ClassId_0 keeps the loaded id alongside ClassId, and ExistsInDB is set from it, so a
            // later Save of this object updates the row instead of inserting one.
            r.ClassId_0 = r.ClassId;
            r.ExistsInDB = (r.ClassId > 0);
            r.FolderName = MainTable.GetFldValue<string>("FolderName", i);
            r.Icon = MainTable.GetFldSource("Icon", i).ToString();
            r.IconProp = MainTable.GetFldValue<string>("IconProp", i);
            return r;
        }

        /// <summary>
        /// 新增MbTmpClass
        /// </summary>
        /// <param name="x"></param>
        private void _SetBO(MbTmpClass x,string filePath="")
        {
            MainTable.SetFldValue("ClassId", x.ClassId);
            MainTable.SetFldValue("FolderName", x.FolderName);
            // An explicit filePath takes precedence. Otherwise the path comes from Icon, and when
            // neither is set the blob receives an empty path.
            if (string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(x.Icon))
            {
                // Icons under chart/ are resolved against the working directory: the part of
                // workDir before its first chart segment is kept and the icon is appended. For
                // workDir /app/chart/run and Icon chart/img/a.png, the file is
                // /app/chart/img/a.png. Other icon values are used as given, with forward slashes
                // changed to the platform separator.
                if (x.Icon.StartsWith("chart/"))
                    filePath = st.loginInfo.workDir.Substring(0, st.loginInfo.workDir.IndexOf(Path.DirectorySeparatorChar + "chart" + Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar + x.Icon.Replace('/', Path.DirectorySeparatorChar);
                else
                    filePath = x.Icon.Replace('/', Path.DirectorySeparatorChar);
            }
            MainTable.SetFldBlob("Icon", filePath);
            MainTable.SetFldValue("IconProp", x.IconProp);
        }
        public List<MbTmpClass> GetAll()
        {
            List< MbTmpClass> result = new List<MbTmpClass>();
            ClearValuesAndFilter();
            // On failure the table's error is copied up and an empty list is returned.
            if (!MainTable.GetList())
            {
                SetErr(MainTable.ErrInfo);
                return result;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                result.Add(_GetBO(i));
            }
            return result;
        }
        public MbTmpClass GetOne(int classId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassId", classId);
            if (!MainTable.GetOne(""))
                return null;

            return _GetBO();
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="x"></param>
        public bool Save(MbTmpClass x)
        {
            bool trans = false;
            try
            {
                BeginTrans(ref trans);
                ClearValuesAndFilter();
                _SetBO(x);
                // ExistsInDB is set by _GetBO for loaded objects. A newly built MbTmpClass where
                // it is still false is inserted.
                if (!x.ExistsInDB)
                {
                    if (!MainTable.Add2DB())
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }
                else
                {
                    MainTable.SetFldValue("ClassId", x.ClassId, (object)x.ClassId);
                    if (!MainTable.Update2DB())
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }
                return CommitTrans(ref trans);
            }
            catch (Exception err)
            {
                SetErr("Error in MbTmpClass.Save: " + err.Message);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }
    }
}
