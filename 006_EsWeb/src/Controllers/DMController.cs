/*
 * Serves the document-management web API: browsing repositories, folders and documents, the
 * check-out, upload and check-in cycle, deleting, moving and renaming, links between documents and
 * report cases, dependency setup, repository administration, baselines and remote NFS folder
 * browsing. Nearly every action loads entities through repository objects built from st, fetches
 * the current user's rights for each folder with ESDmFolderRepo.GetUseAuth, turns them into a
 * DocAuth through GetDocAuth, and acts only on what that allows. A failure is returned as Api(-1,
 * ErrDescription) from the repository that failed. Check-in needs Upload to have written
 * doc.LocalPath first, and adding a new file needs UploadNew to stage it before AddFile. Zip
 * downloads run on a worker thread that records progress in Cache under a token the client polls
 * with.
 */
using CLDBCommon;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SoapCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using GaldeNix;
using EsWeb.Models;
using EsWeb.Utility;
using ESNfsWrapper;


namespace EsWeb.Controllers
{
    /// <summary>
    /// Folder rights are looked up once per folder within a request: batch actions keep a
    /// Dictionary keyed by folder id, so many documents in one folder cost a single GetUseAuth
    /// call. In CheckOut, CancelCheckOut, DeleteDoc and MoveFile, documents the user may not act on
    /// are dropped from the batch rather than failing it, and the returned cnt tells the client how
    /// many were handled.
    /// </summary>
    [Auth]
    public class DMController : BaseApiController
    {
        /// <summary>
        /// Passed as the local-info flag to the ESDmDocRepo lookups whose results reach GetDocAuth
        /// or LocalPath. Check-in rights compare LocalCheckOut_kk with CheckOut_kk, and Upload and
        /// CheckIn read LocalPath. Being an instance field, it is set per controller instance.
        /// </summary>
        public bool getDocLocalInfo = true;

