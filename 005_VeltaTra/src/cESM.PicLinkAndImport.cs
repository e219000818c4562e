/*
 * Deletes and imports the data of a report template (rtId), and moves its attached pictures and
 * link files between the database, NFS storage and local disk. Database work runs inside the
 * transaction that BeginTrans and CommitTrans manage on this object. Repositories and BOTable
 * objects join that transaction through JoinTrans(this), so their writes commit or roll back
 * together. File removals go through a separate deletion queue on m_oESPic (BeginTransOfDel,
 * CommitTransOfDel_, RollbackTransOfDel_), which is committed only after the database side
 * succeeds. Import maps each case number in the source rows to a newly allocated rcId, writes the
 * field rows of each table, then adds one case record per rcId and any location rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using static DBHelper;
using static ResourceExternal;
using static ESCore.RulePubFunc;

public partial class cESM : BaseDBOperator
{
  /// <summary>
  /// Removes the template's rows, used ids and cases in one transaction, and queues the cases'
  /// pictures and links for file deletion. It returns false with the error set on any failure.
  /// Example: for a table whose Name is T, rows with ExcelServerRtId = rtId are deleted from its
  /// RefName table, and also from T_wi and T_bak when those tables exist.
  /// </summary>
  public bool DelTmpData(string rtId, bool writeLog = false, string rtName = "")
  {
    ClearErr();
    var repo = new ESRtTableRepo();
    repo.JoinTrans(this);
    // A null result is treated as failure and its ErrInfo is copied. An empty list skips the table
    // loop, but the id and case cleanup below still runs.
    var dts = repo.GetAll(rtId);
    if (dts == null)
    {
      SetErr(repo.ErrInfo);
      return false;
    }
    var isTransOpen = false;
    try
    {
      BeginTrans(ref isTransOpen);
      var pars = new cESParams();
      // This one-parameter set is reused by every single-placeholder statement below.
      SetCol(ref pars, "rtId", rtId);
      var sql = "";

      foreach (var dt in dts)
      {
        sql = "delete from {0} where ExcelServerRtId=?";
        sql = string.Format(sql, dt.RefName);
        m_oDba.ExecSql(ref sql, pars);
        // The _wi and _bak companion tables are optional, so each one is checked for existence
        // before its delete runs.
        if (DBHelper.CheckTableExists(m_oDba, dt.Name + "_wi"))
        {
          sql = "delete from {0} where ExcelServerRtId=?";
          sql = string.Format(sql, SqlHelper.AddSquareBrackets(dt.Name + "_wi", m_oDba.DBMSType));
          m_oDba.ExecSql(ref sql, pars);
        }
        if (DBHelper.CheckTableExists(m_oDba, dt.Name + "_bak"))
        {
          sql = "delete from {0} where ExcelServerRtId=?";
          sql = string.Format(sql, SqlHelper.AddSquareBrackets(dt.Name + "_bak", m_oDba.DBMSType));
          m_oDba.ExecSql(ref sql, pars);
        }
      }

      // Used ids of this template's cases are copied into ES_IdDel before they are removed from
      // ES_IdUsed. Both statements find the cases through ES_RepCase, so they must run before the
      // cases are deleted further down.
      sql = "insert into ES_IdDel(theId,stdId,prefix,prefix_1,ymd,yy,mm,dd) select theId,stdId,prefix,prefix_1,ymd,yy,mm,dd from ES_IdUsed a where exists(select 1 from ES_RepCase where rcId=a.rcId and rtId=?)";
      m_oDba.ExecSql(ref sql, pars);

      sql = $"delete from {"ES_IdUsed"} where rcId in (select rcId from {"ES_RepCase"} b where b.rtId=?) ";
      m_oDba.ExecSql(ref sql, pars);

      IESRecordset rs = null;
      // The query below has two placeholders, both bound to rtId, so rtId is added to this set
      // twice in placeholder order.
      var cs = new cESParams();
      SetCol(ref cs, "rtId", rtId);
      SetCol(ref cs, "rtId", rtId);

      // Selects stdType 2 ids used by this template and by no other template. Only those auto-id
      // counters are reset; an id also used elsewhere, for example StdId 7 shared with another
      // rtId, keeps its counter.
      sql = "SELECT distinct StdId " +
                "FROM ES_v_RtfStd  where stdType = 2 and rtId = ? " +
                "and StdId not in ( " +
                "SELECT StdId FROM ES_v_RtfStd where stdType = 2 and rtId <> ?)";
      rs = m_oDba.ExecQuery(sql, cs);
      var ids = "";
      while (!rs.eof)
      {
        Pubfunc.f_appItemToList(rs.get_fieldsInt("StdId").ToString(), ref ids);
        rs.MoveNext();
      }
      if (!string.IsNullOrEmpty(ids))
      {
        var repo1 = new ESStdAutoIdRepo();
        repo1.JoinTrans(this);
        // Returning here skips the commit; finally still calls EndTrans and RollbackTransOfDel_.
        if (!repo1.ResetAutoId(ids))
        {
          SetErr(repo1.ErrInfo);
          return false;
        }
      }

      //[RepCase]
      var casesRepo = new cRepCaseRepo();
      casesRepo.JoinTrans(this);
      var rcIds = casesRepo.GetRcIds(rtId); //rcIds  This is the main table which must be deleted at the last for the integration.
      casesRepo.DeleteByRt_(rtId);

      if (writeLog)
      {
        DBHelper.LogAction(m_oDba, m_oConnState, LoadResString("R53122", "删除模板数据"),
                        ErrMsg(LoadResString("R53177", "删除模板 @ 的数据 - @"), rtName, LoadResString("R53161", "执行完毕")),
                        rtId, "", "", CESEnum_LogType.UserOperation);
      }

      // The case ids are read before DeleteByRt_, and the files are queued for deletion. The files
      // are removed only if the database commit succeeds.
      m_oESPic.BeginTransOfDel();
      // Uses the case ids read before DeleteByRt_ to pick the picture and link files for the
      // deletion queue.
      m_oESPic.GetFilesWaitingDel_(rcIds);//[files]
      var r = CommitTrans(ref isTransOpen);
      if (r)
      {
        m_oESPic.TransSave();
        m_oESPic.CommitTransOfDel_();
      }
      return r;
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.BackWorkItem: " + err.Message, CESEnum_ErrType.Customed, "");
      RollbackTrans(ref isTransOpen);
      return false;
    }
    finally
    {
      EndTrans(isTransOpen);
      // Runs on every exit path, including after a successful CommitTransOfDel_ and after the
      // early return from ResetAutoId.
      m_oESPic.RollbackTransOfDel_();
    }
  }

  /// <summary>
  /// Both lookup wrappers return case ids through rcIds and turn any exception into the error state
  /// and a false result. On failure rcIds keeps the value it had before the call.
  /// </summary>
  public bool GetRcIdsExsitsLinkAndPic(string rtId, ref string rcIds)
  {
    try
    {
      ClearErr();
      rcIds = m_oESPic.GetRcIdsWithLinkOrPicSavedInDB_(rtId);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.GetRcIdsExsitsLinkAndPic: " + err.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    return true;
  }

  /// <summary>
  /// Same as the database variant, but asks for cases whose pictures or links are stored on NFS.
  /// </summary>
  public bool GetRcIdsExsitsLinkAndPicInNFS(string rtId, ref string rcIds)
  {
    try
    {
      ClearErr();
      rcIds = m_oESPic.GetRcIdsWithLinkOrPicSavedInNFS_(rtId);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.GetRcIdsExsitsLinkAndPicInNFS: " + err.Message, CESEnum_ErrType.Customed, "");
      return false;
    }
    return true;
  }

  /// <summary>
  /// Returns null with the error set when the lookup throws, so callers must check for null.
  /// </summary>
  public IESRecordset getRefInfo(string objIds, bool bTab)
  {
    try
    {
      ClearErr();
      var oRef = new ESDataRef();
      return oRef.getRefInfo_(m_oDba, objIds, bTab);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.getRefInfo: " + err.Message, CESEnum_ErrType.Customed, "");
      return null;
    }
  }

  public IESRecordset getRefInfo2(bool getNoRef = false)
  {
    try
    {
      ClearErr();
      var oRef = new ESDataRef();
      if (getNoRef)
      {
        return oRef.getRefInfo2_ViewNotRef(m_oDba);
      }
      return oRef.getRefInfo2_(m_oDba);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.getRefInfo2_: " + err.Message, CESEnum_ErrType.Customed, "");
      return null;
    }
  }

  public void getUserInfo(ref Dictionary<string, object> hUserInfo, int userId, bool getCurrentDate = false)
  {
    // Fills hUserInfo in place and passes the current session id to RulePubFunc.
    RulePubFunc.f_getUserInfo(ref hUserInfo, m_oDba, userId, getCurrentDate, m_oConnState.loginInfo.sesId);
  }
  public string getUserInfoKey(int buildInId)
  {
    return RulePubFunc.getUserInfoKey(buildInId);
  }

  /// <summary>
  /// 将数据库中保存的图片还原为本地图片，并返回其物理路径
  /// </summary>
  /// <param name="no">图片ESNo</param>
  /// <param name="picOrLink">图片或链接</param>
  /// <returns></returns>
  public string picToLocal(string no, int picOrLink = 1)
  {
    ClearErr();
    var picPath = "";
    // picOrLink is cast directly to CESEnum_PicOrLink. An empty return string means failure, with
    // the error copied from m_oESPic.
    if (!m_oESPic.DBPic2Local_((CESEnum_PicOrLink)picOrLink, no, ref picPath))
    {
      SetErr(m_oESPic.ErrInfo);
      return "";
    }
    return picPath;
  }

  /// <summary>
  /// 将数据库中保存的链接文件（图片、JS等）还原为本地文件，并返回其物理路径（数组）
  /// </summary>
  /// <param name="kk">链接id</param>
  /// <param name="rcId">记录id</param>
  /// <param name="no">链接ESNo</param>
  /// <param name="fromNo">id是否是ESId，true：ESId，false：key word like</param>
  /// <returns></returns>
  public string linkToLocal(string kk, string rcId, string no, bool fromNo = false)
  {
    ClearErr();
    try
    {
      string path = "";
      // Db2Local_ writes the local path into path. When it throws, the result is an empty string
      // and the error is set.
      m_oESPic.Db2Local_(kk, rcId, no, ref path, fromNo);
      return path;
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.linkToLocal: " + err.Message, CESEnum_ErrType.Customed, "");
      return "";
    }
  }

  /// <summary>
  /// Saves pictures first, then links. The first failure stops the method, so a failed link save
  /// leaves the pictures already stored on NFS.
  /// </summary>
  public bool SavePicOrLinkToNFS(string rtId, string rcId)
  {
    //------------------------------File-------------------------------
    ClearErr();
    //save picture
    //只会将本地修改的附件保存到NFS servers, 如果因为用户操作原因引起rcId、rtId移走记录，则无法备份转移的附件
    if (!m_oESPic.SavePicOrLinkToNFS_(rtId, rcId, true))
    {
      SetErr(m_oESPic.ErrInfo);
      return false;
    }
    //save link
    if (!m_oESPic.SavePicOrLinkToNFS_(rtId, rcId, false))
    {
      SetErr(m_oESPic.ErrInfo);
      return false;
    }
    //------------------------------------------------------------------------
    return true;
  }

  public bool SavePicOrLinkToDB(string rtId, string rcId)
  {
    // CommitTransOfDel_ runs in finally only after both saves succeed; otherwise the queued
    // deletions are rolled back.
    m_oESPic.BeginTransOfDel();
    ClearErr();
    // saved becomes true only after both saves return true. An early return or an exception leaves
    // it false, and finally then rolls back the queued deletions.
    var saved = false;
    try
    {
      //------------------------------File-------------------------------
      //save picture
      //只会将本地修改的附件保存到数据库, 如果因为用户操作原因引起rcId、rtId移走记录，则存入数据库时会造成附件保存异常
      if (!m_oESPic.SavePicOrLinkToDb_(rtId, rcId, true))
      {
        SetErr(m_oESPic.ErrInfo);
        return false;
      }
      //save link
      if (!m_oESPic.SavePicOrLinkToDb_(rtId, rcId, false))
      {
        SetErr(m_oESPic.ErrInfo);
        return false;
      }
      saved = true;
      //------------------------------------------------------------------------
    }
    catch (Exception err)
    {
      this.SetErr(err);
      return false;
    }
    finally
    {
      if (saved)
      {
        m_oESPic.CommitTransOfDel_();
      }
      else
      {
        m_oESPic.RollbackTransOfDel_();
      }
    }
    return true;
  }

  public bool PicLinkToLocal(ESRtTables rtts, string rcIds, Dictionary<int, string> sourceFlds, string savePath, bool unzip = false)
  {
    try
    {
      ClearErr();
      var gdp = new cGetData();//使用数据库连接
      gdp.Connect(st, "", "");//复用数据库
      var rCnt = 0;
      var errMsg = "";
      var fileNameHas = new Dictionary<string, string>();//原始文件标识，文件名
      var zipFlds = new List<string>();
      var getData_Pic = "";
      var getData_pLink = "";
      foreach (var id in sourceFlds.Keys)
      {
        var rtt = rtts.ItemById(id);
        // Tables not yet created in the database are skipped without error.
        if (rtt.Created)
        {
          //Get data from database
          var rs = gdp.GetData(rtt, ref rCnt, ref errMsg, rcIds, "");
          if (rs == null)
          {
            SetErr(gdp.ErrInfo);
            return false;
          }
          var sourceFldIds = sourceFlds[id].Split(',');
          foreach (var item in rs)
          {
            foreach (var keyValue in sourceFldIds)
            {
              var keyValues = keyValue.Split(':');
              var fld = rtt.Fields.ItemById(int.Parse(keyValues[0]));//字段
              // Reads the row value by the field's Alias when one is set, otherwise by its Name. A
              // null value becomes empty and is skipped.
              var filePath = (item.get_fields(string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias) ?? "").ToString();
              if (!string.IsNullOrEmpty(filePath))
              {
                // Picture fields and all other fields go into separate lists, because they are
                // restored by different calls further down.
                if (fld.BaseType == CESEnum_BaseType.esBaseTypePic)
                {
                  Pubfunc.f_appItemToList(filePath, ref getData_Pic);

                }
                else
                {
                  Pubfunc.f_appItemToList(filePath, ref getData_pLink);
                }
                var newFileNameUserDefined = "";
                if (keyValues[1] != "0" && keyValues[1] != "")
                {
                  var fldIds = keyValues[1].Split('_');
                  foreach (var idKey in fldIds)
                  {
                    var subFld = rtt.Fields.ItemById(int.Parse(idKey));//取附件名称
                    var val = (item.get_fields(string.IsNullOrEmpty(subFld.Alias) ? subFld.Name : subFld.Alias) ?? "").ToString();
                    // Name parts are joined with '_' in the listed order; an empty part still adds
                    // its separator.
                    newFileNameUserDefined += (newFileNameUserDefined.Length == 0 ? "" : "_") + val;
                  }
                  if (keyValues.Length > 2 && keyValues[2] == "1")
                  {
                    newFileNameUserDefined = fld.Name + "_" + newFileNameUserDefined;
                  }
                  // Characters not allowed in file names are replaced with '_', so the built name
                  // can be used as a file name in savePath.
                  foreach (var c in Path.GetInvalidFileNameChars())
                  {
                    newFileNameUserDefined = newFileNameUserDefined.Replace(c, '_');
                  }
                }
                // Only the first custom name seen for a file identifier is kept; later rows that
                // reference the same file do not overwrite it.
                if (!string.IsNullOrEmpty(newFileNameUserDefined) && (!fileNameHas.ContainsKey(filePath)))
                {
                  fileNameHas.Add(filePath, newFileNameUserDefined);
                }
                // Only file-type fields are collected, and only when unzip is requested. Whether a
                // file really is a zip archive is checked later by its extension.
                if (unzip == true && fld.SpecialBaseType == CESEnum_SpecialBaseType.files && !zipFlds.Contains(filePath))
                {
                  zipFlds.Add(filePath);
                }
              }
            }
          }
        }
      }
      //将数据库中保存的图片还原为本地图片，并返回其物理路径
      var picToLocal = new ESCasePic();
      picToLocal.Connect(this.st, "", "");
      var localPath = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(getData_Pic))
      {
        // localPath maps each file identifier to the path it was written to under savePath.
        localPath = picToLocal.GetPicsToLocal(getData_Pic, savePath);
      }
      if (!string.IsNullOrEmpty(getData_pLink))
      {
        // Union drops identical identifier/path pairs. ToDictionary then requires the remaining
        // identifiers to be unique.
        localPath = localPath.Union(picToLocal.GetLinksToLocal(getData_pLink, savePath)).ToDictionary(z => z.Key, v => v.Value);
      }
      if (localPath.Count > 0)
      {
        //unzip
        foreach (var name in zipFlds)
        {
          if (localPath.ContainsKey(name))
          {
            var zipFile = localPath[name];
            // Only files with a .zip extension, compared case-insensitively, are unpacked. Other
            // files of such fields keep their path and may still be renamed below.
            if (Path.GetExtension(zipFile).Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
            {
              //继续生成新名字
              var newFileName = $"{(fileNameHas.ContainsKey(name) ? fileNameHas[name] : name)}_";

              try
              {
                var zip = new ZipFile(zipFile);
                var newFile = "";
                foreach (ZipEntry item in zip)
                {
                  // Directory entries are skipped. Entries inside folders are flattened into
                  // savePath under their own file names.
                  if (!item.IsFile)
                    continue;
                  var flNameNoEx = Path.GetFileNameWithoutExtension(item.Name);
                  var extFile = Path.GetExtension(item.Name);
                  newFile = Pubfunc.FileSpec(savePath, newFileName + flNameNoEx + extFile);
                  var i = 1;
                  // A counter is inserted before the extension until the name is free:
                  // Inv_photo.jpg, then Inv_photo1.jpg, then Inv_photo2.jpg.
                  while (File.Exists(newFile))
                  {
                    newFile = Pubfunc.FileSpec(savePath, newFileName + flNameNoEx + i + extFile);
                    i++;
                  }
                  // The loop above picked a name that did not exist, so OpenOrCreate creates a new
                  // file here.
                  using (FileStream fs = new FileStream(newFile, FileMode.OpenOrCreate))
                  {
                    byte[] bytes = new byte[12040];
                    Stream outputStream = zip.GetInputStream(item);
                    int targetFile = 0;
                    // Copies the entry in fixed-size chunks until Read returns 0.
                    while ((targetFile = outputStream.Read(bytes, 0, bytes.Length)) > 0)
                    {
                      fs.Write(bytes, 0, targetFile);
                    }
                    outputStream.Close();
                    fs.Close();
                  }
                }
                zip.Close();
                // After extraction the archive itself is deleted and its custom name is dropped,
                // so the rename pass below does not try to move the deleted archive.
                File.Delete(zipFile);
                if (fileNameHas.ContainsKey(name))
                {
                  fileNameHas.Remove(name);
                }
              }
              catch
              {

              }
            }
          }
        }
        // Each remaining file with a custom name is moved to that name plus the extension from
        // GetFileExtend. Name collisions use the same counter scheme as the zip entries.
        foreach (var z in fileNameHas.Keys)
        {
          if (localPath.ContainsKey(z))
          {
            var srcFile = localPath[z];
            var ext = Pubfunc.GetFileExtend(srcFile, true); //文件后缀
            var dstFile = Pubfunc.FileSpec(savePath, fileNameHas[z] + ext);
            var i = 1;
            while (File.Exists(dstFile))
            {
              dstFile = Pubfunc.FileSpec(savePath, fileNameHas[z] + i + ext);
              i++;
            }

            File.Move(srcFile, dstFile);
          }
        }
      }
    }
    catch (Exception err)
    {
      SetErr(err);
      return false;
    }
    return true;
  }


  /// <summary>
  /// Importing data into the specified table
  /// </summary>
  /// <param name="rtts">Specified table(s)</param>
  /// <param name="shNames">Names of data sheet (table)</param>
  /// <param name="datas">Datas for importing</param>
  /// <param name="rtId">RtId to which the record belong</param>
  /// <param name="datas_lo">location data for importing when datas store tables</param>
  /// <returns></returns>
  /// <remarks>In datas(Array object), the last item assume as mapping of rcId(case no. in the Excel) and new ESId(automatically allocated)</remarks>
  public bool ImportData15(ESRtTables rtts, string[] shNames, object[] datas, string rtId, object datas_lo)
  {
    // Imports Excel-style arrays. datas[k] holds the sheet named shNames[k] as a 2-D array indexed
    // from 1, with row 1 as the header, and the last item maps case numbers to rcIds. Field rows,
    // case records and location rows are written in one transaction; any exception rolls it back
    // and returns false.
    var isTransOpen = false;
    ClearErr();
    try
    {
      var delta = datas.Length;
      var mapColDatas = (object[,])datas[delta - 1];  // mapping, one row and two or more columns, ex.{{"Counter", Pat.Counter, theRcId},{1, 9999_001, Ry000130514235846994}}
      // Row 1 of the mapping is a header, so the number of cases is the row count minus one.
      // Example: a 3-row mapping allocates 2 rcIds, keyed by column 1 of rows 2 and 3.
      var mapCols = mapColDatas.GetLength(0) - 1;     // mapping, column count
      // The rcIds are allocated before the transaction starts, one per mapping row, and are paired
      // with the rows in order.
      var esIds_allocated = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, mapCols).Split(',');  // mapping, allocated ESIds(rcId)
      var related_Pats = new Dictionary<string, string>();        // mapping, relationship for Pats
      for (var i = 1; i <= mapCols; i++)
      {
        // A repeated case number in the mapping makes Add throw, which aborts the import.
        related_Pats.Add(mapColDatas[i + 1, 1].ToString(), esIds_allocated[i - 1]);
      }

      BOTable bt = null;
      var bts = new Dictionary<string, BOTable>();  // BOs
      // Each created table gets one BOTable, which buffers rows and joins this transaction. Tables
      // that are not created get no entry, and sheets naming them are skipped below.
      foreach (var rtt in rtts)
      {
        if (rtt.Created)
        {
          bt = rtt.AppTableDef_(m_oDba.DBMSType);
          bt.JoinTrans(this);
          bts.Add(rtt.Name, bt);
        }
      }
      var sTbl = "";
      ESRtTable rtt_;
      object[,] eDatas;
      int rCnt, fCnt;
      var fldName = "";
      ESRtField fld_;
      var valTmp = "";
      object fldVal;
      var cntRec = -1;
      var done = false;
      var done_1 = false;

      BeginTrans(ref isTransOpen);

      // Datas of tables (excel sheets)
      for (var k = 0; k < delta - 1; k++)
      {

        // Table
        sTbl = shNames[k];
        if (rtts.ContainsKey(sTbl))
        {
          rtt_ = rtts.Item(sTbl);
          if (rtt_.Created && rtt_.Fields.Count > 0)
          {
            eDatas = (object[,])datas[k];
            rCnt = eDatas.GetLength(0);
            fCnt = eDatas.GetLength(1);
            // A sheet with only its header row is skipped and does not count as imported data.
            if (rCnt > 1)
            {
              // has data
              done_1 = true;  // at least data of one row imported

              // InitField cache for the specified table
              var bt_ = bts[sTbl];
              cntRec = -1;

              // Pass title row of sheet (row 1)
              for (var r = 2; r <= rCnt; r++)
              {

                cntRec += 1;
                // Each buffered row is tagged with the template id before its fields are set.
                // cntRec is the zero-based row slot in the BOTable.
                bt_.SetFldValue("ExcelServerRtId", rtId, cntRec);

                // Field
                for (var c = 1; c <= fCnt; c++)
                {

                  fldName = eDatas[1, c].ToString();
                  fldVal = eDatas[r, c];

                  done = false;
                  // Column layout: columns 1 to fCnt-3 are table fields, and column fCnt-2 holds
                  // the case number, which is replaced by its allocated rcId. The last two columns
                  // are passed on under their header names without checks. Example: with 6
                  // columns, 1-3 are fields, 4 is the case number, and 5 and 6 go through as they
                  // are.
                  if (c == fCnt - 2)
                  {
                    // value check
                    valTmp = fldVal.ToString();
                    if (!related_Pats.ContainsKey(valTmp))
                    {
                      // An unknown case number throws, and the catch rolls back everything written
                      // so far.
                      ThrowError(string.Format("{0} is not found.", valTmp));
                    }
                    fldVal = related_Pats[valTmp];

                  }
                  // data otherthan the title row and none Identity field
                  else if (c <= fCnt - 2)
                  {
                    if (!rtt_.Fields.ContainsKey(fldName))
                    {
                      ThrowError(string.Format("Field '{0}' is not defined in table '{1}'", fldName, rtt_.Name));
                    }

                    fld_ = rtt_.Fields.Item(fldName);
                    // A value in an identity column is ignored, and that column is not set for
                    // this row.
                    if (fld_.IsIdentity)
                    {
                      continue;
                    }

                    switch (fld_.BaseFld_.BaseType)
                    {
                      case CESEnum_BaseType.esBaseTypeDate:
                        if (fldVal is double)
                        {
                          // Negative serials are counted in days from 1899-12-30 and turned into a
                          // string: -0.5 gives 1899-12-29 12:00. Non-negative serials go through
                          // DateTime.FromOADate, so 1.0 becomes 1899-12-31.
                          if ((double)fldVal < 0) // was old import api in excel.
                          {
                            var init = new DateTime(1899, 12, 30, 0, 0, 0);
                            init = init.AddSeconds((double)fldVal * 24.0 * 3600.0);
                            fldVal = init.ToString();
                          }
                          else
                          {
                            fldVal = DateTime.FromOADate((double)fldVal);
                          }
                        }
                        break;
                    }

                    // The field is looked up by the header name, but the value is stored under the
                    // field's RealName.
                    fldName = fld_.RealName;

                    // A null value is passed with state 1; any other value is passed with state 0.
                    done = (fldVal == null);
                  }
                  bt_.SetFldValue(fldName, fldVal, cntRec, false, null, (Enum_FldValueState)(done ? 1 : 0));
                }

              }

              // Add datas into table  ( has talbe building inside )
              if (!bt_.Add2DB(-1, "", true))
              // Data was checked in ESFieldValueCheckOption, setted in BOTable
              {
                ThrowError(bt_.ErrInfo);
              }
            }
          }
        }
      }

      // At least one table imported, othrewise return success
      if (!done_1)
      {
        // When no sheet had data rows, the method returns success without creating cases. finally
        // then ends the transaction without a commit.
        return true;
      }

      // Insert cases(rcid)
      var userRepo = new ESUserRepo();
      userRepo.Connect(m_oDba);
      // The current user becomes the Filler of every new case record.
      var user = userRepo.GetOne(m_oConnState.loginInfo.userId);

      var opInfo = new CESType_Operator();
      opInfo.DeptId = user.DeptId;
      opInfo.DeptName = user.DeptName;
      opInfo.UserId = user.Id;
      opInfo.UserLogin = user.Login;
      opInfo.UserName = user.Name;

      var RepCasesRepo = new cRepCaseRepo();
      RepCasesRepo.JoinTrans(this);
      cRepCase RepCase = null;
      var RepCases = new List<cRepCase>();
      // Builds one case in state 1 for each allocated rcId and adds them all in a single batch.
      foreach (var id in related_Pats.Values)
      {
        RepCase = new cRepCase();
        RepCase.Id = id;
        RepCase.RtId = rtId;
        RepCase.Filler = opInfo;
        RepCase.State = 1;
        RepCases.Add(RepCase);
      }
      if (!RepCasesRepo.AddBatch_(RepCases))
      {
        ThrowError(RepCasesRepo.ErrInfo);
      }
      if (datas_lo != null)
      {
        // Location data uses the same header-row, 1-based layout as the sheets.
        eDatas = (object[,])datas_lo;
        rCnt = eDatas.GetLength(0);
        fCnt = eDatas.GetLength(1);
        if (rCnt > 1)
        {
          // has data
          var sql_l = new cESParams();
          for (var r = 2; r <= rCnt; r++)
          {
            for (var c = 1; c <= fCnt; c++)
            {
              fldName = eDatas[1, c].ToString();
              fldVal = eDatas[r, c];
              // RtfName holds sheet.field, for example Orders.Amount. It is replaced by the
              // matching field's id under the column name RtfId. A value without a dot throws
              // IndexOutOfRangeException and aborts the import.
              if (fldName == "RtfName")
              {
                var sht = fldVal.ToString().Split('.')[0];
                var fname = fldVal.ToString().Split('.')[1];
                fld_ = rtts.FindFld(sht, fname);
                if (fld_ == null)
                {
                  ThrowError(string.Format("{0} is not found.", fldName));
                }
                fldVal = fld_.Id;
                fldName = "RtfId";
              }
              else if (fldName == "ExcelServerRcId")
              {
                valTmp = fldVal.ToString();
                if (!related_Pats.ContainsKey(valTmp))
                {
                  ThrowError(string.Format("{0} is not found.", valTmp));
                }
                fldVal = related_Pats[valTmp];
              }
              // Values from all rows go into the same parameter set at the zero-based column
              // position c - 1, and one InsertTable call then writes them to ES_Location.
              DBHelper.SetColObject(ref sql_l, fldName, fldVal, CESDataTypes.esInteger, false, null, false, c - 1);
            }
          }
          dba.InsertTable("ES_Location", sql_l);
        }
      }
      return CommitTrans(ref isTransOpen);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.ImportData15: " + err.Message, CESEnum_ErrType.Customed, "");
      RollbackTrans(ref isTransOpen);
      return false;
    }
    finally
    {
      EndTrans(isTransOpen);
    }
  }
  public bool ImportData15(ESRtTables rtts, DataSet ds, string rtId, DataTable dt_lo)
  {
    // Same import as the array overload, but from a DataSet. Each table's name selects the
    // ESRtTable, and its ExcelServerRcId column carries the case number. Rows and columns are
    // zero-based, and there is no header row.
    var isTransOpen = false;
    ClearErr();
    try
    {
      var rec = new List<string>();
      // Case numbers are collected from every table and deduplicated, so one rcId is allocated per
      // distinct number. Example: sheet A with 1, 1, 2 and sheet B with 2 allocate two rcIds. A
      // table without an ExcelServerRcId column makes the indexer throw, and the import fails.
      foreach (DataTable dt in ds.Tables)
      {
        foreach (DataRow dr in dt.Rows)
        {
          rec.Add(dr["ExcelServerRcId"].ToString());
        }
      }
      var distinctRecords = rec.Distinct().ToArray<string>();//去重的记录集

      var delta = distinctRecords.Length;
      var esIds_allocated = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, delta).Split(',');  // mapping, allocated ESIds(rcId)
      var related_Pats = new Dictionary<string, string>();        // mapping, relationship for Pats
      for (var i = 0; i < delta; i++)
      {
        related_Pats.Add(distinctRecords[i].ToString(), esIds_allocated[i]);
      }

      BOTable bt = null;
      var bts = new Dictionary<string, BOTable>();  // BOs
      foreach (var rtt in rtts)
      {
        if (rtt.Created)
        {
          bt = rtt.AppTableDef_(dba.DBMSType);
          bt.JoinTrans(this);
          bts.Add(rtt.Name, bt);
        }
      }
      var sTbl = "";
      ESRtTable rtt_;
      var fldName = "";
      ESRtField fld_;
      var valTmp = "";
      object fldVal;
      var cntRec = -1;
      var importedAnyData = false;
      var done = false;

      BeginTrans(ref isTransOpen);

      // Datas of tables (excel sheets)
      for (var k = 0; k < ds.Tables.Count; k++)
      {
        // Table
        sTbl = ds.Tables[k].TableName;
        if (rtts.ContainsKey(sTbl))
        {
          rtt_ = rtts.Item(sTbl);
          // Tables without rows are skipped and do not count as imported data.
          if (rtt_.Created && rtt_.Fields.Count > 0 && ds.Tables[k].Rows.Count > 0)
          {
            // has data
            importedAnyData = true;  // at least data of one row imported

            // InitField cache for the specified table
            var bt_ = bts[sTbl];
            cntRec = -1;
            // Row
            for (var r = 0; r < ds.Tables[k].Rows.Count; r++)
            {
              cntRec += 1;
              bt_.SetFldValue("ExcelServerRtId", rtId, cntRec);

              // Field
              for (var c = 0; c < ds.Tables[k].Columns.Count; c++)
              {
                fldName = ds.Tables[k].Columns[c].ColumnName;
                fldVal = ds.Tables[k].Rows[r][c];
                // DBNull is turned into null so it gets the same null state as a missing value
                // below.
                if (fldVal is System.DBNull)
                {
                  fldVal = null;
                }

                done = false;
                // Here the case-number column is found by name, not by position. Of the other
                // columns, all but the last two are checked as table fields; the last two go
                // through under their column names.
                if (fldName == "ExcelServerRcId")
                {
                  // value check
                  valTmp = fldVal.ToString();
                  if (!related_Pats.ContainsKey(valTmp))
                  {
                    ThrowError(string.Format("{0} is not found.", valTmp));
                  }
                  fldVal = related_Pats[valTmp];

                }
                // data otherthan the title row and none Identity field
                else if (c < ds.Tables[k].Columns.Count - 2)
                {
                  if (!rtt_.Fields.ContainsKey(fldName))
                  {
                    ThrowError(string.Format("Field '{0}' is not defined in table '{1}'", fldName, rtt_.Name));
                  }

                  fld_ = rtt_.Fields.Item(fldName);
                  if (fld_.IsIdentity)
                  {
                    // Unlike the array overload, a value for an identity column is an error
                    // (53110) rather than being skipped.
                    ThrowError(53110, rtt_.Name, fldName);
                  }

                  switch (fld_.BaseFld_.BaseType)
                  {
                    case CESEnum_BaseType.esBaseTypeDate:
                      double tryParseValue;
                      // Dates that arrive as text are parsed as numbers first, so "45000" is
                      // handled like the double 45000. Text that does not parse is kept as it is.
                      if (fldVal is string && Double.TryParse(fldVal.ToString(), out tryParseValue))
                      {
                        fldVal = tryParseValue;
                      }
                      if (fldVal is double)
                      {
                        if ((double)fldVal < 0) // was old import api in excel.
                        {
                          var init = new DateTime(1899, 12, 30, 0, 0, 0);
                          init = init.AddSeconds((double)fldVal * 24.0 * 3600.0);
                          fldVal = init.ToString();
                        }
                        else
                        {
                          fldVal = DateTime.FromOADate((double)fldVal);
                        }
                      }
                      break;
                  }
                  fldName = fld_.RealName;

                  done = (fldVal == null);
                }
                bt_.SetFldValue(fldName, fldVal, cntRec, false, null, (Enum_FldValueState)(done ? 1 : 0));
              }
            }
            // Add datas into table  ( has talbe building inside )
            if (!bt_.Add2DB(-1, "", true))
            // Data was checked in ESFieldValueCheckOption, setted in BOTable
            {
              ThrowError(bt_.ErrInfo);
            }
          }
        }
      }

      // At least one table imported, othrewise return success
      if (!importedAnyData)
      {
        return true;
      }

      // Insert cases(rcid)
      var userRepo = new ESUserRepo();
      userRepo.Connect(m_oDba);
      var user = userRepo.GetOne(m_oConnState.loginInfo.userId);

      var opInfo = new CESType_Operator();
      opInfo.DeptId = user.DeptId;
      opInfo.DeptName = user.DeptName;
      opInfo.UserId = user.Id;
      opInfo.UserLogin = user.Login;
      opInfo.UserName = user.Name;

      var RepCasesRepo = new cRepCaseRepo();
      RepCasesRepo.JoinTrans(this);
      cRepCase repCase = null;
      foreach (var id in related_Pats.Values)
      {
        repCase = new cRepCase();
        repCase.Id = id;
        repCase.RtId = rtId;
        repCase.Filler = opInfo;
        repCase.State = 1;
        // Cases are added one at a time with Add_ rather than in a batch. The first failure throws
        // and rolls back the import.
        if (!RepCasesRepo.Add_(ref repCase))
        {
          ThrowError(RepCasesRepo.ErrInfo);
        }
      }
      if (dt_lo != null && dt_lo.Rows.Count > 0)
      {
        // has data
        var sql_l = new cESParams();
        for (var r = 0; r < dt_lo.Rows.Count; r++)
        {
          for (var c = 0; c < dt_lo.Columns.Count; c++)
          {
            fldName = dt_lo.Columns[c].ColumnName;
            fldVal = dt_lo.Rows[r][c];
            if (fldName == "RtfName")
            {
              var sht = fldVal.ToString().Split('.')[0];
              var name = fldVal.ToString().Split('.')[1];
              fld_ = rtts.FindFld(sht, name);
              if (fld_ == null)
              {
                ThrowError(string.Format("{0} is not found.", fldName));
              }
              fldVal = fld_.Id;
              fldName = "RtfId";
            }
            else if (fldName == "ExcelServerRcId")
            {
              valTmp = fldVal.ToString();
              if (!related_Pats.ContainsKey(valTmp))
              {
                ThrowError(string.Format("{0} is not found.", valTmp));
              }
              fldVal = related_Pats[valTmp];
            }
            // DataTable columns are zero-based, so the column position c is passed unchanged.
            DBHelper.SetColObject(ref sql_l, fldName, fldVal, CESDataTypes.esInteger, false, null, false, c);
          }
        }
        dba.InsertTable("ES_Location", sql_l);
      }
      return CommitTrans(ref isTransOpen);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.ImportData15: " + err.Message, CESEnum_ErrType.Customed, "");
      RollbackTrans(ref isTransOpen);
      return false;
    }
    finally
    {
      EndTrans(isTransOpen);
    }
  }

  /// <summary>
  /// 批量保存字段库表
  /// </summary>
  /// <param name="tables"></param>
  /// <returns></returns>
  public bool SaveRegFldsTablesInBatch(ref ESDBTables tables)
  {
    // Each table is saved in its own transaction, with its Name_0 passed as oldName. The loop
    // stops at the first failure; tables before it have already gone through their own commit.
    ESDBTable table = null;
    for (var i = 0; i < tables.Count; i++)
    {
      table = tables.Item(i);
      if (!saveRegFldsTable(ref table, table.Name_0))
      {
        return false;
      }
    }
    return true;
  }

  public bool saveRegFldsTable(ref ESDBTable dt, string oldName)
  {
    // Id 0 marks a new table; rename detection runs only for existing tables.
    var isNew = dt.Id == 0;
    var shouldRename = false;
    ClearErr();
    var renameFlds = "";
    if (!isNew)
    {
      shouldRename = !string.Equals(dt.Name, oldName);
      foreach (var item in dt.Fields)
      {
        // A field counts as renamed when its Name_0 is set and differs from Name. Each such field
        // is listed as Name_0:Name, for example Amt:Amount.
        if (!string.Equals(item.Name, item.Name_0) && !string.IsNullOrEmpty(item.Name_0))
        {
          Pubfunc.f_appItemToList($"{item.Name_0}:{item.Name}", ref renameFlds);
          shouldRename = true;
        }
      }
    }
    var defRepo = new ESDBTableRepo();
    defRepo.JoinTrans(this);
    var isTransOpen = false;
    try
    {
      BeginTrans(ref isTransOpen);
      // ChgDtOrFldName runs after Save and before the commit, so an exception from either step
      // rolls back the whole save.
      if (!defRepo.Save(ref dt))
      {
        ThrowError(defRepo.ErrInfo);
      }

      // shouldRename is true when the table name changed or any field was renamed. renameFlds is
      // empty when only the table name changed.
      if (shouldRename)
      {
        //self ref Db
        ChgDtOrFldName(dt.Name, oldName, renameFlds);
      }

      return CommitTrans(ref isTransOpen);
    }
    catch (Exception err)
    {
      SetErr("Error in cESM.SaveRegFldsTable: " + err.Message, CESEnum_ErrType.Customed, "");
      RollbackTrans(ref isTransOpen);
      return false;
    }
  }
}
