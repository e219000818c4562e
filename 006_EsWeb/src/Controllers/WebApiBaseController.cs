using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using CLDBCommon;
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.WebService;
using Microsoft.AspNetCore.Authorization;
using Task = System.Threading.Tasks.Task;

namespace EsWeb.Controllers
{
    #region DTO

    public class RequestReportData
    {
        public string rtName;
        public List<_cond> cond;
        public string outerFields;
        public string orderBy;
        public int pageSize;
        public int pageNo;
    }

    public class _cond
    {
        public string dtName;
        public string fldName;
        public string value;
        public string value1;
        public string op;
        public int filterData;
    }

    public class RequestNewCase
    {
        public string rtName;
        public int fillerType;
        public string filler;
        public int wfOption;
        public string wftName;
        public List<_record> records = new List<_record>();
    }

    public class RequestDeleteCase
    {
        public string rtName;
        //删除case所附属的文档，可通过rtnmae+rcids或者cond方式，两个不可混用
        public string rcIds;
        public List<_cond> cond;
    }

    public class RequestUpdateCase
    {
        public string rtName;
        public List<_record> records = new List<_record>();
    }

    public class RequestLoginName
    {
        public string loginName;
    }

    public class RequestTodoQuery : RequestLoginName
    {
        public string outerFields;
        public string orderBy;
        public List<_cond> cond;

        public class _cond
        {
            public string name;
            public string value;
            public string value1;
            public string op;
        }
    }

    public class RequestNewCaseXl
    {
        public string rtName;
        public string file;
        public ExcelType type;
        public List<RequestNewCaseXlAttr> attrs;
    }

    public class RequestNewCaseXlAttr
    {
        public string dtName;
        public string fldName;
        public string fileName;
        public int rn;
        public string file;
        public string picLinkNo;
    }

    public class RequestUserInfo
    {
        public string userLogin;
        public string userName;
        public string mobilePhone;
        public string email;
        public Dictionary<string, string> attrs;
    }

    public class RequestQryData
    {
        public string qryName;
        public List<CESType_ESQryCond> cond;
        public string outerFields;
        public string orderBy;
        public int pageSize;
        public int pageNo;
    }

    public class RequestAccountVerify
    {
        public string loginName;
        public string pw;
    }

    //返回基类
    public class ResponeBase
    {
        public int errcode;
        public string errmsg;
        /// <summary>
        /// 当errcode=0时，此字段有值
        /// </summary>
        public string hint;

        public ResponeBase()
        {
        }
        public ResponeBase(string errmsg)
        {
            errcode = 999;
            this.errmsg = errmsg;
            hint = Pubfunc.GetHint();
        }
        public ResponeBase(int errcode, string errmsg)
        {
            this.errcode = errcode;
            this.errmsg = errmsg;
            hint = Pubfunc.GetHint();
        }
    }

    //Token
    public class ResponeToken : ResponeBase
    {
        public string access_token;
        /// <summary>
        /// 秒
        /// </summary>
        public int expires_in;

        public ResponeToken()
        {
        }
        public ResponeToken(int errcode, string errmsg, string access_token = "")
        {
            this.errcode = errcode;
            this.errmsg = errmsg;
            hint = Pubfunc.GetHint();
            this.access_token = access_token;
            expires_in = 7200;
        }
    }

    public class ResponeReportData : ResponeBase
    {
        public int pageNo;
        public int total;
        public List<_record> records = new List<_record>();

        public ResponeReportData(int errcode, string errmsg)
        {
            this.errcode = errcode;
            this.errmsg = errmsg;
            this.hint = Pubfunc.GetHint();
        }
    }

    public class _record
    {
        public string rcId;
        public List<_dt> dts = new List<_dt>();
    }

    public class _dt
    {
        public string dtName;
        public List<_data> datas = new List<_data>();
    }

    public class _data
    {
        public List<_fld> flds = new List<_fld>();
    }

