/*
 * Synchronises users from an ESB-style JSON request into every application database, and only the
 * POST action does real work. Sync reads the request, gets the application list through a system
 * connection, and skips databases named in the MDMExceptDBs setting. For each remaining database
 * it points the connection at that database, loads its departments and users, and updates each
 * incoming user whose DESC6 matches an existing login. Save failures are gathered per CODE across
 * all databases, then turned into one result row per input user and an overall E/S flag. GET, PUT
 * and DELETE return a fixed error envelope from MakeOutputJson, and the test actions send a sample
 * payload from MakeInputJson through Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;
using EsWeb.Utility;
using EsWeb.Models;
using System.Text;

namespace EsWeb.Controllers
{
  /// <summary>
  /// MDM用户接口类
  /// </summary>
  public class MDMUserController : BaseApiController
  {
    /// <summary>
    /// Always answers with the not-implemented error envelope, because MakeOutputJson throws on
    /// purpose.
    /// </summary>
    [HttpGet]
    public string Query()
    {      
      return MakeOutputJson("GET");
    }

    /// <summary>
    /// The only action that changes data. AllowAnonymous lets callers reach it without an
    /// authenticated identity.
    /// </summary>
    [HttpPost]
    [AllowAnonymous]
    public string Add()
    {
      return Sync();
    }

    [HttpDelete]
    public string Delete()
    {
      return MakeOutputJson("DELETE");
    }

    [HttpPut]
    public string Update()
    {
      return MakeOutputJson("PUT");
    }

    /// <summary>
    /// Always returns a serialized MDMOutput. Any exception, from parsing, an empty list or a
    /// repository error, ends in the catch and produces an E envelope. sErrRst collects each
    /// progress step through f_appItemToList, so the error message shows how far processing got
    /// before it failed.
    /// </summary>
    private string Sync()
    {
      string sErrRst = "";
      MDMInputUser oInParam = null;
      MDMOutput outInfo = new MDMOutput();
      string sInParam = "";
      string sOutPara;
      // Start time, used only to report the elapsed seconds in the success log.
      DateTime sDate = DateTime.Now;

      try
      {
        Pubfunc.f_appItemToList("调用用户同步接口，开始解析请求报文...", ref sErrRst, "->");
        sInParam = Utility.Extensions.GetBody(Request);
        oInParam = JsonConvert.DeserializeObject<MDMInputUser>(sInParam);

        // A body holding the literal null deserializes to null and is rejected here, before any
        // database work starts.
        if(oInParam == null)
        {
          throw new Exception("请求报文解析失败");
        }

        //解析完成，开始执行数据同步逻辑
        Pubfunc.f_appItemToList("开始处理数据更新...", ref sErrRst, "->");
        // Both passes below index this list, so its order is the order of the result rows.
        List<MDMUser> listUserInfo = oInParam.requestInfo.ESB.DATA.DATAINFOS.DATAINFO;
        int iCount = listUserInfo.Count;

        Pubfunc.f_appItemToList("需要处理的用户信息，共" + iCount.ToString() + "个...", ref sErrRst, "->");

        // An empty list goes to the else branch and throws, so zero users gives an E envelope
        // rather than an empty success.
        if (iCount > 0)
        {
          //获取账套信息
          //切换到中央账套处理数据
          Pubfunc.f_appItemToList("获取连接信息...", ref sErrRst, "->");
          // This connection first reads the application list, and is then retargeted to each
          // database inside the loop.
          CESTypeConnState cesConnBeforeLogin = this.GetConnBeforeLogin("", 0, "ESSystem");

          Pubfunc.f_appItemToList("获取账套信息...", ref sErrRst, "->");

          ESApplicationRepo repo = new ESApplicationRepo();
          repo.Connect(cesConnBeforeLogin);

          cESApplications oAccts = repo.GetAll();

          if (oAccts == null)
            throw new Exception(repo.ErrDescription);


          //处理用户数据
          int i;
          string sCode = "";
          //记录每个用户在所有账套中的处理结果
          Dictionary<string, string> htInfo = new Dictionary<string, string>();    
          // Both this setting and each Db name are lowercased before the check, so an excluded
          // name matches regardless of case.
          string sExceptDB = Util.GetSetting("MDMExceptDBs", "").ToLower();

          foreach (cESApplication item in oAccts)
          {
            if (Pubfunc.f_itemExists(item.Db.ToLower(), sExceptDB, ","))
              continue;

            Pubfunc.f_appItemToList("开始更新[" + item.Db + "]数据库...", ref sErrRst, "->");

            // Sets this application's db and appId, so the department and user repositories below
            // read and write that database.
            CESTypeConnState acctConnInfo = cesConnBeforeLogin;
            acctConnInfo.db = item.Db;
            acctConnInfo.loginInfo.appId = item.AppId;

            Pubfunc.f_appItemToList("获取部门信息...", ref sErrRst, "->");

            //获取该账套中 部门信息
            ESDeptRepo deptRepo = new ESDeptRepo();
            deptRepo.Connect(acctConnInfo);

            // The department list is looked up by key: "_root" gives the fallback department, and
            // DESC8 values are matched against the same keys.
            ESDepts listDepts = deptRepo.GetList(-1, "");

            if (listDepts == null)
              throw new Exception(deptRepo.ErrDescription);

            //获取根部门的部门ID
            int iRootDeptId = listDepts.Item("_root").Id;


            ESUserRepo oUserRepo = new ESUserRepo();
            oUserRepo.Connect(acctConnInfo);

            //读出原待处理用户信息
            //目前,中间件传过来的 user 都是 desc6(DDMS中的帐户) 对应ORG中的 userlogin
            ESUsers oUsers = oUserRepo.GetAll();

            ESDept deptInfoTmp;
            ESUser user;
            for (i = 0; i < iCount; i++)
            {
              var userInfo = listUserInfo[i];

              // A skipped entry never reaches htInfo, so the second pass reports it as successful.
              if(string.IsNullOrEmpty(userInfo.DESC6))//帐户字段无效的 跳过
                continue;

              sCode = userInfo.CODE;

              // A user missing from this database is left alone and no failure is recorded, so a
              // user found nowhere still reports success.
              if(oUsers.ContainsKey(userInfo.DESC6.ToLower()))
              {
                user = oUsers.Item(userInfo.DESC6.ToLower());
                // Every matched user is set to the external type, whatever it was before.
                user.UType = CESEnum_UserType.UTYPE_EXTERNAL;

                //更新部门ID:有部门信息，但是没有找到，可以修改成根部门
                if (!string.IsNullOrEmpty(userInfo.DESC8))
                {
                  // A DESC8 value that names no department falls back to the root department, just
                  // as an empty DESC8 does.
                  deptInfoTmp = listDepts.Item(userInfo.DESC8);
                  if (deptInfoTmp != null)
                  { user.DeptId = deptInfoTmp.Id; }
                  else
                  {
                    user.DeptId = iRootDeptId;
                  }
                }
                else//无部门信息，修改成根部门
                {
                  user.DeptId = iRootDeptId;
                }

                //DDMS 帐户有效性
                //作废：LOFF      有效：LON
                if (string.IsNullOrEmpty(userInfo.DESC9))
                {
                  //默认有效
                  user.AccState = 0;//CESEnum_UState.STATE_NORMAL
                }
                else
                {
                  // Only LOFF, in any case, invalidates the account. For example, "loff" gives 2,
                  // while "LON" or any other text gives 0.
                  if (userInfo.DESC9.ToUpper() == "LOFF")
                  {
                    user.AccState = 2;//CESEnum_UState.STATE_INVALIDED
                  }
                  else
                  {
                    //默认有效
                    user.AccState = 0;//CESEnum_UState.STATE_NORMAL
                  }
                }

                // On failure the message is appended under CODE. If the same CODE fails in two
                // databases, both messages are joined, and input entries sharing a CODE share one
                // entry.
                if (!oUserRepo.Save(ref user, false, false, false))
                {
                  if(htInfo.ContainsKey(sCode))
                  {
                    htInfo[sCode] =htInfo[sCode] + "用户[" + sCode + "]在账套[" + item.Db + "]中处理失败:" + oUserRepo.ErrDescription;
                  }
                  else
                  {
                    htInfo.Add(sCode, "用户[" + sCode + "]在账套[" + item.Db + "]中处理失败:" + oUserRepo.ErrDescription);
                  }
                }
              }//end if (oUsers.ContainsKey(userInfo.DESC6))
            }//end for-每个用户信息
          }//end foreach 每个账号

          //实例库中不存此数据的,该如何处理？什么也不做
          for (i = 0; i < iCount; i++)
          {
            // Second pass: one result row for every input entry, including entries skipped above.
            var userInfo = listUserInfo[i];
            var oResInfo = new ResInfo();
            oResInfo.CODE = userInfo.CODE;
            
            oResInfo.UUID = userInfo.UUID;
            // Any recorded failure gives SYNSTATUS "1" with the joined messages, otherwise "0"
            // with a success text.
            if(htInfo.ContainsKey(userInfo.CODE))
            {
              oResInfo.SYNSTATUS = "1";
              oResInfo.SYNRESULT = htInfo[userInfo.CODE];
            }
            else
            {
              oResInfo.SYNSTATUS = "0";
              oResInfo.SYNRESULT = "成功";
            }
            
            outInfo.resultInfo.ESB.DATA.DATAINFOS.DATAINFO.Add(oResInfo);
          }

          // Per-user failures show only here and in DESC. The esbInfo envelope below is still set
          // to S, because the request as a whole completed.
          outInfo.resultInfo.ESB.RESULT=htInfo.Count>0?"E":"S";
          outInfo.resultInfo.ESB.DESC = htInfo.Count > 0 ? "处理失败" : "处理成功";
          outInfo.resultInfo.ESB.DATA.DATAINFOS.PUUID = oInParam.requestInfo.ESB.DATA.DATAINFOS.PUUID;
        }
        else
        {
          throw new Exception("请求报文中没有用户可供更新");
        }
      }
      catch (Exception ex)
      {
        // oInParam is null when parsing failed, so the request echo fields then stay unset.
        if (oInParam != null)
        {
          outInfo.esbInfo.instId = oInParam.esbInfo.instId;
          outInfo.esbInfo.target = oInParam.esbInfo.target;
          outInfo.esbInfo.requestTime = oInParam.esbInfo.requestTime;
        }
        outInfo.esbInfo.returnStatus = "E";
        outInfo.esbInfo.returnCode = "A00002";
        // The progress log comes before the exception text, so the caller sees the last step
        // reached.
        outInfo.esbInfo.returnMsg = sErrRst + ex.Message;
        outInfo.esbInfo.responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

        outInfo.resultInfo.ESB.RESULT="E";
        outInfo.resultInfo.ESB.DESC = sErrRst + ex.Message;


        sOutPara = JsonConvert.SerializeObject(outInfo);
        StateManager.log.log("----------调用MDMUser/Update失败----------，参数：" + 
          sInParam + "返回结果：" + sOutPara);
        return sOutPara;
      }

      // Reached only when the try block completed, so oInParam is known to be non-null here.
      outInfo.esbInfo.instId = oInParam.esbInfo.instId;
      outInfo.esbInfo.returnStatus = "S";
      outInfo.esbInfo.returnCode = "";
      outInfo.esbInfo.returnMsg = "处理成功";
      outInfo.esbInfo.target = oInParam.esbInfo.target;
      outInfo.esbInfo.requestTime = oInParam.esbInfo.requestTime;
      outInfo.esbInfo.responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
      sOutPara = JsonConvert.SerializeObject(outInfo);

      TimeSpan sNow = DateTime.Now - sDate;

      StateManager.log.log("----------调用MDMUser/Update成功，共用时" + sNow.TotalSeconds + "秒----------，参数：" +
        sInParam + "返回结果：" + sOutPara);
      
      return sOutPara;
    }

    /// <summary>
    /// Appends "1" recursively until no user with a different login has the name. For example, if
    /// another login already uses "Zhang", "Zhang1" is tried next, then "Zhang11". A user whose own
    /// login carries the name does not count. Each step rescans the whole list.
    /// </summary>
    private string GetNewName(string userName, string userLogin, ESUsers oUsers)
    {
      foreach (ESUser item in oUsers)
      {
        if (item.Name == userName && item.Login != userLogin)
        {
          //递归检测
          return GetNewName(userName + "1", userLogin, oUsers);
        }
      }

      return userName;
    }

    //用户信息-附加属性  解析
    private void SaveUserAddProp(ESAddPropSettings settings, ref ESUser user, MDMUser mdmUser)
    {
      // Copies the MDMUser fields onto user additional properties through fixed display names:
      // CODE, DESC1 to DESC3, and DESC10 to DESC24. A name missing from settings is simply
      // skipped.
      try
      {
        //此处，仅写关于用户的 附加属性。其他附加属性，可能需要在其他操作中写入
        if (settings.ContainsKey("主编码"))
        {
          _SaveUserAddProp(settings, ref user, "主编码", mdmUser.CODE);
        }
        if (settings.ContainsKey("编号（EID）"))
        {
          _SaveUserAddProp(settings, ref user, "编号（EID）", mdmUser.DESC1);
        }
        if (settings.ContainsKey("工卡ID"))
        {
          _SaveUserAddProp(settings, ref user, "工卡ID", mdmUser.DESC2);
        }
        if (settings.ContainsKey("工号"))
        {
          _SaveUserAddProp(settings, ref user, "工号", mdmUser.DESC3);
        }
        if (settings.ContainsKey("生效时间"))
        {
          _SaveUserAddProp(settings, ref user, "生效时间", mdmUser.DESC10);
        }
        if (settings.ContainsKey("国籍"))
        {
          _SaveUserAddProp(settings, ref user, "国籍", mdmUser.DESC11);
        }
        if (settings.ContainsKey("岗位"))
        {
          _SaveUserAddProp(settings, ref user, "岗位", mdmUser.DESC12);
        }
        if (settings.ContainsKey("人员分类"))
        {
          _SaveUserAddProp(settings, ref user, "人员分类", mdmUser.DESC13);
        }
        if (settings.ContainsKey("人员发展组"))
        {
          _SaveUserAddProp(settings, ref user, "人员发展组", mdmUser.DESC14);
        }
        if (settings.ContainsKey("员工类型"))
        {
          _SaveUserAddProp(settings, ref user, "员工类型", mdmUser.DESC15);
        }
        if (settings.ContainsKey("入职时间"))
        {
          _SaveUserAddProp(settings, ref user, "入职时间", mdmUser.DESC16);
        }
        if (settings.ContainsKey("岗位名称"))
        {
          _SaveUserAddProp(settings, ref user, "岗位名称", mdmUser.DESC17);
        }
        if (settings.ContainsKey("国籍名称"))
        {
          _SaveUserAddProp(settings, ref user, "国籍名称", mdmUser.DESC18);
        }
        if (settings.ContainsKey("员工类型名称"))
        {
          _SaveUserAddProp(settings, ref user, "员工类型名称", mdmUser.DESC19);
        }
        if (settings.ContainsKey("人员发展组名称"))
        {
          _SaveUserAddProp(settings, ref user, "人员发展组名称", mdmUser.DESC20);
        }
        if (settings.ContainsKey("外包员工所属公司"))
        {
          _SaveUserAddProp(settings, ref user, "外包员工所属公司", mdmUser.DESC21);
        }
        if (settings.ContainsKey("外包员工所属公司名称"))
        {
          _SaveUserAddProp(settings, ref user, "外包员工所属公司名称", mdmUser.DESC22);
        }
        if (settings.ContainsKey("工作城市代码"))
        {
          _SaveUserAddProp(settings, ref user, "工作城市代码", mdmUser.DESC23);
        }
        if (settings.ContainsKey("工作城市"))
        {
          _SaveUserAddProp(settings, ref user, "工作城市", mdmUser.DESC24);
        }
      }
      catch (Exception ese)
      {
        throw ese;
      }
    }
    /// <summary>
    /// Maps the display name to its RealName_1 and writes v into user.AddProp.List under that real
    /// name, overwriting any existing value.
    /// </summary>
    private void _SaveUserAddProp(ESAddPropSettings settings, ref ESUser user, string fldName, string v)
    {
      if (settings.ContainsKey(fldName))
      {
        string sPropRealName = settings.Item(fldName).RealName_1;
        //推荐以APF开头的附加属性。非APF开头的附加属性，PLATFROM层不会保存，需要在实例层保存（中央库没有此附加属性涉及到升级问题）
        if (!sPropRealName.StartsWith("APF"))
        {
          return;
        }
        if (user.AddProp.List.ContainsKey(sPropRealName))
        {
          user.AddProp.List[sPropRealName] = v;
        }
        else
        {
          user.AddProp.List.Add(sPropRealName,v);
        }
      }
    }

    /// <summary>
    /// 构造默认响应数据
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private string MakeOutputJson(string type)
    {
      // Throws at once, so the catch always fills the envelope. For example, type "PUT" gives an E
      // result whose message starts with "PUT". No request fields are echoed back.
      MDMOutput outInfo = new MDMOutput();
      try
      {
        throw new Exception(type + "方法暂未实现。");
      }
      catch (Exception ex)
      {
        outInfo.esbInfo.returnStatus = "E";
        outInfo.esbInfo.returnCode = "A00002";
        outInfo.esbInfo.returnMsg = ex.Message;
        outInfo.esbInfo.responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

        outInfo.resultInfo.ESB.RESULT = "E";
        outInfo.resultInfo.ESB.DESC =ex.Message;
      }
      
      return JsonConvert.SerializeObject(outInfo);
    }

    //下面的测试用例拷贝至：
    //http://localhost:51747/swagger/index.html  

    //或者直接
    //http://localhost:51747/MDMUser?action=get&api-version=1.0  
    #region 测试类
    //测试接口：
    //http://localhost:51747/MDMUser?action=post&api-version=1.0

    [HttpGet]
    [AllowAnonymous]
    public string TestPost()
    {
      // Sends the MakeInputJson sample by POST to the add endpoint and returns whatever Call gives
      // back.
      return Call("http://localhost:8080/api/MDMUser/add", this.MakeInputJson(), "POST");
    }

    [HttpGet]
    public string TestPut()
    {
      return Call("http://localhost:51747/MDMUser", this.MakeInputJson(), "PUT");
    }

    [HttpGet]
    public string TestDelete()
    {
      // DELETE and GET send an empty body.
      return Call("http://localhost:51747/MDMUser", "", "DELETE");
    }

    [HttpGet]
    public string TestGet()
    {
      return Call("http://localhost:51747/MDMUser", "", "GET");
    }

    /// <summary>
    /// Returns the response body as UTF-8 text. Any exception, including the WebException that
    /// GetResponse raises for a non-success status, comes back as "error:" plus the message instead
    /// of being thrown.
    /// </summary>
    private string Call(string url,string json, string type = "post")
    {
      try
      {
        Encoding encoding = Encoding.UTF8;
        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

        webRequest.Accept = "text/html,application/xhtml+xml,*/*";
        webRequest.ContentType = "application/json";
        webRequest.Method = type.ToUpper().ToString();
        byte[] byteArray = encoding.GetBytes(json); //转化
        // The body is written only for methods other than GET, because HttpWebRequest refuses a
        // request body on GET.
        if (type.ToUpper() != "GET")
        {
          webRequest.ContentLength = byteArray.Length;
          Stream newStream = webRequest.GetRequestStream();
          newStream.Write(byteArray, 0, byteArray.Length); //写入参数
        }

        var httpWebResponse = (HttpWebResponse)webRequest.GetResponse();

        var strbRetunString = httpWebResponse.GetResponseStream();
        string strResult;
        using (var streamRead = new StreamReader(strbRetunString, Encoding.UTF8))
        {
          strResult = streamRead.ReadToEnd();
        }

        return strResult;
      }
      catch (System.Exception e)
      {
        return "error:" + e.Message;
      }
    }

    /// <summary>
    /// Builds a three-user sample. mdmUser0 carries LOFF, so it would be invalidated. mdmUser1 and
    /// mdmUser2 share CODE "code2", so Sync would merge their failures into one htInfo entry shown
    /// on both rows.
    /// </summary>
    private string MakeInputJson()
    {
      //测试数据
      MDMUser mdmUser0 = new MDMUser();
      mdmUser0.CODE = "code1";
      mdmUser0.DESC4 = "测试0012";	//姓名
      mdmUser0.DESC6 = "user0";	//oa账号
      mdmUser0.DESC9 = "LOFF";	//账户状态

      //外部员工使用
      MDMUser mdmUser1 = new MDMUser();
      mdmUser1.CODE = "code2";
      mdmUser1.DESC4 = "张三";
      mdmUser1.DESC5 = "lisi";
      mdmUser1.DESC6 = "lisi22";
      mdmUser1.DESC11 = "中国";//国籍
      mdmUser1.DESC12 = "岗位2";//岗位

      MDMUser mdmUser2 = new MDMUser();
      mdmUser2.CODE = "code2";
      mdmUser2.DESC4 = "张三";
      mdmUser2.DESC5 = "lisi";
      mdmUser2.DESC6 = "lisi1111";
      mdmUser2.DESC11 = "中国";//国籍
      mdmUser2.DESC12 = "岗位2";//岗位

      //组合数据
      MDMInputUser createMDMUserInput = new MDMInputUser()
      {
        esbInfo =
            {
              instId = "s2345",
              requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
              target = "mdm_ry_to_Excel服务器",
            },

        requestInfo =
        {
          ESB =
            {
              DATA =
                {
                  DATAINFOS =
                    {
                      PUUID = "PUUID1",
                      SYNCODE = "SYNCODE1",
                      DATAINFO =
                        {mdmUser0, mdmUser1, mdmUser2}
                    }
                }
            }
        }
      };

      // The nested initializers fill the object graph that the MDMInputUser constructor has
      // already created, and the result is serialized as the request body.
      return JsonConvert.SerializeObject(createMDMUserInput);// Convert the request to JSON for sending
    }
    //测试源码 End!
    #endregion
  }
}
