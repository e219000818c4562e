/*
 * Receives department master data posted as JSON and mirrors it into every account-set database
 * returned by the application repository, skipping those named in the MDMExceptDBs setting. For
 * each database, Sync loads the local departments and queues deletions. It then creates or renames
 * departments in a first pass over the request and links parents in a second pass. After that it
 * moves users out of departments being deleted, clears role and manager references to them,
 * deletes them and saves the whole department set. Failures from all databases are gathered into
 * one text that marks every item in the reply. The Test actions send requests to a running
 * instance through Call.
 */
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;


namespace EsWeb.Controllers
{

    // MDM部门控制器
    public class MDMDeptController : BaseApiController
    {
        // GET: api/MDMDept
        [HttpGet]
        public string Query()
        {
            return MakeOutputJson("GET");
        }

        // POST: api/MDMDept
        [HttpPost]
        [AllowAnonymous]
        public string Add()
        {
            // This action needs no login, so Sync builds its own connection through
            // GetConnBeforeLogin instead of relying on a logged-in session.
            return Sync();
        }

        // PUT: api/MDMDept
        [HttpPut]
        public string Update()
        {
            return MakeOutputJson("PUT");
        }

        // DELETE: api/MDMDept
        [HttpDelete]
        public string Delete()
        {
            return MakeOutputJson("DELETE");
        }