    public class _fld
    {
        public string fldName;
        public string value;
        public int fldType;
        public string fileName;
        public string picLinkNo;
    }

    //万能
    public class ResponeAny<T> : ResponeBase
    {
        public T data;
        public ResponeAny(int errcode = 0, string errmsg = "") : base(errcode, errmsg)
        {
        }
    }

    public class ResponeSucc : ResponeBase
    {
        public ResponeSucc() : base(0, "ok")
        {
        }
    }

    public class ResponeQryData : ResponeBase
    {
        public int pageNo;
        public int total;
        public List<_record> records = new List<_record>();

        public ResponeQryData(int errcode, string errmsg)
        {
            this.errcode = errcode;
            this.errmsg = errmsg;
            this.hint = Pubfunc.GetHint();
        }

        //---
        public class _record
        {
            public List<_dt> dts = new List<_dt>();
        }

        public class _dt
        {
            public string dtName;
            public List<_data> datas = new List<_data>();
        }

        public class _data
        {
            public List<_fld> flds = new List<_fld>();
        }

        public class _fld
        {
            public string fldName;
            public string value;
            public int fldType;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string fileName;
        }
    }

    public class ResponeAccountVerify : ResponeBase
    {
        public int userId;

        public ResponeAccountVerify(int errcode = 0, string errmsg = "ok") : base(errcode, errmsg)
        {
        }
    }

    #endregion DTO

    /// <summary>
    /// 要先确保Db2RootFolder设置正确
    /// </summary>
    [AllowAnonymous]
    public class WebApiBaseController : Controller
    {
        public static Dictionary<int, string> errCodeDic = new Dictionary<int, string>()
        {
            { 0, "ok" },
            { 100, Util.GetString(Resources.res.ResourceManager, "R84708", "时间戳无效或已过期") },
            { 101, Util.GetString(Resources.res.ResourceManager, "R84709", "AppKey不存在") },
            { 102, Util.GetString(Resources.res.ResourceManager, "R84710", "WebApi未启用") },
            { 103, Util.GetString(Resources.res.ResourceManager, "R84711", "Sign签名错误") },
            { 104, Util.GetString(Resources.res.ResourceManager, "R84712", "接口调用频繁，请稍后再试") },
            { 105, Util.GetString(Resources.res.ResourceManager, "R84713", "access_token无效或已过期") },
            { 106, Util.GetString(Resources.res.ResourceManager, "R84714", "必填参数未指定或无效") },
            { 107, Util.GetString(Resources.res.ResourceManager, "R84715", "此模板禁止访问") },
            { 108, Util.GetString(Resources.res.ResourceManager, "R84716", "pageSize的取值范围是1~100") },
            { 109, Util.GetString(Resources.res.ResourceManager, "R84717", "模板不存在") },
            { 110, Util.GetString(Resources.res.ResourceManager, "R84729", "未找到符合条件的表单") },
            { 111, Util.GetString(Resources.res.ResourceManager, "R84733", "自定义查询不存在") },
            { 112, Util.GetString(Resources.res.ResourceManager, "R84734", "此自定义查询禁止访问") },
            { 999, Util.GetString(Resources.res.ResourceManager, "R84735", "其他错误") }
        };

        protected const string cstParamOp = "=,>,<,>=,<=,<>,like,between";
        private CESTypeConnState m_oStaticConn;
        private ESWebApiSettingRepo m_oApiSettingRepo;
        private ESWebApiRequestLogRepo m_oRequestLogRepo;
        protected ESWebApiSetting m_oApiSetting;

        protected CESTypeConnState st
        {
            get
            {
                return m_oStaticConn;
            }
        }

