/*
 * Stores versions of an Rt's template file and style in ES_TmpHistory and moves the file between
 * the database and the work directory. cTmpHistory carries one record, and AfterSave_ marks it as
 * stored so that a later Save of the same object updates the row instead of inserting a new one.
 * cTmpHistoryRepo reads records by Rt id or by Id, inserts them with a new system id or updates
 * them inside a transaction, and deletes them by Id. The file blobs are handled separately:
 * SaveFile writes the Css and TmpFile blobs of an existing Id, and GetFile extracts TmpFile to
 * RtId.xlsx in the work directory, reusing a loaded row when one matches.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Xml;

namespace VeltaTra
{
    /// <summary>
    /// 模板历史记录。
    /// </summary>
    public class cTmpHistory : BOItem
    {
        /// <summary>
        /// 历史记录Id。
        /// </summary>
        public int Id;
        /// <summary>
        /// 在DB中的历史记录Id。
        /// </summary>
        internal int Id_0;

        /// <summary>
        /// Called after a successful insert: it copies the new Id into Id_0 and sets ExistsInDB,
        /// which is the flag Save checks to choose Update_ over Add_.
        /// </summary>
        internal override void AfterSave_()
        {
            Id_0 = Id;
            ExistsInDB = true;
        }

        /// <summary>
        /// 模板的ID。
        /// </summary>
        public string RtId = "";
        /// <summary>
        /// 模板文件。
        /// </summary>
        public string TmpFile = "";
        /// <summary>
        /// 样式。
        /// </summary>
        public string Css = "";
    }

    /// <summary>
    /// 模板历史的集合。
    /// </summary>
    public class cTmpHistoryRepo : BOSet
    {
        internal XmlDocument m_oXml = new();
        /// <summary>
        /// 构造函数。
        /// </summary>
        public cTmpHistoryRepo() : base()
        {
            // Declares the table layout; every read and write below relies on these field names.
            Init_();
        }

        /// <summary>
        /// 连接到数据库。
        /// </summary>
        /// <param name="st">数据库连接状态。</param>
        /// <param name="otherDB">其他数据库。</param>
        /// <param name="localDbKey">本地数据库。</param>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st);
        }

        /// <summary>
        /// 初始化子类的各表格、字段等。
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_TmpHistory", "ES_TmpHistory");
            // Id is the primary key, and Add_ assigns it from the system id counter when a record
            // is inserted.
            AddFldInMain("Id", ESDataTypes.SInt, isPk: true);
            AddFldInMain("RtId", ESDataTypes.VarChar, isPk: false);
            // TmpFile and Css are blob columns: SaveFile writes them through SetFldBlob, and
            // GetFile reads TmpFile back through GetFldSource.
            AddFldInMain("TmpFile", ESDataTypes.Blob, isPk: false);
            AddFldInMain("Css", ESDataTypes.Blob, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, false);
            AddFldInMain("CreUId", ESDataTypes.SInt, isPk: false);
            AddFldInMain("CreUName", ESDataTypes.VarChar, strLen: 50, isPk: false);
            AddFldInMain("CreTime", ESDataTypes.DateTime, isPk: false);
        }

        /// <summary>
        /// 不实现GetBO_。
        /// </summary>
        protected override void GetBO_()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 不实现SetBO_。
        /// </summary>
        protected override void SetBO_()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps one row of MainTable to a new object; the default index 0 is the row that GetOne
        /// leaves after its read.
        /// </summary>
        private cTmpHistory _GetBO(int index = 0)
        {
            return new cTmpHistory
            {
                Id = MainTable.GetFldValue<int>("Id", index),
                RtId = MainTable.GetFldValue<string>("RtId", index),
                TmpFile = MainTable.GetFldValue<string>("TmpFile", index),
                Css = MainTable.GetFldValue<string>("Css", index),
                CreUid = MainTable.GetFldValue<int>("CreUid", index),
                CreUName = MainTable.GetFldValue<string>("CreUName", index),
                CreTime = MainTable.GetFldValue<DateTime>("CreTime", index),
            };
        }

        /// <summary>
        /// Writes every field into the given row (row 0 by default); both Add_ and Update_ use it.
        /// </summary>
        private void _SetBO(cTmpHistory history, int index = 0)
        {
            MainTable.SetFldValue("Id", history.Id, index);
            MainTable.SetFldValue("RtId", history.RtId, index);
            MainTable.SetFldValue("TmpFile", history.TmpFile, index);
            MainTable.SetFldValue("Css", history.Css, index);
            MainTable.SetFldValue("CreUid", history.CreUid, index);
            MainTable.SetFldValue("CreUName", history.CreUName, index);
            MainTable.SetFldValue("CreTime", history.CreTime, index);
        }


        /// <summary>
        /// 根据rtId得到其历史记录。
        /// </summary>
        public List<cTmpHistory> GetAll(string rtId)
        {
            try
            {
                // Clears both values and earlier filters, so the RtId filter is the only one
                // applied.
                ClearValuesAndFilter();
                MainTable.SetFilter("RtId", rtId, "=");
                if (!GetList(true))
                {
                    // A failed read becomes an exception, which the catch below turns into a null
                    // result with the error recorded through SetErr.
                    ThrowError(ErrInfo);
                }
                var list = new List<cTmpHistory>();
                for (var i = 0; i < MainTable.RecordNum; i++)
                {
                    // The rows stay loaded in MainTable after this loop, which lets GetFile find a
                    // listed record without another query.
                    list.Add(_GetBO(i));
                }
                return list;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpHistory.GetAll:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 根据Id得到历史记录。
        /// </summary>
        public cTmpHistory GetOne(int id)
        {
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("Id", id, "=");
                if (!GetOne())
                {
                    ThrowError(ErrInfo);
                }
                // GetOne leaves the match in row 0, which _GetBO reads by default.
                return _GetBO();
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpHistoryRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// 保存一条历史记录，不在DB中则新增，否则更新。
        /// </summary>
        public bool Save(ref cTmpHistory history)
        {
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                // ExistsInDB decides the path: a new object is inserted with a freshly allocated
                // Id, and an object that was already saved is updated in place.
                if (!history.ExistsInDB)
                {
                    Add_(history);
                }
                else
                {
                    Update_(history);
                }
                return CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpHistoryRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        private void Add_(cTmpHistory hisotry)
        {
            // The Id comes from the system id counter before the row is written, so any Id the
            // caller set is overwritten; if Add then fails, the object keeps the new Id but
            // AfterSave_ is not reached.
            var id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdTmpHistoryId);
            hisotry.Id = id;
            _SetBO(hisotry);
            if (!Add())
            {
                ThrowError(ErrInfo);
            }
            hisotry.AfterSave_();
        }

        private void Update_(cTmpHistory hisotry)
        {
            _SetBO(hisotry);
            if (!Update())
            {
                // The error reported here is taken from the history object, not from the set.
                ThrowError(hisotry.ErrInfo);
            }
        }

        /// <summary>
        /// 删除一条历史记录。
        /// </summary>
        public bool Delete(int id)
        {
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                MainTable.SetFilter("Id", id, "=");
                if (!Delete(true, false, true))
                {
                    ThrowError(ErrInfo);
                }
                if (!CommitTrans(ref bTrans))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmpHistoryRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 将历史记录的模板文件取到工作目录下。
        /// </summary>
        public bool GetFile(cTmpHistory history, ref string fileName)
        {
            // The target path is fixed for each Rt: RtId "R1" gives R1.xlsx in the work directory,
            // so a call for any history of that Rt writes to the same file.
            var rootDir = DBHelper.GetKKWkDir(m_oConnState);
            var rfn = Pubfunc.FileSpec(rootDir, history.RtId + ".xlsx");
            var directory = "";
            Pubfunc.GetPureFileName(rfn, ref directory);
            // The directory filled in by the call above is created when it is missing, so the move
            // below has a destination.
            if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            var index = -1;
            // Looks for the record first among the rows already loaded, for example after GetAll,
            // so no extra query is needed.
            for (var i = 0; i < MainTable.RecordNum; i++)
            {
                if (MainTable.GetFldValue<int>("Id", i) == history.Id)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                // Otherwise the record is loaded by Id, which puts it at row 0.
                if (GetOne(history.Id) == null)
                {
                    return false;
                }
                index = 0;
            }
            // Blob sources are resolved relative to the work directory, so GetFldSource returns a
            // path under rootDir. This reads the row of the passed history, loading it if needed.
            MainTable.SourceFilePath = rootDir;
            var file = MainTable.GetFldSource("TmpFile", index);
            if (string.IsNullOrEmpty(file))
            {
                // An empty source means no file was obtained, so the error is recorded with the
                // RtId and the method returns false.
                SetErr(52805, history.RtId);
                return false;
            }
            // When the extracted file is somewhere else, any file already at the target path is
            // deleted first, because File.Move does not overwrite, and the extracted file is then
            // moved there.
            if (file != rfn)
            {
                if (System.IO.File.Exists(rfn))
                {
                    System.IO.File.Delete(rfn);
                }
                System.IO.File.Move(file, rfn);
            }
            fileName = rfn;
            return true;
        }

        /// <summary>
        /// 保存历史记录的模板文件和样式。
        /// </summary>
        public bool SaveFile(cTmpHistory history, string fileName, string css)
        {
            // An empty file name writes nothing and counts as success.
            if (string.IsNullOrEmpty(fileName))
            {
                return true;
            }
            ClearValues();
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                if (!string.IsNullOrEmpty(fileName))
                {
                    MainTable.ClearValues();
                    // Row 0 is built from scratch with only Id and RtId, which identify the record
                    // to update; no other columns are written here.
                    MainTable.SetFldValue("Id", history.Id, history.Id, 0);
                    MainTable.SetFldValue("RtId", history.RtId, history.RtId, 0);
                    MainTable.SetFldBlob("TmpFile", fileName);
                    MainTable.SetFldBlob("Css", css);
                    // Css and TmpFile are written in two separate updates inside one transaction.
                    // A failed Css update returns false directly, while a failed TmpFile update
                    // goes through ThrowError to the catch block; in both cases EndTrans runs in
                    // the finally block without a commit.
                    if (!MainTable.Update2DB(-1, "", "Css"))
                    {
                        return false;
                    }
                    if (!MainTable.Update2DB(-1, "", "TmpFile"))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                }
                return CommitTrans(ref bTrans);
            }
            catch (ESCustomedException ex)
            {
                // ESCustomedException is passed to SetErr as it is, while other exceptions are
                // wrapped in a customed message.
                SetErr(ex);
                return false;
            }
            catch (Exception ex)
            {
                SetErr("Error in cTmp.SaveFile: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
    }
}