        private string Sync()
        {
            // Progress messages are appended here step by step; on failure the whole text is put
            // in front of the exception message, so the caller sees how far processing got.
            string logText = "";    // 记录日志

            // Stays null until parsing succeeds; the catch block checks it to decide whether the
            // request's esbInfo fields can be echoed back.
            MDMInputDept inObj = null;
            MDMOutput outObj = new MDMOutput();

            string reqBody = "";
            string resText;

            // Used only to report the elapsed seconds in the success log entry.
            DateTime startTime = DateTime.Now;

            try
            {

                Pubfunc.f_appItemToList("调用部门同步接口，开始解析请求报文...", ref logText);

                reqBody = Request.GetBody();

                // An empty body or the literal null yields null and is turned into an exception
                // below; malformed JSON throws directly, and both cases end in the catch block.
                inObj = JsonConvert.DeserializeObject<MDMInputDept>(reqBody);

                if (inObj == null)
                {
                    throw new Exception("请求报文解析失败");
                }

                Pubfunc.f_appItemToList("开始处理数据更新...", ref logText);

                // A missing level anywhere in this path raises a NullReferenceException, which the
                // catch block reports like any other failure.
                List<MDMDept> deptInfo = inObj.requestInfo.ESB.DATA.DATAINFOS.DATAINFO;

                // Only NOTDELNOGIVE equal to 1 turns deletion off; 0, a missing value or any other
                // number leaves local departments absent from the request open to deletion.
                bool canDel = (inObj.requestInfo.ESB.DATA.DATAINFOS.NOTDELNOGIVE != 1);   // 是否允许删除

                int count = deptInfo.Count;

                Pubfunc.f_appItemToList("需要处理的部门信息，共" + count.ToString() + "个...", ref logText);

                if (count > 0)
                {
                    Pubfunc.f_appItemToList("获取连接信息...", ref logText);

                    // One connection is built against ESSystem and later pointed at each
                    // account-set database in turn.
                    CESTypeConnState conn = GetConnBeforeLogin("", 0, "ESSystem");

                    Pubfunc.f_appItemToList("获取账套信息...", ref logText);

                    ESApplicationRepo appRepo = new ESApplicationRepo();
                    appRepo.Connect(conn);

                    // A null result means listing failed, and the repository's error text becomes
                    // the exception message.
                    cESApplications appInfo = appRepo.GetAll();

                    if (appInfo == null)
                    {
                        throw new Exception(appRepo.ErrDescription);
                    }

                    int i;
                    string no = "";
                    string pno = "";
                    string errText = "";
                    string errList = "";    // 各账套处理失败信息
                    MDMDept m;

                    // Lowercasing both this list and app.Db makes the match case-insensitive; for
                    // example, a setting of "Demo,Test" skips a database named "test".
                    string exceptDbs = Util.GetSetting("MDMExceptDBs", "").ToLower() ; // 例外账套

                    foreach (cESApplication app in appInfo)
                    {

                        if (!Pubfunc.f_itemExists(app.Db.ToLower(), exceptDbs,","))
                        {
                            Pubfunc.f_appItemToList("开始更新[" + app.Db + "]数据库...", ref logText);

                            // The database name and appId are set for each account set before any
                            // accessor or repository is created, so every object below works
                            // against the current database.
                            CESTypeConnState conn1 = conn;
                            conn1.db = app.Db;
                            conn1.loginInfo.appId = app.AppId;

                            IDBAccessor dba = DBHelper.CreateDba(conn1);

                            ESDeptRepo repo = new ESDeptRepo();
                            repo.Connect(conn1);

                            // The loaded collection is keyed by department number, which is what
                            // ContainsKey and Item look up throughout both passes.
                            ESDepts depts = repo.GetList(-1);

                            ESUserRepo userRepo = new ESUserRepo();
                            userRepo.Connect(conn1);

                            ESDepts delDepts = new ESDepts();

                            if (canDel)  //可以删除，则看本地哪些部门未在请求报文中，都加入删除列表
                            {
                                foreach (ESDept d in depts)
                                {
                                    // _root and _out are always kept. Any other local department
                                    // whose number matches no DESC1 in the request is queued for
                                    // deletion.
                                    if (d.No != "_root" && d.No != "_out" && !deptInfo.Exists(o => o.DESC1 == d.No))
                                    {
                                        delDepts.Add(d);
                                    }
                                }
                            }



                            //先处理撤销标记和部门名称，上级部门待全部部门就位后再处理
                            for (i = 0; i < count; i++)
                            {
                                m = deptInfo[i];
                                no = m.DESC1;

                                // An empty DESC12 counts as revoked, the same as "true" in any
                                // letter case. The ContainsKey check on delDepts keeps a
                                // department from being queued twice when it was already queued
                                // above.
                                if (string.IsNullOrEmpty(m.DESC12) || m.DESC12.ToLower() == "true")  //已撤销
                                {
                                    if (depts.ContainsKey(no) && !delDepts.ContainsKey(no))  //如果存在，并且不是待删除部门
                                    {
                                        delDepts.Add(depts.Item(no)); //加入删除列表
                                    }
                                }
                                else //未撤销
                                {
                                    // Entries without a name are neither created nor renamed, and
                                    // the second pass skips them as well.
                                    if (!string.IsNullOrEmpty(m.DESC3)) //有名称
                                    {

                                        ESDept d;
                                        if (depts.ContainsKey(no))
                                        {
                                            d = depts.Item(no);
                                        }
                                        else
                                        {
                                            // A new department gets its id here, before anything
                                            // is saved, so the second pass can use that id as a
                                            // parent id; it is written to the database with the
                                            // bulk save at the end.
                                            d = new ESDept()
                                            {
                                                Id = dba.GetSysId(CESEnum_SysId.ES_Depts) //新生成id，待后面保存到数据库中
                                            ,
                                                No = no
                                            };
                                            // Adding the new department to the map in this first
                                            // pass is what allows a child listed earlier in the
                                            // request to find a parent listed later. For example,
                                            // "1_1" before "1" still resolves in the second pass.
                                            depts.Add(no, d);    //待后续
                                        }
                                        d.Name = m.DESC3;
                                    }
                                }
                            }
                            //处理未撤销部门的上级部门
                            for (i = 0; i < count; i++)
                            {
                                m = deptInfo[i];
                                no = m.DESC1;
                                // This test is the exact opposite of the revoked test in the first
                                // pass, so each entry is handled by exactly one of the two
                                // branches.
                                if (!string.IsNullOrEmpty(m.DESC12) && m.DESC12.ToLower() != "true") //未撤销
                                {
                                    if (!string.IsNullOrEmpty(m.DESC3)) //有名称
                                    {
                                        if (depts.ContainsKey(no))
                                        {
                                            ESDept d = depts.Item(no);
                                            // The parent code comes from DESC7, DESC8 or DESC9,
                                            // depending on DESC11.
                                            pno = FindSuperNo(m);
                                            if (!string.IsNullOrEmpty(pno) && depts.ContainsKey(pno))
                                            {
                                                ESDept pd = depts.Item(pno);
                                                if (pd != null)
                                                {
                                                    d.SuperId = pd.Id;
                                                }
                                            }
                                            // With no parent code, the department is reset under
                                            // _root even if it had a parent before, and it is
                                            // saved at once. If a parent code was given but no
                                            // department with that code exists, only a department
                                            // that still has no parent is placed under _root, and
                                            // it is saved later with the rest.
                                            if (d.SuperId == 0 || string.IsNullOrEmpty(pno))
                                            {
                                                // This assumes every account set has a department
                                                // numbered _root; without it, Item would fail and
                                                // the whole request would end in the catch block.
                                                d.SuperId = depts.Item("_root").Id;  //如果还未取到，则放置在根结点下
                                                if (string.IsNullOrEmpty(pno))
                                                {
                                                    repo.Save(d);
                                                }

                                            }

                                        }
                                    }
                                }
                            }


                            string delNos = ""; //待删除的部门号
                            string delIds = "";

                            if (delDepts.Count > 0)
                            {
                                // Sorting by Level in descending order puts deeper departments
                                // first; levels 1, 3, 2 become 3, 2, 1 in delNos and delIds.
                                delDepts.Sort(delegate (ESDept m1, ESDept m2) { return m2.Level.CompareTo(m1.Level); });

                                delNos = string.Join(",", delDepts.Select(o => o.No));

                                delIds = string.Join(",", delDepts.Select(o => o.Id));
                            }



                            //处理删除的部门对应的人员：转移到根结点（打包部门）下
                            if (!string.IsNullOrEmpty(delNos))
                            {
                                // Users are fetched by department id, moved under _root and
                                // committed before any references or departments are removed.
                                ESUsers users = userRepo.GetAllInDepts(delIds);

                                foreach (ESUser u in users)
                                {
                                    ESUser user = u;
                                    user.DeptId = depts.Item("_root").Id;
                                    userRepo.Save(ref user);
                                }
                                dba.CommitTrans();

                                //注：删除部门前，须清除角色及ES_UserMgr中对部门的引用，由dba直接执行SQL语句
                                string sql = "update ES_Role set SuperDeptId=0, SuperDeptType=0 where SuperDeptId in (" + delIds + ")";
                                cESParams Param = new cESParams();
                                dba.ExecSql(ref sql, Param, "", false, 1, 0);
                                dba.CommitTrans();

                                sql = "update ES_UserMgr set MgrType=0,RoleId=0,DeptId=0 where DeptId in (" + delIds + ")";
                                Param = new cESParams();
                                dba.ExecSql(ref sql, Param, "", false, 1, 0);
                                dba.CommitTrans();

                                // A failed delete is recorded and processing continues, so the
                                // save below still runs for this database and the loop moves on to
                                // the next one.
                                if (!repo.Delete_n(delNos, ref errText))
                                {
                                    Pubfunc.f_appItemToList("在账套[" + app.Db + "]中处理删除失败:" + repo.ErrDescription, ref errList, ",");
                                }
                            }
                            //将部门同步到数据库中
                            if (!repo.Save(depts)) //err
                            {
                                Pubfunc.f_appItemToList("在账套[" + app.Db + "]中处理失败:" + repo.ErrDescription, ref errList, ",");
                            }

                        }

                    }

                    // Every request item gets the same status. If any database recorded an error,
                    // all items report SYNSTATUS "1" with the combined error text; for example,
                    // five items and one failing database give five failures.
                    for (i = 0; i < count; i++)
                    {
                        m = deptInfo[i];

                        ResInfo r = new ResInfo
                        {
                            CODE = m.CODE
                        ,   UUID = m.UUID
                        };

                        if (!string.IsNullOrEmpty(errList))
                        {
                            r.SYNSTATUS = "1";
                            r.SYNRESULT = errList;
                        }
                        else
                        {
                            r.SYNSTATUS = "0";
                            r.SYNRESULT = "成功";
                        }
                        outObj.resultInfo.ESB.DATA.DATAINFOS.DATAINFO.Add(r);
                    }
                    outObj.resultInfo.ESB.RESULT = !string.IsNullOrEmpty(errList) ? "E" : "S";
                    outObj.resultInfo.ESB.DESC = !string.IsNullOrEmpty(errList) ? "处理失败" : "处理成功";

                    // PUUID is echoed back so the caller can match the reply to its batch.
                    outObj.resultInfo.ESB.DATA.DATAINFOS.PUUID = inObj.requestInfo.ESB.DATA.DATAINFOS.PUUID;
                }
                else
                {
                    // An empty department list is reported as an error through the catch block,
                    // not as a successful no-op.
                    throw new Exception("请求报文中没有部门可供更新");
                }
            }
            catch (Exception ex)
            {
                // When parsing failed, inObj is null and the reply keeps the default esbInfo
                // values for instId, target and requestTime.
                if (inObj != null)
                {
                    outObj.esbInfo.instId = inObj.esbInfo.instId;
                    outObj.esbInfo.target = inObj.esbInfo.target;
                    outObj.esbInfo.requestTime = inObj.esbInfo.requestTime;
                }
                outObj.esbInfo.returnStatus = "E";
                outObj.esbInfo.returnCode = "A00002";
                // Putting logText in front of the message shows the last step reached before the
                // failure.
                outObj.esbInfo.returnMsg = logText + ex.Message;
                outObj.esbInfo.responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                outObj.resultInfo.ESB.RESULT = "E";
                outObj.resultInfo.ESB.DESC = logText + ex.Message;

                resText = JsonConvert.SerializeObject(outObj);

                StateManager.log.log("----------调用MDMDept/Update失败----------，参数："+ reqBody +"返回结果：" + resText);

                return resText;
            }


            // This point is reached only when at least one department was processed, because an
            // empty list throws above.
            outObj.esbInfo.instId = inObj.esbInfo.instId; //须与请求报文中一致
            outObj.esbInfo.returnStatus = "S";
            outObj.esbInfo.returnCode = "";
            outObj.esbInfo.returnMsg = "处理成功";
            outObj.esbInfo.target = inObj.esbInfo.target;   
            outObj.esbInfo.requestTime = inObj.esbInfo.requestTime;
            outObj.esbInfo.responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

            resText = JsonConvert.SerializeObject(outObj);

            TimeSpan runSpan = DateTime.Now - startTime;

            // The success log holds the raw request body and the full reply, together with the
            // elapsed seconds measured from startTime.
            StateManager.log.log("----------调用MDMDept/Update成功，共用时" + runSpan.TotalSeconds.ToString() + "秒----------，参数："+ reqBody+"返回结果：" + resText);

            return resText;
        }