        protected bool connect(string appKey)
        {
            if (string.IsNullOrEmpty(appKey))
            {
                return false;
            }
            string tDB = StateManager.GetWebApiDB(appKey);
            if (string.IsNullOrEmpty(tDB))
            {
                return false;
            }
            m_oStaticConn = StateManager.StaticConn;
            m_oStaticConn.db = tDB;
            m_oStaticConn.webLocalDBKey = Guid.NewGuid().ToString();
            m_oApiSettingRepo = new ESWebApiSettingRepo();
            m_oApiSettingRepo.Connect(m_oStaticConn);
            m_oApiSetting = m_oApiSettingRepo.GetOne(appKey);

            m_oRequestLogRepo = new ESWebApiRequestLogRepo();
            m_oRequestLogRepo.Connect(m_oStaticConn);
            return true;
        }

        protected string UpdateToken(string appKey, string token, DateTime expDate)
        {
            if (!m_oApiSettingRepo.UpdateToken(appKey, token, expDate))
            {
                return m_oApiSettingRepo.ErrDescription;
            }
            return "";
        }

        protected bool AllowCall(int objId)
        {
            return Pubfunc.ItemExists(objId.ToString(), m_oApiSetting.AllowObjIds, ",");
        }
        
        protected string GetHeader(string key)
        {
            string value = "";
            Request.Headers.Count(item =>
            {
                if (item.Key == key)
                {
                    value = item.Value.ToArray()[0];
                }
                return true;
            });
            return value;
        }

        /// <summary>
        /// 添加调用记录
        /// </summary>
        /// <param name="res"></param>
        /// <param name="action"></param>
        protected void AddRequestLog(ResponeBase res, CESEnum_WebApiAction action)
        {
            if (m_oRequestLogRepo == null)
            {
                return;
            }
            string ip = Request.HttpContext.Connection.RemoteIpAddress?.ToString();
            if (Request.Headers.ContainsKey("X-Forwarded-For"))
            {
                ip = Request.Headers["X-Forwarded-For"].FirstOrDefault();
            }

            if (ip == "127.0.0.1" || ip == "::1")
            {
                ip = string.Join("|", Dns.GetHostEntry(Environment.MachineName).AddressList
                    .Where(t => t.IsIPv6LinkLocal == false)
                    .Select(t => t.ToString()).ToArray());
            }
            DateTime now = DateTime.Now;
            m_oRequestLogRepo.AddLog(res.hint, res.errcode, res.errmsg, action, now, m_oApiSetting.AppKey, ip);
        }

        protected ResponeBase ValidForGetToken(string appKey, string timestamp, string sign)
        {
            if (!connect(appKey))
            {
                return new ResponeBase(101, errCodeDic[101]);
            }
            if (!Valid_Timestamp(timestamp))
            {
                return new ResponeBase(100, errCodeDic[100]);
            }

            if (!m_oApiSetting.Enable)
            {
                return new ResponeBase(102, errCodeDic[102]);
            }

            string tSign = Pubfunc.MD5_Str(m_oApiSetting.AppKey + timestamp + m_oApiSetting.AppSecret);
            if (sign.ToUpper() != tSign)
            {
                return new ResponeBase(103, errCodeDic[103]);
            }

            //说明并发量过大，多次调用操作
            DateTime fr = DateTime.Now;
            if (m_oRequestLogRepo.GetLogCnt(m_oApiSetting.AppKey, CESEnum_WebApiAction.GetToken, fr.AddHours(-2), fr) > 100)
            {
                return new ResponeBase(104, errCodeDic[104]);
            }
            return new ResponeBase(0, errCodeDic[0]);
        }

