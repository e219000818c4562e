/*
 * Keeps one process-wide cache and puts read-through lookups in front of the database
 * repositories. The cache is backed by Redis or by an IMemoryCache, depending on which Init
 * overload runs at startup. Each Get method first tries the cache under a key that usually starts
 * with the database name. On a miss it connects a repository with the given connection state,
 * loads the data, stores it with a short expiry and returns it. Repository failures surface as
 * exceptions: ApiException through EchoError, or a plain Exception carrying the error number and
 * text. MSDataSource hands an open stream to SharpZipLib.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using VeltaTra;
using CLDBCommon;
using ICSharpCode.SharpZipLib.Zip;

using EsWeb.Models;

namespace EsWeb.Utility
{
    public class CacheHelper
    {
        /// <summary>
        /// Only the Init overloads set this, and every static member reads it through WebCache. One
        /// Init must therefore run before any lookup, or the first call throws
        /// NullReferenceException.
        /// </summary>
        private static WebCacheWrapper _cache;  //必须要有一个缓存静态字段！！！

        public static WebCacheWrapper WebCache
        {
            get
            {
                return _cache;
            }
        }

        /// <summary>
        /// 初始化缓存
        /// </summary>
        /// <param name="cache"></param>
        private static void Init(ICache cache)
        {
            _cache = new WebCacheWrapper(cache);
        }

        /// <summary>
        /// 使用redis进行缓存
        /// </summary>
        /// <param name="redisCfg"></param>
        internal static void Init(string redisCfg)
        {
            Init(new RedisCache(redisCfg));
        }
        /// <summary>
        /// 使用内存作为缓存
        /// </summary>
        /// <param name="cache"></param>
        internal static void Init(IMemoryCache cache)
        {
            Init(new MemoryCache(cache));
        }


        /// <summary>
        /// Turns a repository's error number and description into an ApiException. It never
        /// returns, so callers can treat the line after it as the success path.
        /// </summary>
        private static void EchoError(ESBaseObj obj)
        {
            throw new ApiException(obj.ErrNumber, obj.ErrDescription);
        }

        /// <summary>
        /// 获取插件列表
        /// </summary>
        /// <param name="st"></param>
        /// <param name="upd"></param>
        /// <returns></returns>
        public static cESApplications GetApps(CESTypeConnState st, bool upd = false)
        {
            // The application list is cached under its type alone, with no database prefix, so
            // every connection shares it; upd forces a reload.
            cESApplications apps = WebCache.Get<cESApplications>();
            if (apps == null || upd)
            {
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(st);

                apps = appRepo.GetAll();

                if (apps == null)
                {
                    EchoError(appRepo);
                }

                // Each icon path not already ending in separator + "icon" is copied to
                // app_icon_<AppId> in the same folder, and the old file is deleted. For example,
                // /data/x/abc.png with AppId 12 becomes /data/x/app_icon_12. Any IO failure is
                // swallowed, and the icon then keeps its old path.
                foreach (var app in apps)
                {
                    if (!string.IsNullOrEmpty(app.Icon) && !app.Icon.EndsWith(Path.DirectorySeparatorChar.ToString() + "icon", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var dstFileName = Path.GetDirectoryName(app.Icon) + Path.DirectorySeparatorChar.ToString() + "app_icon_" + app.AppId.ToString();
                            System.IO.File.Copy(app.Icon, dstFileName, true);
                            File.Delete(app.Icon);
                            app.Icon = dstFileName;
                        }
                        catch
                        {

                        }

                    }
                }

                // The list is cached only after the rename pass, so cached entries carry the new
                // icon paths.
                WebCache.Set(apps);
            }
            return apps;
        }


        public static WebSetting GetWebSetting(CESTypeConnState st)
        {
            // Reads the settings JSON stored on the cached ESHome record. A blank value yields a
            // default WebSetting instead of a deserialization call.
            var h = GetESHome(st);
            if (string.IsNullOrWhiteSpace(h.WebSetting))
            {
                return new WebSetting();
            }
            return JsonConvert.DeserializeObject<WebSetting>(h.WebSetting);

        }


        public static ESHome GetESHome(CESTypeConnState st, bool upd = false)
        {
            // Cached per database under the bare db name with an expiry of 5. upd skips the read
            // but still overwrites the entry with whatever GetOne returns.
            ESHome h = upd ? null : WebCache.Get<ESHome>(st.db);
            if (h == null)
            {
                ESHomeRepo _esHomeRepo = new ESHomeRepo();
                _esHomeRepo.Connect(st);

                h = _esHomeRepo.GetOne(true);

                WebCache.Set<ESHome>(st.db, h, 5);

            }
            return h;
        }

        /// <summary>
        /// Generic read-through: unless upd is set, a value cached under key is returned. On a miss
        /// func runs and its result is stored under key for minutes. For example, Get(() =&gt;
        /// Load(), "k", 10) runs Load once, then serves the stored result until the entry expires.
        /// A null read from the cache counts as a miss, so func runs again.
        /// </summary>
        public static T Get<T>(Func<T> func, string key = "", int minutes = 20, bool upd = false)
        {
            var v = upd ? default(T) : WebCache.Get<T>(key);
            if (v == null)
            {

                v = func.Invoke();

                WebCache.Set<T>(key, v, minutes);
            }
            return v;
        }

        public static T Get<T>(string key = "")
        {
            return WebCache.Get<T>(key);
        }

        /// <summary>
        /// Resolves display titles for case link numbers. Duplicates are dropped, and each number
        /// is looked up under db + "_" + number (db "A" and number "123" give "A_123"). Only the
        /// misses go to the database, in one comma-joined query.
        /// </summary>
        public static Dictionary<string, string> GetLinks(CESTypeConnState st, List<string> nos)
        {
            string prefix = st.db + "_";
            var links = new Dictionary<string, string>();
            var newNos = new List<string>();

            foreach (string no in nos.Distinct().ToList()) 
            {
                var title = WebCache.Get<string>(prefix + no);
                if (title != null)
                {
                    links.Add(no, title.ToString());
                }
                else
                {
                    newNos.Add(no);
                }
            }

            if (newNos.Count > 0)
            {
                cRepCaseRepo repCaseRepo = new cRepCaseRepo();

                repCaseRepo.Connect(st);

                IESRecordset rs = repCaseRepo.GetCaseLinkByLinkNos(string.Join(",", newNos.ToArray()));


                if (repCaseRepo.ErrNumber != 0)
                {
                    throw new Exception(repCaseRepo.ErrNumber + repCaseRepo.ErrDescription);
                }

                // The ContainsKey check stops a repeated LinkNo row from throwing in
                // Dictionary.Add, while every row still refreshes its cache entry with an expiry
                // of 5. Numbers the database does not return are absent from the result.
                while (!rs.eof)
                {
                    var no = rs.get_fieldsText("LinkNo");
                    var display = rs.get_fieldsText("display");

                    if(!links.ContainsKey(no))
                    { 
                        links.Add(no, display );
                    }

                    WebCache.Set<string>(prefix + no, display, 5);

                    rs.MoveNext();
                }

            }



            return links;
        }

        /// <summary>
        /// 获取缩略图
        /// </summary>
        /// <param name="nos"></param>
        /// <param name="getOri">是否取原图的本地路径</param>
        /// <returns></returns>
        public static Dictionary<string, Tuple<string, string>> GetPics(CESTypeConnState st, List<string> nos, bool getOri)
        {
            // Keys carry the session id as well as the database, e.g. "A_s1_pic_123", matching the
            // session work directory passed to the fetch below.
            string prefix = st.db + "_" + st.loginInfo.sesId + "_pic_";

            var tbs = new Dictionary<string, Tuple<string, string>>();
            var newNos = new List<string>();

            foreach (string no in nos.Distinct().ToList()) 
            {

                var tb = WebCache.Get<Tuple<string, string>>(prefix + no);

                if (tb != null)
                {
                    tbs.Add(no, tb);
                }
                else
                {
                    newNos.Add(no);
                }
            }


            if (newNos.Count > 0)
            {
                ESCasePic esCasePic = new ESCasePic();
                esCasePic.Connect(st);

                // All uncached numbers go in one comma-joined call together with the session work
                // directory; getOri is passed through. Each returned pair is cached under its own
                // key for 5.
                var pics = esCasePic.GetThumbAndOriToLocal(string.Join(",", newNos.ToArray()), Util.SesWorkDir(st), getOri);

                if (esCasePic.ErrNumber != 0)
                {
                    throw new Exception(esCasePic.ErrNumber.ToString() + esCasePic.ErrDescription);
                }

                foreach(var n in pics.Keys)
                {
                    if (!tbs.ContainsKey(n))
                    {
                        tbs.Add(n, pics[n]);
                    }

                    WebCache.Set<Tuple<string, string>>(prefix + n, pics[n], 5);
                }
                
            }


            return tbs;
        }

        /// <summary>
        /// 获取图片文件路径
        /// </summary>
        /// <param name="no">案件or任务</param>
        /// <param name="st"></param>
        /// <param name="dbkey"></param>
        public static string GetPic(CESTypeConnState st, string no, string dbkey)
        {
            // A cached path is reused only while the file still exists on disk. An empty entry or
            // a missing file falls through to a fresh fetch, which then overwrites the entry. The
            // key is dbkey followed directly by no, with no separator.
            var p = WebCache.Get<string>(dbkey + no);
            if (!string.IsNullOrEmpty(p))
            {
                if (System.IO.File.Exists(p))
                {
                    return p;
                }
            }

            ESCasePic o = new ESCasePic();
            o.Connect(st);

            p = o.GetPicFile(no);

            if (o.ErrNumber != 0)
            {
                throw new Exception(o.ErrNumber.ToString() + o.ErrDescription);
            }

            WebCache.Set<string>(dbkey + no, p, 5);

            return p;
        }
        /// <summary>
        /// Template names are built once per UserCache under "RTNAMES" from every template returned
        /// for st.loginInfo.userId, then served from that map. An unknown rtId yields an empty
        /// string. Dictionary.Add throws if two templates share an RtId.
        /// </summary>
        public static string GetRtName(UserCache c,CESTypeConnState st, string rtId)
        {
            var rtNames = c.Get<Dictionary<string, string>>("RTNAMES");

            if (rtNames == null)
            {
                rtNames = new Dictionary<string, string>();

                cTmpRepo tmpRepo = new cTmpRepo();

                tmpRepo.Connect(st);

                cTmps tmps = tmpRepo.GetAll(st.loginInfo.userId, 0, false, false, false);

                if (tmpRepo.ErrNumber != 0)
                {
                    EchoError(tmpRepo);
                }

                foreach (var rt in tmps)
                {
                    rtNames.Add(rt.RtId, rt.RtName);
                }

                c.Set<Dictionary<string, string>>("RTNAMES", rtNames);
            }

            if (!rtNames.ContainsKey(rtId))
            {
                return string.Empty;
            }

            return rtNames[rtId];
        }

        public static DataTable GetStdDdl(CESTypeConnState st, int stdId, bool update = false)
        {
            string prefix = st.db + "_";

            // The key is db + "_STD:" + id, e.g. "A_STD:7", and update bypasses the read. On a
            // miss the dropdown definition is loaded and executed, and its rows are converted to a
            // DataTable before caching for 5.
            DataTable dt = update? null: WebCache.Get<DataTable>(prefix + "STD:" + stdId.ToString());

            if(dt == null)
            {
                ESStdDropdownRepo stdDRepo = new ESStdDropdownRepo();
                stdDRepo.Connect(st);

                var std = stdDRepo.GetOne(stdId);
                if (std == null)
                {
                    throw new Exception(stdDRepo.ErrDescription);
                }

                IESRecordset rs = stdDRepo.Execute(std);
                if (rs == null)
                {
                    throw new Exception(stdDRepo.ErrDescription);
                }

                dt = Util.ToDataTable(rs);

                WebCache.Set<DataTable>(prefix + "STD:" + stdId.ToString(), dt, 5);

            }

            return dt; 
        }

        /// <summary>
        /// Drops the user's cached "cBoDgn" entry when a UserCache is passed. Then, unless incVer
        /// is false, it bumps the template version through cTmpRepo; a failed bump throws through
        /// EchoError.
        /// </summary>
        public static void ClearTmpCache(string rtId, CESTypeConnState st, UserCache c = null, int tId = 0, bool incVer = true)
        {
            if (c != null)
            {
                c.Remove<cBOs>("cBoDgn");
            }

            if (incVer)
            {
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(st);

                if (!tmpRepo.IncrementVer(rtId))
                {
                    EchoError(tmpRepo);
                }
            }

        }

        internal static aaInfo GetAaInfo(CESTypeConnState st, string clnVersion)
        {

            // The result is cached under the fixed key "aaInfo" for 30, with no database or
            // session prefix. One value therefore serves every connection until it expires or
            // RemoveAaInfo clears it.
            var info = Get<aaInfo>(() =>
            {
                int feature = 0, un = 5, licType=-1;

                cESDBWrapperReg eSDBWrapperReg = new cESDBWrapperReg();
                
                if (!eSDBWrapperReg.A1F34FD4(st.server, st.port, st.db, st.token, (int)st.dbmsType, (int)st.dbDriverType, st.isLocal, (int)ClientType.Web,
                    st.loginInfo.sesId, clnVersion, out feature, out un, out licType))
                {
                    // When the call fails and userId is 0, the out values are returned and cached
                    // instead of throwing. For any other user the failure becomes an exception
                    // with the error number and text.
                    if (st.loginInfo.userId == 0)
                    {
                        return new aaInfo() { feature = feature, un = un, licType= licType };
                    }

                    throw new Exception(eSDBWrapperReg.errNumber.ToString() + ":" + eSDBWrapperReg.errDescription);
                }

                return new aaInfo() { feature = feature, un = un, licType = licType };

            }, "aaInfo", 30);

            return info;

        }

        /// <summary>
        /// Makes the next GetAaInfo call A1F34FD4 again instead of reading the cache.
        /// </summary>
        internal static void RemoveAaInfo()
        {
            WebCache.Remove<aaInfo>("aaInfo");
        }
    }


    /// <summary>
    /// Gives SharpZipLib the same stream on every GetSource call. The stream is neither copied nor
    /// disposed here, so the caller keeps ownership.
    /// </summary>
    public class MSDataSource : IStaticDataSource
    {
        private Stream Stream { get; set; }

        public MSDataSource(Stream ms)
        {
            this.Stream = ms;
        }
        public Stream GetSource()
        {
            return this.Stream;
        }
    }

}