        /// <summary>
        /// Hands the table set that GetRtTables returns for rtId straight back in an Api envelope.
        /// </summary>
        public ApiResult GetDataFlds(string rtId)
        {
            ESRtTables tabs = GetRtTables(rtId);

            return Api(tabs);
        }
        /// <summary>
        /// Decides first whether the tree is sent whole or one level at a time. Mobile callers
        /// always get the whole tree. A root request (empty parentPathId) switches to lazy loading
        /// only when GetFolderCnt reports more than 10000 folders, and a request naming a parent
        /// path is always lazy. For example, a root request against 12000 folders sets lazyLoad,
        /// and the client then asks again with each parentPathId it expands.
        /// </summary>
        public ApiResult GetFolders(bool create = false, bool forMb = false, string parentPathId = "")
        {
            ESDmFolderRepo r = new ESDmFolderRepo(st);

            string extraFoldersToInclude = "";
            bool lazyLoad = false;
            if (!forMb)
            {
                if (parentPathId == "")
                {
                    lazyLoad = r.GetFolderCnt() > 10000;
                }
                else
                {
                    lazyLoad = true;
                }
            }

            // The repository receives the lazy flag and the parent path and returns the folders
            // visible to this user; null means the lookup failed, and its ErrDescription is passed
            // on.
            ESDmFolders folders = r.GetAllWithAuth(st.loginInfo.userId, ref extraFoldersToInclude, create, lazyLoad, parentPathId);
            if (folders == null)
            {
                return Api(-1, r.ErrDescription);
            }

            ESDmFolders folders1 = new ESDmFolders();

            int parentId = 0;

            // Path ids are delimiter-wrapped lists of folder ids, using '/' when dbmsType is
            // ses_mdbc and '.' otherwise, in the form ".3.17.42." that the loop below rebuilds.
            char pathDiv = ((st.dbmsType == DBMSTypes.ses_mdbc) ? '/' : '.');

            // For a whole tree or a lazy root, the visible folders can include ones whose
            // ancestors the user cannot see. The loop rebuilds each missing ancestor as a
            // placeholder, so every node in the client tree has its parent. A lazy child level is
            // returned exactly as the repository produced it.
            if (!lazyLoad || (lazyLoad && parentPathId == ""))
            {
                foreach (ESDmFolder folder in folders)
                {
                    folders1.Add(folder.FolderId.ToString(), folder, folder.FolderId);
                    if (folder.FolderLevel != 1)
                    {
                        // Takes the last id in ParentPathId: ".3.17." trims to "3.17", splits to
                        // ["3","17"] and gives 17.
                        parentId = int.Parse(folder.ParentPathId.Trim(pathDiv).Split(pathDiv).Last());
                        // Ancestors are only synthesized when the direct parent is not yet in
                        // folders1, so a parent that came earlier in the result stops the rebuild
                        // for that branch.
                        if (!folders1.ContainsId(parentId))
                        {
                            // Strips the outer delimiters and splits, so ".3.17.42." becomes
                            // ["3","17","42"]. The last entry is the folder itself, which is why
                            // the loop stops one short. PathName splits on the backslash into
                            // names at the same positions, with entry 0 the repository name, e.g.
                            // "Repo\Design\Parts".
                            string[] arrP = folder.PathId.Substring(1, folder.PathId.Length - 2).Split(pathDiv);
                            string[] arrPN = folder.PathName.Split('\\');
                            for (int i = 0; i < arrP.Length - 1; i++)
                            {
                                int nodeId = int.Parse(arrP[i]);
                                if (!folders1.ContainsId(nodeId))
                                {
                                    ESDmFolder node = new ESDmFolder();
                                    // Placeholders carry only the read right. The filter below
                                    // therefore shows them in browse mode but drops them when
                                    // create is requested, because c stays false.
                                    node.UseAuth = new ESDmFolderUseAuth { r = true };
                                    node.FolderId = nodeId;
                                    node.FolderLevel = i + 1;
                                    node.RepositoryId = folder.RepositoryId;
                                    node.RepositoryName = arrPN[0];
                                    node.FolderName = arrPN[i];
                                    // Level 1 nodes are repository roots with empty parent fields.
                                    // Deeper nodes rebuild their parent and own paths from
                                    // prefixes of both arrays: for ["3","17","42"] at i = 1 the
                                    // node is 17, level 2, parent 3, ParentPathId ".3.", PathId
                                    // ".3.17." and PathName "Repo\Design".
                                    if (node.FolderLevel == 1)
                                    {
                                        node.ParentFolderId = 0;
                                        node.ParentFolderName = "";
                                        node.ParentPathId = "";
                                        node.ParentPathName = "";
                                    }
                                    else
                                    {
                                        node.ParentFolderId = int.Parse(arrP[i - 1]);
                                        node.ParentFolderName = arrPN[i - 1];
                                        node.ParentPathId = pathDiv + string.Join(pathDiv.ToString(), arrP.Take(i)) + pathDiv;
                                        node.ParentPathName = string.Join("\\", arrPN.Take(i));
                                    }
                                    node.PathName = string.Join("\\", arrPN.Take(i + 1));
                                    node.PathId = pathDiv + string.Join(pathDiv.ToString(), arrP.Take(i + 1)) + pathDiv;
                                    folders1.Add(nodeId.ToString(), node, nodeId);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                folders1 = folders;
            }

            // In create mode only folders with the create right survive; otherwise any single
            // right is enough. Ordering by PathName puts every parent before its children, because
            // a parent's path name is a prefix of theirs.
            var items = (from o in folders1 where (create ? o.UseAuth.c : (o.UseAuth.r || o.UseAuth.c || o.UseAuth.u || o.UseAuth.d || o.UseAuth.saveAs || o.UseAuth.onlineR)) orderby o.PathName select ToObj(o));

            // Mobile callers receive the login type instead of the lazyLoad flag, which fits forMb
            // never loading lazily.
            if (forMb)
            {
                return Api(new
                {
                    treeData = items,
                    loginType = st.loginInfo.loginType
                });
            }

            return Api(new { treeData = items, lazyLoad = lazyLoad });
        }

        /// <summary>
        /// Display names for document types, indexed directly by ESDmDoc.CaxDocType, so the code
        /// here expects CaxDocType values from 0 to 3.
        /// </summary>
        private static string[] CstCaxDocType =
        {
            Resources.res.ResourceManager.GetString("R84060"),
            Resources.res.ResourceManager.GetString("R84059"),
            Resources.res.ResourceManager.GetString("R84058"),
            Resources.res.ResourceManager.GetString("R84057"),
        };
        /// <summary>
        /// Builds per-document actions from the folder rights and the document's state, where State
        /// 0 means not checked out. Check-in needs the update right, a check-out held by the
        /// current user, matching CheckOut_kk and LocalCheckOut_kk, the same computer name, and a
        /// non-empty result from Pubfunc.f_setMixed over the recorded check-out IPs and the client
        /// IP. Because &amp;&amp; binds tighter than ||, cancel is open to the holder with the
        /// update right, or to anyone with the m right while the document is checked out. Move,
        /// delete and rename all require State 0.
        /// </summary>
        public DocAuth GetDocAuth(ESDmDoc doc, bool c = false, bool u = false, bool d = false, bool m = false, bool saveAs = false)
        {
            return new DocAuth
            {
                CanCheckOut = u && doc.State == 0,
                CanCheckIn = u && doc.State != 0 && doc.CheckoutById == thisConn.m_stateForBradeTix.loginInfo.userId
                    && doc.CheckOut_kk == doc.LocalCheckOut_kk && doc.CheckOutComputerName == thisConn.m_stateForBradeTix.clientInfo.computerName && Pubfunc.f_setMixed(doc.CheckOutComputerIp, thisConn.m_stateForBradeTix.clientInfo.ip, '|') != "",
                CanCancelCheckOut = u && doc.State != 0 && doc.CheckoutById == thisConn.m_stateForBradeTix.loginInfo.userId || m && doc.State != 0,
                CanMove = d && doc.State == 0,
                CanDelete = d && doc.State == 0,
                CanRename = u && doc.State == 0,
                CanSaveAs = saveAs
            };
        }

        /// <summary>
        /// Projects one document into the row shape the web grid binds to. state is "" when nothing
        /// is checked out, "checkout" when the current user holds it with matching check-out keys,
        /// and "lock" otherwise. title follows a similar split based on CanCheckIn. phyPath joins
        /// the logical folder path and the user file name, and r and onlineR come straight from the
        /// folder rights.
        /// </summary>
        public object GetDocForBind(ESDmDoc doc, ESDmFolderUseAuth auth)
        {
            DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
            return new
            {
                id = doc.DocId,
                auth = docAuth.ToAuthString(),
                state = (doc.State == 0 || doc.CheckoutById == 0) ? "" :(doc.CheckoutById == thisConn.m_stateForBradeTix.loginInfo.userId && doc.CheckOut_kk == doc.LocalCheckOut_kk ? "checkout" : "lock"),
                docName = doc.DocName,
                path = doc.PathName,
                fileNameUser = doc.FilenameUser,
                docType = CstCaxDocType[doc.CaxDocType],
                title = docAuth.CanCheckIn ? mRm.GetString("R84056") : (doc.State != 0 ? mRm.GetString("R84055") : ""),
                version = doc.Version,
                date = doc.OperateTime.ToString(),
                fileSize = "",
                lockerName = doc.CheckoutByName,
                phyPath = doc.PathName + Path.DirectorySeparatorChar + doc.FilenameUser,
                sizeSpec = doc.FileSizeSpec,
                creatorName = doc.CreatorName,
                createTime = doc.CreateTime.ToString(),
                operatorName = doc.OperatorName,
                caxDocType = doc.CaxDocType,
                r = auth.r,
                onlineR = auth.onlineR,
                responsibleUser = doc.OperatorName
            };
        }

        /// <summary>
        /// Has two modes chosen from the raw request value "query". A value of 1 runs an advanced
        /// search built from the request fields rep, dir, dn, fn, tf, tt, lu and mark; anything
        /// else lists folder fid. Both page in the repository and return recordNum as the total.
        /// Rights are then fetched once for every folder under pathId, and each row gets its
        /// folder's rights, or none at all if its folder is outside that set.
        /// </summary>
        public ApiResult GetDocs(int pageId, int pageSize, string filter, string kw, string sort, int order, int fid = 0, int query = 0, int subDir = -1)
        {
            ESDmDocRepo r = new ESDmDocRepo(st);
            ESDmDocs docs = new ESDmDocs();
            List<object> objs = new List<object>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth lastAuth = new ESDmFolderUseAuth();

            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmRepository repo = new ESDmRepository(st);
            ESDmFolder f = new ESDmFolder();
            int recordNum = 0;

            bool onlineRead = new ESDmOnlineRepo(st).HasEnableOne();

            //col setting
            ESDmColSettingRepo colSettingOp = new ESDmColSettingRepo(thisConn.m_stateForBradeTix);
            ESDmColSettings settings = colSettingOp.GetAll(st.loginInfo.userId);
            if (settings == null)
            {
                return Api(-1, colSettingOp.ErrDescription);
            }
            // The client sorts by a column's display name, which the user's column settings map to
            // a repository key. An unknown name becomes "", so the repository's default order
            // applies. VERSION is renamed because the repository sorts on REVISION.
            ESDmColSetting sortSetting = settings.FirstOrDefault(o => o.ColName == sort);
            sort = sortSetting != null ? sortSetting.ColKey : "";
            if (sort == "VERSION") sort = "REVISION";

            string pathId = "";
            DmFindCond cond = null;
            if (ConvertHelper.ToInt32(Request["query"]) == 1)
            {
                cond = new DmFindCond();
                cond.UserId = st.loginInfo.userId;
                cond.DMId = ConvertHelper.ToInt32(Request["rep"]);
                cond.Folder = Request["dir"];
                cond.DocName = Request["dn"];
                cond.FileName = Request["fn"];
                // Open-ended defaults let a missing from or to bound match every document. A given
                // end value is cut to its date and set to 23:59:59, so a date-only bound includes
                // that whole day.
                cond.BeginTime = ConvertHelper.ToDateTime("1900-1-1 00:00:00");
                cond.EndTime = ConvertHelper.ToDateTime("9999-12-31 23:59:59");
                DateTime tmp;
                if (DateTime.TryParse(Request["tf"], out tmp))
                {
                    cond.BeginTime = tmp;
                }
                if (DateTime.TryParse(Request["tt"], out tmp))
                {
                    cond.EndTime = ConvertHelper.ToDateTime(tmp.ToString("yyyy-MM-dd") + " 23:59:59");
                }
                cond.CheckInName = Request["lu"];
                cond.CheckInMes = Request["mark"];
                // When a repository is chosen, rights are read under that repository's root
                // folder; otherwise pathId stays "".
                if (cond.DMId != 0)
                {
                    int rfid = repo.GetOne(cond.DMId, false).FolderId;
                    pathId = fr.GetOne(rfid).PathId;
                }
            }
            else
            {
                pathId = fr.GetOne(fid).PathId;
            }

            if (cond != null)
            {
                docs = r.FindAll(cond, ref recordNum, pageSize, pageId, sort, order, getDocLocalInfo);
                if (docs == null) return Api(-1, r.ErrDescription);
            }
            else
            {
                // A keyword without a leading or trailing % is wrapped for a contains match, so
                // "gear" becomes "%gear%", while "gear%" is kept as a starts-with pattern.
                if(!string.IsNullOrEmpty(kw))
                {
                    kw = kw.Trim();
                    if (!kw.StartsWith("%") && !kw.EndsWith("%"))
                    {
                        kw = string.Format("%{0}%", kw);
                    }
                }
                // subDir -1 defers to the user's ShowSubDirFile option. A value of 1 includes
                // subfolders, and any other value limits the listing to fid itself.
                docs = r.GetAllInFolderIncludeSubDir(fid, thisConn.m_stateForBradeTix.loginInfo.userId, filter, ref recordNum, pageSize, pageId, sort, order, getDocLocalInfo, subDir == -1 ? thisConn.m_oUserOption.ShowSubDirFile : subDir == 1, kw, onlineRead);
                if (docs == null) return Api(-1, r.ErrDescription);
            }

            ESDmFolders folder = new ESDmFolders();
            // Fills folder with the user's rights for every folder under pathId in one call, so
            // the loop below needs no per-document lookups.
            if (!fr.GetUseAuth(ref folder, pathId))
            {
                return Api(-1, fr.ErrDescription);
            }

            foreach (ESDmDoc doc in docs)
            {
                if (folder.ContainsId(doc.FolderId))
                {
                    lastAuth = folder.ItemById(doc.FolderId).UseAuth;
                }
                else
                {
                    lastAuth = new ESDmFolderUseAuth(false, false, false, false, false, false, false);
                }

                DocAuth docAuth = GetDocAuth(doc, lastAuth.c, lastAuth.u, lastAuth.d, lastAuth.m, lastAuth.saveAs);
                // The cancheckin and cancheckout filters depend on the per-user rules in
                // GetDocAuth, so they are applied here to the returned page as well as being
                // passed to the repository.
                if (filter == "cancheckin" || filter == "cancheckout")
                {
                    if (filter == "cancheckin")
                    {
                        if (!docAuth.CanCheckIn) continue;
                    }
                    if (filter == "cancheckout")
                    {
                        if (!docAuth.CanCheckOut) continue;
                    }
                }
                objs.Add(GetDocForBind(doc, lastAuth));
            }

            return Api(new
            {
                docs = objs,
                recordNum = recordNum,
                ol = onlineRead
            });
        }

        /// <summary>
        /// Picks the logged object by the first positive id among docid, fid and repid, and records
        /// the folder whose subtree decides the per-row rights. Each log row gets r and saveAs set
        /// to 1 only when the user has that right on the row's folder and VER_EXISTS is non-zero.
        /// Rows in folders outside that subtree leave both empty.
        /// </summary>
        public ApiResult GetDMLog(int docid = 0, int fid = 0, int repid = 0, int pageId = 0, int pageSize = 0, string sort = "", int order = 0)
        {
            CESENUM_DMLOG_OBJTYPE objType;
            int objId = 0;
            string tit = "";
            int folderId = 0;
            int reCnt;
            if (docid > 0)
            {
                objId = docid;
                objType = CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_DOC;

                ESDmDocRepo dr = new ESDmDocRepo(st);
                ESDmDoc doc = dr.GetOne(objId, false);
                if (doc == null)
                {
                    return Api(-1, dr.ErrDescription);
                }
                tit = mRm.GetString("R84062") + doc.DocName;
                folderId = doc.FolderId;
            }
            else if (fid > 0)
            {
                objId = fid;
                objType = CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_FOLDER;
                ESDmFolderRepo fr = new ESDmFolderRepo(st);
                ESDmFolder folder = fr.GetOne(objId);
                if (folder == null)
                {
                    return Api(-1, fr.ErrDescription);
                }
                tit = mRm.GetString("R84063") + folder.FolderName;
                folderId = folder.FolderId;
            }
            else if (repid > 0)
            {
                objId = repid;
                objType = CESENUM_DMLOG_OBJTYPE.ESENUM_DMLOG_REP;
                ESDmRepository repo = new ESDmRepository(st);
                ESDm rep = repo.GetOne(objId, false);
                if (rep == null)
                {
                    return Api(-1, repo.ErrDescription);
                }
                tit = mRm.GetString("R84064") + rep.Name;
                folderId = rep.FolderId;
            }
            else
            {
                return Api(-1, "dm-log: param error");
            }

            reCnt = 0;
            try
            {
                ESDmLogRepo lr = new ESDmLogRepo(st);
                CLDBCommon.IESRecordset rs = lr.GetAll(objId, objType, ref reCnt, pageSize, pageId, sort, order);
                if (rs == null)
                {
                    return Api(-1, lr.ErrDescription);
                }

                DataTable dt = Util.ToDataTable(rs);
                // Operation names go into a new column, which DataTable creates with string type
                // when a column is added by name. The numeric OP_TYPE is then dropped, and the new
                // column takes its name, so the client sees text under the same key.
                dt.Columns.Add("OP_TYPE_TMP");
                ESDmFolders folders = new ESDmFolders();
                ESDmFolderRepo r = new ESDmFolderRepo(st);
                string pathId = r.GetOne(folderId).PathId;
                r.GetUseAuth(ref folders, pathId);

                dt.Columns.Add("r");
                dt.Columns.Add("saveAs");
                foreach (DataRow row in dt.Rows)
                {
                    row["OP_TYPE_TMP"] = GetOpName(ConvertHelper.ToInt32(row["OP_TYPE"]));
                    if (folders.ContainsId(int.Parse(row["FOLDER_ID"].ToString())))
                    {
                        ESDmFolderUseAuth auth = folders.ItemById(int.Parse(row["FOLDER_ID"].ToString())).UseAuth;
                        row["r"] = auth.r && int.Parse(row["VER_EXISTS"].ToString()) != 0 ? 1 : 0;
                        row["saveAs"] = auth.saveAs && int.Parse(row["VER_EXISTS"].ToString()) != 0 ? 1 : 0;
                    }
                }
                dt.Columns.Remove("OP_TYPE");
                dt.Columns["OP_TYPE_TMP"].ColumnName = "OP_TYPE";

                // LOG_DESC is HTML-encoded so that any markup inside a description reaches the
                // client as text.
                HtmlEncode(dt, new string[] { "LOG_DESC" });

                return Api(new { title = tit, dt = dt, recordNum = reCnt });
            }
            catch (Exception ex)
            {
                return Api(-1, ex.Message);
            }

        }

        /// <summary>
        /// Names indexed by the OP_TYPE value stored in log rows. The last entry has a built-in
        /// default text that Util.GetString uses when the resource is missing.
        /// </summary>
        private static string[] OpTypeNames =
        {
            Resources.res.ResourceManager.GetString("R84065"),
            Resources.res.ResourceManager.GetString("R84066"),
            Resources.res.ResourceManager.GetString("R84067"),
            Resources.res.ResourceManager.GetString("R84068"),
            Resources.res.ResourceManager.GetString("R84069"),
            Resources.res.ResourceManager.GetString("R84070"),
            Resources.res.ResourceManager.GetString("R84071"),
            Resources.res.ResourceManager.GetString("R84072"),
            Resources.res.ResourceManager.GetString("R84073"),
            Resources.res.ResourceManager.GetString("R84074"),
            Util.GetString(Resources.res.ResourceManager, "R84749", "云文档打开")
        };
        /// <summary>
        /// Values at or past the table length fall back to entry 0, so with eleven names an OP_TYPE
        /// of 11 shows the first name.
        /// </summary>
        private string GetOpName(int opType)
        {
            if (opType < OpTypeNames.Length)
            {
                return OpTypeNames[opType];
            }
            return OpTypeNames[0];
        }
        /// <summary>
        /// A null column list means every column. Each value is replaced in place by its encoded
        /// string, so the listed columns must accept strings.
        /// </summary>
        private void HtmlEncode(DataTable dt, string[] columns)
        {
            if (columns == null)
            {
                List<string> cols = new List<string>();
                foreach (DataColumn dc in dt.Columns)
                {
                    cols.Add(dc.ColumnName);
                }
                columns = cols.ToArray();
            }
            foreach (DataRow row in dt.Rows)
            {
                foreach (string col in columns)
                {
                    row[col] = HttpUtility.HtmlEncode(row[col]);
                }
            }
        }
        private string GetWorkDir()
        {
            return st.loginInfo.workDir;
        }
        /// <summary>
        /// Starts from no rights and returns no rights when the lookup fails, so Open and SaveAs
        /// treat a failed lookup the same as a missing right.
        /// </summary>
        private ESDmFolderUseAuth GetDmDocAuth(ESDmDoc doc)
        {
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth(false, false, false, false, false, false, false);
            if (!new ESDmFolderRepo(st).GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId))
            {
                return new ESDmFolderUseAuth { c = false, u = false, d = false, m = false, r = false, saveAs = false, onlineR = false };
            }
            return auth;
        }

        /// <summary>
        /// Serves one version of a document. A bad id and a missing read right both raise
        /// FileNotFoundException, so the client cannot tell them apart. With ver -1 the current
        /// copy is downloaded into the work directory unless a local file exists, its revision is
        /// current and the user holds the check-out; only in that case is the local copy served as
        /// is. Any other ver fetches that version into the work directory. Mobile callers receive a
        /// cache token, and others a file download.
        /// </summary>
        public ActionResult Open(int docId, int ver = -1, bool forMb = false)
        {
            if (docId <= 0) throw new FileNotFoundException();

            ESDmDocRepo r = new ESDmDocRepo(st);
            ESDmDoc doc = r.GetOne(docId, true);
            if (doc == null)
            {
                EchoError(r.ErrNumber, r.ErrDescription);
            }
            if (!GetDmDocAuth(doc).r)
            {
                throw new FileNotFoundException();
            }

            string sesWorkDir = GetWorkDir();
            string tempFileName = "";
            if (ver == -1)
            {
                if (!System.IO.File.Exists(doc.LocalPath) || doc.Revision != doc.LocalRevision || doc.CheckoutById != st.loginInfo.userId)
                {
                    if (!r.DownLoad(doc, sesWorkDir, true, false))
                    {
                        EchoError(r.ErrNumber, r.ErrDescription);
                    }
                }
                tempFileName = doc.LocalPath;
            }
            else
            {
                string fileName = "";
                if (!r.DownloadFile(docId, ver, sesWorkDir, ref fileName))
                {
                    EchoError(r.ErrNumber, r.ErrDescription);
                }
                tempFileName = sesWorkDir + Path.DirectorySeparatorChar + fileName;
            }

            // Util.SaveFile registers the file in Cache and returns its key; the token handed out
            // is that key with Cache.Pre in front.
            if (forMb)
            {
                return Api(new
                {
                    token = Cache.Pre + Util.SaveFile(Cache, null, Path.GetFileName(tempFileName), "", "", -1, "", "", tempFileName)
                });
            }

            return PhysicalFile(tempFileName, "application/octet-stream", Path.GetFileName(tempFileName));
        }

        /// <summary>
        /// Asks the online-document service for a read URL for the document and returns only that
        /// URL.
        /// </summary>
        public ActionResult OnlineOpen(int docId)
        {
            if (docId <= 0) throw new FileNotFoundException();

            ESOnlineDocResp resp = new ESOnlineDocResp();
            ESDmOnlineRepo r = new ESDmOnlineRepo();
            r.Connect(st);
            if (!r.CallOnlineDoc(docId, CesEnum_OnlineDocOp.OnlineRead, ref resp))
            {
                EchoError(r.ErrNumber, r.ErrDescription);
            }
            return Api(new
            {
                url = resp.OnlineReadUrl
            });
        }

        /// <summary>
        /// Lists what a check-out would touch: each requested document followed by every document
        /// from GetAllBeDependedAll for it. dealedIds keeps each document once. With ids "5,7",
        /// where 7 is among 5's dependents, 7 appears once right after 5 and is skipped when its
        /// own turn comes. The first missing requested document ends the call with an error.
        /// </summary>
        public ApiResult GetCheckOutList(string docId)
        {
            int[] ids = ConvertHelper.ToInt32Array(docId);
            if (ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            List<object> objs = new List<object>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmFolder f = new ESDmFolder();
            ESDmDocRepo r = new ESDmDocRepo(st);
            ESDmDocs docs = new ESDmDocs();

            List<int> dealedIds = new List<int>(); //去重
            foreach (int id in ids)
            {
                if (!dealedIds.Contains(id))
                {
                    dealedIds.Add(id);
                    ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                    if (doc == null)
                    {
                        return Api(-1, r.ErrDescription);
                    }
                    if (!foldersAuth.ContainsKey(doc.FolderId))
                    {
                        auth = new ESDmFolderUseAuth();
                        fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                        foldersAuth.Add(doc.FolderId, auth);
                    }
                    auth = foldersAuth[doc.FolderId];
                    objs.Add(GetDocForBind(doc, auth));

                    //add depend docs
                    docs = r.GetAllBeDependedAll(id, false);
                    if (docs != null)
                    {
                        foreach (ESDmDoc subDoc in docs)
                        {
                            if (!dealedIds.Contains(subDoc.DocId))
                            {
                                dealedIds.Add(subDoc.DocId);
                                if (!foldersAuth.ContainsKey(subDoc.FolderId))
                                {
                                    auth = new ESDmFolderUseAuth();
                                    fr.GetUseAuth(ref auth, st.loginInfo.userId, subDoc.FolderId);
                                    foldersAuth.Add(subDoc.FolderId, auth);
                                }
                                auth = foldersAuth[subDoc.FolderId];
                                objs.Add(GetDocForBind(subDoc, auth));
                            }
                        }
                    }
                }
            }

            return Api(new
            {
                datas = objs
            });
        }
        /// <summary>
        /// Documents that cannot be checked out are skipped without being reported, so cnt may be
        /// smaller than the number requested. Unlike GetCheckOutList, dependents are not added
        /// here.
        /// </summary>
        public ApiResult CheckOut(string docId)
        {
            int[] ids = ConvertHelper.ToInt32Array(docId);
            if (ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            List<ESDmDoc> docs = new List<ESDmDoc>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocRepo r = new ESDmDocRepo(st);
            foreach (int id in ids)
            {
                ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                if (doc == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                if (!foldersAuth.ContainsKey(doc.FolderId))
                {
                    auth = new ESDmFolderUseAuth();
                    fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                    foldersAuth.Add(doc.FolderId, auth);
                }
                auth = foldersAuth[doc.FolderId];
                DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                if (docAuth.CanCheckOut)
                {
                    docs.Add(doc);
                }
            }

            //check size
            int g = 0, m = 0, kb = 0;
            // Free space is read from the drive named by the first character of the work
            // directory, so the work directory is expected to start with a drive letter.
            System.IO.DriveInfo cDriver = new System.IO.DriveInfo(GetWorkDir().Substring(0, 1));
            foreach (ESDmDoc doc in docs)
            {
                g += doc.SizeG;
                m += doc.SizeM;
                kb += doc.SizeKB;
            }
            // Sizes are summed in KB and compared with free bytes divided by 1024. For example, 1
            // G, 200 M and 10 KB give 1048576 + 204800 + 10 = 1253386 KB.
            if (g * 1024 * 1024 + m * 1024 + kb > cDriver.TotalFreeSpace / 1024)
            {
                return Api(-1, mRm.GetString("R84081"));
            }

            // Check-outs run one by one, and the first failure returns its error; documents
            // already checked out stay checked out.
            foreach (ESDmDoc doc in docs)
            {
                if (!r.CheckOut(doc, GetWorkDir()))
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            return Api(new
            {
                cnt = docs.Count
            });
        }

        /// <summary>
        /// Collects the requested documents and their GetAllBeDependedAll dependents, deduplicated
        /// as in GetCheckOutList, and keeps only those for which CanCancelCheckOut holds. A
        /// requested document that fails that test is dropped, while its dependents are still
        /// considered.
        /// </summary>
        public ApiResult CancelCheckOut(string docId)
        {
            int[] ids = ConvertHelper.ToInt32Array(docId);
            if (ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            List<ESDmDoc> docs = new List<ESDmDoc>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocs docs1 = new ESDmDocs();
            ESDmDocRepo r = new ESDmDocRepo(st);

            List<int> dealedIds = new List<int>(); //去重
            foreach (int id in ids)
            {
                if (!dealedIds.Contains(id))
                {
                    dealedIds.Add(id);
                    ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                    if (doc == null)
                    {
                        return Api(-1, r.ErrDescription);
                    }
                    if (!foldersAuth.ContainsKey(doc.FolderId))
                    {
                        auth = new ESDmFolderUseAuth();
                        fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                        foldersAuth.Add(doc.FolderId, auth);
                    }
                    auth = foldersAuth[doc.FolderId];
                    DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                    if (docAuth.CanCancelCheckOut)
                    {
                        docs.Add(doc);
                    }
                    //add depend docs
                    docs1 = r.GetAllBeDependedAll(id, false);
                    if (docs1 != null)
                    {
                        foreach (ESDmDoc subDoc in docs1)
                        {
                            if (!dealedIds.Contains(subDoc.DocId))
                            {
                                dealedIds.Add(subDoc.DocId);
                                if (!foldersAuth.ContainsKey(subDoc.FolderId))
                                {
                                    auth = new ESDmFolderUseAuth();
                                    fr.GetUseAuth(ref auth, st.loginInfo.userId, subDoc.FolderId);
                                    foldersAuth.Add(subDoc.FolderId, auth);
                                }
                                auth = foldersAuth[subDoc.FolderId];
                                DocAuth subDocAuth = GetDocAuth(subDoc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                                if (subDocAuth.CanCancelCheckOut)
                                {
                                    docs.Add(subDoc);
                                }
                            }
                        }
                    }
                }
            }

            foreach (ESDmDoc doc in docs)
            {
                if (!r.CancelCheckOut(doc))
                {
                    return Api(-1, r.ErrDescription);
                }
                // After a successful cancel the local copy is marked read-only. A missing file, or
                // a failure to change the attribute, is ignored and the cancel stays in force.
                try
                {
                    //set readonly
                    FileInfo fi = new FileInfo(doc.LocalPath);
                    if (fi.Exists)
                    {
                        fi.IsReadOnly = true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return Api(new
            {
                cnt = docs.Count
            });
        }

        /// <summary>
        /// Cancels every check-out in folder fid and its subfolders that the user may cancel. It
        /// stops at the first repository failure and otherwise returns how many were cancelled.
        /// </summary>
        public ApiResult CancelFolder(int fid)
        {
            if (fid < 1)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            ESDmDocRepo r = new ESDmDocRepo(st);
            List<object> objs = new List<object>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            int count = 0;
            ESDmDocs docs = r.GetAllInFolderIncludeSubDir(fid, getDocLocalInfo);
            if (docs == null)
            {
                return Api(-1, r.ErrDescription);
            }
            foreach (ESDmDoc doc in docs)
            {
                if (!foldersAuth.ContainsKey(doc.FolderId))
                {
                    auth = new ESDmFolderUseAuth();
                    fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                    foldersAuth.Add(doc.FolderId, auth);
                }
                auth = foldersAuth[doc.FolderId];
                DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);

                if (docAuth.CanCancelCheckOut)
                {
                    if (!r.CancelCheckOut(doc))
                    {
                        return Api(-1, r.ErrDescription);
                    }
                    count++;
                }
            }

            return Api(new
            {
                cnt = count
            });
        }


        /// <summary>
        /// Splits fileName into a base name and an extension without its dot. A name with no
        /// extension sets ext to "" and leaves the base as given. When removeNumExtension is set
        /// and Pubfunc.IsNumeric accepts the last extension, the extension before it is used
        /// instead, provided the remaining name still has a dot after position 0: "part.dwg.2" then
        /// gives base "part.dwg" and ext "dwg". Otherwise "a.txt" simply yields "txt".
        /// </summary>
        public void GetFileNameAndExt(string fileName, ref string fileNameWithOutNumExtension, ref string ext, bool removeNumExtension = false)
        {
            fileNameWithOutNumExtension = fileName;
            string fileName1 = fileName;
            ext = Path.GetExtension(fileName1);
            if (String.IsNullOrWhiteSpace(ext))
            {
                return;
            }

            if (removeNumExtension && Pubfunc.IsNumeric(ext)) //超长文件名
            {
                fileName1 = Path.GetFileNameWithoutExtension(fileName); // num.doc

                if (fileName1.IndexOf(".") > 0) //短文件名  有.num
                {
                    fileNameWithOutNumExtension = fileName1;
                    ext = Path.GetExtension(fileName1);
                }
            }

            ext = ext.Substring(1);
        }

        /// <summary>
        /// Applies each rename only when the document name or user file name changed. Each change
        /// needs the update right on the document's folder and a file name the repository accepts
        /// as unique. The extension stored on the document is recomputed from the new file name
        /// before Rename. The first failure returns, and renames already made stay.
        /// </summary>
        public ApiResult RenameDoc(List<DmDocRenameModel> list)
        {
            if (list == null || list.Count == 0)
            {
                return Api();
            }

            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocRepo r = new ESDmDocRepo(st);
            foreach (var item in list)
            {
                ESDmDoc doc = r.GetOne(item.DocId, getDocLocalInfo);
                if (doc == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                if (item.DocName != doc.DocName || item.FilenameUser != doc.FilenameUser)
                {
                    ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
                    fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                    if (!auth.u)
                    {
                        return Api(-1, mRm.GetString("R84061"));
                    }
                    if (!r.CheckFileUserNameIsUnique(ref doc, item.FilenameUser))
                    {
                        return Api(-1, r.ErrDescription);
                    }

                    string fileNameWithOutNumExtension = item.FilenameUser;
                    string ext = doc.Ext;
                    GetFileNameAndExt(item.FilenameUser, ref fileNameWithOutNumExtension, ref ext, doc.CaxDocType == (int)CESEnum_CaxDocType.Cax_doccn);
                    doc.Ext = ext;

                    if (!r.Rename(doc, item.DocName, item.FilenameUser))
                    {
                        return Api(-1, r.ErrDescription);
                    }
                }
            }

            return Api();
        }

        /// <summary>
        /// Changes a document's CAX type. The same type returns success without a call; otherwise
        /// the update right on its folder is needed.
        /// </summary>
        public ApiResult ChgType(int docId, int type)
        {
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocRepo r = new ESDmDocRepo(st);
            ESDmDoc doc = r.GetOne(docId, getDocLocalInfo);
            if (doc == null)
            {
                return Api(-1, r.ErrDescription);
            }
            if (doc.CaxDocType == type)
            {
                return Api();
            }

            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
            if (!auth.u)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            if (!r.ChgType(doc, (CESEnum_CaxDocType)type))
            {
                return Api(-1, r.ErrDescription);
            }
            return Api();
        }

        /// <summary>
        /// Runs before a delete to ask for confirmation. For the first document with report cases
        /// from GetRcForDoc or linked documents from GetAllBeLinked, it returns a message naming
        /// that document: code -2 for the web client, or a confirm field for mobile. Report cases
        /// are checked before links for each document, and an empty result means none of the
        /// documents has relations.
        /// </summary>
        public ApiResult CheckRelaDoc(string docId, bool forMb = false)
        {
            int[] ids = ConvertHelper.ToInt32Array(docId);
            if (ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            cRelaMgr rel = new cRelaMgr();
            rel.Connect(thisConn.m_stateForBradeTix);
            ESDmDocRepo r = new ESDmDocRepo(thisConn.m_stateForBradeTix);
            foreach (int id in ids)
            {
                if (rel.GetRcForDoc(id).Count > 0)
                {
                    ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                    if (doc == null)
                    {
                        return Api(-1, r.ErrDescription);
                    }
                    if (forMb)
                    {
                        return Api(new
                        {
                            confirm = string.Format(Util.GetString(mRm, "R83189", "文档 [{0}] 存在关联表单确定要删除吗？"), doc.DocName)
                        });
                    }
                    return Api(-2, string.Format(Util.GetString(mRm, "R83189", "文档 [{0}] 存在关联表单确定要删除吗？"), doc.DocName));
                }
                if (r.GetAllBeLinked(id, false).Count > 0)
                {
                    ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                    if (doc == null)
                    {
                        return Api(-1, r.ErrDescription);
                    }
                    if (forMb)
                    {
                        return Api(new
                        {
                            confirm = string.Format(Util.GetString(mRm, "R83190", "文档 [{0}] 存在关联文档确定要删除吗？"), doc.DocName)
                        });
                    }
                    return Api(-2, string.Format(Util.GetString(mRm, "R83190", "文档 [{0}] 存在关联文档确定要删除吗？"), doc.DocName));
                }
            }

            return Api();
        }

        /// <summary>
        /// Deletes only documents with CanDelete, which means the delete right and no check-out. A
        /// failed delete aborts the batch only for ErrNumber 10061 or 10035; other failures are
        /// passed over. cnt counts every permitted document, including those whose delete failed.
        /// </summary>
        public ApiResult DeleteDoc(string docId)
        {
            int[] ids = ConvertHelper.ToInt32Array(docId);
            if (ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            List<ESDmDoc> docs = new List<ESDmDoc>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocRepo r = new ESDmDocRepo(st);
            foreach (int id in ids)
            {
                ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                if (doc == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                if (!foldersAuth.ContainsKey(doc.FolderId))
                {
                    auth = new ESDmFolderUseAuth();
                    fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                    foldersAuth.Add(doc.FolderId, auth);
                }
                auth = foldersAuth[doc.FolderId];
                DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                if (docAuth.CanDelete)
                {
                    docs.Add(doc);
                }
            }

            foreach (ESDmDoc doc in docs)
            {
                if (!r.Delete(doc))
                {
                    if (r.ErrNumber == 10061 || r.ErrNumber == 10035)
                    {
                        return Api(-1, r.ErrDescription);
                    }
                }
            }

            return Api(new
            {
                cnt = docs.Count
            });
        }
        /// <summary>
        /// Needs the delete or m right on the folder. A level 1 folder is a repository root, so
        /// removing it deletes the whole repository through ESDmRepository; deeper folders are
        /// deleted alone. The response carries the folder id and its parent id so the client can
        /// update its tree.
        /// </summary>
        public ApiResult DeleteFolder(int fid)
        {
            if (fid < 1)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            r.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, fid);
            f.UseAuth = auth;
            if (!f.UseAuth.d && !f.UseAuth.m)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            if (f.FolderLevel == 1)
            {
                ESDmRepository esRep = new ESDmRepository(st);
                if (!esRep.Delete(f.RepositoryId))
                {
                    return Api(-1, esRep.ErrDescription);
                }
            }
            else if (!r.Delete(f.FolderId))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api(new
            {
                fid = f.FolderId,
                pid = f.ParentFolderId
            });
        }

        /// <summary>
        /// First half of a check-in: saves the uploaded content over doc.LocalPath, which CheckIn
        /// then sends to the repository. It requires CanCheckIn and creates the local folder when
        /// missing. When no file arrives it returns success with nothing done, and it answers 403
        /// for file names that Util.IsForbiddonUploadFile rejects.
        /// </summary>
        public ApiResult Upload(int docId, IFormFile file)
        {
            if (docId < 1)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocRepo r = new ESDmDocRepo(st);
            ESDmDoc doc = r.GetOne(docId, getDocLocalInfo);
            if (doc == null)
            {
                return Api(-1, r.ErrDescription);
            }
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
            DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
            if (!docAuth.CanCheckIn)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            if (file == null)
                return Api();

            if (Util.IsForbiddonUploadFile(file.FileName))
                return Api(-1, "forbidden 403", null, 403);

            if (!Directory.Exists(Path.GetDirectoryName(doc.LocalPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(doc.LocalPath));
            }

            file.SaveAs(doc.LocalPath);

            return Api(new
            {
                fileName = doc.FilenameUser,
                size = file.Length
            });
        }

        /// <summary>
        /// Checks in each listed document from its LocalPath, using the mark and kc values read
        /// from the raw request. docId is split on commas and parsed with int.Parse, so a
        /// non-numeric entry throws. A document without CanCheckIn stops the batch with a rights
        /// error, and documents checked in before it stay checked in.
        /// </summary>
        public ApiResult CheckIn(string docId, string mark, bool kc)
        {
            int[] ids = docId.Split(',').Select(t => int.Parse(t)).ToArray();
            if (ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            string mark1 = ConvertHelper.ToString(Request["mark"]);
            bool _kc = ConvertHelper.ToBoolean(Request["kc"]);

            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmDocRepo r = new ESDmDocRepo(st);
            foreach (int id in ids)
            {
                ESDmDoc doc = r.GetOne(id, getDocLocalInfo);
                if (doc == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                if (!foldersAuth.ContainsKey(doc.FolderId))
                {
                    auth = new ESDmFolderUseAuth();
                    fr.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, doc.FolderId);
                    foldersAuth.Add(doc.FolderId, auth);
                }
                auth = foldersAuth[doc.FolderId];
                DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                if (!docAuth.CanCheckIn)
                {
                    return Api(-1, mRm.GetString("R84061"));
                }

                if (!r.CheckIn(doc, doc.LocalPath, _kc, mark1))
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            return Api();
        }

        /// <summary>
        /// Adds a subfolder under fid after rejecting names containing \ / * ? &lt; &gt; | ' or ".
        /// It needs create or m on the parent. The new folder takes its repository, parent path and
        /// parent id from the parent, and its trimmed name must pass CheckNameIsUnique before Save.
        /// </summary>
        public ApiResult CreateFolder(int fid, string folderName)
        {
            if (fid < 0 || string.IsNullOrWhiteSpace(folderName))
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            if (Regex.IsMatch(folderName, @"[\\/\*\?<>\|\'\""]+"))
            {
                return Api(-1, mRm.GetString("R84076"));
            }

            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            r.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, fid);
            f.UseAuth = auth;
            if (!f.UseAuth.c && !f.UseAuth.m)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            ESDmFolder f1 = new ESDmFolder();
            f1.RepositoryId = f.RepositoryId;
            f1.ParentPathId = f.PathId;
            f1.ParentPathName = f.PathName;
            f1.ParentFolderId = f.FolderId;
            f1.FolderName = folderName.Trim();
            if (!r.CheckNameIsUnique(f1))
            {
                return Api(-1, r.ErrDescription);
            }
            if (!r.Save(f1))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api(ToObj(f1));
        }

        /// <summary>
        /// Renames fid, which needs update or m and is refused while CheckHasCheckOut reports a
        /// check-out for the folder. The same character rule as CreateFolder applies.
        /// </summary>
        public ApiResult RenameFolder(int fid, string folderName)
        {
            if (fid < 0 || string.IsNullOrWhiteSpace(folderName))
            {
                return Api(-1, mRm.GetString("R84054"));
            }
            if (Regex.IsMatch(folderName, @"[\\/\*\?<>\|\'\""]+"))
            {
                return Api(-1, mRm.GetString("R84076"));
            }
            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            r.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, fid);
            f.UseAuth = auth;
            if (!f.UseAuth.u && !f.UseAuth.m)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            if (r.CheckHasCheckOut(f.FolderId))
            {
                return Api(-1, mRm.GetString("R84075"));
            }

            f.FolderName = folderName;
            if (!r.CheckNameIsUnique(f))
            {
                return Api(-1, r.ErrDescription);
            }
            if (!r.Save(f))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api(ToObj(f));
        }

        /// <summary>
        /// First step of adding a file: stores the upload in the session work directory under
        /// Util.Md5 of the folder path name, a separator and the file name. AddFile recomputes that
        /// key from the same folder and name, so the two calls must agree on both. Uniqueness is
        /// checked before the file is written, and nothing is recorded in the repository yet.
        /// </summary>
        public ApiResult UploadNew(int fid, IFormFile file)
        {
            if (fid < 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }
            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            r.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, fid);
            if (!auth.c && !auth.m)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            if (file == null)
                return Api();

            ESDmDocRepo sr = new ESDmDocRepo(st);
            ESDmDoc doc = new ESDmDoc();
            doc.RepositoryId = f.RepositoryId;
            doc.FolderId = f.FolderId;
            doc.DocName = Path.GetFileNameWithoutExtension(file.FileName);
            doc.FilenameUser = Path.GetFileName(file.FileName);
            doc.CRC = "crc";
            doc.PathId = f.PathId;
            doc.PathName = f.PathName;
            if (!sr.CheckFileUserNameIsUnique(ref doc, doc.FilenameUser))
            {
                return Api(-1, sr.ErrDescription);
            }

            if (Util.IsForbiddonUploadFile(file.FileName))
                return Api(-1, "forbidden 403", null, 403);

            string path = Util.SesWorkDir(st) + Path.DirectorySeparatorChar + Util.Md5(f.PathName + Path.DirectorySeparatorChar + doc.FilenameUser);
            
            file.SaveAs(path);
            

            return Api(new
            {
                docName = doc.DocName,
                size = file.Length,
                fileName = doc.FilenameUser
            });
        }

        /// <summary>
        /// Second step of adding a file: finds the staged copy by the same Md5 key UploadNew used,
        /// and reports R84080 with @ replaced by fn when it is absent. It needs create or m on the
        /// folder. For the Cax_doccn type, the numeric extension is stripped from the stored user
        /// file name. Add registers the document, and when chkout is set it is checked out at once
        /// into the work directory.
        /// </summary>
        public ApiResult AddFile(int fid, string fn, int type, string name, bool chkout)
        {
            if (fid < 0 || type < 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            r.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, fid);
            if (!auth.c && !auth.m)
            {
                return Api(-1, mRm.GetString("R84061"));
            }

            string path = Util.SesWorkDir(st) + Path.DirectorySeparatorChar + Util.Md5(f.PathName + Path.DirectorySeparatorChar + fn);
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists)
            {
                return Api(-1, mRm.GetString("R84080").Replace("@", fn));
            }

            ESDmDocRepo sr = new ESDmDocRepo(st);
            ESDmDoc doc = new ESDmDoc();
            doc.RepositoryId = f.RepositoryId;
            doc.FolderId = f.FolderId;
            doc.DocName = name.Trim();
            doc.FilenameUser = fn;
            doc.CaxDocType = type;
            doc.CRC = "crc";

            string fileNameWithOutNumExtension = doc.FilenameUser;
            string ext = doc.Ext;
            GetFileNameAndExt(doc.FilenameUser, ref fileNameWithOutNumExtension, ref ext, doc.CaxDocType == (int)CESEnum_CaxDocType.Cax_doccn);
            doc.FilenameUser = fileNameWithOutNumExtension;
            doc.Ext = ext;

            doc.PathId = f.PathId;
            doc.PathName = f.PathName;
            // Size is split into whole GB, remaining MB and remaining KB rounded up, the same
            // units CheckOut adds back together. For 1610612737 bytes this gives 1 G; 1536 MB mod
            // 1024 gives 512 M; and 1572864.0009 KB rounds up to 1572865, which mod 1024 gives 1
            // KB.
            doc.SizeG = (int)(fi.Length / 1024 / 1024 / 1024);//g
            doc.SizeM = (int)(fi.Length / 1024 / 1024) % 1024;
            doc.SizeKB = (int)(Math.Ceiling((double)fi.Length / 1024) % 1024);
            if (!sr.CheckFileUserNameIsUnique(ref doc, doc.FilenameUser))
            {
                return Api(-1, sr.ErrDescription);
            }
            // Add receives the staged file's path together with the new document record and the
            // match mode.
            if (!sr.Add(doc, path, false, "", "", "", "", CesEnum_DocMatch.ESEnum_DM_MATCH_ALL))
            {
                return Api(-1, sr.ErrDescription);
            }
            if (chkout && !sr.CheckOut(doc, GetWorkDir()))
            {
                return Api(-1, sr.ErrDescription);
            }

            return Api(new
            {
                fileName = fn,
                docId = doc.DocId
            });
        }

        /// <summary>
        /// Moves documents into fid, which needs create or m. Documents already in fid are skipped.
        /// The others must pass CanMove on their current folder (delete right, no check-out), and
        /// those that fail are left out of cnt. Moves stop at the first failure.
        /// </summary>
        public ApiResult MoveFile(string docId, int fid)
        {
            int[] ids = ConvertHelper.ToInt32Array(docId);
            if (fid < 1 || ids.Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }
            
            List<ESDmDoc> docs = new List<ESDmDoc>();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth();
            fr.GetUseAuth(ref auth, st.loginInfo.userId, fid);
            if (!auth.c && !auth.m)
            {
                return Api(-1, mRm.GetString("R84061"));
            }
            ESDmDocRepo r = new ESDmDocRepo(st);
            foreach (int id in ids)
            {
                ESDmDoc doc = r.GetOne(id, true);
                if (doc == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                if (doc.FolderId != fid)
                {
                    if (!foldersAuth.ContainsKey(doc.FolderId))
                    {
                        auth = new ESDmFolderUseAuth();
                        fr.GetUseAuth(ref auth, thisConn.m_stateForBradeTix.loginInfo.userId, doc.FolderId);
                        foldersAuth.Add(doc.FolderId, auth);
                    }
                    auth = foldersAuth[doc.FolderId];
                    DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                    if (docAuth.CanMove)
                    {
                        docs.Add(doc);
                    }
                }
            }

            foreach (ESDmDoc doc in docs)
            {
                if (!r.ChangeFolder(doc.DocId, fid))
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            return Api(new
            {
                cnt = docs.Count
            });
        }

        /// <summary>
        /// Returns the report cases linked to a document. When no template rtId is given, it also
        /// returns a tree of the templates behind those cases. With an rtId, or when there are no
        /// cases, only rows are returned. A template class is kept when its id appears in any
        /// listed template's ClassPath.
        /// </summary>
        public ApiResult GetRelForm(int docId, string rtId, bool forMb = false)
        {
            if (docId < 1)
            {
                return Api(-1, mRm.GetString("R84054"));
            }
            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            cRepCases rcs = r.GetRcForDoc(docId, rtId);
            if (rcs == null)
            {
                return Api(-1, r.ErrDescription);
            }
            if (rcs.Count == 0)
            {
                return Api(new { rows = rcs });
            }
            if (!string.IsNullOrEmpty(rtId))
            {
                return Api(new { rows = rcs });
            }

            string tmpIds = "";
            foreach (cRepCase rc in rcs)
            {
                Pubfunc.f_appItemToList(rc.RtId, ref tmpIds, ",");
            }
            cTmpRepo tr = new cTmpRepo();
            tr.Connect(st);
            var tmps = tr.GetAll("", 0, tmpIds);
            if (tmps == null)
            {
                return Api(-1, tr.ErrDescription);
            }

            ESTmpClassRepo tsr = new ESTmpClassRepo();
            tsr.Connect(st);
            var tform = tsr.GetAll(0);
            if (tform == null)
            {
                return Api(-1, tsr.ErrDescription);
            }
            var usedTmpClasss = new ESTmpClasss();
            foreach (ESTmpClass item in tform)
            {
                if (tmps.FirstOrDefault(o => o.ClassPath.Trim('.').Split('.').Contains(item.ClassId.ToString())) != null)
                {
                    usedTmpClasss.Add(item);
                }
            }


            // Mobile receives a flat list in which type F marks a class and T a template, with pid
            // naming the parent; the web client gets nested MenuItem nodes instead.
            var res = new object();
            if (forMb)
            {
                var m = new List<object>();
                foreach (ESTmpClass node in usedTmpClasss)
                {
                    m.Add(new
                    {
                        id = node.ClassId.ToString(),
                        pid = node.SuperId.ToString(),
                        name = node.ClassName,
                        type = "F"
                    });
                }
                foreach (cTmp tmp in tmps)
                {
                    m.Add(new
                    {
                        id = tmp.RtId,
                        pid = tmp.ClassId.ToString(),
                        name = tmp.RtName,
                        type = "T"
                    });
                }
                res = m;
            }
            else
            {
                // The tree starts with a fixed "." entry for all templates, then walks each
                // class's Path and creates a node per id segment. ".2.9." gives root, then 2, then
                // 9, and node 9 gets the class name and its templates. An intermediate node is
                // named only when its own class is also in the list.
                MenuItem rootNode = new MenuItem();
                rootNode.Children.Add(new MenuItem { Id = ".", Type = "F", Name = Util.GetString(mRm, "R80010", "全部") });
                foreach (ESTmpClass baseNode in usedTmpClasss)
                {
                    var cur = rootNode;
                    var nodes = baseNode.Path.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    for (var i = 0; i < nodes.Length; i++)
                    {
                        string key = nodes[i];
                        var child = cur.Children.Where(m => m.Id == key).FirstOrDefault();
                        if (child == null)
                        {
                            child = new MenuItem { Id = key, Type = "F" };
                            cur.Children.Add(child);
                        }
                        cur = child;
                    }
                    cur.Name = baseNode.ClassName;
                    cur.Data = baseNode.Path;
                    foreach (cTmp tmp in tmps)
                    {
                        if (tmp.ClassId == baseNode.ClassId)
                        {
                            cur.Children.Add(new MenuItem { Id = tmp.RtId, Type = "T", Name = tmp.Name });
                        }
                    }
                }

                //process no class forms
                MenuItem otherItem = new MenuItem { Id = "", Type = "F", Name = Util.GetString(mRm, "R84751", "其他") };
                // Templates without a class (ClassId 0) are collected into a separate group, which
                // is appended only when it has entries.
                foreach (cTmp tmp in tmps)
                {
                    if (tmp.ClassId == 0)
                    {
                        otherItem.Children.Add(new MenuItem { Id = tmp.RtId, Type = "T", Name = tmp.Name });
                    }
                }
                if (otherItem.Children.Count > 0)
                {
                    rootNode.Children.Add(otherItem);
                }

                res = rootNode.Children;
            }

            return Api(new
            {
                rels = rcs,
                tmps = res
            });
        }

        /// <summary>
        /// Removes the links between docId and the report cases listed in ids.
        /// </summary>
        public ApiResult CancelRelFrom(string ids, int docId)
        {
            if (docId < 1 || ids.Split(',').Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            if (!r.DeleteRcForDoc(docId, ids))
            {
                EchoError(r);
            }

            return Api();
        }

        /// <summary>
        /// Links docId to the report cases listed in ids.
        /// </summary>
        public ApiResult AddRelForm(string ids, int docId)
        {
            if (docId < 1 || ids.Split(',').Length == 0)
            {
                return Api(-1, mRm.GetString("R84054"));
            }

            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            if (!r.AddRcForDoc(docId, ids))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api();
        }

        /// <summary>
        /// Maps lower-case column keys to display names. GetColName lowers its input, so "tName"
        /// and "TNAME" both find "tname".
        /// </summary>
        public static Dictionary<string, string> colNameDic = new Dictionary<string, string>()
        {
            {"datatable",Resources.res.ResourceManager.GetString("R84083")},
            {"lockstate",Resources.res.ResourceManager.GetString("R84084")},
            {"lstfillername",Resources.res.ResourceManager.GetString("R84085")},
            {"filldate",Resources.res.ResourceManager.GetString("R84086")},
            {"fillusername",Resources.res.ResourceManager.GetString("R84221")},
            {"filldeptname",Resources.res.ResourceManager.GetString("R84087")},
            {"rcdesc",Resources.res.ResourceManager.GetString("R84115")},
            {"printtime",Resources.res.ResourceManager.GetString("R84088")},
            {"lstfilldate",Resources.res.ResourceManager.GetString("R84089")},
            {"replacername_lstfill",Resources.res.ResourceManager.GetString("R84090")},
            {"tname",Resources.res.ResourceManager.GetString("R84016")},
            {"crebyname",Resources.res.ResourceManager.GetString("R84017")},
            {"credate",Resources.res.ResourceManager.GetString("R84018")},
            {"widesc",Resources.res.ResourceManager.GetString("R84115")},
            {"dldate",Resources.res.ResourceManager.GetString("R84119")},
            {"comdate",Resources.res.ResourceManager.GetString("R84021")},
            {"combyname_a",Resources.res.ResourceManager.GetString("R84090")},
            {"printfrequency",Resources.res.ResourceManager.GetString("R84091")}
        };
        private string GetColName(string col)
        {
            string tmp = "";
            if (!colNameDic.TryGetValue(col.ToLower(), out tmp))
            {
                tmp = "";
            }
            return tmp;
        }

        /// <summary>
        /// Default comma-separated column lists per view type, read by SetDefaultCol; an unknown
        /// type yields "".
        /// </summary>
        private static Dictionary<string, string> defaultCol = new Dictionary<string, string>()
        {
            {"report","lockstate,datatable"},
            {"works","tName,CreByName,CreDate,wiDesc,dlDate,ComDate,ComByName_A"},
            {"work","CreByName,CreDate,ComDate,datatable"},
            {"workings","tName,CreByName,CreDate,wiDesc,dlDate"},
            {"working","CreByName,CreDate,dlDate,datatable"}
        };
        private string GetDefaultCol(string sType)
        {
            string defCol = "";
            if (!defaultCol.TryGetValue(sType, out defCol))
            {
                defCol = "";
            }
            return defCol;
        }
        /// <summary>
        /// Builds a field element named after the view type, with one c child per default column;
        /// with bName set, each child also carries fldName. For "report" this gives c children
        /// lockstate and datatable. An unknown type still yields one empty c child, because
        /// splitting "" returns one empty entry.
        /// </summary>
        private string SetDefaultCol(string sType, bool bName)
        {
            XmlDocument xdoc = new XmlDocument();
            string[] cols = GetDefaultCol(sType).Split(',');
            XmlElement node = xdoc.CreateElement("field");
            node.SetAttribute("name", sType);

            foreach (string col in cols)
            {
                XmlElement e = xdoc.CreateElement("c");
                e.InnerText = col;
                if (bName)
                    e.SetAttribute("fldName", GetColName(col));
                node.AppendChild(e);
            }

            return node.OuterXml;
        }
        /// <summary>
        /// Replaces the caller's element with a new one that holds copies of only its c children,
        /// each labelled with fldName. The new element belongs to a separate XmlDocument.
        /// </summary>
        private void ReplaceCol(ref XmlElement Node)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement thisNode = xDoc.CreateElement("field");

            foreach (XmlNode node in Node.ChildNodes)
            {
                if (node.Name == "c")
                {
                    XmlElement xe = xDoc.CreateElement("c");
                    xe.InnerText = node.InnerText;
                    xe.SetAttribute("fldName", GetColName(node.InnerText));
                    thisNode.AppendChild(xe);
                }
            }

            Node = thisNode;
        }
        /// <summary>
        /// Mobile callers get a fixed report field list. Everyone else gets the field list stored
        /// in their user options for rtId, through Util.GetShowField.
        /// </summary>
        private string GetShowField(string rtId, bool forMb)
        {
            if (forMb)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<field name=\"report\">");
                sb.Append("<c fldName=\"_rcDesc\">rcDesc</c>");
                sb.Append("<c fldName=\"_fillDate\">fillDate</c>");
                sb.Append("<c fldName=\"_fillUserName\">FillUserName</c>");
                sb.Append("<c fldName=\"_fillDeptName\">FillDeptName</c>");
                sb.Append("<c fldName=\"_lstFillerName\">lstFillerName</c>");
                sb.Append("<c fldName=\"_lstFillDate\">lstFillDate</c>");
                sb.Append("</field>");
                return sb.ToString();
            }

            XmlDocument sDoc = new XmlDocument();
            ESUserRepo u = new ESUserRepo();
            u.Connect(st, "", thisConn.localDBKey);
            ESUser user = u.GetOne(st.loginInfo.userId, null, false, false, false, true, null);
            if (user == null)
            {
                EchoError(u);
            }

            return Util.GetShowField(user.Options, "report", rtId);
        }
        /// <summary>
        /// Loads the template tables for rtId under the user's options and template rights. An
        /// empty rtId counts as success with an empty set, and a failure goes to EchoError and is
        /// reported as false.
        /// </summary>
        private bool GetTabs_new(ref ESRtTables tabs, string rtId, int tId = 0)
        {
            if (tabs != null) tabs = null;
            if (string.IsNullOrWhiteSpace(rtId))
            {
                tabs = new ESRtTables();
                return true;
            }
            ESUserRepo esu = new ESUserRepo();
            esu.Connect(st, "", "");
            CESType_UserOption m_oUserOption = esu.GetOption(st.loginInfo.userId);
            cUserTmpAcl theAcl = new cUserTmpAcl();
            cESM engine = new cESM();
            engine.Connect(st, "", thisConn.localDBKey);
            if (!engine.GetBenchTmpTable(ref tabs, ref theAcl, rtId, st.loginInfo.userId, m_oUserOption, tId, true, true))
            {
                EchoError(engine);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the indexes of the columns to hide, built with Pubfunc.f_appItemToList. Known
        /// underscore system columns and the fill and print date columns are always hidden, and for
        /// the first table their indexes are also stored in thisColIndex. Any other field is hidden
        /// only when its system name is listed in hiddenCols. For fields _rcid, Name and fillDate
        /// with an empty hiddenCols, indexes 0 and 2 are returned. recordNum is set from rowCount
        /// only while it is still 0 and the recordset has rows.
        /// </summary>
        private string GetHiddenColsNew(ref CLDBCommon.IESRecordset rs, ref colIndex thisColIndex, string hiddenCols, ref int recordNum, bool isFstTab = true)
        {
            string tempStr = "";
            for (int k = 0; k < rs.fieldCount; k++)
            {
                string rsFld = rs.get_fieldName(k);
                bool ttag = true;
                switch (rsFld.ToLower())
                {
                    case "_rcid":
                        if (isFstTab) thisColIndex.rcId = k;
                        break;
                    case "_lstfiller":
                        if (isFstTab) thisColIndex.lstFiller = k;
                        break;
                    case "_wiid":
                        if (isFstTab) thisColIndex.wiId = k;
                        break;
                    case "_lockstate":
                        if (isFstTab) thisColIndex.lockState = k;
                        break;
                    case "_dldate":
                        if (isFstTab) thisColIndex.dlDate = k;
                        break;
                    case "_state1":
                        if (isFstTab) thisColIndex.state1 = k;
                        break;
                    case "_upd":
                        if (isFstTab) thisColIndex.canUpdate = k;
                        break;
                    case "_del":
                        if (isFstTab) thisColIndex.CanDelete = k;
                        break;
                    case "_exp":
                        if (isFstTab) thisColIndex.canExport = k;
                        break;
                    case "_prt":
                        if (isFstTab) thisColIndex.canPrint = k;
                        break;
                    case "_first":
                        if (isFstTab) thisColIndex.isFirst = k;
                        break;
                    case "_noticestate":
                        if (isFstTab) thisColIndex.noticeState = k;
                        break;
                    case "_lock":
                        if (isFstTab) thisColIndex.canLock = k;
                        break;
                    case "_unlock":
                        if (isFstTab) thisColIndex.canUnlock = k;
                        break;
                    case "_lockdeletestate":
                        if (isFstTab) thisColIndex.lockDeleteState = k;
                        break;
                    case "_canwatchwfproc":
                        if (isFstTab) thisColIndex.canWatchWfProc = k;
                        break;
                    case "_dealprt":
                        if (isFstTab) thisColIndex.canPrintDeal = k;
                        break;
                    case "_readprt":
                        if (isFstTab) thisColIndex.canPrintRead = k;
                        break;
                    case "_rownum":
                    case "_count":
                    case "_credate":
                    case "_comdate":
                    case "_rn":
                    case "_cn":
                        ttag = true;
                        break;
                    case "_read":
                        if (isFstTab) thisColIndex.read = k;
                        break;
                    case "_tid":
                        if (isFstTab) thisColIndex.tId = k;
                        break;
                    case "_canreturn":
                        if (isFstTab) thisColIndex.canReturn = k;
                        break;
                    case "_saveretdata":
                        if (isFstTab) thisColIndex.saveRetData = k;
                        break;
                    case "filldate":
                    case "lstfilldate":
                    case "printtime":
                        ttag = true;
                        break;
                    default:
                        if (!Pubfunc.f_itemExists(SqlHelper.GetSysFldNameIgnoreCase(rsFld), hiddenCols))
                            ttag = false;
                        break;
                }
                if (ttag)
                {
                    Pubfunc.f_appItemToList(k.ToString(), ref tempStr);
                }
            }
            if (recordNum == 0 && !rs.eof)
            {
                recordNum = rs.rowCount;
            }
            return tempStr;
        }
        /// <summary>
        /// Turns the client's condition list into a filter element joined with and. For date fields
        /// compared with =, &gt; or &lt;, v2 is overwritten with v1, so both bounds carry the same
        /// value. op and op1 both get op1, and type and itemData are fixed at "0".
        /// </summary>
        private string CreateDataCond(List<DataCond> list)
        {
            XmlDocument xdoc = new XmlDocument();
            XmlElement filtersNode = xdoc.CreateElement("filter");
            filtersNode.SetAttribute("op", "and");
            foreach (DataCond r in list)
            {
                XmlElement conditionNode = xdoc.CreateElement("cond");
                filtersNode.AppendChild(conditionNode);
                conditionNode.SetAttribute("rtTName", r.DtName);
                conditionNode.SetAttribute("rttId", r.RttId.ToString());
                conditionNode.SetAttribute("rtfId", r.rtfid.ToString());
                conditionNode.SetAttribute("v2", r.v2);

                string op1 = r.op1;
                if (op1.StartsWith("=") || op1.StartsWith(">") || op1.StartsWith("<"))
                {
                    if (r.BaseType == CESEnum_BaseType.ESEnum_BaseDate)
                    {
                        conditionNode.SetAttribute("v2", r.v1);
                    }
                }

                conditionNode.SetAttribute("op1", r.op1);
                conditionNode.SetAttribute("op", r.op1);
                conditionNode.SetAttribute("v1", r.v1);
                conditionNode.SetAttribute("type", "0");
                conditionNode.SetAttribute("itemData", "0");
            }

            return filtersNode.OuterXml;
        }
        /// <summary>
        /// Lists report cases of template rtId for linking. Filter conditions arrive as JSON in
        /// Request["DataCond"] and are mapped onto the template's tables with ReplaceFilterFlds.
        /// Data come from the first table, paged and sorted by the raw request's sort and order.
        /// Hidden columns stay in dt but are left out of dtColNames, which tells the client what to
        /// show.
        /// </summary>
        public ApiResult GetTmpRelFormList(string rtId, int pageId, int pageSize, bool forMb = false, string kw = "")
        {
            string cond = string.IsNullOrEmpty(Request["DataCond"]) ? "" : CreateDataCond(Request["DataCond"].ToJsonObj<List<DataCond>>());

            string filter = "";
            string sortedDT = "";
            List<string> dtColNames = new List<string>();
            ESRtTables tabs = new ESRtTables();
            int recordNum = 0;
            string hiddenCols = "";


            string sort = Request["sort"];
            int order = ConvertHelper.ToInt32(Request["order"]);

            if (!GetTabs_new(ref tabs, rtId))
            {
                return Api();
            }

            if (tabs.Count == 0)
            {
                return Api(new
                {
                    dt = new DataTable(),
                    dtColNames = new string[] { }
                });
            }
            var rttable = tabs[0];


            if (!string.IsNullOrWhiteSpace(cond))
            {
                sortedDT = tabs.ReplaceFilterFlds(cond, false);
            }
            string showField = GetShowField(rtId, forMb);

            cGetData getData = new cGetData();
            getData.Connect(st);
            var rs = getData.GetData(rttable.RtId, tabs, rttable.Name, ref recordNum, ref hiddenCols, thisConn.m_oUserOption, pageSize, pageId, thisConn.m_stateForBradeTix.loginInfo.userId, "", sortedDT, showField, kw, sort, (CESEnum_OrdType)order);
            if (rs == null)
            {
                EchoError(getData);
            }

            colIndex thisColIndex = new colIndex();
            int tCount = 0;

            // tCount is passed in place of recordNum, so the total reported by GetData is the one
            // returned.
            hiddenCols = GetHiddenColsNew(ref rs, ref thisColIndex, hiddenCols, ref tCount);

            DataTable dt = Util.ToDataTable(rs);
            for (int k = 0; k < dt.Columns.Count; k++)
            {
                if (!Pubfunc.f_itemExists(k.ToString(), hiddenCols))
                    dtColNames.Add(dt.Columns[k].ColumnName);
            }

            return Api(new
            {
                dt = dt,
                dtColNames = dtColNames,
                recordNum = recordNum
            });
        }

        /// <summary>
        /// Depth-first walk along GetAllBeDepended links, with dependStack holding the current
        /// path. An id already on the path means a cycle. An id is popped when its branch is done,
        /// so two branches that reach the same document do not count as a cycle. On true the stack
        /// is left as it was, and the caller clears it before the next check.
        /// </summary>
        private bool HasDependCircle(ref Stack dependStack, int beDependDocId)
        {
            dependStack.Contains(beDependDocId);
            if (dependStack.Contains(beDependDocId)) //重复id表示成环
                return true;
            else
                dependStack.Push(beDependDocId);

            //判断是否有重复项 构成环
            ESDmDocs beDependDocs = new ESDmDocRepo(st).GetAllBeDepended(beDependDocId);
            foreach (ESDmDoc doc in beDependDocs)
            {
                if (HasDependCircle(ref dependStack, doc.DocId))
                    return true;
            }
            dependStack.Pop();

            return false;
        }

        /// <summary>
        /// Seeds the path with deId and walks from each proposed id. Reaching deId again, or any
        /// repeat on the path, rejects the whole set. For deId 1 and proposed id 2, if
        /// GetAllBeDepended(2) returns 3 and GetAllBeDepended(3) returns 1, the path becomes 1, 2,
        /// 3 and 1 repeats. The message names both documents.
        /// </summary>
        private bool CanSetDependRela(int deId, string beDepIds, ref string message)
        {
            int[] ids = ConvertHelper.ToInt32Array(beDepIds);
            Stack dependStack = new Stack();
            ESDmDocRepo dr = new ESDmDocRepo(st);

            foreach (int beDepId in ids)
            {
                dependStack.Clear();
                dependStack.Push(deId);
                if (HasDependCircle(ref dependStack, beDepId))
                {
                    ESDmDoc deDoc = dr.GetOne(deId, false);
                    ESDmDoc beDepDoc = dr.GetOne(beDepId, false);
                    message = Util.RmFunc(mRm.GetString("R84079"), deDoc.DocName, beDepDoc.DocName); //文档 {0} 已直接或间接依赖文档 {1} 形成死循环，固本次设置失败。
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the Locked flag of report case rcId. OpRelDoc uses it to turn changes on a locked
        /// case into a no-op that reports success.
        /// </summary>
        private bool IsRepCaseLocked(string rcId)
        {
            //check form locked
            cRepCaseRepo rcr = new cRepCaseRepo();
            rcr.Connect(st);
            return rcr.GetOne(rcId).Locked;
        }
        /// <summary>
        /// For a report case, the documents are linked to it. For a document, they are linked with
        /// the given type, and type 1 must first pass the cycle check in CanSetDependRela.
        /// </summary>
        private ApiResult AddRelDoc(string sId, string sType, string ids, int type)
        {
            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            if (sType == "rc")
            {
                if (!r.AddDocForRc(sId, ids))
                {
                    EchoError(r);
                }
            }
            else
            {
                if (type == 1)
                {
                    //判断是否成环
                    string message = "";
                    if (!CanSetDependRela(ConvertHelper.ToInt32(sId), ids, ref message))
                    {
                        return Api(-1, message);
                    }
                }
                if (!r.AddDocForDoc(ConvertHelper.ToInt32(sId), ids, type))
                {
                    EchoError(r);
                }
            }

            return Api();
        }
        /// <summary>
        /// Removes links from a report case or from a document, depending on sType.
        /// </summary>
        private ApiResult CancelRelDoc(string sId, string sType, string ids)
        {
            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            if (sType == "rc")
            {
                if (!r.DeleteDocForRc(sId, ids))
                {
                    return Api(-1, r.ErrDescription);
                }
            }
            else
            {
                if (!r.DeleteDocForDoc(ConvertHelper.ToInt32(sId), ids))
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            return Api();
        }

        /// <summary>
        /// Sets dependencies only for documents, after the cycle check; for a report case nothing
        /// is done and success is returned.
        /// </summary>
        private ApiResult Depend(string sId, string sType, string ids)
        {
            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            if (sType == "doc")
            {
                //判断是否成环
                string message = "";
                if (!CanSetDependRela(ConvertHelper.ToInt32(sId), ids, ref message))
                {
                    return Api(-1, message);
                }
                if (!r.setDependedForDoc(ConvertHelper.ToInt32(sId), ids))
                {
                    EchoError(r);
                }
            }

            return Api();
        }

        /// <summary>
        /// Removes dependencies for a document; for a report case, success is returned without a
        /// call.
        /// </summary>
        private ApiResult UnDepend(string sId, string sType, string ids)
        {
            cRelaMgr r = new cRelaMgr();
            r.Connect(st);
            if (sType == "doc")
            {
                if (!r.DeleteDependedForDoc(ConvertHelper.ToInt32(sId), ids))
                {
                    EchoError(r);
                }
            }

            return Api();
        }

        /// <summary>
        /// Gathers related documents into groups whose key is returned as pathId. "" holds the
        /// documents linked to the subject (or to the report case), "--&gt;" those from
        /// GetAllBeDepended and "&lt;--" those from GetAllDepend. The key then drives isMe ("") and
        /// ro ("--&gt;"). Every document is labelled with its folder's rights, fetched once per
        /// folder. status is set only when State is 1, and it tells apart a check-out that allows
        /// check-in here, another check-out by this user, and a check-out by someone else.
        /// </summary>
        private ApiResult GetRelDocList(string sId, string sType, string pathId)
        {
            ESDmDocRepo r = new ESDmDocRepo(st);
            Dictionary<string, List<ESDmDoc>> docsFamily = new Dictionary<string, List<ESDmDoc>>();
            if (sType == "rc")
            {
                ESDmDocs rcDocs = r.GetAllLinkToRc(sId, getDocLocalInfo, pathId);
                if (rcDocs == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                docsFamily.Add("", new List<ESDmDoc>(rcDocs));
            }
            else
            {
                ESDmDocs doLinkDocs = r.GetAllBeLinked(ConvertHelper.ToInt32(sId), getDocLocalInfo, pathId);
                if (doLinkDocs == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                docsFamily.Add("", new List<ESDmDoc>(doLinkDocs));
                ESDmDocs doDependedDocs = r.GetAllBeDepended(ConvertHelper.ToInt32(sId), getDocLocalInfo, pathId);
                if (doDependedDocs == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                docsFamily.Add("-->", new List<ESDmDoc>(doDependedDocs));
                ESDmDocs doDependDocs = r.GetAllDepend(ConvertHelper.ToInt32(sId), getDocLocalInfo, pathId);
                if (doDependDocs == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                docsFamily.Add("<--", new List<ESDmDoc>(doDependDocs));
            }

            var objs = new List<object>();
            //check auth
            bool onlineRead = new ESDmOnlineRepo(st).HasEnableOne();
            Dictionary<int, ESDmFolderUseAuth> foldersAuth = new Dictionary<int, ESDmFolderUseAuth>();
            ESDmFolderUseAuth auth;
            ESDmFolderRepo fr = new ESDmFolderRepo(st);
            foreach (string deRelFolderPathId in docsFamily.Keys)
            {
                foreach (ESDmDoc doc in docsFamily[deRelFolderPathId])
                {
                    if (!foldersAuth.ContainsKey(doc.FolderId))
                    {
                        auth = new ESDmFolderUseAuth();
                        fr.GetUseAuth(ref auth, st.loginInfo.userId, doc.FolderId);
                        foldersAuth.Add(doc.FolderId, auth);
                    }
                    auth = foldersAuth[doc.FolderId];

                    DocAuth docAuth = GetDocAuth(doc, auth.c, auth.u, auth.d, auth.m, auth.saveAs);
                    objs.Add(new
                    {
                        docId = doc.DocId,
                        pathId = deRelFolderPathId, //me show as station
                        name = doc.DocName,
                        fileNameUser = doc.FilenameUser,
                        fileSize = "",
                        version = doc.Revision,
                        status = doc.State == 1 ? (doc.CheckoutById == st.loginInfo.userId ? (docAuth.CanCheckIn ? Util.GetString(mRm, "R84056", "本人本机签出") : Util.GetString(mRm, "R84055", "签出")) : Util.GetString(mRm, "R84078", "他人签出")) : "",
                        date = doc.OperateTime,
                        folderPath = doc.PathName,
                        isMe = deRelFolderPathId == "",
                        ro = deRelFolderPathId == "-->",
                        creator = doc.CreatorName,
                        canCancelCheckOut = docAuth.CanCancelCheckOut,
                        canCheckIn = docAuth.CanCheckIn,
                        canCheckOut = docAuth.CanCheckOut,
                        canRename = docAuth.CanRename,
                        canSaveAs = docAuth.CanSaveAs,
                        r = auth.r,
                        onlineR = auth.onlineR,
                        auth = docAuth.ToAuthString(),

                        //allow mix rel docs and dm docs
                        id = doc.DocId,
                        fileNameUser1 = doc.FilenameUser,
                        sizeSpec = doc.FileSizeSpec,
                        docType = CstCaxDocType[doc.CaxDocType],
                        title = docAuth.CanCheckIn ? mRm.GetString("R84056") : (doc.State != 0 ? mRm.GetString("R84055") : ""),
                        version1 = doc.Version,
                        date1 = doc.OperateTime.ToString(),
                        lockerName = doc.CheckoutByName,
                        phyPath = "",
                        createTime = doc.CreateTime.ToString(),
                        operatorName = doc.OperatorName
                    });
                }
            }
            return Api(new
            {
                datas = objs,
                ol = onlineRead,
                loginType = st.loginInfo.loginType
            });
        }
        /// <summary>
        /// Single entry point for relation edits and listing. The subject is docId, or rcid for a
        /// report case when docId is empty. With an action, a locked report case returns success
        /// without change. sId must contain only digits and the letters r and c, and ids only
        /// digits and commas, so an empty ids fails. An unknown action, or none, falls through to
        /// listing with pathId.
        /// </summary>
        public ApiResult OpRelDoc()
        {
            string op = Request["action"];
            string sId = Request["docId"];
            string ids = Request["ids"] == null ? "" : Request["ids"].Trim(',');
            string sType = "doc";
            if (string.IsNullOrWhiteSpace(sId))
            {
                sId = Request["rcid"];
                sType = "rc";
                if (string.IsNullOrWhiteSpace(sId))
                {
                    return Api(-1, mRm.GetString("R84054"));
                }
            }

            if (!string.IsNullOrWhiteSpace(op))
            {
                if (sType == "rc" ? IsRepCaseLocked(sId) : false)
                {
                    return Api();
                }

                if (!Regex.IsMatch(sId, @"^[\drc]+$", RegexOptions.IgnoreCase) || !Regex.IsMatch(ids, @"^[\d,]+$"))
                {
                    return Api(-1, mRm.GetString("R84054"));
                }

                switch (op)
                {
                    case "add":
                        return AddRelDoc(sId, sType, ids, ConvertHelper.ToInt32(Request["type"]));
                    case "delete":
                        return CancelRelDoc(sId, sType, ids);
                    case "dep":
                        return Depend(sId, sType, ids);
                    case "undep":
                        return UnDepend(sId, sType, ids);
                }
            }

            string pathId = Request["pathId"];
            return GetRelDocList(sId, sType, pathId);
        }

        /// <summary>
        /// Builds the folder tree of related documents from their path ids. Splitting ".3.17.42."
        /// on the delimiter gives ["", "3", "17", "42", ""], so the loop runs over the middle
        /// entries and produces nodes ".3.", ".3.17." and ".3.17.42.", named from PathName entries
        /// 0 to 2. Each node points at the previous one, and the first points at "0". Nodes are
        /// keyed by path id, so shared ancestors are added once, and every node in a chain carries
        /// the FolderId of the folder that produced it.
        /// </summary>
        public ApiResult GetRelaDocFolders()
        {
            string sId = Request["docId"];
            string sType = "doc";
            if (string.IsNullOrWhiteSpace(sId))
            {
                sId = Request["rcid"];
                sType = "rc";
                if (string.IsNullOrWhiteSpace(sId))
                {
                    return Api(-1, mRm.GetString("R84054"));
                }
            }

            ESDmDocRepo sr = new ESDmDocRepo(st);
            ESDmFolders foldersOrigin = sr.GetRelaDocFolders(sType, sId);
            if (foldersOrigin == null)
            {
                return Api(-1, sr.ErrDescription);
            }
            ESDmFolders folders = new ESDmFolders();
            if (foldersOrigin.Count > 0)
            {
                char div = ((st.dbmsType == DBMSTypes.ses_mdbc) ? '/' : '.');
                foreach (ESDmFolder folder in foldersOrigin)
                {
                    string[] arrP = folder.PathId.Split(div);
                    string[] arrPN = folder.PathName.Split('\\');
                    string pId = "";
                    string parentPathId = "0";
                    for (int i = 1; i < arrP.Length - 1; i++)
                    {
                        if (pId == "")
                            pId = div + arrP[i] + div;
                        else
                            pId = pId + arrP[i] + div;
                        string pName = arrPN[i - 1];
                        if (!folders.ContainsKey(pId))
                        {
                            ESDmFolder pNode = new ESDmFolder();
                            pNode.PathId = pId;
                            pNode.FolderId = folder.FolderId;
                            pNode.FolderName = pName;
                            pNode.ParentPathId = parentPathId;
                            pNode.RepositoryId = folder.RepositoryId;

                            folders.Add(pNode.PathId, pNode, 0);
                        }
                        parentPathId = pId;
                    }
                }
            }

            var items = from t in folders select new { t.PathId, t.FolderId, t.FolderName, t.ParentPathId, t.RepositoryId };

            return Api(new { folders = items, loginType = st.loginInfo.loginType });
        }

        /// <summary>
        /// Loads repository repoId, or a blank one when repoId is not positive, and fills in the
        /// file count and total size text from GetFilesInfo.
        /// </summary>
        public ApiResult GetRepo(int repoId)
        {
            ESDmRepository r = new ESDmRepository(st);
            ESDm rep = new ESDm();
            if (repoId > 0)
            {
                rep = r.GetOne(repoId, false);
                if (rep == null)
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            Int64 fileSizeTotal = 0;
            int count = 0;
            string sizeSpec = "";
            r.GetFilesInfo(repoId, ref fileSizeTotal, ref count, ref sizeSpec);
            rep.FileNum = count;
            rep.FileSize = sizeSpec;

            return Api(ToObj(rep));
        }

        /// <summary>
        /// The password is sent only as asterisks, as many as the decrypted value has characters.
        /// </summary>
        private object ToObj(ESDm rep)
        {
            return new
            {
                id = rep.RepositoryId,
                server = rep.Server,
                port = rep.Port,
                size = rep.FileSize,
                num = rep.FileNum,
                name = rep.Name,
                winUser = rep.WinUser,
                winUserPwd = new string('*', rep.WinUserPwdDecrypted.Length),
                repositoryDesc = rep.RepositoryDesc,
                historyPart = rep.HistoryPart,
                historyRecords = rep.HistoryRecords,
                phypath = rep.Phypath,
                clearTempFile = rep.ClearTempFile,
                fid = rep.FolderId
            };
        }

        public ApiResult SaveRepo(int repoId, string server, string name, string repositoryDesc,
            int port, string phypath, int historyPart, int historyRecords, bool clearTempFile, string winUser, string winUserPwdDecrypted)
        {
            ESDmRepository r = new ESDmRepository(st);
            ESDm rep = new ESDm();
            if (repoId > 0)
            {
                rep = r.GetOne(repoId, false);
                if (rep == null)
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            rep.Name = ConvertHelper.ToString(Request["name"]).Trim();
            rep.RepositoryDesc = ConvertHelper.ToString(Request["repositoryDesc"]);
            rep.Server = (server.ToLower() == "localhost" || server.ToLower() == "127.0.0.1") ? Dns.GetHostName() : server;
            rep.Port = ConvertHelper.ToInt32(Request["port"]);
            rep.Phypath = ConvertHelper.ToString(Request["phypath"]);
            rep.CreatorId = st.loginInfo.userId;
            rep.CreatorName = st.loginInfo.userName;
            rep.WinUser = ConvertHelper.ToString(Request["WinUser"]).Trim();
            rep.WinUserPwd = r.EncrpytWinUserPwd(ConvertHelper.ToString(Request["winUserPwdDecrypted"]).Trim());
            rep.HistoryPart = ConvertHelper.ToBoolean(Request["HistoryAll"]) ? 0 : 1;
            if (rep.HistoryPart != 0)
            {
                rep.HistoryRecords = ConvertHelper.ToInt32(Request["HistoryRecords"]);
            }
            rep.ClearTempFile = ConvertHelper.ToBoolean(Request["ClearTempFile"]);
            if (!r.Save(rep))
            {
                if (r.ErrNumber == 10061)
                {
                    return Api(10061, rep.Server + mRm.GetString("R84193").Replace("@", rep.Port.ToString()));
                }
                return Api(-1, r.ErrDescription);
            }

            return Api(ToObj(rep));
        }


        /// <summary>
        /// Returns folder fid with the user's rights, its design-time ACL and its parent's ACL. A
        /// folder whose ParentFolderId is 0 gets a blank parent.
        /// </summary>
        public ApiResult GetDMFolder(int fid = 0)
        {
            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }
            bool onlineRead = new ESDmOnlineRepo(st).HasEnableOne();
            ESDmFolderUseAuth auth = new ESDmFolderUseAuth { c = false, u = false, d = false, m = false, r = false, saveAs = false, onlineR = false };
            if (!r.GetUseAuth(ref auth, st.loginInfo.userId, fid))
            {
                return Api(-1, r.ErrDescription);
            }
            f.UseAuth = auth;
            ESDmAuths auths = r.GetAuthOnDesign(fid);
            if (auths == null)
            {
                return Api(-1, r.ErrDescription);
            }
            f.Auth = auths;
            ESDmFolder p = new ESDmFolder();
            if (f.ParentFolderId> 0)
            {
                p = r.GetOne(f.ParentFolderId);
                if (p == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                ESDmAuths pAuths = r.GetAuthOnDesign(f.ParentFolderId);
                if (pAuths == null)
                {
                    return Api(-1, r.ErrDescription);
                }
                p.Auth = pAuths;
            }

            return Api(new
            {
                f = ToObj(f),
                p = ToObj(p),
                ol = onlineRead
            });
        }

        /// <summary>
        /// Replaces a folder's ACL with the JSON in Request["auth"]. Inheriting saves an empty list
        /// with the inheritance flag. Otherwise department-type entries are skipped, DeptScope is 1
        /// when DeptIds is non-empty, and each entry is checked against the key "U|userId|deptIds"
        /// or "R|roleId|deptIds", e.g. "U|5|" for user 5 with no departments. A repeated key
        /// rejects the whole save with R84191 naming the role.
        /// </summary>
        public ApiResult SaveDMFolderAcl(int fid, bool isInheritance)
        {
            ESDmAuths auth = Request["auth"].ToJsonObj<ESDmAuths>();
            ESDmFolderRepo r = new ESDmFolderRepo(st);
            ESDmFolder f = r.GetOne(fid);
            if (f == null)
            {
                return Api(-1, r.ErrDescription);
            }

            f.Auth = new ESDmAuths();
            if (!isInheritance)
            {
                foreach (ESDmAuth a in auth)
                {
                    if (a.UserOrRole != (int)CESEnum_AuthType.ESAUTH_TYPE_DEPT)
                    {
                        ESDmAuth newAuth = new ESDmAuth();
                        newAuth.UserOrRole = a.UserOrRole;
                        newAuth.UserId = a.UserId;
                        newAuth.UserName = a.UserName;
                        newAuth.RoleId = a.RoleId;
                        newAuth.RoleName = a.RoleName;
                        newAuth.DeptIds = a.DeptIds;
                        newAuth.DeptScope = newAuth.DeptIds != "" ? 1 : 0;
                        newAuth.R = a.R;
                        newAuth.C = a.C;
                        newAuth.U = a.U;
                        newAuth.D = a.D;
                        newAuth.SaveAs = a.SaveAs;
                        newAuth.OnlineR = a.OnlineR;

                        if (f.Auth.ContainsKey((newAuth.UserOrRole == (int)CESEnum_AuthType.ESAUTH_TYPE_USER ? "U" : "R") + "|" + (newAuth.UserOrRole == (int)CESEnum_AuthType.ESAUTH_TYPE_USER ? newAuth.UserId : newAuth.RoleId).ToString() + "|" + newAuth.DeptIds))
                        {
                            return Api(-1, mRm.GetString("R84191").Replace("@", newAuth.RoleName));
                        }

                        f.Auth.Add(newAuth);
                    }
                }
            }
            f.Inherit_Super = isInheritance ? 1 : 0;
            f.Auth.isInheritance = f.Inherit_Super == 1;
            if (!r.SaveAuth(f.FolderId, f.Auth))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api(ToObj(f));
        }

        /// <summary>
        /// Shapes a folder for the client, flattening its usage rights into perm and including the
        /// design ACL and its inheritance flag.
        /// </summary>
        private object ToObj(ESDmFolder t)
        {
            return new
            {
                id = t.FolderId,
                name = t.FolderName,
                inherit = t.Inherit_Super,
                isRoot = t.isRoot,
                key = t.Key,
                pfid = t.ParentFolderId,
                pfname = t.ParentFolderName,
                ppid = t.ParentPathId,
                ppname = t.ParentPathName,
                pid = t.PathId,
                pname = t.PathName,
                rid = t.RepositoryId,
                rname = t.RepositoryName,
                perm = new
                {
                    c = t.UseAuth.c,
                    r = t.UseAuth.r,
                    m = t.UseAuth.m,
                    d = t.UseAuth.d,
                    u = t.UseAuth.u,
                    saveAs = t.UseAuth.saveAs,
                    onlineR = t.UseAuth.onlineR
                },
                isInheritance = t.Auth.isInheritance,
                auth = t.Auth
            };
        }
        /// <summary>
        /// Returns every user from GetList for "Doc Admin" as candidates, with the repository's
        /// current manager ids as the preselected value.
        /// </summary>
        public ApiResult GetRepoAdmin(int repoId)
        {
            ESUserRepo u = new ESUserRepo();
            u.Connect(st);
            var users = u.GetList("Doc Admin", 0, -1, "", false, "", false, 0, false, true, false);
            if (users == null)
            {
                EchoError(u);
            }

            string ids = "";
            string names = "";
            ESDmRepository r = new ESDmRepository(st);
            ESDm rep = r.GetOne(repoId, false);
            if (rep == null)
            {
                return Api(-1, r.ErrDescription);
            }
            if (!r.GetManager(rep.RepositoryId, ref ids, ref names))
            {
                return Api(-1, r.ErrDescription);
            }

            var objs = users.Select(u => new { Id = u.Id, Name = u.Name });

            return Api(new
            {
                managers = objs,
                defaulatValue = ids,
                userId = st.loginInfo.userId
            });
        }
        /// <summary>
        /// Replaces the repository's managers with userIds.
        /// </summary>
        public ApiResult SetRepoAdmin(int repoId, string userIds)
        {
            ESDmRepository r = new ESDmRepository(st);
            ESDm rep = r.GetOne(repoId, false);
            if (rep == null)
            {
                return Api(-1, r.ErrDescription);
            }
            if (!r.SaveManager(rep.RepositoryId, userIds))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api();
        }

        /// <summary>
        /// Backs up repository repoId to phyPath with the given credentials, encrypting the
        /// password first; a repoId that is not positive uses a blank repository.
        /// </summary>
        public ApiResult BackUp(int repoId, string winUser, string winUserPwdDecrypted, string phyPath)
        {
            ESDmRepository r = new ESDmRepository(st);
            ESDm rep = new ESDm();
            if (repoId > 0)
            {
                rep = r.GetOne(repoId, false);
                if (rep == null)
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            if (!r.BackUp(rep.RepositoryId, rep.Server, rep.Port, winUser, r.EncrpytWinUserPwd(winUserPwdDecrypted), phyPath))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api();
        }

        /// <summary>
        /// Moves a repository to another server or path, optionally copying its files. The copy
        /// route is set by three checks, and a later match overrides an earlier one: the same
        /// server as now gives 1, a target on this machine gives 2, and a source on this machine
        /// gives 3. When none match, chkCopy is turned off. The path is validated before copying,
        /// and the new location is saved only after a requested copy succeeds.
        /// </summary>
        public ApiResult Transfer(int repoId, string name, string desc, string server, int port, string winUser, string winUserPwdDecrypted, string phyPath, bool chkCopy)
        {
            ESDmRepository r = new ESDmRepository(st);
            string winUserPwd = r.EncrpytWinUserPwd(winUserPwdDecrypted);

            ESDm rep = new ESDm();
            if (repoId > 0)
            {
                rep = r.GetOne(repoId, false);
                if (rep == null)
                {
                    return Api(-1, r.ErrDescription);
                }
            }

            //get new mch
            string localHost = Dns.GetHostName();
            string localAllIps = "";
            // Collects every address of this host as a comma list, so each side can be compared
            // with both the host name and its IPs.
            IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            foreach (IPAddress ipAddress in addressList)
            {
                Pubfunc.f_appItemToList(new IPAddress(ipAddress.GetAddressBytes()).ToString(), ref localAllIps, ",");
            }


            int way = 0; //0: 不在本机上复制 1：on remote 2：on local 3：from local
            bool isRemote = false;
            // Moving between two folders of this machine, for example, matches all three checks
            // and ends as way 3.
            if (server == rep.Server)  //同一台mch
            {
                way = 1;
                isRemote = true;
            }
            if (Pubfunc.ItemExists(server, localAllIps, ",") || server == localHost)
            {
                way = 2;
                isRemote = true;
            }
            if (Pubfunc.ItemExists(rep.Server, localAllIps, ",") || rep.Server == localHost)
            {
                way = 3;
                isRemote = true;
            }

            if (!isRemote)
            {
                chkCopy = false;
            }

            if (rep.Name != name)
            {
                string oldName = rep.Name;
                rep.Name = name;
            }
            rep.RepositoryDesc = desc;
            rep.Server = server;
            rep.Port = port;
            rep.Phypath = phyPath;
            rep.WinUser = winUser;
            rep.WinUserPwd = winUserPwd;


            if (!r.CheckPhypathIsValid(rep))
            {
                return Api(-1, r.ErrDescription);
            }
            //copy
            if (chkCopy)
            {
                if (way == 1)
                {
                    if (!r.CopyOnRemote(repoId, server, port, winUser, winUserPwd, phyPath))
                    {
                        return Api(-1, r.ErrDescription);
                    }
                }
                else if (way == 2)
                {
                    if (!r.CopyLocal(repoId, server, port, phyPath))
                    {
                        return Api(-1, r.ErrDescription);
                    }
                }
                else if (way == 3)
                {
                    if (!r.UploadFromLocal(repoId, server, port, winUser, winUserPwd, phyPath))
                    {
                        return Api(-1, r.ErrDescription);
                    }
                }
            }

            if (!r.SaveTransfer(rep))
            {
                return Api(-1, r.ErrDescription);
            }

            return Api();
        }
        /// <summary>
        /// Replaces the stored password after encrypting it.
        /// </summary>
        public ApiResult UpdatePwd(string winUserPwd)
        {
            ESDmRepository r = new ESDmRepository(st);
            if (!r.UpdatePwd(r.EncrpytWinUserPwd(winUserPwd)))
            {
                return Api(-1, r.ErrDescription);
            }
            return Api();
        }

        /// <summary>
        /// Decides whether the user may edit and delete the document links of report case rcId. A
        /// locked case allows neither, and an administrator or document administrator gets both.
        /// Otherwise editing needs the template ACL's relaDoc right, and deleting depends on the
        /// template. With neither RelDocSelfDel nor RelDocAdminDel, anyone with the right may
        /// delete. With RelDocSelfDel, only the case's filler may. With only RelDocAdminDel, no one
        /// reaches delete here.
        /// </summary>
        public ApiResult CheckEditRela(string rcId)
        {
            cRepCaseRepo rcr = new cRepCaseRepo();
            rcr.Connect(st);
            cRepCase rc = rcr.GetOne(rcId);
            if (rc == null)
            {
                EchoError(rcr);
            }
            if (rc.Locked) //file locked
            {
                return Api(new
                {
                    auth = false,
                    del = false
                });
            }

            bool canModify = st.loginInfo.isAdmin;
            if (!canModify)
            {
                ESUserRepo u = new ESUserRepo();
                u.Connect(st);
                canModify = u.GetOne(st.loginInfo.userId, null, true, false, false, false, null).IsDocAdmin;
            }
            if (canModify)
            {
                return Api(new
                {
                    auth = true,
                    del = true
                });
            }

            //check tmp rela doc auth
            cACMgr acl = new cACMgr();
            acl.Connect(st);
            cUserTmpAcl userTempAcl = null;
            if (!acl.UserTmpAcl(st.loginInfo.userId, rc.RtId, ref userTempAcl))
            {
                return Api(acl.ErrNumber, acl.ErrDescription);
            }
            if (!userTempAcl.relaDoc)
            {
                return Api(new
                {
                    auth = false,
                    del = false
                });
            }

            cTmpRepo tr = new cTmpRepo();
            tr.Connect(st);
            cTmp tmp = tr.GetOne(rc.RtId);
            bool canDel = !tmp.Prop.RelDocSelfDel && !tmp.Prop.RelDocAdminDel;
            if (tmp.Prop.RelDocSelfDel && rc.Filler.UserId == st.loginInfo.userId)
            {
                canDel = true;
            }

            return Api(new
            {
                auth = true,
                del = canDel
            });
        }

        /// <summary>
        /// Lists the baselines of repository repId for the client.
        /// </summary>
        public ApiResult GetBaselines(int repId)
        {
            ESDmBaseLineRepo dr = new ESDmBaseLineRepo(st.dbmsType);
            dr.Connect(st);
            ESDmBaseLines baseLines = dr.GetAll(repId);
            if (baseLines == null)
            {
                EchoError(dr);
            }

            var objs = from t in baseLines
                       select new
                       {
                           id = t.BaseLineId,
                           name = t.BaseLineName,
                           desc = t.Description,
                           time = t.CreateTime
                       };

            return Api(new { rows = objs });
        }

        /// <summary>
        /// Creates a baseline named name, with description desc, in repository repId.
        /// </summary>
        public ApiResult CreateBaseline(int repId, string name, string desc)
        {
            ESDmBaseLineRepo dr = new ESDmBaseLineRepo(st);
            ESDmBaseLine r = new ESDmBaseLine();
            r.RepositoryId = repId;
            r.Description = desc;
            r.BaseLineName = name;
            if (!dr.CreateBaseLine(r))
            {
                EchoError(dr);
            }
            return Api();
        }

        /// <summary>
        /// Deletes baseline id, passing a failure to EchoError.
        /// </summary>
        public ApiResult DeleteBaseline(int id)
        {
            ESDmBaseLineRepo dr = new ESDmBaseLineRepo(st);

            if (!dr.Delete(id))
            {
                EchoError(dr);
            }

            return Api();
        }

        /// <summary>
        /// Lists the documents captured in baseline id; vsn is the version as text.
        /// </summary>
        public ApiResult GetBaselineDocs(int id)
        {
            ESDmDocRepo dr = new ESDmDocRepo(st);
            ESDmDocs docs = dr.GetAll(id);
            if (docs == null)
            {
                EchoError(dr);
            }

            var objs = from t in docs
                       select new
                       {
                           name = t.DocName,
                           fileName = t.FilenameUser,
                           caxDocType = t.CaxDocType,
                           ck = t.State,
                           vsn = t.Version + "",
                           date = t.OperateTime
                       };

            return Api(new { rows = objs });
        }

        /// <summary>
        /// Downloads every document of baseline id over NFS into tmpPath, one folder per document
        /// PathName, and reports 0 to 90 percent by document count, so four documents report 22,
        /// 45, 67 and 90. It then zips every file under tmpPath, uncompressed, into tmpPath plus
        /// ".zip" and reports 90 to 99. Finally it deletes tmpPath, ignoring errors, and reports
        /// 100. The returned name joins the repository and baseline names with "-".
        /// </summary>
        private string MakeBaselineDocs(int id, string tk, string tmpPath, Action<int> proc = null)
        {
            //generate zip: 1. down file from remote nfs
            ESDmBaseLineRepo dr = new ESDmBaseLineRepo(st);
            ESDmBaseLine bl = dr.GetOne(id);
            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }

            if (bl == null)
            {
                EchoError(dr);
            }

            ESDmRepository rep = new ESDmRepository(st);
            ESDm r = rep.GetOne(bl.RepositoryId, false);
            if (r == null)
            {
                EchoError(rep);
            }

            int cnt = 0;
            string wjName = string.Format("{0}-{1}.zip", r.Name, bl.BaseLineName);
            ESDmDocRepo dmDocRepo = new ESDmDocRepo(st);
            ESDmDocs docs = dmDocRepo.GetAll(id);
            if (docs == null)
            {
                EchoError(dmDocRepo);
            }

            NfsWrapper nfs = new NfsWrapper();
            nfs.Connect(st);
            if (docs != null)
            {
                if (docs.Count > 0)
                {
                    foreach (ESDmDoc doc in docs)
                    {
                        cnt++;

                        string fileNameDot = Pubfunc.RealFileName(doc.CaxDocType, tmpPath, doc.FilenameUser);//文件名
                        string phyPath = Extensions.PathCombine(r.Phypath, doc.RelativePhyPath.Split('\\'));
                        string localFolderPath = tmpPath + Path.DirectorySeparatorChar + doc.PathName;
                        if (!nfs.DownFile(r.Server, r.Port, r.WinUser, r.WinUserPwd, phyPath, localFolderPath, fileNameDot))
                        {
                            EchoError(nfs.ErrNumber, nfs.ErrDescription);
                        }

                        proc(90 * cnt / docs.Count);
                    }
                }
            }

            proc(90);
            string[] allFilePaths = System.IO.Directory.GetFiles(tmpPath, "*", System.IO.SearchOption.AllDirectories);
            ICSharpCode.SharpZipLib.Zip.ZipFile zip = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(tmpPath + ".zip");
            zip.BeginUpdate();
            cnt = 0;
            foreach (string filePath in allFilePaths)
            {
                // Entry names drop the tmpPath prefix, so the zip keeps the repository folder
                // structure under its root.
                string strEntry = filePath.Replace(tmpPath + Path.DirectorySeparatorChar, "");//文件
                zip.Add(new Utility.MSDataSource(new FileStream(filePath, FileMode.Open)), strEntry, ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored);
                cnt++;

                proc(90 + (9 * cnt / allFilePaths.Length));
            }
            zip.CommitUpdate();
            zip.Close();
            try
            {
                Directory.Delete(tmpPath, true);
            }
            catch
            { }


            proc(100);

            return wjName;
        }

        /// <summary>
        /// A tk whose cache entry exists without an error is a poll and is answered with its
        /// current status. Otherwise a new token from the current ticks starts a worker that builds
        /// the zip and saves progress under that token. The request waits up to two seconds, so
        /// quick jobs return finished and longer ones return an in-progress status for the client
        /// to poll with tk. A failure is saved as progress -1 with the error text.
        /// </summary>
        public ApiResult DownloadBaseline(int id, string tk = "")
        {
            if (!string.IsNullOrEmpty(tk))
            {
                CacheFile cf = Cache.Get<CacheFile>(tk);
                if (cf != null && string.IsNullOrEmpty(cf.Err))
                {
                    return Api(Util.FileResult(Cache, tk));
                }
            }

            tk = "t" + DateTime.Now.Ticks.ToString();
            string tmpPath = st.loginInfo.workDir + Path.DirectorySeparatorChar + tk;

            System.Threading.ManualResetEvent wait = new System.Threading.ManualResetEvent(false);
            Action a = () =>
            {
                try
                {
                    string wjName = this.MakeBaselineDocs(id, tk, tmpPath, (p) =>
                    {
                        Util.SaveFile(Cache, null, "", "", tk, p, "", "");
                    });

                    //save zip
                    Util.SaveFile(Cache, null, wjName, "application/zip", tk, 100, "", "", tmpPath + ".zip");
                    wait.Set();
                }
                catch (Exception ex1)
                {
                    Util.SaveFile(Cache, null, "", "", tk, -1, "", ex1.Message, "");
                    wait.Set();
                }
            };

            Util.SaveFile(Cache, null, "", "", tk, 0, "", "", "");//start
            System.Threading.Thread dg = new System.Threading.Thread(a.Invoke);
            dg.Start();
            wait.WaitOne(2000, false);

            return Api(Util.FileResult(Cache, tk));
        }

        /// <summary>
        /// Uses the same token and polling pattern as DownloadBaseline. With ver -1, every listed
        /// document is fetched as in Open and added to one zip. Any other ver fetches that version
        /// of the first id only, as a single file. A missing save-as right raises
        /// FileNotFoundException, which ends the job with an error.
        /// </summary>
        public ApiResult SaveAs(List<int> ids, string tk = "", bool forMb = false, int ver = -1)
        {
            if (!string.IsNullOrEmpty(tk))
            {
                CacheFile cf = Cache.Get<CacheFile>(tk);
                if (cf != null && string.IsNullOrEmpty(cf.Err))
                {
                    return Api(Util.FileResult(Cache, tk));
                }
            }

            tk = "t" + DateTime.Now.Ticks.ToString();

            System.Threading.ManualResetEvent wait = new System.Threading.ManualResetEvent(false);
            Action a = () =>
            {
                try
                {
                    if (ver == -1)
                    {
                        string zipPath = st.loginInfo.workDir + Path.DirectorySeparatorChar + tk + ".zip";
                        using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(zipPath))
                        {
                            zip.BeginUpdate();

                            //down files
                            int cnt = 0;
                            List<string> workFileNames = new List<string>();
                            ESDmDocRepo dr = new ESDmDocRepo(st);
                            foreach (int id in ids)
                            {
                                ESDmDoc doc = dr.GetOne(id, true);
                                if (doc == null)
                                {
                                    EchoError(dr.ErrNumber, dr.ErrDescription);
                                }
                                if (!GetDmDocAuth(doc).saveAs)
                                {
                                    throw new FileNotFoundException();
                                }

                                string fullFilePath = "";
                                if (!System.IO.File.Exists(doc.LocalPath) || doc.Revision != doc.LocalRevision || doc.CheckoutById != st.loginInfo.userId)
                                {
                                    if (!dr.DownLoad(doc, GetWorkDir(), true, false))
                                    {
                                        EchoError(dr.ErrNumber, dr.ErrDescription);
                                    }
                                }
                                fullFilePath = doc.LocalPath;

                                // A repeated file name gets the first free counter, so two "a.txt"
                                // entries become "a.txt" and "a.txt(1)".
                                string fileName = Path.GetFileName(fullFilePath);
                                if (workFileNames.Contains(fileName))
                                {
                                    int i = 1;
                                    while (workFileNames.Contains(fileName + "(" + i.ToString() + ")"))
                                    {
                                        i++;
                                    }
                                    fileName = fileName + "(" + i.ToString() + ")";
                                }
                                workFileNames.Add(fileName);
                                // Opening with FileShare.ReadWrite lets the zip read a file that
                                // another handle still has open for writing.
                                zip.Add(new Utility.MSDataSource(new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)), fileName, ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored);

                                cnt++;
                                Util.SaveFile(Cache, null, "", "", tk, cnt / (ids.Count + 1), "", "", "");
                            }

                            zip.CommitUpdate();
                            zip.Close();
                        }

                        //save zip
                        Util.SaveFile(Cache, null, "docs.zip", "application/zip", tk, 100, "", "", zipPath);
                        wait.Set();
                    }
                    else
                    {
                        ESDmDocRepo dr = new ESDmDocRepo(st);
                        ESDmDoc doc = dr.GetOne(ids[0], false);
                        if (doc == null)
                        {
                            EchoError(dr.ErrNumber, dr.ErrDescription);
                        }
                        if (!GetDmDocAuth(doc).saveAs)
                        {
                            throw new FileNotFoundException();
                        }

                        string fullFilePath = "", fileName = "";
                        if (!dr.DownloadFile(doc.DocId, ver, GetWorkDir(), ref fileName))
                        {
                            EchoError(dr.ErrNumber, dr.ErrDescription);
                        }
                        fullFilePath = GetWorkDir() + Path.DirectorySeparatorChar + fileName;

                        Util.SaveFile(Cache, null, Path.GetFileName(fullFilePath), "application/octet-stream", tk, 100, "", "", fullFilePath);
                        wait.Set();
                    }
                }
                catch (Exception ex1)
                {
                    Util.SaveFile(Cache, null, "", "", tk, -1, "", ex1.Message, "");
                    wait.Set();
                }
            };

            Util.SaveFile(Cache, null, "", "", tk, 0, "", "", "");//start
            System.Threading.Thread dg = new System.Threading.Thread(a.Invoke);
            dg.Start();
            wait.WaitOne(2000, false);

            if (forMb)
            {
                return Api(Util.FileResult(Cache, tk).Mixin(new { token = Cache.Pre + tk }));
            }
            return Api(Util.FileResult(Cache, tk));
        }
        /// <summary>
        /// Returns the user's column settings in display order, with show as a boolean.
        /// </summary>
        public ApiResult GetDispCols()
        {
            ESDmColSettingRepo sr = new ESDmColSettingRepo(st);
            ESDmColSettings settings = sr.GetAll(st.loginInfo.userId);
            if (settings == null)
            {
                EchoError(sr);
            }

            var objs = from t in settings
                       orderby t.OrderNo
                       select new
                       {
                           key = t.ColKey,
                           name = t.ColName,
                           sorting = t.Sorting,
                           show = t.ShowCol == 1
                       };

            return Api(new { rows = objs });
        }

        /// <summary>
        /// Saves the columns in the order posted, numbering them from 0 by their position in the
        /// list.
        /// </summary>
        public ApiResult SaveDispCols(List<DmCol> cols)
        {
            ESDmColSettingRepo sr = new ESDmColSettingRepo(st);
            ESDmColSettings settings = new ESDmColSettings();
            foreach (DmCol col in cols)
            {
                settings.Add(new ESDmColSetting(col.ColKey, st.loginInfo.userId, settings.Count, col.ShowCol ? 1 : 0, col.Sorting));
            }

            if (!sr.Save(st.loginInfo.userId, settings))
            {
                EchoError(sr);
            }

            return Api();
        }

        public ApiResult GetRemoteNfsDisk(string ip, int port, string winUser, string winUserPwdDecrypted)
        {
            NFS_Cmd nfs = new NFS_Cmd();
            List<object> datas = new List<object>();

            string serverName = thisConn.m_stateForBradeTix.server;
            if (string.IsNullOrWhiteSpace(serverName) || serverName == "127.0.0.1")
            {
                serverName = ComputerHelper.GetComputerName();
            }

            cESM engine = new cESM();
            engine.Connect(thisConn.m_stateForBradeTix);
            if (nfs.LogIn(serverName, thisConn.m_stateForBradeTix.port, thisConn.m_stateForBradeTix.getProxyInfo(), "", "system", engine.GetSysPwd()))
            {
                string result = nfs.ListDisk(ip, port, winUser, string.IsNullOrWhiteSpace(winUserPwdDecrypted) ? "" : new cNFSServer().EncrpytWinUserPwd(winUserPwdDecrypted));
                if (nfs.ErrNumber != 0)
                {
                    if (nfs.ErrNumber == 10061 || nfs.ErrNumber == 10060)
                    {
                        return Api(-1, string.Format(mRm.GetString("R84194"), ip, port));
                    }
                    else if (nfs.ErrNumber == 42)
                    {
                        return Api(-1, string.Format(mRm.GetString("R84195"), port));
                    }
                    else
                    {
                        return Api(-1, nfs.ErrDesc);
                    }
                }

                XmlDocument resultDoc = new XmlDocument();
                resultDoc.LoadXml(result);
                XmlElement root = resultDoc.DocumentElement;
                if (root == null)
                {
                    return Api();
                }
                foreach (XmlElement xd in root.ChildNodes)
                {
                    datas.Add(new
                    {
                        path = xd.GetAttribute("path"),
                        name = xd.GetAttribute("name"),
                        freeSpace = xd.GetAttribute("freeSpace")
                    });
                }
            }

            return Api(new { datas = datas });
        }

        /// <summary>
        /// Lists the folders under path on the remote server, and each entry repeats the freeSpace
        /// value the client sent.
        /// </summary>
        public ApiResult GetRemoteNfsPath(string ip, int port, string winUser, string winUserPwdDecrypted, string path, long freeSpace)
        {
            NFS_Cmd nfs = new NFS_Cmd();
            List<object> datas = new List<object>();

            string serverName = thisConn.m_stateForBradeTix.server;
            if (string.IsNullOrWhiteSpace(serverName) || serverName == "127.0.0.1")
            {
                serverName = ComputerHelper.GetComputerName();
            }

            cESM engine = new cESM();
            engine.Connect(thisConn.m_stateForBradeTix);
            if (nfs.LogIn(serverName, thisConn.m_stateForBradeTix.port, thisConn.m_stateForBradeTix.getProxyInfo(), "", "system", engine.GetSysPwd()))
            {
                string result = nfs.Dir(ip, port, winUser, string.IsNullOrWhiteSpace(winUserPwdDecrypted) ? "" : new cNFSServer().EncrpytWinUserPwd(winUserPwdDecrypted), path);

                XmlDocument resultDoc = new XmlDocument();
                resultDoc.LoadXml(result);
                foreach (XmlElement xd in resultDoc.DocumentElement.ChildNodes)
                {
                    datas.Add(new
                    {
                        path = xd.GetAttribute("path"),
                        name = xd.GetAttribute("name"),
                        freeSpace = freeSpace
                    });
                }
            }

            return Api(new { datas = datas });
        }

        /// <summary>
        /// Creates newPath on the remote server through the NFS channel.
        /// </summary>
        public ApiResult CreateRemoteNfsPath(string ip, int port, string winUser, string winUserPwdDecrypted, string path, string newPath, string freeSpace)
        {
            NFS_Cmd nfs = new NFS_Cmd();
            List<object> datas = new List<object>();

            string serverName = thisConn.m_stateForBradeTix.server;
            if (string.IsNullOrWhiteSpace(serverName) || serverName == "127.0.0.1")
            {
                serverName = ComputerHelper.GetComputerName();
            }

            cESM engine = new cESM();
            engine.Connect(thisConn.m_stateForBradeTix);
            if (nfs.LogIn(serverName, thisConn.m_stateForBradeTix.port, thisConn.m_stateForBradeTix.getProxyInfo(), "", "system", engine.GetSysPwd()))
            {
                if (!nfs.Mk(ip, port, winUser, string.IsNullOrWhiteSpace(winUserPwdDecrypted) ? "" : new cNFSServer().EncrpytWinUserPwd(winUserPwdDecrypted), newPath, false))
                {
                    return Api(-1, nfs.ErrDesc);
                }
            }

            return Api();
        }

        /// <summary>
        /// Renames oldName to newName on the remote server through the NFS channel.
        /// </summary>
        public ApiResult UpdateRemoteNfsPath(string ip, int port, string winUser, string winUserPwdDecrypted, string path, string oldName, string newName, string freeSpace)
        {
            NFS_Cmd nfs = new NFS_Cmd();
            List<object> datas = new List<object>();

            string serverName = thisConn.m_stateForBradeTix.server;
            if (string.IsNullOrWhiteSpace(serverName) || serverName == "127.0.0.1")
            {
                serverName = ComputerHelper.GetComputerName();
            }

            cESM engine = new cESM();
            engine.Connect(thisConn.m_stateForBradeTix);
            if (nfs.LogIn(serverName, thisConn.m_stateForBradeTix.port, thisConn.m_stateForBradeTix.getProxyInfo(), "", "system", engine.GetSysPwd()))
            {
                if (!nfs.RenameFolder(ip, port, winUser, string.IsNullOrWhiteSpace(winUserPwdDecrypted) ? "" : new cNFSServer().EncrpytWinUserPwd(winUserPwdDecrypted), oldName, newName))
                {
                    return Api(-1, nfs.ErrDesc);
                }
            }

            return Api();
        }
    }
}