        private bool Valid_Timestamp(string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp) || timestamp.Length != 10)
            {
                return false;
            }
            long seconds = ConvertHelper.ToInt64(timestamp);
            if (seconds == 0)
            {
                return false;
            }
            DateTime now = DateTime.Now;
            DateTimeOffset time = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            DateTimeOffset epoch = time.AddSeconds(seconds);
            DateTime reqTime = epoch.LocalDateTime;
            TimeSpan ts = now.Subtract(reqTime);
            if (ts.TotalMinutes >= 10)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 验证有效性
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected ResponeBase ValidCommon(HttpRequest request, string actionName)
        {
            //header
            string tAppKey = request.GetHeader("AppKey");
            string access_token = request.GetHeader("ESServer_access_token");
            string timestamp = request.GetHeader("Timestamp");
            string sign = request.GetHeader("Sign");

            if (!connect(tAppKey))
            {
                return new ResponeBase(101, errCodeDic[101]);
            }
            if (!Valid_Timestamp(timestamp))
            {
                return new ResponeBase(100, errCodeDic[100]);
            }

            if (!m_oApiSetting.Enable)
            {
                return new ResponeBase(102, errCodeDic[102]);
            }
            if (!m_oApiSetting.Names.ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(actionName.ToLower()))
            {
                return new ResponeBase(102, $"{errCodeDic[102]}[{actionName}]");
            }

            DateTime now = DateTime.Now;
            if (access_token != m_oApiSetting.Token || now > m_oApiSetting.TokenExpDate)
            {
                return new ResponeBase(105, errCodeDic[105]);
            }

            Dictionary <string, string>  tParam = new Dictionary<string, string>()
            {
                {"AppKey",m_oApiSetting.AppKey },{"ESServer_access_token",m_oApiSetting.Token },{"Timestamp",timestamp},{"AppSecret",m_oApiSetting.AppSecret}
            };

            //根据参数名排序,生成signStr
            var myOrderParam = from o in tParam orderby o.Key select o;
            Dictionary<string, string> tParam1 = myOrderParam.ToDictionary(o => o.Key, p => p.Value);
            //拼接参数值
            string signStr = Pubfunc.MD5_Str(string.Join("", tParam1.Values.ToList()));
            if (sign.ToUpper() != signStr)
            {
                return new ResponeBase(103, errCodeDic[103]);
            }
            
            return new ResponeBase(0, errCodeDic[0]);
        }