        //查找与传入父级编号(superNo)和名称（name）相同的部门
        private ESDept GetBySuperAndName(ESDepts depts, string superNo, string name)
        {
            foreach (ESDept d in depts)
            {
                if (d.SuperNo == superNo && d.Name == name)
                    return d;
            }
            return null;
        }

        //获取上级部门代码

        private string FindSuperNo(MDMDept d)
        {
            string ret;
            // DESC11 selects which field holds the parent code: "1" selects DESC7, "2" selects
            // DESC8 and "3" selects DESC9. Any other value, including an empty one, means no
            // parent. For example, DESC11 "2" with DESC8 "1" gives parent "1".
            if (d.DESC11 == "1")
            {
                ret = d.DESC7;
            }
            else if (d.DESC11 == "2")
            {
                ret = d.DESC8;
            }
            else if (d.DESC11 == "3")
            {
                ret = d.DESC9;
            }
            else
            {
                ret = "";
            }
            return ret;
        }


        private string MakeOutputJson(string type)
        {
            MDMOutput outObj = new MDMOutput();

            try
            {


                throw new Exception(type + "方法暂未实现。");

            }
            catch (Exception ex)
            {
                outObj.esbInfo.returnStatus = "E";
                outObj.esbInfo.returnCode = "A00002";
                outObj.esbInfo.returnMsg = ex.Message;
                outObj.esbInfo.responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                outObj.resultInfo.ESB.RESULT = "E";
                outObj.resultInfo.ESB.DESC = ex.Message;
            }

            return JsonConvert.SerializeObject(outObj);
        }

