/*
 * Fetches the files attached to a record (the main form workbook, its linked attachments and its
 * pictures) into a local work directory. Init_ declares the main table and the ES_v_CaseLink and
 * ES_v_CasePic sub tables; each getter filters one of them by RcId, and the row's SaveInto value
 * picks between writing its blob column and downloading through the shared NFSCmd.g_oNFSCmd, which
 * GetNFSCmd_ configures. Each getter switches m_oConnState.db to its dbName argument and restores
 * it in finally. Connect must precede GetLinkFile and GetPicFile, since it sets the directory they
 * write into.
 */
using CLDBCommon;
using System;
using System.IO;

namespace ESBase.Repository
{
    /// <summary>
    /// 表单F档图片档附件档业务类
    /// </summary>
    public class ESFormFileRepo : BOSet
    {
        #region 建构
        /// <summary>
        /// 建构函数
        /// </summary>
        public ESFormFileRepo()
        {
            // Init_ runs here so the main and sub table field lists exist before Connect or any
            // getter filters and reads them.
            Init_();
        }
        #endregion

        #region 数据初始化
        /// <summary>
        /// 初始化BO内容
        /// </summary>
        protected override void Init_()
        {
            // Main table fields that the sub tables mirror: SaveInto chooses the source (0 reads
            // the blob column, otherwise a remote download), FolderPath, RelaFolder and
            // PhyFileName are joined with the directory separator to form the remote path, and Ip,
            // Port, WinUser and WinUserPwd are passed to the download.
            this.SetMainTable("ES_RcAdd", "ES_v_RcAdd");
            this.AddFldInMain("RcId", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("XlsFile", ESDataTypes.esBlob, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("FileType", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("SaveInto", ESDataTypes.esIntNumber, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("NfsFolderId", ESDataTypes.esIntNumber, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("NfsFolder", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("RelaFolder", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("PhyFileName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
            this.AddFldInMain("FolderPath", ESDataTypes.esString, "", "", 420, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            this.AddFldInMain("Ip", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            this.AddFldInMain("Port", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            this.AddFldInMain("WinUser", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            this.AddFldInMain("WinUserPwd", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, true, "", "", 0, false, true);
            // Link rows are read by GetLinkFile; Display and FileType build the local name, and
            // Img holds the content when SaveInto is 0.
            this.AddSubTable("ES_v_CaseLink");
            this.AddFldInSub("ES_v_CaseLink", "No", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "RcId", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Img", ESDataTypes.esBlob, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "FileType", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "RtfId", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "R", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "C", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Display", ESDataTypes.esString, "", "", 256, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "FileName", ESDataTypes.esString, "", "", 256, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "SaveInto", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "NfsFolderId", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "NfsFolder", ESDataTypes.esString, "", "", 256, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "RelaFolder", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "PhyFileName", ESDataTypes.esString, "", "", 256, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Sh", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Rng", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Style", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "HeadMark", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "FolderPath", ESDataTypes.esString, "", "", 420, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Ip", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "Port", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "WinUser", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CaseLink", "WinUserPwd", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            // Picture rows are read by GetPicFile, which names the local file from the requested
            // No value plus FileType rather than from a name column.
            this.AddSubTable("ES_v_CasePic");
            this.AddFldInSub("ES_v_CasePic", "No", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "RcId", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Img", ESDataTypes.esBlob, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "FileType", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "RtfId", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "R", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "C", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "SaveInto", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "NfsFolderId", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "NfsFolder", ESDataTypes.esString, "", "", 256, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "RelaFolder", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "PhyFileName", ESDataTypes.esString, "", "", 256, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Sh", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Rng", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Style", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "HeadMark", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "FolderPath", ESDataTypes.esString, "", "", 420, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Ip", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Port", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "WinUser", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "WinUserPwd", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "HaveThumbnail", ESDataTypes.esIntNumber, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "ThumbnailName", ESDataTypes.esString, "", "", 100, false, CESEnum_SysId.none, false, "", true);
            this.AddFldInSub("ES_v_CasePic", "Thumbnail", ESDataTypes.esBlob, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        }
        /// <summary>
        /// 将数据库整理后内容重建实例变量
        /// </summary>
        protected override void GetBO_()
        {
        }

        /// <summary>
        /// 根据实例变量内容保存或作其他处理，确认使用者已赋予正确值且尚未保存
        /// </summary>
        protected override void SetBO_()
        {
        }
        #endregion

        /// <summary>
        /// Work directory resolved by Connect; GetLinkFile and GetPicFile write into it and create
        /// it if absent, so Connect has to be called before them.
        /// </summary>
        private string m_sWkDir = "";
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, "", "");
            // Resolved here from the connection state alone, unlike GetFormFile, which passes its
            // kk argument and resolves the directory on each call.
            m_sWkDir = DBHelper.GetKKWkDir(st);
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        private static bool IsInDir_(string dir, string path)
        {
            // Appending the separator before normalising makes the base end in one, so a sibling
            // such as /work2 is not taken as inside /work, and the length test rejects the
            // directory itself. Example: dir /work with path /work/../x.xlsx normalises to /work/
            // and /x.xlsx, giving false; /work/a.xlsx gives true. The prefix comparison ignores
            // case.
            string baseFull = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(path);
            return full.Length > baseFull.Length &&
                   full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Key of the server, port and session the global NFSCmd was last set up for; GetNFSCmd_
        /// compares against it to skip reconfiguration.
        /// </summary>
        string m_sLastServerInfo = "";
        /// <summary>
        /// 配置NFSCmd
        /// </summary>
        private void GetNFSCmd_()
        {
            // Example key: server h1, port 9000 and session s9 give h1_9000_s9. NFSCmd.GetNFSCmd
            // runs again only when the global object is missing or one of the three parts changed;
            // the key is stored before that call.
            string sInfo = st.server + "_" + st.port + "_" + st.loginInfo.sesId;
            if (NFSCmd.g_oNFSCmd != null && sInfo == m_sLastServerInfo)
                return;
            m_sLastServerInfo = sInfo;
            NFSCmd.GetNFSCmd(st);
        }

        /// <summary>
        /// 获取表单附件(配置与目标附件不同名)
        /// </summary>
        /// <param name="rcId">档案编号</param>
        /// <param name="kk">表岗位</param>
        /// <param name="fileName">需要的附件名如Gsheet.xlsm</param>
        /// <returns>false:失败另捕捉错误信息</returns>
        public bool GetFormFile(string rcId, ref string fileName,string kk,string dbName="")
        {
            // The caller's database name is saved so finally can put it back however the method
            // exits, because the query below runs against dbName instead.
            string db1 = m_oConnState.db;
            string bakFile = "";
            bool rst = false;
            string fName = "";
            try
            {
                // The bare requested name is kept for the error text and as the target name of the
                // remote download, while fileName becomes the full local path returned by
                // reference.
                bakFile = fileName;

                m_oConnState.db = dbName;
                this.MainTable.SetFilter("RcId", rcId, "=");
                this.MainTable.Connect(m_oConnState);

                IESRecordset oRs = this.MainTable.GetRs();

                // A query failure is copied into this object's error and reported as false; an
                // empty result also returns false but sets no error.
                if (this.MainTable.ErrNumber != 0)
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                if (oRs.rowCount == 0)
                    return false;

                // Unlike the other getters, the directory is resolved from kk on each call rather
                // than taken from m_sWkDir, and it is not created here.
                string wkDir = DBHelper.GetKKWkDir(m_oConnState, kk);
                fileName = wkDir + Path.DirectorySeparatorChar + fileName;
                // Rejects names such as ..\x.xlsm that would resolve outside wkDir; on rejection
                // fileName already holds the combined path.
                if (!IsInDir_(wkDir, fileName))
                {
                    this.SetErr("Error in ESFormFileRepo.GetFormFile:invalid file name " + bakFile, CESEnum_ErrType.Customed, "");
                    return false;
                }

                // SaveInto 0 means the workbook is the xlsFile blob in the row itself; any other
                // value sends the request to the remote share.
                if (oRs.get_fieldsInt("SaveInto") == 0)
                {
                    //存放在档案系统
                    oRs.ReadBlobToFile("xlsFile", fileName, ref rst);
                    if (rst)
                        return false;
                }
                else
                {
                    // GetNFSCmd_ runs only on the remote branch, so blob reads never touch the
                    // shared NFSCmd object.
                    GetNFSCmd_();
                    // Remote path is FolderPath, RelaFolder and PhyFileName joined by the
                    // separator, e.g. share, forms and abc.xlsm give share/forms/abc.xlsm where
                    // the separator is a slash.
                    fName = oRs.get_fieldsText("FolderPath") + Path.DirectorySeparatorChar +
                            oRs.get_fieldsText("RelaFolder") + Path.DirectorySeparatorChar +
                            oRs.get_fieldsText("PhyFileName");
                    int iSeq = 0;
                    // The file is downloaded into wkDir under bakFile, the caller's requested
                    // name, so the local copy lands at the path already placed in fileName; a
                    // failed download records error 55105 with NFSCmd's description.
                    if (!NFSCmd.g_oNFSCmd.Download(oRs.get_fieldsText("Ip"), oRs.get_fieldsInt("Port"),
                                                   oRs.get_fieldsText("WinUser"), oRs.get_fieldsText("WinUserPwd"),
                                                   fName, wkDir, bakFile, false, ref iSeq))
                    {
                        this.SetErr(55105, new string[] { "GetPicFile", NFSCmd.g_oNFSCmd.ErrDesc });
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one raised by the path functions, becomes a custom
                // error and a false result.
                this.SetErr("Error in ESFormFileRepo.GetFormFile:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                // Restores the database name saved on entry, so later calls on this object see the
                // original connection target.
                m_oConnState.db = db1;
            }
        }

        /// <summary>
        /// 获取审批表单关联附件
        /// </summary>
        /// <param name="rcId">档案编号</param>
        /// <param name="linkNo">关联附件编号</param>
        /// <param name="fileName">关联附件名称</param>
        /// <returns></returns>
        public bool GetLinkFile(string rcId, string linkNo, ref string fileName,string dbName="")
        {
            bool rst = false;
            string db1 = m_oConnState.db;
            string f1 = "";
            string fType = "";
            // Missing identifiers fail before the try, so the database name is never switched in
            // that case.
            if (string.IsNullOrEmpty(rcId) || string.IsNullOrEmpty(linkNo))
                return false;

            try
            {
                BOTable _CaseLink = this.SubTable("ES_v_CaseLink");
                m_oConnState.db = dbName;
                _CaseLink.Connect(m_oConnState);
                _CaseLink.SetFilter("RcId", rcId, "=");
                _CaseLink.SetFilter("No", linkNo, "=");
                // Here a null recordset, not ErrNumber, signals the query failure.
                IESRecordset rs2 = _CaseLink.GetRs(false, "", "sh,rtfId,r,c");
                if (rs2 == null)
                {
                    this.SetErr(_CaseLink.ErrInfo);
                    return false;
                }

                // No matching link counts as success: the method returns true and fileName keeps
                // whatever the caller passed in.
                if (rs2.rowCount == 0)
                    return true;

                // Creates the work directory on demand before anything is written into it.
                if (!Directory.Exists(m_sWkDir))
                    Directory.CreateDirectory(m_sWkDir);
                f1 = rs2.get_fieldsText("Display");
                fileName = m_sWkDir + Path.DirectorySeparatorChar + f1;
                fType = rs2.get_fieldsText("FileType");
                // FileType is appended only when the display name does not already end with it,
                // compared without case: Display Spec with FileType .pdf gives Spec.pdf, while
                // Spec.PDF stays as it is.
                if (!fileName.ToLower().EndsWith(fType.ToLower()))
                    fileName += fType;
                // Both the raw display name and the final name with its suffix must resolve inside
                // m_sWkDir.
                if (!IsInDir_(m_sWkDir, m_sWkDir + Path.DirectorySeparatorChar + f1) || !IsInDir_(m_sWkDir, fileName))
                {
                    this.SetErr("Error in ESFormFileRepo.GetLinkFile:invalid file name " + f1, CESEnum_ErrType.Customed, "");
                    return false;
                }

                // With SaveInto 0 the Img blob is written straight to fileName, the full path
                // already returned to the caller.
                if (rs2.get_fieldsInt("SaveInto") == 0)
                {
                    //附件存储在档案系统
                    rs2.ReadBlobToFile("Img", fileName, ref rst);
                }
                else
                {
                    // Substring(m_sWkDir.Length + 1) in the call below strips the directory and
                    // its separator from fileName, leaving only the leaf name, e.g. Spec.pdf.
                    int iSeq = 0;
                    GetNFSCmd_();
                    // Remote source path is built the same way as in GetFormFile, from folderPath,
                    // RelaFolder and PhyFileName.
                    string ff = rs2.get_fieldsText("folderPath") + Path.DirectorySeparatorChar +
                                    rs2.get_fieldsText("RelaFolder") + Path.DirectorySeparatorChar +
                                    rs2.get_fieldsText("PhyFileName");
                    // The download is saved under the same name as fileName, type suffix included.
                    if (!NFSCmd.g_oNFSCmd.Download(rs2.get_fieldsText("Ip"), rs2.get_fieldsInt("Port"),
                                                    rs2.get_fieldsText("WinUser", ""), rs2.get_fieldsText("winUserPwd", ""),
                                                    ff, m_sWkDir, fileName.Substring(m_sWkDir.Length + 1), false, ref iSeq))
                    {
                        // Unlike GetFormFile, the error arguments carry only NFSCmd's description.
                        this.SetErr(55105, new string[] { NFSCmd.g_oNFSCmd.ErrDesc });
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception ends as a custom error and false; finally still restores the
                // database name.
                this.SetErr("Error in ESFormFileRepo.GetLinkFile:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                // Puts back the database name saved before the try.
                m_oConnState.db = db1;
            }
        }

        /// <summary>
        /// 获取图片方法
        /// </summary>
        /// <param name="rcId">档案Id</param>
        /// <param name="picNo">序号</param>
        /// <param name="fileName">传引用传到这里做返回隐射用</param>
        /// <returns></returns>
        public bool GetPicFile(string rcId, string picNo, ref string fileName,string dbName="")
        {
            // Same flow as GetLinkFile but against ES_v_CasePic, with failure read from ErrNumber
            // and the local name built from picNo.
            string f1 = "";
            string db1 = m_oConnState.db;
            bool rst = false;

            if (string.IsNullOrEmpty(rcId) || string.IsNullOrEmpty(picNo))
                return false;

            try
            {
                m_oConnState.db = dbName;
                BOTable _CasePic = this.SubTable("ES_v_CasePic");
                _CasePic.Connect(m_oConnState);
                _CasePic.SetFilter("RcId", rcId, "=");
                _CasePic.SetFilter("No", picNo, "=");
                IESRecordset rs1 = _CasePic.GetRs();
                // Failure is read from ErrNumber here, as in GetFormFile.
                if (_CasePic.ErrNumber != 0)
                {
                    this.SetErr(_CasePic.ErrInfo);
                    return false;
                }

                // No matching picture counts as success and leaves fileName as the caller passed
                // it.
                if (rs1.rowCount == 0)
                    return true;

                if (!Directory.Exists(m_sWkDir))
                    Directory.CreateDirectory(m_sWkDir);

                // The name is picNo plus the stored FileType, e.g. No 3 with FileType .jpg gives
                // 3.jpg; no suffix check is made here, unlike GetLinkFile.
                f1 = picNo + rs1.get_fieldsText("FileType");
                fileName = m_sWkDir + Path.DirectorySeparatorChar + f1;
                if (!IsInDir_(m_sWkDir, fileName))
                {
                    this.SetErr("Error in ESFormFileRepo.GetPicFile:invalid file name " + f1, CESEnum_ErrType.Customed, "");
                    return false;
                }

                // SaveInto 0 writes the Img blob; otherwise the picture is downloaded into
                // m_sWkDir under f1, the same leaf name placed in fileName.
                if (rs1.get_fieldsInt("SaveInto") == 0)
                    rs1.ReadBlobToFile("Img", fileName, ref rst);
                else
                {
                    GetNFSCmd_();
                    int iSeq = 0;
                    string fileN1 = rs1.get_fieldsText("folderPath") + Path.DirectorySeparatorChar +
                                    rs1.get_fieldsText("RelaFolder") + Path.DirectorySeparatorChar +
                                    rs1.get_fieldsText("PhyFileName");
                    if (!NFSCmd.g_oNFSCmd.Download(rs1.get_fieldsText("Ip"), rs1.get_fieldsInt("Port"),
                                                    rs1.get_fieldsText("WinUser", ""), rs1.get_fieldsText("WinUserPwd", ""),
                                                            fileN1, m_sWkDir, f1, false, ref iSeq))
                    {
                        this.SetErr(55105, new string[] { NFSCmd.g_oNFSCmd.ErrDesc });
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, from the query, path checks or download, is turned into a custom
                // error and false.
                this.SetErr("Error in ESFormFileRepo.GetPicFile:" + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                // Restores the saved database name on every exit from the try, including the early
                // returns.
                m_oConnState.db = db1;
            }
        }
    }
}