        /// <summary>
        /// 接口外壳
        /// </summary>
        /// <param name="res"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        protected IActionResult Api(ResponeBase res,
            System.Net.HttpStatusCode code = System.Net.HttpStatusCode.OK)
        {
            string actionName = Utility.Extensions.GetActionName(this.ControllerContext);
            CESEnum_WebApiAction action = (CESEnum_WebApiAction)Enum.Parse(typeof(CESEnum_WebApiAction), actionName, true);
            return Api(action, res, code);
        }

        protected IActionResult Api(CESEnum_WebApiAction action, ResponeBase res,
            System.Net.HttpStatusCode code=System.Net.HttpStatusCode.OK)
        {
            AddRequestLog(res, action);
            this.Response.StatusCode = (int)code;
            return Content(JsonConvert.SerializeObject(res));
        }

        /// <summary>
        /// 协议固化
        /// </summary>
        /// <param name="v"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        protected string GetV(object v, ESDataTypes dataType)
        {
            switch (dataType)
            {
                case ESDataTypes.ESVarChar:
                    if (v == null)
                    {
                        v = "";
                    }
                    break;

                case ESDataTypes.ESInt:
                    if (v == null || (v is String && !Pubfunc.IsNumeric(v.ToString())))
                    {
                        v = 0;
                    }
                    else
                    {
                        v = Convert.ToInt32(v);
                    }
                    break;
                case ESDataTypes.ESFloat:
                    if (v == null || (v is String && !Pubfunc.IsNumeric(v.ToString())))
                    {
                        v = 0;
                    }
                    else
                    {
                        v = Convert.ToDouble(v);
                    }
                    break;
                case ESDataTypes.ESDatetime:
                    //时间无效
                    if (v == null || string.IsNullOrEmpty(v.ToString()))
                    {
                        v = "";
                    }
                    else if (Pubfunc.IsDate(v.ToString()))
                    {
                        try
                        {
                            v = Convert.ToDateTime(v).ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch
                        {
                            v = "";
                        }
                    }
                    else
                    {
                        v = v.ToString();
                    }
                    break;
                default:
                    if (v == null)
                    {
                        v = "";
                    }
                    else
                    {
                        v = v.ToString();
                    }

                    break;
            }
            return v.ToString();
        }

        /// <summary>
        /// 查询条件转换
        /// </summary>
        /// <param name="conds"></param>
        /// <param name="rcWhere"></param>
        /// <param name="dataWhere"></param>
        protected void GetWhere(List<_cond> conds, ref Dictionary<string, string> rcWhere,
            ref Dictionary<string, string> dataWhere)
        {
            if (conds == null || conds.Count == 0)
            {
                return;
            }
            string tOp="";
            string tStr="";
            string tV = "";
            foreach (_cond _cond in conds)
            {
                if (!IsSafeName(_cond.dtName) || !IsSafeName(_cond.fldName))
                {
                    continue;
                }
                tOp = _cond.op;
                if (!Pubfunc.f_itemExists(tOp, cstParamOp, ","))
                {
                    tOp = "=";
                }

                if (!rcWhere.ContainsKey(_cond.dtName))
                {
                    rcWhere.Add(_cond.dtName, "");
                }
                if (!dataWhere.ContainsKey(_cond.dtName))
                {
                    dataWhere.Add(_cond.dtName, "");
                }

                if (tOp.ToLower() == "between")
                {
                    tStr = $"{SqlHelper.LeftSquareBrackets(st.dbmsType)}{_cond.dtName}{SqlHelper.RightSquareBrackets(st.dbmsType)}.{SqlHelper.LeftSquareBrackets(st.dbmsType)}{_cond.fldName}{SqlHelper.RightSquareBrackets(st.dbmsType)} between N'{Pubfunc.Instead(_cond.value, 1)}' and N'{Pubfunc.Instead(_cond.value1, 1)}'";
                }
                else
                {
                    tStr = $"{SqlHelper.LeftSquareBrackets(st.dbmsType)}{_cond.dtName}{SqlHelper.RightSquareBrackets(st.dbmsType)}.{SqlHelper.LeftSquareBrackets(st.dbmsType)}{_cond.fldName}{SqlHelper.RightSquareBrackets(st.dbmsType)} {tOp} N'{(tOp.ToLower() == "like" ? "%" : "")}{Pubfunc.Instead(_cond.value, 1)}{(tOp.ToLower() == "like" ? "%" : "")}'";
                }

                tV = rcWhere[_cond.dtName];
                Pubfunc.f_appItemToList(tStr, ref tV, " and ");
                rcWhere[_cond.dtName] = tV;

                if (_cond.filterData == 1)
                {
                    tV = dataWhere[_cond.dtName];
                    Pubfunc.f_appItemToList(tStr, ref tV, " and ");
                    dataWhere[_cond.dtName] = tV;
                }
            }
        }

        /// <summary>
        /// 表名、字段名中不允许出现可跳出标识符引用的字符
        /// </summary>
        private static bool IsSafeName(string name)
        {
            return name == null || name.IndexOfAny(new[] { '[', ']', '"', '`', '\'' }) < 0;
        }

        public override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            string tActionName = ((Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor)context.ActionDescriptor).ActionName;
            //获取token时不验证
            if (tActionName != CESEnum_WebApiAction.GetToken.ToString())
            {
                ResponeBase commonRes = ValidCommon(context.HttpContext.Request, tActionName);
                if (commonRes.errcode != 0)
                {
                    CESEnum_WebApiAction tAction = (CESEnum_WebApiAction)Enum.Parse(typeof(CESEnum_WebApiAction), tActionName, true);
                    return Task.Run(() =>
                    {
                        context.Result = Api(tAction, commonRes);
                    });
                }
            }
            return base.OnActionExecutionAsync(context, next);
        }
    }
}