        // 测试
        [HttpGet]
        public string TestPost()
        {
            string url = "http://localhost:8080/api/MDMDept/add";

            // Sends the sample request built by MakeInputJson as a POST and returns the raw reply
            // text.
            return Call(url, MakeInputJson(), "POST");
        }

        [HttpGet]
        public string TestPut()
        {
            return Call("http://localhost:51747/MDMDept", MakeInputJson(), "PUT");
        }

        [HttpGet]
        public string TestDelete()
        {
            return Call("http://localhost:51747/MDMDept", "", "DELETE");
        }

        [HttpGet]
        public string TestGet()
        {
            return Call("http://localhost:51747/MDMDept","", "GET");
        }


        /// <summary>
        /// Sends json with the given method, upper-cased, and returns the response body read as
        /// UTF-8. Any exception comes back as a string starting with "error:", which includes the
        /// WebException that GetResponse raises for non-success status codes.
        /// </summary>
        private string Call(string url, string json, string type = "post")
        {
            try
            {
                string strResult;

                Encoding encoding = Encoding.UTF8;//创建编码对象

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

                webRequest.Accept = "text/html,application/xhtml+xml,*/*";
                webRequest.ContentType = "application/json";
                webRequest.Method = type.ToUpper().ToString();

                byte[] buffer = encoding.GetBytes(json);

                // A body is written only for methods other than GET; for DELETE, the empty json
                // still gives a ContentLength of 0.
                if (type.ToUpper() != "GET")
                {
                    webRequest.ContentLength = buffer.Length;
                    webRequest.GetRequestStream().Write(buffer, 0, buffer.Length);
                }

                using (var reader = new System.IO.StreamReader(((HttpWebResponse)webRequest.GetResponse()).GetResponseStream(), Encoding.UTF8))
                {
                    strResult = reader.ReadToEnd();
                }

                return strResult;
            }
            catch (Exception ex)
            {
                return "error:" + ex.Message;
            }

        }
        //生成入参Json数据，用于调试
        private string MakeInputJson()
        {
            // Each sample entry sets DESC1 as the department number, DESC3 as the name, DESC7 to
            // DESC9 as candidate parent codes, DESC11 as the selector and DESC12 as the revoked
            // flag, which are the fields Sync and FindSuperNo read.
            MDMDept m1 = new MDMDept()
            {
                CODE = "code1"
,
                DESC1 = "1"
,
                DESC3 = "1a"
                ,
                DESC7 = "05" //上级公司
,
                DESC8 = ""
,
                DESC9 = "07" //上级部门  
,
                DESC11 = ""
,
                DESC12 = "false"
            };

            MDMDept m2 = new MDMDept()
            {
                CODE = "code2"
,
                DESC1 = "1_1"
,
                DESC3 = "1_1a"
,
                DESC7 = ""
,
                DESC8 = "1"
,
                DESC9 = ""
,
                DESC11 = "2"
,
                DESC12 = "false"
            };


            MDMDept m3 = new MDMDept()
            {
                CODE = "code3"
,
                DESC1 = "2_2"
,
                DESC3 = "2_2"
,
                DESC7 = ""
,
                DESC8 = "部门编号3"
,
                DESC9 = ""
,
                DESC11 = ""
,
                DESC12 = "false"
            };


            MDMDept m4 = new MDMDept()
            {
                CODE = "code4"
,
                DESC1 = "3"
,
                DESC3 = "3a"
,
                DESC7 = "05"
,
                DESC8 = "部门编号3"
,
                DESC9 = "07"
,
                DESC11 = ""
,
                DESC12 = "true"
           };

            MDMDept m5 = new MDMDept()
            {
                CODE = "code4"
,
                DESC1 = "5"
,
                DESC3 = "5a"
,
                DESC7 = "05"
,
                DESC8 = "1"
,
                DESC9 = "07"
,
                DESC11 = "2"
,
                DESC12 = "false"
            };


            MDMInputDept inObj = new MDMInputDept()
            {
                esbInfo =
                                    {
                                        instId = "s2345"
                                  ,
                                        requestTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                  ,
                                        target = "mdm_ry_to_Excel服务器"
                                    }
  ,
                requestInfo =
                                    {
                                        ESB =
                                        {

                                            DATA =
                                            {
                                              DATAINFOS =
                                                                {
                                                                    PUUID = "PUUID1"
                                                               ,
                                                                    SYNCODE = "SYNCODE1"
                                                               ,
                                                                    NOTDELNOGIVE = 0
                                                               ,
                                                                    DATAINFO  =  { m1, m2,m3,m4,m5}
                                                              }
                                            }
                                        }
                                    }
            };
            string json;
            json = JsonConvert.SerializeObject(inObj);


            // The text returned to the caller is this hand-written JSON, in the same nested layout
            // that Sync expects: esbInfo, then requestInfo, ESB, DATA, DATAINFOS and a DATAINFO
            // array. Its two entries share DESC11 "2" and differ in DESC12, so one takes the
            // rename and parent path and the other the revoke path.
            string s = "";
            s += "{\"esbInfo\":{\"requestTime\":\"2022-07-12 14:41:09:632\",\"instId\":\"\",\"attr2\":\"\",\"attr1\":\"\",\"attr3\":\"\",\"target\":\"mdm_zzjg_to_ExcelServer\"}," +
"\"requestInfo\":{\"ESB\":{\"DATA\":{\"DATAINFOS\":{\"PUUID\":\"4C6CE7E2D84F441295C868B2AA6AF9F5\",\"DATAINFO\":[" +
"{\"DESC18\":\"科室\",\"DESC19\":\"物流规划与物流控制\",\"DESC14\":\"上海\",\"DESC15\":\"805\",\"DESC16\":\"149\",\"DESC17\":\"B\",\"DESC10\":\"3\",\"DESC11\":\"2\",\"DESC12\":\"false\",\"DESC13\":\"2021-09-15 12:00:00\",\"CODE\":\"11779\",\"DESC9\":\"149\",\"DESC7\":\"149\",\"DESC8\":\"149\",\"DESC5\":\"4\",\"DESC6\":\"10846\",\"DESC3\":\"DL3\",\"UUID\":\"2194E5E80ECD4E10862DCEB5B1797C06\",\"DESC4\":\"1\",\"DESC1\":\"909\",\"DESC2\":\"0554\"}," +
"{\"DESC18\":\"科室\",\"DESC19\":\"物流规划与流程改进\",\"DESC14\":\"上海\",\"DESC15\":\"149\",\"DESC16\":\"149\",\"DESC17\":\"B\",\"DESC10\":\"3\",\"DESC11\":\"2\",\"DESC12\":\"true\",\"DESC13\":\"2019-10-30 12:00:00\",\"CODE\":\"11382\",\"DESC9\":\"149\",\"DESC7\":\"149\",\"DESC8\":\"149\",\"DESC5\":\"4\",\"DESC6\":\"6874\",\"DESC3\":\"DL3\",\"UUID\":\"A0F2EAF5B95040898C19142508DBCD1F\",\"DESC4\":\"1\",\"DESC1\":\"554\",\"DESC2\":\"0554\"}]" +
",\"SYNCODE\":\"mdm_zzjg_to_ExcelServer\"}}}}}";

            return s;

        }

    }


}
