/*
 * Serves designer-side endpoints for stored queries, special queries, grid fill rules and Word
 * report templates, plus ordering and deleting calculation rules. Each action creates its own
 * repository, connects it with the session state, loads or builds an object, edits it, saves or
 * runs it, and reports repository errors through EchoError before returning an ApiResult. Designer
 * lists are checked against _GetAllDesigners, and the caller is added when they are in that list.
 * Reads of special queries and Word templates return full detail only to designers, a name-only
 * view to others, and the ACL to AuthAdmin users who are not designers. Deletes first pass an
 * operation-password check.
 */
using EsWeb.Models;
using Microsoft.AspNetCore.Http.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StackExchange.Redis;
using CLDBCommon;
using Fleck;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsWeb.Controllers
{
    public partial class ModuleController : BaseApiController
    {
        #region 查询 - 设计交给人员
        /// <summary>
        /// Stores a query's designers as two parallel comma-joined strings, ids and names. Input
        /// ids not in _GetAllDesigners are dropped, and the output follows allDesigners order: with
        /// designers {3,5,7}, input [7,99] and caller 5, the list becomes [7,99,5], then filters to
        /// "3,5,7"? no, to "5,7". A null list still yields the caller alone when they are a
        /// designer.
        /// </summary>
        public ApiResult SaveQryDesigners(int id, List<int> designers)
        {
            var allDesigners = this._GetAllDesigners();
            //默认加上自己
            if (designers == null) designers = new List<int>();
            // Adds the caller only when they are a known designer, so a non-designer caller is
            // never written into the list.
            if (!designers.Contains(this.UserId) && allDesigners.Where(t => t.Id == this.UserId).Count() > 0)
                designers.Add(this.UserId);
            //
            designers = allDesigners.Where(t => designers.Contains(t.Id)).Select(t => t.Id).ToList();
            var DesignerIds = string.Join(",", designers);
            // Every id here came from allDesigners, so FirstOrDefault finds an entry and its Name
            // lines up with the id string position by position.
            var DesignerNames = string.Join(",",
              designers.Select(t => allDesigners.Where(a => a.Id == t).FirstOrDefault().Name));
            //
            var _repo = new ESQryRepo();
            _repo.Connect(this.st, "", "");
            var qry = _repo.GetOne(id, true);
            if (qry == null) { EchoError(_repo); }
            // Both fields are overwritten together; an empty designer list stores two empty
            // strings.
            qry.DesignerIds = DesignerIds;
            qry.DesignerNames = DesignerNames;
            //
            if (!_repo.Save(ref qry)) EchoError(_repo);
            return base.Api();
        }
        #endregion
        #region 查询 - 设置自动计算
        /// <summary>
        /// Saves reminder settings and the run schedule for a stored query. Channel flags and their
        /// texts are set first, then the schedule is normalized so fields that don't apply to its
        /// cycle are cleared before it is stored.
        /// </summary>
        public ApiResult SaveQryRmd(int id, bool autoRmd, bool rmdByMail, bool rmdByIm, bool rmdBySm, string smSpec, string imSpec, string emailTitle, string emailBody,
            ESSchedule schedule)
        {
            var _repo = new ESQryRepo();
            _repo.Connect(this.st, "", "");
            var qry = _repo.GetOne(id, true);
            if (qry == null) { EchoError(_repo); }
            qry.AutoRmd = autoRmd;
            // Each channel is gated by autoRmd: autoRmd=false with rmdByMail=true gives
            // RmdByMail=false, so turning off auto reminders clears all three channels.
            qry.RmdByMail = autoRmd & rmdByMail;
            qry.RmdByIm = autoRmd & rmdByIm;
            qry.RmdBySm = autoRmd & rmdBySm;

            // Reads the flags just assigned above, so a disabled channel stores the conversion of
            // an empty string rather than the posted text; this ordering must stay after the flag
            // lines.
            qry.SmSpec = StdQryDesc2Spec(qry.RmdBySm ? smSpec : "", true, qry);
            qry.ImSpec = StdQryDesc2Spec(qry.RmdByIm ? imSpec : "", true, qry);
            qry.EmailTitle = StdQryDesc2Spec(qry.RmdByMail ? emailTitle : "", true, qry);
            qry.EmailBody = StdQryDesc2Spec(qry.RmdByMail ? emailBody : "", true, qry);
            //时间操作w
            if (schedule.Cycle != CESEnum_TimeUnit.eh_Week)
            {
                // The seven-character week mask only applies to weekly cycles, so any other cycle
                // resets it to all zeros.
                schedule.Wks = "0000000";
            }
            if (schedule.Cycle != CESEnum_TimeUnit.es_Month)
            {
                // The month list only applies to monthly cycles and is emptied otherwise.
                schedule.Months = "";
            }
            //调度器代码里是根据多次一天的务必优化1/天
            if(schedule.TimesOneDay == 1)
            {
                // With one run a day, the repeat step is forced to one day: TimesOneDay=1 with
                // Interval=30 and a minute unit becomes Interval=1, ValUnit=day.
                schedule.Interval = 1;
                schedule.ValUnit = (int)CESEnum_TimeUnit.ec_Day;
            }
            qry.Schedule = schedule;
            //
            if (!_repo.Save(ref qry)) EchoError(_repo);
            return base.Api();
        }
        #endregion

        #region 报表设计
        /// <summary>
        /// 获得所有数据集合与报表集合.
        /// </summary>
        /// <returns></returns>
        public ApiResult GetAllTmpTbs(bool qry = true, bool rewrite = false, bool map = false)
        {
            // Unlike the other actions, connects with thisConn.m_stateForBradeTix and lists tables
            // for that state's user id; the three flags are passed through unchanged to GetMenus.
            var _repo = new ESRtTableRepo();
            _repo.Connect(this.thisConn.m_stateForBradeTix, "", "");
            ESRtTables tts = _repo.GetAllForDesigner(this.thisConn.m_stateForBradeTix.loginInfo.userId, true);
            if (tts == null) EchoError(_repo);
            var menus = GetMenus(qry, rewrite, map);
            //
            return base.Api(new
            {
                tmpTbs = tts,
                menus = menus
            });
        }
        /// <summary>
        /// 该方法只用于设计器。
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSchedulDesc(ESSchedule sch)
        {
            // Describes a posted schedule without loading or saving anything, so the designer can
            // preview text for unsaved settings.
            return Api(new { desc = sch.Description() });
        }
        #endregion

        #region 查询设计
        /// <summary>
        /// 删除查询.
        /// </summary>
        public ApiResult DeleteQry(int id, string pwd)
        {
            // The password is checked against the setting selected by DelTmpNeedPwd; on failure
            // the call returns code -1 with resource R84325 or the fallback text, and nothing is
            // loaded or deleted.
            if (!CheckOpPwd(pwd, t => t.DelTmpNeedPwd))
                return base.Api(-1, Util.GetString(mRm, "R84325", "密码不正确。"));
            //
            var _repo = new ESQryRepo();
            _repo.Connect(this.st, "", "");
            // The query is loaded first and the loaded object is passed to Delete.
            var qry = _repo.GetOne(id, true);
            if (qry == null) { EchoError(_repo); }
            if (!_repo.Delete(qry)) { EchoError(_repo); }
            return Api();
        }
        //
        [Auth("AuthAdmin")]
        public ApiResult GetSmQry(int objId = 0)
        {
            var _repo = new ESSmCmdQryRepo();
            _repo.Connect(this.st, "", "");
            ESSmCmdQry a = null;
            if (objId == 0)
            {
                a = new ESSmCmdQry();
            }
            else
            {
                // Resolves objId through GetAll and takes the first match's Id; when nothing
                // matches, FirstOrDefault gives 0 and that is passed to GetOne.
                a = _repo.GetOne(_repo.GetAll(objId.ToString()).Select(t => t.Id).FirstOrDefault(), true);
            }
            if (a == null) { EchoError(_repo); }
            // 判断权限
            var isAdmin = objId == 0;
            if (a.DesignAcl.Exists(t => t.DesignerId == this.st.loginInfo.userId))
                isAdmin = true;
            // The global design-all list is a comma string compared as strings: "3,12," splits to
            // ["3","12"], so user 12 matches and user 1 does not.
            if (!isAdmin) isAdmin = this.GetDgnGlobalSafe().DesignAllUserIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(this.UserId.ToString());
            if (!isAdmin && !st.loginInfo.isAuthAdmin) return Api(new { name = a.Name });
            // AuthBy 0 marks a role entry and reads role name and id; any other value reads the
            // user fields.
            var auths = a.Acl.Select(aci => new
            {
                authBy = aci.AuthBy,
                prop = aci.AuthBy == 0 ? aci.RoleName : aci.UserName,
                deptScope = aci.DeptScope,
                deptIds = aci.DeptIds,
                deptNames = aci.DeptNames,
                id = aci.AuthId,
                propId = aci.AuthBy == 0 ? aci.RoleId : aci.UserId
            });
            if (!isAdmin)
            {
                return Api(new
                {
                    id = a.Id,
                    name = a.Name,
                    auths
                });
            }
            // QryParams, FillManner and JoinCond are stored as XML and are turned back into models
            // here so the designer gets structured data.
            return Api(new
            {
                name = a.Name,
                qry = new
                {
                    name = a.Name,
                    id = a.Id,
                    inputs = ExpParamModel.FromXml(a.QryParams),
                    ds = a.DataSrc,
                    filter = a.Filter,
                    result = a.RtnSyntax,
                    desc = a.RtnVars,
                    fills = SmQryFillMannerModel.FromXml(a.FillManner)
                },
                auths,
                //
                designers = this._GetAllDesigners().Select(t => new
                {
                    id = t.Id,
                    name = t.Name,
                    //
                    isCheck = a.DesignerIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Contains(t.Id.ToString()),
                    isReadOnly = t.Id == this.UserId
                }),
                us = LinkCondParam.FromXml(a.JoinCond)
            });
        }
        /// <summary>
        /// 在不保存的情况下，构造出一个ESSmCmdQry
        /// </summary>
        /// <returns></returns>
        private ESSmCmdQry FillSmQry(int id, string cmd, ExpParamModel inputs, string desc, string result, string ds, List<LinkCondParam> conds, string filter,
            SmQryFillMannerModel fills)
        {
            // Builds a special query in memory without saving: id 0 starts a new object, any other
            // id loads the stored one and overwrites its definition. SaveSmQry and ExecSmQry both
            // use it, so a test run sees the same object a save would store.
            var _repo = new ESSmCmdQryRepo();
            _repo.Connect(this.st, "", "");
            //
            ESSmCmdQry qry = id == 0 ? new ESSmCmdQry() : _repo.GetOne(id, true);
            if (qry == null) { EchoError(_repo); }
            // Line breaks are stripped from the name before it is stored.
            qry.Name = Util.ClearCrLf(cmd);
            qry.AppId = this.st.loginInfo.appId;
            // CmdType 0 marks special queries; grid fill rules saved below use 1.
            qry.CmdType = 0;
            qry.CmdDesc = desc;
            qry.QryParams = inputs.ToXml();
            qry.RtnSyntax = result;
            qry.DataSrc = ds;
            qry.JoinCond = LinkCondParam.ToXml(conds);
            qry.Filter = filter;
            qry.FillManner = fills.ToXml();
            // QryDesc and QrySpec are reset to empty on every build.
            qry.QryDesc = "";
            qry.QrySpec = "";
            return qry;
        }
        /// <summary>
        /// 保存特殊查询
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cmd">查询名称</param>
        /// <param name="inputs">查询参数</param>
        /// <param name="desc">查询的描述规则</param>
        /// <param name="result">返回值信息</param>
        /// <param name="ds">数据来源</param>
        /// <param name="conds">关联条件</param>
        /// <param name="filter">查询过滤</param>
        /// <param name="fills">查询值</param>
        /// <param name="auths">授权列表</param>
        /// <param name="designers">设计者</param>
        /// <param name="withAuth">保存设计授权</param>
        /// <returns></returns>
        public ApiResult SaveSmQry(int id, string cmd, ExpParamModel inputs, string desc, string result, string ds, List<LinkCondParam> conds, string filter,
            SmQryFillMannerModel fills, List<AuthModel> auths, List<int> designers, bool withAuth = false)
        {
            // Saves a special query and returns its ObjId. The ACL and designer ACL are replaced
            // only when withAuth is true; otherwise the lists loaded by FillSmQry are kept.
            var _repo = new ESSmCmdQryRepo();
            _repo.Connect(this.st, "", "");
            //
            ESSmCmdQry qry = FillSmQry(id, cmd, inputs, desc, result, ds, conds, filter, fills);
            if (withAuth)
            {
                // 授权设置
                qry.Acl.Clear();
                if (auths != null)
                    foreach (var auth in auths)
                    {
                        // AuthBy 0 fills the role fields and 1 fills the user fields; other values
                        // leave both empty. DeptScope is 1 only when DeptIds is non-empty:
                        // {AuthBy:1, Id:42, DeptIds:""} gives UserId 42, RoleId 0, DeptScope 0.
                        var aci = new cBOAci
                        {
                            AuthBy = auth.AuthBy,
                            RoleId = auth.AuthBy == 0 ? auth.Id : 0,
                            RoleName = auth.AuthBy == 0 ? auth.Name : "",
                            UserId = auth.AuthBy == 1 ? auth.Id : 0,
                            UserName = auth.AuthBy == 1 ? auth.Name : "",
                            DeptScope = string.IsNullOrEmpty(auth.DeptIds) ? 0 : 1,
                            DeptIds = auth.DeptIds,
                            DeptNames = auth.DeptNames
                        };
                        qry.Acl.Add(aci);
                    }
                //设计者设置
                qry.DesignAcl.Clear();
                var allDesigners = this._GetAllDesigners();
                //默认加上自己
                if (designers == null) designers = new List<int>();
                if (!designers.Contains(this.UserId) && allDesigners.Where(t => t.Id == this.UserId).Count() > 0)
                    designers.Add(this.UserId);
                //
                qry.DesignAcl.AddRange(allDesigners.Where(t => designers.Contains(t.Id)).Select(t => new cBODesignAci { DesignerId = t.Id, DesignerName = t.Name }));
            }
            // Runs after the withAuth block, so for a new query the caller's entry is appended to
            // whatever DesignAcl already holds.
            if (id == 0)
            {
                //设置自己为设计者
                qry.DesignAcl.Add(new cBODesignAci { DesignerId = this.st.loginInfo.userId, DesignerName = this.st.loginInfo.userName });
            }
            if (!_repo.Save(ref qry)) EchoError(_repo);
            // Save takes qry by ref, so ObjId is read from the object after saving.
            return Api(new { id = qry.ObjId });
        }
        /// <summary>
        /// 特殊查询授权保存
        /// </summary>
        /// <param name="id"></param>
        /// <param name="auths"></param>
        /// <param name="onlyDgn"></param>
        /// <param name="onlyAuth"></param>
        /// <returns></returns>
        [Auth("AuthAdmin")]
        public ApiResult SaveSmQryAuth(int id, List<AuthModel> auths, List<int> designers, bool onlyDgn = false, bool onlyAuth = false)
        {
            var _repo = new ESSmCmdQryRepo();
            _repo.Connect(this.st, "", "");
            //
            ESSmCmdQry qry = _repo.GetOne(id, true);
            if (qry == null) { EchoError(_repo); }
            if (onlyAuth)
            {
                // 授权设置
                qry.Acl.Clear();
                if (auths != null)
                    foreach (var auth in auths)
                    {
                        var aci = new cBOAci
                        {
                            AuthBy = auth.AuthBy,
                            RoleId = auth.AuthBy == 0 ? auth.Id : 0,
                            RoleName = auth.AuthBy == 0 ? auth.Name : "",
                            UserId = auth.AuthBy == 1 ? auth.Id : 0,
                            UserName = auth.AuthBy == 1 ? auth.Name : "",
                            DeptScope = string.IsNullOrEmpty(auth.DeptIds) ? 0 : 1,
                            DeptIds = auth.DeptIds,
                            DeptNames = auth.DeptNames
                        };
                        qry.Acl.Add(aci);
                    }
            }
            if (onlyDgn)
            {
                //设计者设置
                qry.DesignAcl.Clear();
                var allDesigners = this._GetAllDesigners();
                //默认加上自己
                if (designers == null) designers = new List<int>();
                if (!designers.Contains(this.UserId) && allDesigners.Where(t => t.Id == this.UserId).Count() > 0)
                    designers.Add(this.UserId);
                //
                qry.DesignAcl.AddRange(allDesigners.Where(t => designers.Contains(t.Id)).Select(t => new cBODesignAci { DesignerId = t.Id, DesignerName = t.Name }));
            }
            if (!_repo.Save(ref qry)) EchoError(_repo);
            return Api(new { id = qry.ObjId });
        }
        //
        public ApiResult GetSmQryParams(ExpParamModel ps)
        {
            // Round-trips the parameter model through its XML form; XmlDocument.LoadXml throws
            // XmlException if that text is not well-formed.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(ps.ToXml());
            return Api(new
            {
                xml = doc.DocumentElement
            });
        }
        //
        public ApiResult ExecSmQry(int id, string cmd, string input, ExpParamModel inputs, string desc, string result, string ds, List<LinkCondParam> conds,
            string filter,
            SmQryFillMannerModel fills)
        {
            // Runs a test of an unsaved definition built by FillSmQry against the posted input and
            // returns the RtnVars the run leaves on the object; no Save is called here.
            var _repo = new ESSmCmdQryRepo();
            _repo.Connect(this.st, "", "");
            //
            ESSmCmdQry qry = FillSmQry(id, cmd, inputs, desc, result, ds, conds, filter, fills);
            if (!_repo.Execute_Test(ref qry, input))
            {
                EchoError(_repo);
            }
            return Api(new
            {
                output = qry.RtnVars
            });
        }
        public ApiResult DeleteSmQry(int objId, string pwd)
        {
            // Uses the same password gate as DeleteQry, then deletes by objId without loading the
            // object first.
            if (!CheckOpPwd(pwd, t => t.DelTmpNeedPwd))
                return base.Api(-1, Util.GetString(mRm, "R84325", "密码不正确。"));
            //
            var _repo = new ESSmCmdQryRepo();
            _repo.Connect(this.st, "", "");
            if (!_repo.Delete(objId)) EchoError(_repo);
            return Api();
        }
        #endregion
        #region 报表网格填入规则
        /// <summary>
        /// 取得网格数据集结构、已经设置的填入方式
        /// </summary>
        /// <returns></returns>
        public ApiResult GetSmFill(string rtId)
        {
            //
            var td = this.GetTmpTblDef(rtId, true, false, false).data;
            // Declared dynamic so the Mixin result, a different shape, can be assigned back to it.
            dynamic result = new
            {
                tb = td
            };
            var _repo = new ESSmCmdFillRepo();
            _repo.Connect(this.st, "", "");
            var a = _repo.GetOne(CESEnum_KeyName.eKn_tableId, rtId, false);
            if (a != null)
            {
                //构造rowFldIds与colFldIds
                var rfs = new List<int>();
                // Spec holds '|'-separated segments; each keeps the text from its first comma on,
                // split into ints. "A,3,5|B,7" gives ",3,5" and ",7", so rfs is [3,5,7] and the
                // text before each first comma is dropped; int.Parse throws FormatException on
                // non-numeric items.
                a.Spec.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList()
                    .ForEach(t =>
                    {
                        t.Substring(t.IndexOf(","))
                            .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .ToList()
                            .ForEach(sit =>
                            {
                                rfs.Add(int.Parse(sit));
                            });
                    });
                // Without a stored rule, the response holds only tb.
                result = Util.Mixin(result, new
                {
                    fill = new
                    {
                        cmdId = a.CmdId,
                        name = a.CmdName,
                        sepaT = a.SepaSigT,
                        sepaR = a.SepaSigR,
                        sepaF = a.SepaSigF
                    },
                    rFs = rfs
                });
            }
            return base.Api((object)result);
        }
        /// <summary>
        /// 网格规则测试。
        /// </summary>
        /// <param name="rtId">表名</param>
        /// <param name="cmd">规则名</param>
        /// <param name="spec">规则内容</param>
        /// <param name="t">表间分隔号</param>
        /// <param name="r">行号间距符</param>
        /// <param name="f">字段间分隔号</param>
        /// <param name="input">xml</param>
        /// <returns></returns>
        public ApiResult TestSmFill(string rtId, string cmd, string spec, string t, string r, string f, string input)
        {
            // Tests an unsaved fill rule in two steps: parseXml2 turns the input XML into an
            // intermediate output, then parseStr2 turns that into the final text. The second step
            // runs only when the first succeeds, and err is null only when both succeed.
            var a = new ESSmCmd_Fill();
            a.RtId = rtId;
            a.CmdName = cmd;
            a.Spec = spec;
            a.SepaSigT = t;
            a.SepaSigR = r;
            a.SepaSigF = f;
            var _repo = new ESSmCmdFillRepo();
            _repo.Connect(this.st, "", "");

            string output = "";
            string outputText = "";
            bool ok = _repo.parseXml2(a, input, ref output);
            ok = ok && _repo.parseStr2(a, output, ref outputText);
            return Api(new
            {
                err = !ok ? _repo.ErrDescription : null,
                output = outputText
            });
        }

        public ApiResult DeleteSmFill(int cmdId)
        {
            var _repo = new ESSmCmdFillRepo();
            _repo.Connect(this.st, "", "");

            if (!_repo.Delete(cmdId)) EchoError(_repo);
            return base.Api();
        }

        public ApiResult SaveSmFill(int cmdId, string rtId, string cmd, string spec, string t, string r, string f)
        {
            var _repo = new ESSmCmdFillRepo();
            _repo.Connect(this.st, "", "");
            // cmdId 0 creates a rule for rtId; otherwise the stored rule is loaded by CmdId and
            // the posted rtId is not applied.
            var obj = cmdId != 0 ? _repo.GetOne(CESEnum_KeyName.eKn_CmdId, cmdId, false) : new ESSmCmd_Fill() { RtId = rtId };
            if (obj == null) EchoError(_repo);
            //
            if (obj.CmdName != cmd && (!_repo.CheckUnique(obj, cmd)))
                return base.Api(-1, "unique");

            obj.CmdName = cmd;
            obj.Spec = spec;
            obj.SepaSigT = t;
            obj.SepaSigR = r;
            obj.SepaSigF = f;

            obj.CmdType = 1;
            obj.AppId = this.st.loginInfo.appId;
            if (!_repo.Save(ref obj)) EchoError(_repo);
            return base.Api();
        }
        #endregion
        #region Word报表空制台
        /// <summary>
        /// Returns nothing when the connection's feature level is below 4. An empty rtId returns
        /// only domains and the class tree for creating a template; otherwise the template is
        /// loaded and permission tiers apply as in GetSmQry, with designers getting the full data.
        /// </summary>
        [Auth("AuthAdmin")]
        public ApiResult GetWordTmp(string rtId)
        {
            if (this.thisConn.feature < 4)
            {
                return Api();
            }
            var domains = this.GetDataDomains();
            var classes = MakeTmpClassesForTree(this.GetTmpClasses());
            //
            if (string.IsNullOrEmpty(rtId))
            {
                return Api(new
                {
                    domains = domains.Select(d => new { n = d.Name, v = d.Id }),
                    //
                    classes
                });
            }
            var _repo = new ESTmpWordRepo();
            _repo.Connect(this.st, "", "");
            // The template is looked up by rtId using the eKn_CmdId key.
            ESTmpWord wd = string.IsNullOrEmpty(rtId) ? new ESTmpWord() : _repo.GetOne(rtId, CESEnum_KeyName.eKn_CmdId, false);
            if (wd == null) { EchoError(_repo); }
            //
            var isAdmin = string.IsNullOrEmpty(rtId) ? true : false;
            if (wd.DesignAcl.Exists(t => t.DesignerId == this.st.loginInfo.userId))
                isAdmin = true;
            if (!isAdmin) isAdmin = this.GetDgnGlobalSafe().DesignAllUserIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(this.UserId.ToString());
            if (!isAdmin && !st.loginInfo.isAuthAdmin) return Api(new { name = wd.RtName });
            var auths = wd.Acl.Select(aci => new
            {
                id = aci.Id,
                authBy = aci.AuthBy,
                prop = aci.AuthBy == 0 ? aci.RoleName : aci.UserName,
                deptScope = aci.DeptScope,
                deptIds = aci.DeptIds,
                deptNames = aci.DeptNames,
                createWord = aci.CreateWord,
                isRd = aci.D
            });
            if (!isAdmin)
            {
                return Api(new
                {
                    name = wd.RtName,
                    auths
                });
            }

            //模板主数据
            var wdInfo = new
            {
                id = wd.RtId,
                no = wd.RtNo,
                name = wd.RtName,
                clsid = wd.ClassId,
                isMgr = wd.MailMerge,
                row = wd.MergeRow,
                col = wd.MergeCol,
                expExcel = wd.ExportFileType == CESEnum_ExportFileType.eWXW_Excel
                        || wd.ExportFileType == CESEnum_ExportFileType.eWXW_Both,
                expWord = wd.ExportFileType == CESEnum_ExportFileType.eWXW_Word
                        || wd.ExportFileType == CESEnum_ExportFileType.eWXW_Both,
                isLongTmp = wd.CustomSubTmp ? true : false,
                format = (int)wd.FileFormat,
                logoPath = Util.DynamicImgPath(wd.LogoPath)
            };
            //扩展描述信息
            var rtw = GetESRtTablesWord(rtId);
            var dbw = GetESDBTablesWord(rtId);
            var tbls = new List<WordTmpTblModel>();
            foreach (var tbl in dbw)
            {
                var tm = new WordTmpTblModel();
                tm.Id = tbl.Id;
                tm.Name = tbl.Name;
                var rtTbl = rtw.FirstOrDefault(o => o.DtId == tbl.Id);
                tm.RttId = rtTbl.Id;
                tm.Style = rtTbl.Style;
                // PartName always starts with an underscore: with RtName "Sales", "Sales_Detail"
                // gives "_Detail", and "Orders" gives "_Orders".
                tm.PartName = tbl.Name.StartsWith(wd.RtName + "_") ? tbl.Name.Substring(wd.RtName.Length) : "_" + tbl.Name;
                tm.Created = tbl.Created;
                foreach (var fld in tbl.Fields)
                {
                    var rtFld = rtTbl.Fields.FirstOrDefault(o => o.BaseFldId == fld.Id);
                    // The domain is matched by name against the field's DataType; without a match
                    // Type is 0.
                    var domain = domains.FirstOrDefault(d => d.Name == fld.DataType);
                    var fm = new WordTmpFldModel();
                    fm.Id = fld.Id;
                    fm.RtfId = rtFld.Id;
                    fm.Name = fld.Name;
                    fm.Type = domain != null ? domain.Id : 0;
                    fm.StdName = fld.StdName;
                    fm.StdType = fld.StdType;
                    fm.StdId = fld.StdId;
                    fm.Hidden = rtFld.Hidden;
                    fm.BaseType = fld.BaseType;
                    fm.ListFill = fld.ListFill;
                    // A stored XML data format is sent as camel-case JSON; a blank or whitespace
                    // format sends an empty string.
                    if (!string.IsNullOrWhiteSpace(rtFld.DataFormat))
                    {
                        var fmt = DataFmtParam.FromXmlString(rtFld.DataFormat, true);
                        fm.DataFormat = ConvertHelper.ToCamelJson(fmt);
                    }
                    else
                    {
                        fm.DataFormat = "";
                    }
                    fm.DFApplyToStdList = rtFld.DFApplyToStdList;
                    tm.Flds.Add(fm);
                }
                tbls.Add(tm);
            }
            //
            var result = new
            {
                //模板主数据与命名规则的配置
                wd = Util.Mixin(wdInfo, new
                {
                    createSpec = wd.NamingRule.CreateNamingRuleSpec,
                    renewSpec = wd.NamingRule.ReCreateNamingRuleSpec,
                    createRule = wd.NamingRule.DefaultNotice(CESEnum_TmpWordNamingRule.creatRule),
                    renewRule = wd.NamingRule.DefaultNotice(CESEnum_TmpWordNamingRule.renewRule)
                }),
                df = tbls,
                //数据域
                domains = domains.Select(d => new { n = d.Name, v = d.Id }),
                wp = wd.Params.Select(t => new
                {
                    id = t.ParamId,
                    name = t.ParamName,
                    type = t.ParamType,
                    stdId = t.StdId,
                    stdName = t.StdName,
                    multiLine = t.MultiLine,
                    desc = t.ParamDesc,
                    listFill = t.ListFill,
                    stdType = t.StdType
                }),
                //计算规则
                rules = GetRuleQryAll(rtId).Select(r => new { id = r.RuleId, name = r.RuleName, appOrder = r.AppOrder, remark = r.RuleRemark, ruleType = r.RuleType, op = r.Op }),
                //
                classes,
                auths,
                //
                designers = this._GetAllDesigners().Select(t => new
                {
                    id = t.Id,
                    name = t.Name,
                    //
                    isCheck = wd.DesignerIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Contains(t.Id.ToString()),
                    isReadOnly = t.Id == this.UserId
                })
            };
            return base.Api(result);
        }
        //保存规则排序
        public ApiResult SaveRulesOrd(List<string> ids)
        {
            // Renumbers AppOrder from 1 in list order: ["r9","r2"] gives r9=1 and r2=2. Each rule
            // is loaded and updated separately; an empty list changes nothing.
            var _repo = new cRuleQryRepo();
            _repo.Connect(this.st, "", "");
            int ao = 0;
            foreach (var id in ids)
            {
                var rule = _repo.GetOne(id);
                if (rule == null) EchoError(_repo);
                ao++;
                rule.AppOrder = ao;
                if (!_repo.Update(ref rule)) EchoError(_repo);
            }
            return Api();
        }
        //删除规则
        public ApiResult DeleteRules(List<string> ids)
        {
            // Deletes each listed rule by id in order; an empty list deletes nothing.
            var _repo = new cRuleQryRepo();
            _repo.Connect(this.st, "", "");
            foreach (var id in ids)
            {
                if (!_repo.Delete(id)) EchoError(_repo);
            }
            return Api();
        }
        #endregion
    }
}
