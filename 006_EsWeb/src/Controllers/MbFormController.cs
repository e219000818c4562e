/*
 * Serves the mobile form pages as JSON: it opens new, existing and printable cases, turns a case's
 * scenario layout into pages, ranges and items for the client, accepts field edits, rows, uploads
 * and saves, and answers list, filter and lookup queries. Most actions find the open MbForm by its
 * kk key through MbFormHelper._GetCurrentFm, copy the posted field values into it, call one MbForm
 * operation and wrap the result with Api. NewForm and ShowForm register the form with
 * StateManager.AddForm under that key and CloseForm closes it, so a form must be opened before any
 * edit, row, upload or save call can work on it. Layout building runs InitPages, then InitRanges,
 * which calls InitRangeItems once per record row and fills one triggers list shared by the whole
 * form. Inventory actions build a column list, fetch paged records through cGetData and decorate
 * them in AppendInfo with per-row rights flags, file links and coordinates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

using EsWeb.Models;
using static EsWeb.Models.Layout;
using EsWeb.Utility;
using ICSharpCode.SharpZipLib.Zip;
using CLDBCommon;

namespace EsWeb.Controllers
{
  /// <summary>
  /// Several Visitor actions check the caller again in their own bodies, through IsLogin together
  /// with VisitorAuth or the function's Visitor flag, and stop through EchoError when neither
  /// holds.
  /// </summary>
  [Auth]
  public class MbFormController : MbFormBaseController
  {
    /// <summary>
    /// Returns only the client script configuration, built by the same AddJsConfgOnForm call that
    /// NewForm and ShowForm use, but with the temporary work item saving flag passed as false.
    /// </summary>
    public ApiResult GetGlobalJsConfig(bool device = false, string url = "")
    {

      return Api(new
      {
        jsConfig = AddJsConfgOnForm(st, device, false, url),
      });
    }
    /// <summary>
    /// Rebuilds fm.Charts from scratch. Every range item with a positive ChartId has its chart
    /// loaded from MbChartRepository and appended, so a chart used by two items is loaded and added
    /// twice. Callers run it only after RangeHasChart has found at least one chart item.
    /// </summary>
    private void SetChartPostbackFlds(MbForm fm, MbScenario ms)
    {

      fm.Charts = new List<MbChart>();
      List<int> flds = new List<int>();
      MbChartRepository cr = new MbChartRepository(st);
      foreach (MbRange r in ms.RangeList)
      {
        foreach (MbRangeItem ri in r.Items.Where(o => o.ChartId > 0))
        {
          MbChart cd = cr.GetOne(ri.ChartId);
          foreach (MbChartItem cdi in cd.Items)
          {
            flds.Add(cdi.RtfId);
          }
          fm.Charts.Add(cd);
        }
      }
    }


    /// <summary>
    /// Checks the case back in only when CheckState reports it opened and the opener's name equals
    /// the current login name, so a lock held by another user is left alone. CloseForm calls it
    /// when the session no longer holds the form.
    /// </summary>
    private void ReleaseRc(string rcId, string wiId)
    {
      cRepCaseRepo myCase = new cRepCaseRepo();
      myCase.Connect(st, "", "");
      cRepCase c = null;
      if (myCase.CheckState(rcId, ref c) && c.Opened)
      {
        if (c.OpenByName == st.loginInfo.userName)
        {
          cESM esm = new cESM();
          esm.Connect(st, "", "");
          esm.CheckIn(rcId, wiId, true, true);
        }
      }
    }

    /// <summary>
    /// Closes the session form named by lastKK, or by the kk request value when lastKK is empty,
    /// and answers with a JSON text whose noErr is 0 on success and -1 on failure. Other actions
    /// call it directly to drop a replaced or saved form.
    /// </summary>
    [Visitor]
    public ApiResult CloseForm(string lastKK = "", string rcId = "", string wiId = "")
    {
      try
      {
        // Default reply, returned unchanged when there is no key or no live form.
        string result = JsonConvert.SerializeObject(new
        {
          noErr = 0
        });
        if (string.IsNullOrEmpty(lastKK))
          lastKK = Request["kk"];
        if (string.IsNullOrEmpty(lastKK))
          return Api(result);
        MbForm fm = null;
        // The false argument makes the lookup return null for an unknown key instead of failing,
        // which leads to the lock release branch below.
        fm = MbFormHelper._GetCurrentFm(lastKK, Request.GetHttpContext(), Session, false);
        if (null == fm)
        {
          //发生了异常，清掉一把锁（如果有的话）
          if (!string.IsNullOrEmpty(rcId))
            ReleaseRc(rcId, wiId);
          return Api(result);
        }
        // Close reports failure through its return value; the reply then carries the text of
        // fm.ErrInfo.
        if (!fm.Close(Session))
        {
          result = JsonConvert.SerializeObject(new
          {
            noErr = -1,
            err = fm.ErrInfo.ToString()
          });
        }
        return Api(result);
      }
      catch (Exception err)
      {
        // An exception gives code -1 and a JSON text with the exception message, in the same
        // noErr/err shape as the normal reply.
        return Api(-1, JsonConvert.SerializeObject(new
        {
          noErr = -1,
          err = err.Message
        }));
      }
      finally
      {
        // The session keys are removed on every path, also after an exception, and a failure of
        // the removal itself is swallowed so it cannot replace the reply.
        try
        {
          Session.Remove("lastRepref");
          Session.Remove("lastKK");
        }
        catch
        {

        }
      }

    }

    /// <summary>
    /// Picks the choice list the client shows for a field from data the form has already loaded,
    /// keyed by the input data source name from Util.GetInputDsName. Dropdown and tree sources both
    /// read Dropdowns; a formControl source splits its data text on its split character, or on a
    /// comma when that is empty, and drops empty pieces, so 'a,,b' gives ['a','b']. Any other
    /// source type, or a key that is not loaded, leaves an empty object.
    /// </summary>
    private object GetOptions(MbForm fm, RtFld fld)
    {
      object options = new { };
      string refId = Util.GetInputDsName(fld);

      if (!string.IsNullOrEmpty(refId))
      {
        if (fld.UiProp.InputDsType == CESEnum_InputDsType.dropdown && fm.MbFormData.Dropdowns.ContainsKey(refId))
        {
          options = fm.MbFormData.Dropdowns[refId];
        }

        if (fld.UiProp.InputDsType == CESEnum_InputDsType.tree && fm.MbFormData.Dropdowns.ContainsKey(refId))
        {
          options = fm.MbFormData.Dropdowns[refId];
        }

        if (fld.UiProp.InputDsType == CESEnum_InputDsType.formControl && fm.MbFormData.FormControl.ContainsKey(refId))
        {
          FormControlInfo formInfo = (FormControlInfo)fm.MbFormData.FormControl[refId];
          options = formInfo.data.Split(new string[] { formInfo.splitChar == "" ? "," : formInfo.splitChar }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
        }
      }

      return options;
    }


    /// <summary>
    /// True as soon as any range holds an item with a positive ChartId; an empty list gives false.
    /// </summary>
    public bool RangeHasChart(List<MbRange> list)
    {
      foreach (MbRange mr in list)
      {
        if (mr.Items.Where(o => o.ChartId > 0).Count() > 0)
          return true;

      }
      return false;
    }

    /// <summary>
    /// 尝试获取以前登录的token
    /// </summary>
    private bool GetJwtTokenForLoginWithOuterLink(ref string jwtToken, ref string sesId, string db, string rtId)
    {
      // The 'outlink' cache maps db + '_' + rtId to a tuple of enabled flag, login name, token and
      // session id, filled by LoginWithOuterLink. A token counts as reusable only when the entry
      // exists, is enabled and carries a non-empty token; sesId then receives the session that
      // token belongs to.
      Dictionary<string, Tuple<bool, string, string, string>> _links = WebCache.Get<Dictionary<string, Tuple<bool, string, string, string>>>("outlink");
      if (_links == null || !_links.ContainsKey(db + "_" + rtId))
      {
        return false;
      }
      Tuple<bool, string, string, string> tu = _links[db + "_" + rtId];
      if (!tu.Item1)
        return false;
      jwtToken = tu.Item3;
      if (string.IsNullOrEmpty(jwtToken))
      {
        return false;
      }
      sesId = tu.Item4;
      return true;
    }
    /// <summary>
    /// Logs in as the user configured for an outer link and keeps the outcome under db + '_' + rtId
    /// in the 'outlink' cache. The first call for a key reads the function info: a missing
    /// function, a link not marked IsOuterLink or a missing user throws with the matching error
    /// text; otherwise the link's LinkUserId, or the user with login 'WxUser' when that id is 0, is
    /// remembered. Later calls reuse the cached login name.
    /// </summary>
    private CESTypeConnState LoginWithOuterLink(ref string jwtToken, string db, string rtId)
    {
      Dictionary<string, Tuple<bool, string, string, string>> _links = WebCache.Get<Dictionary<string, Tuple<bool, string, string, string>>>("outlink");
      if (_links == null)
      {
        _links = new Dictionary<string, Tuple<bool, string, string, string>>();
        // A new empty map is cached with a lifetime argument of 20; entries added later live
        // inside that same map object.
        WebCache.Set("outlink", _links, 20);
      }
      ESUser user = null;
      Tuple<bool, string, string, string> tu;
      if (!_links.ContainsKey(db + "_" + rtId))
      {

        // Starts disabled and is replaced only after the user lookup succeeds, so the cache never
        // holds an enabled entry without a login name.
        tu = new Tuple<bool, string, string, string>(false, "", "", "");
        // The shared static connection state with its db set to the requested one is used to read
        // the function info before anyone is logged in.
        CESTypeConnState stTemp = StateManager.StaticConn;
        stTemp.db = db;
        MbFuncInfoRepository fr = new MbFuncInfoRepository(stTemp);
        MbFuncInfo fi = fr.GetFuncInfoByLinkId(rtId, false);
        if (null == fi)
        {
          throw new Exception(fr.ErrDescription);
        }
        if (fi.IsOuterLink)
        {
          ESUserRepo ur = new ESUserRepo();
          ur.Connect(stTemp, "", "");
          if (fi.LinkUserId != 0) {
            user = ur.GetOne(fi.LinkUserId, null);
          } else {
            user = ur.GetOne("WxUser", CESEnum_KeyName.Logn, null);
          }
          
          if (user != null)
          {
            tu = new Tuple<bool, string, string, string>(true, user.Login, "", "");
            _links[db + "_" + rtId] = tu;
          }
          else
          {
            throw new Exception(ur.ErrDescription);
          }
        }
        else
        {
          throw new Exception(string.Format(Util.GetString(mRm, "R0", "当前链接未启用或已失效，请与客服联系，谢谢！")));
        }
      }
      else
      {
        tu = _links[db + "_" + rtId];
      }
      if (tu.Item1)
      {
        bool isMaster = false;
        CESEnum_LoginErrResult er = default(CESEnum_LoginErrResult);
        // On success the entry is rewritten with the new token and the session id of this login,
        // which NewFormFromOuterLink later compares with the current session.
        if (LoginFromMobile(ref jwtToken, ref user, StateManager.ServerInfo.Host, StateManager.ServerInfo.Port, db, tu.Item2, "", ref isMaster, ref er, CESEnum_LoginType.OuterLink, 2))
        {
          _links[db + "_" + rtId] = new Tuple<bool, string, string, string>(tu.Item1, tu.Item2, jwtToken, thisConn.m_stateForBradeTix.loginInfo.sesId);
          return st;
        }
        else
        {
          // A failed login drops the cache entry so the next request looks the link up again; a
          // multi-online refusal gets its own message naming the login.
          _links.Remove(db + "_" + rtId);
          if (er == CESEnum_LoginErrResult.multiOnline)
          {
            throw new Exception(string.Format(Util.GetString(mRm, "R84676", "{0} 设置了不能多点同时登录，请重新选择用户，或者更改用户属性。"), tu.Item2));
          }

          throw new Exception(m_err.ToString());
        }

      }
      // Reached only when an existing cache entry is disabled.
      return default(CESTypeConnState);
    }

    /// <summary>
    /// Entry point for an outer link opened without a session: it makes sure the connection is
    /// logged in as the link user for this db, checks that the user may create cases of rtId and
    /// redirects the browser to the mobile fill page. Errors come back as plain message text, not
    /// as an Api result.
    /// </summary>
    [AllowAnonymous]
    public string NewFormFromOuterLink(string db, string rtId, string data)
    {
      try
      {
        string jwtToken = "";
        string sesId = "";
        // A fresh login happens when there is no connection, the state is unassigned, the db
        // differs, no reusable cached token exists, or the cached session id is not the current
        // one; otherwise the cached token is reused as is.
        if (thisConn == null || st.assigned == 0 || string.CompareOrdinal(st.db,db) != 0 || !GetJwtTokenForLoginWithOuterLink(ref jwtToken, ref sesId, db, rtId) || string.CompareOrdinal(st.loginInfo.sesId, sesId) != 0)
        {
          LoginWithOuterLink(ref jwtToken, db, rtId);
        }
        cUserTmpAcl f = null;
        if (IESWebCore.GetInstance().UserCanNewCase(st, rtId, st.loginInfo.userId, ref f) == false)
        {
          // The link user is logged out again when it lacks the right to create cases of this
          // template.
          BaseLogOut();
          return Util.GetString(mRm, "R291", "您没有此模板的填报权限");
        }
        // For db 'd1', rtId '7' and token 't' this gives
        // ../iesweb/m.html#/form-fill?op=1&rtId=7&db=d1&estoken=t; a non-empty data text is
        // appended URL-encoded as &data=.
        string redirectUrl = $"../iesweb/m.html#/form-fill?op=1&rtId={rtId}&db={db}&estoken={jwtToken}";
        if (!string.IsNullOrEmpty(data)) {
          redirectUrl += "&data="+HttpUtility.UrlEncode(data);
        }
        this.Response.Redirect(redirectUrl);
        return "";

      }
      catch (Exception err)
      {
        return err.Message;
      }

    }

    /// <summary>
    /// Returns an empty result without touching any form and needs no login.
    /// </summary>
    [AllowAnonymous]
    public ApiResult KeepAlive()
    {
      return Api();
    }

    /// <summary>
    /// Creates a new case of template rtId and returns the full client description of the form:
    /// pages, ranges with their items, trigger rules, tabs, auto-save fields, watermark and print
    /// settings. The new form is stored under its kk so later field, row and save calls can find
    /// it. With copyKK or copyRcId the new case is filled from an existing form or case; otherwise
    /// NewCase may take transferred data (hasTransData 1 with tk) and the previous form lastKK.
    /// </summary>
    [Visitor]
    public Microsoft.AspNetCore.Mvc.ActionResult NewForm(string rtId, string lastKK = "", string dftRtId = "", int hasTransData = 0, int directFill = 0, string db = "", string tk = "", string copyKK = "", string copyRcId = "", string url = "")
    {
      // Becomes '1' when a db is passed and is returned to the client as neededAccess.
      string layoutMode = "0";

      if (!String.IsNullOrEmpty(db))
      {
        layoutMode = "1";
      }

      // A caller who is not logged in and has no visitor grant for rtId stops here through
      // EchoError.
      if (!IsLogin && !VisitorAuth(rtId, true)) EchoError(-1, Util.GetString(mRm, "R83186", "连接不存在"));
      cUserTmpAcl ta = null;
      // Logins of type WxWorkMp are checked against their menu rights; every other login needs the
      // create right from UserCanNewCase, and failing that also logs the user out.
      if (st.loginInfo.loginType == CESEnum_LoginType.WxWorkMp)
      {
        if (!HasAuthByWxMpMenu(rtId))
        {
          return Api(-1, Util.GetString(mRm, "R291", "您没有此模板的填报权限"));
        }
      }
      else if (IESWebCore.GetInstance().UserCanNewCase(st, rtId, st.loginInfo.userId, ref ta) == false)
      {
        BaseLogOut();
        return Api(-1, Util.GetString(mRm, "R291", "您没有此模板的填报权限"));
      }
      WebUtility.SetAspSessionIdCookie(this);

      MbForm fm = new MbForm(rtId, thisConn, this.HttpContext);

      // Underscores in lastKK are turned back into spaces before the key is passed to NewCase and
      // CloseForm.
      if (!string.IsNullOrEmpty(lastKK))
        lastKK = lastKK.Replace('_', ' ');

      if (!string.IsNullOrEmpty(copyKK) ||
          !string.IsNullOrEmpty(copyRcId))
      {
        //拷贝用例数据
        MbForm copyFrom = null;
        // copyKK wins over copyRcId: it reuses the live form in the session, while copyRcId opens
        // the case in a separate MbForm that must be closed afterwards.
        if (!string.IsNullOrEmpty(copyKK))
        {
          copyFrom = MbFormHelper._GetCurrentFm(copyKK, this.HttpContext, Session);
        }
        else
        {
          copyFrom = new MbForm(rtId, thisConn, this.HttpContext);
          bool prtOnly = false;
          if (!copyFrom.OpenCase(copyRcId, ref prtOnly, true, true, "", false))
          {
            // A copy source that cannot be opened ends the request with its own error, before any
            // new case exists.
            return Api(copyFrom.ErrInfo.ErrNumber, copyFrom.ErrInfo.ErrDescription);
          }

        }

        try
        {
          // On failure the previous form lastKK is closed too and the error from fm.ErrInfo is
          // returned.
          if (!fm.NewCase(true, false, "", "", ta, copyFrom))
          {
            CloseForm(lastKK);
            return Api(fm.ErrInfo.ErrNumber, fm.ErrInfo.ErrDescription);
          }
        }
        finally
        {
          // Only the form opened here from copyRcId is closed; a source found by copyKK stays open
          // in the session.
          if (!string.IsNullOrEmpty(copyRcId))
            copyFrom.Close(Session);
        }

      }
      else
      {
        if (!fm.NewCase(true, hasTransData == 1, tk, lastKK, ta))
        {
          CloseForm(lastKK);
          return Api(fm.ErrInfo.ErrNumber, fm.ErrInfo.ErrDescription);
        }
      }

      // After a successful create the previous form is closed, so the session holds only the new
      // one of the pair.
      if (!string.IsNullOrEmpty(lastKK))
      {
        CloseForm(lastKK);
      }

      MbFuncInfo fInfo = fm.MbFuncInfo;
      // directFill=1 copies the function's DirectFill flag onto the form and replaces the form
      // title with DirectFillName when that is set.
      if (fInfo != null && 1 == directFill)
      {
        fm.MbFormProp.DirectFill = fInfo.DirectFill;

        fm.MbFormProp.RtName = string.IsNullOrEmpty(fInfo.DirectFillName) ? fm.MbFormProp.RtName : fInfo.DirectFillName;
      }

      fm.MbFormProp.DftRtId = dftRtId;

      int iFld = 0;
      string v = "";

      // Query parameters named F followed by a number seed field values on row 0 through
      // FldChanged, so ?F12=abc sets field 12 to 'abc'; keys whose rest is not an integer are
      // ignored.
      foreach (string k in Request.QueryKeys())
      {
        if (k[0] == 'F')
        {
          if (int.TryParse(k.Substring(1), out iFld))
          {
            v = (string)Request.QueryString[k];
            fm.FldChanged(v, iFld, 0, false, false);
          }
        }
      }

      // Only a form that received a key is registered; later actions look it up by that key.
      if (!string.IsNullOrEmpty(fm.MbFormProp.kk))
        StateManager.AddForm(fm, Session);

      var pg = AddJsConfgOnForm(st, fm.NeedDeviceAccess(), fm.MbFormProp.CanSaveTempWi, url);

      MbScenario scena = fm.MbScenarioObj;
      // The view model checks the scenario against the form data; a non-zero error number ends the
      // request with its message.
      MbFormViewModel fvm = new MbFormViewModel(fm.MbFormProp, fm.MbFormData, scena, st, fInfo);


      if (fvm.ErrInfo.ErrNumber != 0)
        return Api(fvm.ErrInfo.ErrNumber, fvm.ErrInfo.ErrDescription);

      if (RangeHasChart(scena.RangeList))
      {
        SetChartPostbackFlds(fm, scena);
      }

      ESRtTableRepo ft = new ESRtTableRepo();
      ft.Connect(st, "", "");
      // Field definitions come from the local copy of the template's tables; a null result means
      // the load failed and its error is returned.
      ESRtTables flds = ft.GetAll_Local(fInfo.LinkId, DBHelper.CreateDba2Local(Util.localDbKey(st), ""));
      if (flds == null)
      {
        return Api(ft.ErrNumber, ft.ErrDescription);
      }

      ESHomeRepo hRepo = new ESHomeRepo();
      hRepo.Connect(st, "", "");
      ESHome home = hRepo.GetOne(true);
      // The site attachment limit is stored on the form so InitRangeItems can use it for file
      // fields without their own size limit.
      fm.AttLimit = home.AttLimit;
      List<object> pages = new List<object>();
      int tId = 0;
      List<Trigger> triggers = new List<Trigger>();
      List<object> acts = new List<object>();
      MbChartRepository chartRepo = new MbChartRepository(st);
      List<MbRange> rngs = scena.RangeList;
      if (!string.IsNullOrEmpty(scena.ActionBar))
      {
        acts.Add(ConvertHelper.ToJsonObj<ActionBar>(scena.ActionBar));
      }
      // newCase=true makes InitRanges skip the saved location lookup and build detail rows only
      // for grids or tables that already have rows.
      pages.Add(new
      {
        layout = "solid",
        labelPos = "top",
        actionPage = new List<object>(),
        hasAction = false,
        pages = InitPages(scena),
        ranges = InitRanges(rngs, flds, fm, triggers, chartRepo, true),
        formType = scena.ScenarioType == Enum_ScenarioType.Prt ? "_prt" : scena.TId.ToString(),
        showType = scena.ShowType,
        FormKey = fm.MbFormProp.kk
      });
      tId = (int)scena.ShowType;

      cTmpRepo tr = new cTmpRepo();
      tr.Connect(st, "", "");
      // The template record supplies the auto-save fields, prompt and print options; a null result
      // ends with the repository error.
      cTmp tmp = tr.GetOne_Local(fInfo.LinkId, thisConn.localDBKey);
      if (tmp == null)
      {
        return Api(tr.ErrNumber, tr.ErrDescription);
      }
      // An empty IconProp text gives default icon settings instead of parsing.
      IconProp iProp = string.IsNullOrWhiteSpace(fInfo.IconProp) ? new IconProp() : ConvertHelper.ToJsonObj<IconProp>(fInfo.IconProp);
      MakeWaterMarkingWrapper(fInfo);
      // autoSave splits AutoSaveFillRtfIds on commas, so '3,5' gives ['3','5']; directFill is sent
      // as 1 or 2 rather than as a boolean.
      return Api(new
      {
        actions = acts,
        autoSave = string.IsNullOrWhiteSpace(tmp.Prop.AutoSaveFillRtfIds) ? new string[] { } : tmp.Prop.AutoSaveFillRtfIds.Split(','),
        directFill = fInfo.DirectFill ? 1 : 2,
        icons = "",
        icon = iProp.icon,
        iconProp = iProp.iconProp,
        id = fInfo.LinkId,
        title = Util.GetString(mRm, "R84686", "填报:") + fInfo.FuncName,
        name = fInfo.FuncName,
        showType = tId,
        pages = pages,
        request = new { },
        tabTitle = fInfo.LinkName,
        xlHeads = new List<object>(),
        tabs = GetRtts(flds),
        views = new List<object>(),
        triggers = triggers,
        autoActiveFld = GetAutoActiveFld(tmp.Prop, flds),
        isOuterLink = fInfo.IsOuterLink,
        linkUserId = fInfo.LinkUserId,
        linkUserName = fInfo.LinkUserName,

        hasAutoSave = !string.IsNullOrWhiteSpace(tmp.Prop.AutoSaveFillRtfIds) && tmp.Prop.AutoSaveFillRtfIds.Split(',').Count() > 0,
        promptNext = tmp.Prop.PromptNext,
        jsConfig = pg,
        neededAccess = layoutMode == "1",
        manualRules = fm.MbFormProp.ManualRules,
        preSaveRules = fm.MbFormProp.PreSaveRules,
        waterMarking = fInfo.ESWaterMarking == null ? null : fInfo.ESWaterMarking,
        waterMarkingUseRange = fInfo.WaterMarkingUseRange,
        waterMarkingUseType = fInfo.WaterMarkingUseType,

        stsXml = fm.GetStsXmlToJson(),
        qryOnly = tmp.QryOnly,
        prtCfg = fInfo.PrtCfg,
        noSaveNoPrint = tmp.Prop.NoSaveNoPrint,
        canPrintCase = fm.innerBook.GetCaseBook().canPrintCase,
        css = fm.innerBook.WebBook.m_oXlBookData.cssLst,
        childProcLimitInherit=fm.innerBook.CanAutoSaveAfterFill(),
        autoExecNextDelayClose=fm.innerBook.WebBook.thisBook.CloseAfterSave || fm.innerBook.WebBook.thisBook.wftId != 0,
        rcId = fm.MbFormProp.RcId
      });

    }

    /// <summary>
    /// Groups range ids into client pages, each range named 'p_' plus its RangeId. Without defined
    /// pages, Group_Style puts every range on one page titled 'simple' while other show types give
    /// each range its own page under the range title. With defined pages, each page lists the
    /// ranges whose PageId matches, in RangeList order, so a range whose PageId matches no page
    /// appears on none.
    /// </summary>
    List<Page> InitPages(MbScenario scena)
    {
      List<Page> pages = new List<Page>();
      if (scena.PageList == null || scena.PageList.Count == 0)
      {
        //不启用翻页
        if (scena.ShowType == Enum_ScenarioShowType.Group_Style)
        {
          pages.Add(new Page()
          {
            title = "simple",
            parts = scena.RangeList.Select<MbRange, string>(p => "p_" + p.RangeId.ToString()).ToList<string>()
          });
        }
        else
        {
          pages.AddRange(scena.RangeList.Select<MbRange, Page>(p => new Page() { title = p.RangeTitle, parts = new List<string> { "p_" + p.RangeId.ToString() } }));
        }
      }
      else
      {
        pages.AddRange(scena.PageList.Select<MbPage, Page>(t => new Page()
        {
          title = t.PageTitle,
          parts = scena.RangeList.Where<MbRange>(p => p.PageId == t.PageId).Select<MbRange, string>(p => "p_" + p.RangeId.ToString()).ToList<string>()
        }));
      }

      return pages;
    }
    /// <summary>
    /// Turns the items of one range into RangeItem descriptions for row idx of table dt: field
    /// items get value, display text, control style, options, rules and limits; chart items get
    /// their chart option text. emptyRow skips all value reading, which InitRanges uses for the
    /// blank row template of detail tables. The dynamic layout triggers of every item are appended
    /// to the shared triggers list, so one call per row adds the same triggers once per row. Items
    /// whose field is absent from dt or rtt are skipped.
    /// </summary>
    List<RangeItem> InitRangeItems(List<MbRangeItem> items, MbFormTable dt, ESRtTable rtt, MbForm fm, List<Trigger> triggers, MbChartRepository chartRepo, bool newCase = false, int idx = 0, bool emptyRow = false, ESRtTables tableList = null, List<ESLocation> locations = null)
    {
      List<RangeItem> ri = new List<RangeItem>();
      foreach (MbRangeItem i in items)
      {
        RtFld fld = null;

        int baseType = i.BaseType;
        string v = "";
        string txt = "";
        string src = "";
        MbChart chart = null;
        bool mia = false;
        Position i_position = null;
        ESRtField _fld = null;
        FldUiProp fldUiProp = null;
        string xlcss = "";
        if (i.ShowType == Enum_MbInventoryItemAdvShowType.Fld)
        {
          // In a single-record table a range may hold fields of another table; dt and rtt switch
          // to the item's own table and stay switched for the following items. This needs
          // tableList, which InitRanges passes only for single-record tables.
          if (rtt.Style == CESEnum_TabStyle.Single && i.RttId != rtt.Id)
          {

            string curTableName = fm.MbFormData.GetTableNameByRttId(i.RttId);
            dt = fm.MbFormData.FormTables[curTableName];
            rtt = tableList.FirstOrDefault(o => o.Id == i.RttId);
          }
          fld = dt.Flds().FirstOrDefault(o => o.RtfId == i.RtfId);
          if (fld == null) continue;

          // The UI properties are read per row, so read-only, hidden and locked states may differ
          // between rows of a detail table.
          fldUiProp = dt.GetFldUiProp(i.RtfId, idx);

          _fld = rtt.Fields.FirstOrDefault(o => o.Id == i.RtfId);
          if (_fld == null)
            continue;
          mia = _fld.StdMia;

          // The 2D barcode use type comes from the first standard of the field definition, or the
          // default when it has none.
          fld.UseTypeOf2dBarcode = _fld.FldStdList.Select(m => m.UseTypeOf2dBarcode).FirstOrDefault();

          // Special field kinds override the item's base type with the numbers the client expects:
          // a GIS field is sent as 71, and a barcode as 61 when the item style is 'qrEncode' or
          // the field uses QR encoding, 62 otherwise.
          if (fld.SpecialBaseType == CESEnum_SpecialBaseType.GIS)
          {
            baseType = 71;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.Barcode)
          {
            baseType = i.InputStyle == "qrEncode" || fld.UseTypeOf2dBarcode == CesEnum_UseTypeOf2dBarcode.QRCodeEncode ? 61 : 62;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.LinkBarcode)
          {
            baseType = 65;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.Location)
          {
            baseType = 16;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.ImgLocation)
          {
            baseType = 17;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.IDCardInfo)
          {
            baseType = 20;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.ReadIDCard)
          {
            baseType = 30;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.RecordVoice)
          {
            baseType = 31;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.PhotoGraph)
          {
            baseType = 32;
          }
          else if (fld.SpecialBaseType == CESEnum_SpecialBaseType.FindContact)
          {
            baseType = 33;
          }

          if (!emptyRow)
          {
            // The display text prefers the text of the UI properties and falls back to the raw
            // value when that is blank.
            v = dt.FldValue(i.RtfId, idx);
            txt = fldUiProp.Txt;
            if (string.IsNullOrWhiteSpace(txt))
            {
              txt = v;
            }

            // For base type 6 or 7, or GIS, the stored file is resolved into a URL in the work
            // directory: type 6 reads the field source, the others look the value up as a link
            // number through GetLinkFldPath. The text then becomes the bare file name.
            if (i.BaseType == 6 || i.BaseType == 7 || baseType == 71)//附件、链接文件等文件时的域值（文件名）
            {
              if (baseType != 62)
              {
                Dictionary<string, string> linkPaths = GetLinkFldPath(v);
                var treeValue = i.BaseType == 6 ? dt.FldSource(i.RtfId, idx) : (linkPaths.ContainsKey(v) ? linkPaths[v] : "");
                if (!string.IsNullOrWhiteSpace(treeValue))
                {
                  treeValue = Path.GetFileName(treeValue);
                  src = ServerFilePathToUrl(Pubfunc.FileSpec(st.loginInfo.workDir, treeValue));
                  txt = treeValue;
                }
              }
            }

            if (!newCase)
            {
              v = dt.FldValue(i.RtfId, idx);
            }

            // For an existing case, location fields get coordinates from the saved location whose
            // Address equals the value; no match leaves position null.
            if (!newCase && locations != null && !string.IsNullOrWhiteSpace(v))
            {
              if (fld.SpecialBaseType == CESEnum_SpecialBaseType.ImgLocation || fld.SpecialBaseType == CESEnum_SpecialBaseType.Location)
              {
                ESLocation loc = locations.FirstOrDefault(o => o.Address == v);
                if (loc != null)
                {
                  i_position = new Position(loc.Latitude, loc.Longitude);
                }
              }
            }
          }

          // autoComplete and selectFilter are first folded into picker, and picker is resolved
          // near the end by the mia flag: autoComplete when true, selectFilter otherwise. The
          // style is written back onto the MbRangeItem, so later rows of the same range start from
          // the adjusted value.
          if (i.InputStyle == "autoComplete" || i.InputStyle == "selectFilter")
          {
            i.InputStyle = "picker";
          }
          if (!string.IsNullOrEmpty(i.StyleFactor))
          {
            // When the stored style factor has a non-zero bt and its bt or st differs from the
            // current base type and standard type, the style is recomputed from the field with
            // Util.GetItemSty.
            StyleFactor styleFactor = ConvertHelper.ToJsonObj<StyleFactor>(i.StyleFactor);
            if (styleFactor.bt != 0 && !(baseType == styleFactor.bt && (int)i.StdType == styleFactor.st))
            {
              i.InputStyle = Util.GetItemSty(fld.SpecialBaseType, baseType, i.StdType, i.StdId, !fldUiProp.Readonly);
            }
          }
          // Dropdown sources with no style or plain 'text' become autoComplete when editable; when
          // read-only the computed style is used, with 'text' replaced by selectFilter.
          if (fldUiProp.InputDsType == CESEnum_InputDsType.dropdown)
          {
            if (i.InputStyle == "" || i.InputStyle == "text")
            {
              if (fldUiProp.Readonly)
              {
                i.InputStyle = Util.GetItemSty(fld.SpecialBaseType, baseType, i.StdType, i.StdId, !fldUiProp.Readonly);
                i.InputStyle = i.InputStyle == "text" ? "selectFilter" : i.InputStyle;
              }
              else
              {
                i.InputStyle = "autoComplete";
              }
            }
          }
          if (i.InputStyle == "picker")
          {
            i.InputStyle = mia ? "autoComplete" : "selectFilter";
          }
          xlcss = fldUiProp.Xlcss;
        }
        else
        {
          //chart
          if (i.ChartId > 0)
          {
            // Chart items read their data from the table the chart is bound to through
            // chart.TabId, not from dt, which is null for chart-only ranges.
            chart = new MbChart();
            chart = chartRepo.GetOne(i.ChartId);

            v = GetChartOption(fm.MbFormData.FormTables[fm.MbFormData.GetTableNameByRttId(chart.TabId)], chart);

          }
        }

        // Any field item still without a style gets the default from Util.GetItemSty, passing mia
        // as the last argument.
        if (i.ShowType == Enum_MbInventoryItemAdvShowType.Fld && string.IsNullOrEmpty(i.InputStyle))
        {
          i.InputStyle = Util.GetItemSty(fld.SpecialBaseType, baseType, i.StdType, i.StdId, mia);
        }

        ListSpec listSpec = null;
        // List-type standards with a list id get a ListSpec: the title is TitleFldId when
        // positive, else the list's system variable, and the list items split into filter fields,
        // filter fields that also use text, and description fields.
        if (i.StdType == CESEnum_StdType.List && i.ListId != 0)
        {
          MbInventoryList list = new MbInventoryListRepository(st, true).GetOne(i.ListId, null);
          if (list != null)
          {
            listSpec = new ListSpec()
            {
              titleFld = list.TitleFldId > 0 ? list.TitleFldId.ToString() : list.SysVar,
              multiFldArrange = (int)list.MultiFldArrange,
              containTitle = list.ContainTitle
            };
            foreach (var ii in list.Items)
            {
              if (ii.UseType == Enum_MbFldUseType.Filter)
              {
                listSpec.filterFlds.Add(new FilterFld()
                {
                  FldId = ii.FldId.ToString()
                });
              }
              else if (ii.UseType == Enum_MbFldUseType.FilterAndText)
              {
                listSpec.filterFlds.Add(new FilterFld()
                {
                  FldId = ii.FldId.ToString(),
                  UseText = true
                });
              }
              else
              {
                listSpec.descFlds.Add(ii.FldId.ToString());
              }
            }
          }
        }

        // id is 'rttId.rtfId' for a field and ItemId repeated as 'n.n' for other items. notNull is
        // 1 for a required field except an auto-id generated by the system, which stays 0.
        // sizeLimit uses the field's own FileSizeLimit, or the form's AttLimit when that is empty.
        // dv is true only for a non-zero Dvt other than 3, and swiper keeps the first 'swiper:'
        // token of Attrs up to a space.
        ri.Add(new RangeItem()
        {
          bt = baseType,
          colSpan = i.ColSpan,
          dynamicHidden = false,
          dynamicLayout = "",
          hidden = i.Hidden == 1 || i.ShowType == Enum_MbInventoryItemAdvShowType.Fld && fldUiProp.Hidden,
          hideLabel = i.HideLabel == 1,
          id = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? i.RttId.ToString() + "." + i.RtfId.ToString() : i.ItemId.ToString() + "." + i.ItemId.ToString(),
          label = !string.IsNullOrWhiteSpace(i.Title) ? i.Title : i.fldAliasOrName,
          name = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? fld.FldName : "",
          mark = i.HeadMark,
          options = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? GetOptions(fm, fld) : new { },
          multi = fm.MbFormData.FormControlMulti(i.RtfId),
          multiChar = fm.MbFormData.FormControlMultiChar(i.RtfId),
          stdId = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? ConvertHelper.ToInt32(Util.GetInputDsName(fld)) : 0,
          stdType = (int)i.StdType,
          sty = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? i.InputStyle : "",
          typ = i.ShowType,
          v = v,
          txt = txt,
          position = i_position,
          src = src,
          readOnly = false,
          locked = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld && fldUiProp.Locked,
          notNull = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? (fld.Required ? _fld.StdType == CESEnum_StdType.AutoId && _fld.FldStdList[0].AutoIdGen == CesEnum_AutoIdGen.SysGenerated ? 0 : 1 : 0) : 0,
          requiredPrompt = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? fld.RequiredPrompt : "",
          fillPrompt = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? fld.FillPrompt : "",
          ignoreChar = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? fld.IgnoreChar : "",
          multiSel = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld && fld.MultiSelList ? 1 : 0,
          chartId = i.ChartId,
          chart = chart,
          link = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? dt.GetFldUiProp(fld.RtfId, idx).Link : "",
          scanmulti = string.IsNullOrWhiteSpace(i.Attrs) ? false : i.Attrs.Contains("scan-multi"),
          scanprompt = string.IsNullOrWhiteSpace(i.Attrs) ? false : i.Attrs.Contains("scan-prompt"),
          auto = i.ShowType == Enum_MbInventoryItemAdvShowType.Fld ? fldUiProp.Trigger : 0,
          mia = mia,
          switchOpt = string.IsNullOrEmpty(i.SwitchOpt) ? new SwitchOpt() : ConvertHelper.ToJsonObj<SwitchOpt>(i.SwitchOpt),
          taOpt = string.IsNullOrEmpty(i.TAOpt) ? new TAOpt(1, 10) : ConvertHelper.ToJsonObj<TAOpt>(i.TAOpt),
          notNullCondSpec = (i.ShowType == Enum_MbInventoryItemAdvShowType.Fld) && (fld.Required) && !string.IsNullOrWhiteSpace(_fld.NotNullCond.Cond) ? 1 : 0,
          onlyCamera=i.OnlyCamera,
          style=i.Style,
          autoCompress = i.ShowType==Enum_MbInventoryItemAdvShowType.Fld?_fld.AutoCompress:false,
          sizeLimit = i.ShowType==Enum_MbInventoryItemAdvShowType.Fld? Util.GetFileSizeLimit(string.IsNullOrEmpty(_fld.FileSizeLimit) ? fm.AttLimit : _fld.FileSizeLimit):0,
          fpb=i.ShowType == Enum_MbInventoryItemAdvShowType.Fld && fld.UiProp.Fpb,
          dv=i.ShowType == Enum_MbInventoryItemAdvShowType.Fld && fld.UiProp.Dvt != 0 && !(fld.UiProp.Dvt==3),
          swiper = string.IsNullOrEmpty(i.Attrs)?"":Regex.Match(i.Attrs, "swiper:[^ ]*").Value,
          listSpec = listSpec,
          xlcss= xlcss
        });

        // Trigger JSON of each item is appended as it stands, with no removal of repeats.
        if (!string.IsNullOrWhiteSpace(i.DynamicLayout))
        {
          triggers.AddRange(ConvertHelper.ToJsonObj<List<Trigger>>(i.DynamicLayout));
        }
      }

      return ri;
    }
    /// <summary>
    /// Builds the client ranges of a scenario in RangeList order. Ranges with no table become plain
    /// or chart-only ranges; ranges tied to a table get their items from that table's data: one
    /// item list for a single-record table, or one list per record plus a blank row template, list
    /// and grid summaries and row counts for a detail table. For an existing case (newCase false)
    /// the case's saved locations are loaded once and passed down so location fields get
    /// coordinates. Ranges whose table is missing from tableList are left out.
    /// </summary>
    List<EsWeb.Models.Range> InitRanges(List<MbRange> rngs, ESRtTables tableList, MbForm fm, List<Trigger> triggers, MbChartRepository chartRepo, bool newCase = false)
    {
      List<ESLocation> locations = null;
      if (!newCase)
      {
        ESLocationRepo locRepo = new ESLocationRepo();
        locRepo.Connect(st, "", "");
        locations = locRepo.GetLocations(fm.WebBook.thisBook.RcId);
      }
      List<EsWeb.Models.Range> rgs = new List<EsWeb.Models.Range>();
      foreach (MbRange r in rngs.Where(o => o.Items != null))
      {
        List<RangeItem> items = new List<RangeItem>();
        List<List<RangeItem>> itemsG = new List<List<RangeItem>>();
        List<RangeItem> itemsD = new List<RangeItem>();
        List<List<LabelV>> listD = new List<List<LabelV>>();
        List<List<LabelV>> listG = new List<List<LabelV>>();
        List<RangeItem> zeroR = new List<RangeItem>();
        // A range without a table that contains a chart is emitted here as a chart range built
        // from all of its items.
        if (r.TabId <= 0)
        {
          if (r.Items.Exists(f => f.ChartId > 0))
          {
            itemsD = InitRangeItems(r.Items, null, null, fm, triggers, chartRepo, newCase);
            rgs.Add(new EsWeb.Models.Range()
            {
              coln = r.ColNumEachNum,
              dftState = r.DftState,
              fldNamesInGrid = new string[] { },
              fldsInGrid = new string[] { },
              fldNamesInList = new string[] { },
              fldsInList = new string[] { },
              fstRowLabel = r.FstRowLabel == 1,
              hideLabel = r.HideLabel == 1,
              title = r.RangeShowTitle == 1,
              id = "p_" + r.RangeId.ToString(),
              listTitleFld = r.ListTitleFldId.ToString(),
              listTitleFldName = "",
              name = !string.IsNullOrWhiteSpace(r.RangeTitle) ? r.RangeTitle : "",
              partLayout = FromLayoutUtils.GetPartLayout(r.FldTitlePos),
              recLayout = r.RecLayout,
              rttId = 0,
              sty = 1,
              items = itemsD,
              itemsInGrid = listG,
              itemsInList = listD,
              emptyDetailItem = zeroR,
              showType = (int)r.ShowType,
              tabId = r.TabId,
              leftFixColNum = r.LeftFixColNum,
              tabExt = 0,
              mark = r.CrossMark,
              countRn = 0,
              countCn = 0,
              totalFlds = new string[] { },
              style = r.Style,
              multiFldArrange = 0,
              containTitle = false
            });
          }
        }
        //计算字段关联表
        if (r.TabId == 0)
        {
          // The table of a range without TabId is taken from the first item that names one; this
          // writes into r.TabId on the scenario object itself.
          r.TabId = r.Items.Where(t => t.RttId != 0).Select<MbRangeItem, int>(t => t.RttId).FirstOrDefault<int>();
        }
        if (r.TabId == 0)
        {
          // A range still without a table and with no field items is emitted as a plain range
          // unless it has charts; a range with no items at all is dropped.
          if (!r.Items.Exists(f => f.ShowType == Enum_MbInventoryItemAdvShowType.Fld))
          {
            if (r.Items.Count == 0) continue;
            if (!r.Items.Exists(f => f.ChartId > 0))
            {
              items = InitRangeItems(r.Items, null, null, fm, triggers, null);
              rgs.Add(new EsWeb.Models.Range()
              {
                coln = r.ColNumEachNum,
                dftState = r.DftState,
                fldNamesInGrid = new string[] { },
                fldsInGrid = new string[] { },
                fldNamesInList = new string[] { },
                fldsInList = new string[] { },
                fstRowLabel = r.FstRowLabel == 1,
                hideLabel = r.HideLabel == 1,
                title = r.RangeShowTitle == 1,
                id = "p_" + r.RangeId.ToString(),
                listTitleFld = r.ListTitleFldId.ToString(),
                listTitleFldName = "",
                name = !string.IsNullOrWhiteSpace(r.RangeTitle) ? r.RangeTitle : "",
                partLayout = FromLayoutUtils.GetPartLayout(r.FldTitlePos),
                recLayout = r.RecLayout,
                rttId = 0,
                sty = 1,
                items = items,
                itemsInGrid = listG,
                itemsInList = listD,
                emptyDetailItem = zeroR,
                showType = (int)r.ShowType,
                tabId = r.TabId,
                leftFixColNum = r.LeftFixColNum,
                tabExt = 0,
                mark = r.CrossMark,
                countRn = 0,
                countCn = 0,
                totalFlds = new string[] { },
                style = r.Style,
                multiFldArrange = 0,
                containTitle = false

              });
              continue;
            }
          }
        }

        // rtt is looked up by the now final TabId; a range whose table is not in tableList
        // produces no output.
        ESRtTable rtt = tableList.FirstOrDefault(o => o.Id == r.TabId);
        if (rtt != null)
        {
          MbFormTable dt = null;
          string curTableName = "";
          curTableName = fm.MbFormData.GetTableNameByRttId(rtt.Id);
          dt = fm.MbFormData.FormTables[curTableName];
          if (dt != null)
          {
            string listTitleFldName = "";
            // Grid and list column settings are JSON holding comma lists; Trim(',') drops leading
            // and trailing commas before the split, so ',3,5,' gives ['3','5'].
            FldIdNames flds = !string.IsNullOrEmpty(r.FldsInGrid) ? ConvertHelper.ToJsonObj<FldIdNames>(r.FldsInGrid) : new FldIdNames();
            FldIdNames listFlds = !string.IsNullOrEmpty(r.FldsInList) ? ConvertHelper.ToJsonObj<FldIdNames>(r.FldsInList) : new FldIdNames();
            List<string> listFldIds = string.IsNullOrWhiteSpace(listFlds.FldIds) ? new List<string>() : listFlds.FldIds.Trim(',').Split(',').ToList<string>();
            List<string> gridFldIds = string.IsNullOrWhiteSpace(flds.FldIds) ? new List<string>() : flds.FldIds.Trim(',').Split(',').ToList<string>();
            List<string> gridFldWidths = string.IsNullOrWhiteSpace(flds.Widths) ? new List<string>() : flds.Widths.Trim(',').Split(',').ToList<string>();
            List<string> gridFldStats = string.IsNullOrWhiteSpace(flds.Totals) ? new List<string>() : flds.Totals.Trim(',').Split(',').ToList<string>();
            if (rtt.Style == CESEnum_TabStyle.Single)
            {
              // Single-record tables build their items once, for row 0, with tableList so items
              // from other tables can switch table.
              items = InitRangeItems(r.Items, dt, rtt, fm, triggers, chartRepo, newCase, 0, false, tableList, locations);
            }
            if (rtt.Style != CESEnum_TabStyle.Single)
            {
              if (r.Items.FirstOrDefault(o => o.ShowType == Enum_MbInventoryItemAdvShowType.Fld) != null)
              {
                // The blank row template is built with emptyRow true, so it carries styles and
                // flags but no values; it also decides gridHidden below.
                zeroR = InitRangeItems(r.Items, dt, rtt, fm, triggers, chartRepo, newCase, 0, true);
              }
              // Detail rows are built for an existing case, and for a new case only when the table
              // is a grid or already has rows (MaxRn above 0).
              if (!newCase || (newCase && (rtt.Style == CESEnum_TabStyle.Table_Grid || dt.MaxRn > 0)))
              {
                //交叉布局时，清除字段值
                if (newCase && rtt.Style == CESEnum_TabStyle.Table_Grid && r.CrossMark == 2 && dt.CountCn > 0)
                {
                  // Every cell of the book's cell matrix whose fid names a range item with
                  // HeadMark 2 gets empty v and txt.
                  var arrV = fm.WebBook.m_oXlBookData.cells;
                  var list = r.Items.Where(o => o.HeadMark == 2);
                  for (int t = 0; t < arrV.Count; t++)
                  {
                    for (int i = 0; i < arrV[t].Count; i++)
                    {
                      for (int j = 0; j < arrV[t][i].Count; j++)
                      {
                        if (arrV[t][i][j].fid != "" && list.FirstOrDefault(o => o.RtfId == ConvertHelper.ToInt16(arrV[t][i][j].fid)) != null)
                        {
                          arrV[t][i][j].v = "";
                          arrV[t][i][j].txt = "";
                        }
                      }
                    }
                  }
                }

                if (r.ListTitleFldId > 0)
                {
                  // The title field joins the list columns with a leading dot; GetListItems uses
                  // only the part after the dot.
                  listFldIds.Add("." + r.ListTitleFldId);
                }

                // One item list per record up to MaxRn; list and grid summaries are added per row
                // only when columns are configured for them.
                for (int idx = 0, len = dt.MaxRn; idx < len; idx++)
                {
                  itemsG.Add(InitRangeItems(r.Items, dt, rtt, fm, triggers, chartRepo, newCase, idx, false, null, locations));

                  if (listFldIds.Count > 0)
                    listD.Add(GetListItems(fm, dt, listFldIds.ToArray(), r.ListTitleFldId, idx, ref listTitleFldName));

                  if (gridFldIds.Count > 0)
                    listG.Add(GetListItems(fm, dt, gridFldIds.ToArray(), 0, idx, ref listTitleFldName));
                }
              }
              else
              {
                // Without rows only the list title name is looked up, and chart items are built
                // once against row 0 so the chart is still sent.
                if (r.ListTitleFldId > 0)
                {
                  ESRtField _fld = tableList.FindFld(r.ListTitleFldId);
                  listTitleFldName = _fld == null ? "" : _fld.Name;
                }
                //列表项无值，还要显示图表
                if (r.Items.FirstOrDefault(o => o.ChartId > 0) != null)
                {
                  itemsD = InitRangeItems(r.Items, dt, rtt, fm, triggers, chartRepo, newCase, 0, false, null, locations);
                }
              }
            }
            // Delete buttons need a writable book that allows deleting details and at least one
            // visible, unlocked column in the blank row template.
            bool showDelete = !fm.WebBook.thisBook.IsReadOnly && fm.WebBook.thisBook.CanDeleteDetails;
            bool gridHidden = zeroR.Where(o => !o.locked && !o.hidden).Count() == 0;
            showDelete = showDelete && !gridHidden;
            // tabExt adds 0x0A for downward and 1 for rightward extension, so both together give
            // 11; it is forced to 0 for read-only books and fully hidden grids.
            int tabExt = (rtt.ExtDownward ? 0x0A : 0) + (rtt.ExtRightward ? 1 : 0);
            if (fm.WebBook.thisBook.IsReadOnly || gridHidden)
            {
              tabExt = 0;
            }
            // items prefers the chart-only list, then the per-row lists of a detail table, then
            // the single-record list.
            rgs.Add(new EsWeb.Models.Range()
            {
              coln = r.ColNumEachNum,
              dftState = r.DftState,
              fldNamesInGrid = string.IsNullOrWhiteSpace(flds.FldNames) ? new string[] { } : flds.FldNames.Trim(',').Split(','),
              fldsInGrid = gridFldIds.ToArray(),
              colWidthsInGrid = gridFldWidths.ToArray(),
              totalFlds = gridFldStats.ToArray(),
              fldNamesInList = string.IsNullOrWhiteSpace(listFlds.FldNames) ? new string[] { } : listFlds.FldNames.Trim(',').Split(','),
              fldsInList = listFldIds.ToArray(),
              fstRowLabel = r.FstRowLabel == 1,
              hideLabel = r.HideLabel == 1,
              title = r.RangeShowTitle == 1,
              id = "p_" + r.RangeId.ToString(),
              listTitleFld = r.ListTitleFldId.ToString(),
              listTitleFldName = r.ListTitleFldId > 0 ? listTitleFldName : "",
              name = !string.IsNullOrWhiteSpace(r.RangeTitle) ? r.RangeTitle : rtt != null ? rtt.Name : "",
              partLayout = FromLayoutUtils.GetPartLayout(r.FldTitlePos),
              recLayout = r.RecLayout,
              rttId = r.Items.Where(t => t.RttId != 0).Select<MbRangeItem, int>(t => t.RttId).FirstOrDefault<int>(),
              sty = (int)rtt.Style,
              items = itemsD.Count > 0 ? (object)itemsD : rtt.Style != CESEnum_TabStyle.Single ? (object)itemsG : items,
              itemsInGrid = listG,
              itemsInList = listD,
              emptyDetailItem = zeroR,
              showType = (int)r.ShowType,
              tabId = r.TabId,
              leftFixColNum = r.LeftFixColNum,
              tabExt = tabExt,
              showDelete = showDelete,
              mark = r.CrossMark,
              countRn = dt.CountRn,
              countCn = dt.CountCn,
              maxRn = dt.MaxRn,
              rowCount = dt.RowsCount,//用于翻页数计算
              style = r.Style,
              multiFldArrange = (int)r.MultiFldArrange,
              containTitle = r.ContainTitle
            });
          }
        }

      }

      return rgs;
    }

    /// <summary>
    /// 展开图表配置，拼接当前表列数据，最后返回标准echarts配置
    /// </summary>
    string GetChartOption(IESFormTable dt, MbChart chart)
    {
      // Copies the table into a DataTable with one column per field name and one row per record,
      // reading values by field name, and keeps an id-to-name map; both go to
      // MbFormViewModel.MakeChartOption, which produces the returned option text.
      DataTable data = new DataTable();
      Dictionary<int, string> fIds = new Dictionary<int, string>();
      foreach (RtFld fld in dt.Flds())
      {
        data.Columns.Add(fld.FldName);
        fIds.Add(fld.RtfId, fld.FldName);
      }
      List<string> rows;
      for (int i = 0; i < dt.RecordNum; i++)
      {
        rows = new List<string>();
        foreach (string f in fIds.Values)
        {
          rows.Add(dt.FldValue(f, i));
        }
        data.Rows.Add(rows.ToArray());
      }

      return MbFormViewModel.MakeChartOption(chart, data, fIds);
    }

    /// <summary>
    /// Resolves a link number text into local file paths in the user's work directory; the returned
    /// map is keyed by link number. An empty input returns an empty map without opening a
    /// connection.
    /// </summary>
    public Dictionary<string, string> GetLinkFldPath(string linkNos)
    {
      Dictionary<string, string> links = new Dictionary<string, string>();
      if (string.IsNullOrEmpty(linkNos))
        return links;
      ESCasePic cp = new ESCasePic();
      cp.Connect(st, "", "");
      cp.GetLinksToLocal(linkNos, st.loginInfo.workDir, links);

      return links;
    }

    /// <summary>
    /// Opens case rcId of template rtId for viewing (op 0), editing, or handling work item wiId,
    /// and returns the same client description as NewForm plus title, copy, search and create
    /// rights. u, d, undo, canUntreadWi and canWatchWfProc are 0/1 flags copied onto the form; s is
    /// echoed in the script configuration as childProcLimitInherit2.
    /// </summary>
    [Visitor]
    public Microsoft.AspNetCore.Mvc.ActionResult ShowForm(string rtId, string rcId, int op = 0, string wiId = "", string lstWiId = "", int u = 0, int d = 0, int undo = 0, int s = 0, int canUntreadWi = 0, int canWatchWfProc = 0, string tk="", int ignoreNfsErr = 0, string url="")
    {
      if (!IsLogin)
      {
        if (!VisitorAuth(rtId, false))
        {
          EchoError(-1, Util.GetString(mRm, "R83186", "连接不存在"));
        }
      }
      WebUtility.SetAspSessionIdCookie(this);
      MbForm fm = new MbForm(rtId, thisConn, this.HttpContext);

      fm.MbFormProp.CanUpdate = (u == 1);
      fm.CanDelete = (d == 1);
      fm.CanUndo = (undo == 1);
      fm.MbFormProp.WiId = wiId;
      fm.LstWiId = lstWiId;
      fm.MbFormProp.CanUntreadWi = (canUntreadWi == 1);
      fm.CanWatchWfProc = (canWatchWfProc == 1);

      bool isOpen = false, prtOnly = false;
      if (wiId == "")
      {

        //如果未登录者访问能办理的案件，并且此功能开放给未登录访问，那么给予特权办理许可权限
        bool asVisitor = !IsLogin && VisitorAuth(rtId, false); 

        // Without a work item the case is opened directly; op 0 goes in as the view flag, and
        // asVisitor gives handling rights to a visitor allowed for this function.
        isOpen = fm.OpenCase(rcId, ref prtOnly, op == 0, MbFormHelper.HasFunc(rtId, st), tk, (ignoreNfsErr==1), asVisitor);
      }
      else
      {
        // Handling a work item first marks it open unless op is 2; a failed mark is tolerated only
        // when the session already holds a writable form for the same wiId, otherwise the call
        // stops with the ESM error.
        if (op != 2)
        {
          cESM esm = new cESM();
          esm.Connect(thisConn.m_stateForBradeTix, "", "");
          bool alreadyOpen = false;
          if (!esm.MarkOpen(rcId, wiId, op == 0, ref alreadyOpen))
          {
            bool mostBeNoneReadOnly = false;
            Dictionary<string, MbSessionData> mfs = Session.GetMbForms();
            if (mfs != null)
            {
              foreach (MbSessionData t in mfs.Values)
              {
                if (t.MbFormProp.WiId == wiId && !t.MbFormProp.ReadOnly)
                {
                  mostBeNoneReadOnly = true;
                  break;
                }
              }
            }

            if (!mostBeNoneReadOnly)
            {
              EchoError(esm.ErrNumber, esm.ErrDescription);
            }

          }
        }
        // DoWi receives op == 2 and op == 0 as its two flags.
        isOpen = fm.DoWi(wiId, rcId, op == 2, op == 0);
      }
      if (!isOpen)
      {
        // The failure reply carries the prtOnly flag that OpenCase set.
        return Api(fm.ErrInfo.ErrNumber, fm.ErrInfo.ErrDescription, new
        {
          prtOnly = prtOnly
        },0);
      }

      if (!string.IsNullOrEmpty(fm.MbFormProp.kk))
        StateManager.AddForm(fm, Session);

      var pgSize = AddJsConfgOnForm(st, fm.NeedDeviceAccess(), fm.MbFormProp.CanSaveTempWi, url);
      Util.Mixin(pgSize, new
      {
        childProcLimitInherit2 = s
      });
      MbScenario scena = fm.MbScenarioObj;
      MbFuncInfo fInfo = fm.MbFuncInfo;
      MbFormViewModel fvm = new MbFormViewModel(fm.MbFormProp, fm.MbFormData, scena, st, fInfo);

      if (RangeHasChart(scena.RangeList))
      {
        SetChartPostbackFlds(fm, scena);
      }

      //部分待办办理的待办案件，则记住wiId，需要时重新运行
      //将这些待办案件的信息用wiid的cookie记下来
      if (op != 0 && !string.IsNullOrWhiteSpace(wiId))
      {
        // For op other than 0 the wiid cookie keeps a comma list of work item ids: wiId is merged
        // into the existing cookie value through Pubfunc.f_appItemToList, or used alone when there
        // is no cookie.
        string ids = wiId;

        //获取当前打开文件的未办理待办
        string cookie = Request.GetCookie("wiid");
        if (!string.IsNullOrEmpty(cookie))
        {
          ids = cookie;
          Pubfunc.f_appItemToList(wiId, ref ids, ",", false);
        }

        this.Response.AppendCookie("wiid", ids);
      }

      if (fvm.ErrInfo.ErrNumber != 0)
        return Api(fvm.ErrInfo.ErrNumber, fvm.ErrInfo.ErrDescription);

      ESRtTableRepo ft = new ESRtTableRepo();
      ft.Connect(st, "", "");
      ESRtTables flds = ft.GetAll_Local(fInfo.LinkId, DBHelper.CreateDba2Local(Util.localDbKey(st), ""));
      if (flds == null)
      {
        return Api(ft.ErrNumber, ft.ErrDescription);
      }

      ESHomeRepo hRepo = new ESHomeRepo();
      hRepo.Connect(st, "", "");
      ESHome home = hRepo.GetOne(true);
      fm.AttLimit = home.AttLimit;

      List<object> pages = new List<object>();
      int tId = 0;
      List<Trigger> triggers = new List<Trigger>();
      List<object> acts = new List<object>();
      MbChartRepository chartRepo = new MbChartRepository(st);
      List<MbRange> rngs = scena.RangeList;
      if (!string.IsNullOrEmpty(scena.ActionBar))
      {
        acts.Add(ConvertHelper.ToJsonObj<ActionBar>(scena.ActionBar));
      }
      pages.Add(new
      {
        layout = "solid",
        labelPos = "top",
        actionPage = new List<object>(),
        hasAction = false,
        pages = InitPages(scena),
        ranges = InitRanges(rngs, flds, fm, triggers, chartRepo),
        formType = scena.ScenarioType == Enum_ScenarioType.Prt ? "_prt" : scena.TId.ToString(),
        showType = scena.ShowType,
        FormKey = fm.MbFormProp.kk
      });
      tId = (int)scena.ShowType;

      cTmpRepo tr = new cTmpRepo();
      tr.Connect(st, "", "");
      cTmp tmp = tr.GetOne_Local(fInfo.LinkId, thisConn.localDBKey);
      if (tmp == null)
      {
        return Api(tr.ErrNumber, tr.ErrDescription);
      }
      cESM esm2 = new cESM();
      esm2.Connect(thisConn.m_stateForBradeTix, "", "");
      cUserTmpAcl acl = new cUserTmpAcl();
      // GetBenchTmpTable refills flds with the current user's view of the template and reports the
      // create right used for newCaseEnable.
      esm2.GetBenchTmpTable(ref flds, ref acl, fInfo.LinkId, thisConn.m_stateForBradeTix.loginInfo.userId, thisConn.m_oUserOption);
      IconProp iProp = string.IsNullOrWhiteSpace(fInfo.IconProp) ? new IconProp() : ConvertHelper.ToJsonObj<IconProp>(fInfo.IconProp);
      MakeWaterMarkingWrapper(fInfo);

      if (op != 0 && !string.IsNullOrEmpty(wiId))
      {
        this.Response.AppendCookie("wiid", wiId);
      }
      // Title prefix: view for op 0, modify when there is no work item, handle otherwise.
      string title = fInfo.FuncName;
      if (op == 0)
      {
        title = Util.GetString(mRm, "R84685", "查看:") + fInfo.FuncName;
      }
      else if (wiId == "")
      {
        title = Util.GetString(mRm, "R84688", "修改:") + fInfo.FuncName;
      }
      else
      {
        title = Util.GetString(mRm, "R84687", "办理:") + fInfo.FuncName;
      }
      return Api(new
      {
        actions = acts,
        autoSave = string.IsNullOrWhiteSpace(tmp.Prop.AutoSaveFillRtfIds) ? new string[] { } : tmp.Prop.AutoSaveFillRtfIds.Split(','),
        directFill = fInfo.DirectFill ? 1 : 2,
        icons = "",
        icon = iProp.icon,
        iconProp = iProp.iconProp,
        id = fInfo.LinkId,
        title = title,
        name = fInfo.FuncName,
        showType = tId,
        pages = pages,
        request = new { },
        tabTitle = fInfo.LinkName,
        xlHeads = new List<object>(),
        tabs = GetRtts(flds),
        views = new List<object>(),
        triggers = triggers,
        autoActiveFld = "",
        isOuterLink = fInfo.IsOuterLink,
        linkUserId = fInfo.LinkUserId,
        linkUserName = fInfo.LinkUserName,

        hasAutoSave = !string.IsNullOrWhiteSpace(tmp.Prop.AutoSaveFillRtfIds) && tmp.Prop.AutoSaveFillRtfIds.Split(',').Count() > 0,
        promptNext = tmp.Prop.PromptNext,
        jsConfig = pgSize,
        manualRules = fm.MbFormProp.ManualRules,
        waterMarking = fInfo.ESWaterMarking == null ? null : fInfo.ESWaterMarking,
        waterMarkingUseRange = fInfo.WaterMarkingUseRange,
        waterMarkingUseType = fInfo.WaterMarkingUseType,

        stsXml = fm.GetStsXmlToJson(),
        qryOnly = tmp.QryOnly,
        prtCfg = fInfo.PrtCfg,
        noSaveNoPrint = tmp.Prop.NoSaveNoPrint,
        canPrintCase = fm.innerBook.GetCaseBook().canPrintCase,
        newCaseEnable = acl.create,
        forbiddenCopyNew = tmp.Prop.ForbiddenCopyNew,
        forbiddenSearch = tmp.Prop.ForbiddenSearch,
        css = fm.innerBook.WebBook.m_oXlBookData.cssLst,
        childProcLimitInherit = fm.innerBook.CanAutoSaveAfterFill(),
        autoExecNextDelayClose = fm.innerBook.WebBook.thisBook.CloseAfterSave || fm.innerBook.WebBook.thisBook.wftId != 0
      });
    }

    /// <summary>
    /// Builds label/value pairs of one record for list or grid summaries. Each id may be 'rtt.rtf'
    /// or a bare number, and only the part after the dot is used; ids unknown to RtfIndex or with
    /// an empty name are skipped. When an id equals listTitleFldId, its name is written to
    /// listTitleFldName for the range header.
    /// </summary>
    List<LabelV> GetListItems(MbForm fm, IESFormTable dt, string[] fldIds, int listTitleFldId, int idx, ref string listTitleFldName)
    {
      string fldName = "";
      string tableName = "";
      int tableId = 0;

      List<LabelV> lf = new List<LabelV>();

      string txt = "";
      string v = "";

      foreach (string ss in fldIds)
      {
        int fldId = ConvertHelper.ToInt32(ss.IndexOf(".") > -1 ? ss.Split('.')[1] : ss);

        if (fm.MbFormData.RtfIndex.ContainsKey(fldId))
        {
          fm.MbFormData.GetTableAndFldNameByRtfId(fldId, out fldName, out tableName, out tableId);
          if (!string.IsNullOrWhiteSpace(tableName))
          {
            if (listTitleFldId > 0 && listTitleFldId == fldId)
            {
              listTitleFldName = tableName;
            }
            v = dt.FldValue(fldId, idx);
            // The display text prefers the row's UI text and falls back to the value.
            txt = dt.GetFldUiProp(fldId, idx).Txt;
            if (string.IsNullOrEmpty(txt))
            {
              txt = v;
            }
            lf.Add(new LabelV()
            {
              id = tableId.ToString() + "." + fldId.ToString(),
              label = tableName,
              v = v,
              txt = txt
            });
          }
        }
      }

      return lf;
    }

    /// <summary>
    /// Flattens the table definitions into the client's 'tabs' list: each field gets id
    /// 'rttId.rtfId', the location special type is sent as 16 and every other field as its BaseType
    /// number.
    /// </summary>
    List<object> GetRtts(ESRtTables tableList)
    {
      List<object> rttList = new List<object>();
      foreach (ESRtTable rt in tableList)
      {
        List<object> flds = new List<object>();
        foreach (ESRtField f in rt.Fields)
        {
          flds.Add(new
          {
            bt = f.SpecialBaseType == CESEnum_SpecialBaseType.Location ? 16 : (int)f.BaseType,
            fullName = f.FullName,
            mark = f.HeadMark,
            rtfId = f.Id,
            id = rt.Id.ToString() + "." + f.Id.ToString(),
            name = f.Name,
            notNull = f.NotNull,
            opts = new List<string>(),
            stdId = f.StdId,
            stdType = f.StdType,
            sty = rt.Style,
            rttId = rt.Id
          });
        }
        rttList.Add(new
        {
          id = rt.Id,
          name = rt.Name,
          sty = (int)rt.Style,
          flds = flds
        });

      }
      return rttList;
    }

    /// <summary>
    /// Gives an image field a fresh copy of its picture named newNo plus the original extension and
    /// binds it to the field. The picture is fetched by number into the work directory when found;
    /// otherwise the field's current source file is copied. fileType returns the extension with its
    /// dot, such as '.png'. Returns false when neither source exists or SetFile2Fld fails.
    /// </summary>
    private bool UpdatePicFld(MbForm fm, string picNo, int rtfId, int rowIndex, string newNo, ref string fileType)
    {
      //拷贝图片文件到工作目录。查找的时候先找缓存，再找本机工作区，最后再下载到本地
      ESCasePic cp = new ESCasePic();

      cp.Connect(st, "", thisConn.localDBKey);
      string workDirTmp = WorkDir;
      Dictionary<string, string> pics = cp.GetPicsToLocal(picNo, workDirTmp, true);
      if (pics.ContainsKey(picNo))
      {
        fileType = Path.GetExtension(pics[picNo]);
        workDirTmp += Path.DirectorySeparatorChar + newNo + fileType;
        System.IO.File.Copy(pics[picNo], workDirTmp);
        return fm.SetFile2Fld(workDirTmp, rtfId, rowIndex, "", "");
      }
      else
      {
        workDirTmp = fm.GetFldSource(rtfId, rowIndex);
        if (string.IsNullOrEmpty(workDirTmp))
        {
          return false;
        }
        fileType = Path.GetExtension(workDirTmp);
        string newFile = WorkDir + Path.DirectorySeparatorChar + newNo + fileType;
        System.IO.File.Copy(workDirTmp, newFile);

        return fm.SetFile2Fld(newFile, rtfId, rowIndex, "", "");
      }

    }
    /// <summary>
    /// Removes row i of table rttId from the session form; crossTabInput is passed through for
    /// cross layouts. Errors become code -1 with the exception message.
    /// </summary>
    [HttpPost]
    public ApiResult RemoveRow()
    {
      try
      {
        string kk = Request["kk"];
        int rttId = ConvertHelper.ToInt32(Request["rttId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["i"]);
        int crossTabInput = ConvertHelper.ToInt32(Request["crossTabInput"]);
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        var rst = fm.RemoveRow(rttId, rowIndex, crossTabInput);

        return Api(rst);
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }


    /// <summary>
    /// Saves the session form as a temporary work item after binding the posted values, then closes
    /// it. positionMain is a JSON object whose pairs are joined as 'k@v' with '|', so keys 12 and
    /// 13 with values a and b become '12@a|13@b'. Errors are logged and returned through errMsg;
    /// rtId reports the template.
    /// </summary>
    bool _SaveTempWi(out string errMsg, out string rtId)
    {
      errMsg = "";
      rtId = "";
      try
      {
        string kk = Request["kk"];
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        rtId = fm.MbFormProp.RtId;

        var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Request["positionMain"]);
        string position = dict == null ? "" : string.Join("|", dict.Select(t => t.Key + "@" + t.Value));
        BindFormFldVals(fm);
        if (!fm.SaveTempWi(position))
        {
          errMsg = fm.ErrInfo.ToString();
          StateManager.log.log(errMsg);
          return false;
        }
        CloseForm(kk);
        return true;
      }
      catch (Exception err)
      {
        errMsg = err.ToString();
        StateManager.log.log("_saveform failed: " + errMsg);
        return false;
      }

    }

    [HttpPost]
    [Visitor]
    public ApiResult SaveTempWi()
    {
      string rtId = "";

      string errMsg = "";

      // Success returns an empty text; failure returns code -1 with the error collected by
      // _SaveTempWi.
      if (_SaveTempWi(out errMsg,out rtId))
      {
        return Api("");
      }
      return Api(-1, errMsg);
    }

    /// <summary>
    /// Accepts an edited detail row. For each image field of this table that was posted, an
    /// unchanged value whose source file exists is kept under its value plus extension; otherwise
    /// the picture is copied under a new random name and the posted value is replaced by that name.
    /// picFile maps 'F{rtfId}-{row}' to the file name and goes to fm.AcceptDetEntry after the
    /// remaining values are bound.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult AcceptDetEntry()
    {
      try
      {
        string kk = Request["kk"];
        int rttId = ConvertHelper.ToInt32(Request["rttId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        var form = Request.Form.ToNameValueCollection();
        Dictionary<string, string> picFile = new Dictionary<string, string>();
        foreach (var ft in fm.Tables.Values.Where(x => x.RttId == rttId))
        {
          foreach (var f in ft.Flds())
          {
            if (form.AllKeys.Contains("F" + f.RtfId.ToString()) && f.BaseType == CESEnum_BaseType.Image)
            {
              string guid = Pubfunc.RandomNo();
              string fileType = "";
              if (ft.FldValue(f.RtfId, rowIndex) == form["F" + f.RtfId.ToString()])
              {
                string filePath = ft.FldSource(f.RtfId, rowIndex);
                if (!string.IsNullOrEmpty(filePath))
                {
                  fileType = Path.GetExtension(filePath);
                  picFile.Add("F" + f.RtfId.ToString() + "-" + rowIndex.ToString(), form["F" + f.RtfId.ToString()] + fileType);
                  continue;
                }
              }
              if (UpdatePicFld(fm, form["F" + f.RtfId.ToString()], f.RtfId, rowIndex, guid, ref fileType))
              {
                picFile.Add("F" + f.RtfId.ToString() + "-" + rowIndex.ToString(), guid + fileType);
                form["F" + f.RtfId.ToString()] = guid;
              }
            }
          }
        }

        MbFormHelper._SetFldValueWithFormValue(form, fm, rttId, rowIndex);
        return Api(fm.AcceptDetEntry(rttId, rowIndex, picFile));
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Binds the posted main values (table 0, row -1) so they are in the form when the row is
    /// added, then adds one row at position row, -1 by default.
    /// </summary>
    [Visitor]
    public ApiResult AddEmptyRow(int row = -1)
    {
      try
      {
        string kk = Request["kk"];
        int rttId = ConvertHelper.ToInt32(Request["rttId"]);

        int crossTabInput = ConvertHelper.ToInt32(Request["crossTabInput"]);

        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, 0, -1);
        return Api(fm.AddEmptyRow(rttId, crossTabInput, 1, row));
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Applies one field change and returns the form's JSON reply parsed back into an object. A
    /// missing kk gives an error, a form no longer in the session gives an empty success, and an
    /// unknown field sets a noErr 4 result that fm.FldChanged then replaces.
    /// </summary>
    [Visitor]
    public ApiResult FldChanged()
    {
      StateManager.log.log("call fldchanged");
      try
      {
        string kk = Request["kk"];
        int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
        int rows = ConvertHelper.ToInt32(Request["rows"]);
        StringValues v = Request.Form["v"];
        bool coerce = false;
        // coerce is true only for coerce=1.
        if (ConvertHelper.ToInt32(Request["coerce"]) == 1) //SetOrNullGeoVal时为false
        {
          coerce = true;
        }
        string result = "";
        string err = "";
        if (string.IsNullOrEmpty(kk))
        {
          err = "输入参数有错，没有给出 kk";
          result = JsonConvert.SerializeObject(new
          {
            noErr = 2,
            err = err
          });
          return Api(-1, result);
        }

        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session, false);
        if (fm == null)
        {
          return Api();
        }
        int rttId = fm.RttIdOf(rtfId);
        if (rttId == 0)
        {
          result = JsonConvert.SerializeObject(new
          {
            noErr = 4,
            err = fm.ErrInfo.ToString()
          });
        }
        else
        {
          //表内交叉时，如果给出了ByOneRow，rowIndex 为逻辑行号，需要换算成物理行号
          if (0 != rows)
          {
            // Converts a logical row into a physical one when the client sent rows and the table
            // has a cross layout: with crossMark 1, rows 3, rowIndex 7 and maxRn 5, row 2 and
            // fixRow 1 give 2*5+1 = 11. maxRn is the record count of table 'T{rttId}_1'; other
            // cross marks keep rowIndex.
            int crossMark = fm.GetCrossMark(rttId);
            if (0 != crossMark)
            {
              int maxFixRn = 0;
              int maxRn = 0;
              EsWeb.Utility.ESWebCore.WebBookRepo oBook = fm.innerBook.WebBook;

              maxFixRn = oBook.xlTables.GetByName("T" + rttId.ToString() + "_2").RecNum;
              maxRn = oBook.xlTables.GetByName("T" + rttId.ToString() + "_1").RecNum;
              if (1 == crossMark)
              {
                int row = rowIndex / rows;
                int fixRow = rowIndex % rows;
                rowIndex = row * maxRn + fixRow;
              }
            }
          }
          // Only this field's own posted value is bound before the change runs.
          MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex, rtfId);
        }
        // dv=1 in the request turns on the last flag of FldChanged.
        result = fm.FldChanged((string)v, rtfId, rowIndex, coerce, Request["dv"] == "1");

        return Api(ConvertHelper.ToJsonObj<object>(result));
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Binds all posted values into the session form and flushes them with fm.FlushData.
    /// </summary>
    [Visitor]
    public ApiResult FlushData(string kk)
    {
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      BindFormFldVals(fm);
      fm.FlushData();
      return Api();
    }
    /// <summary>
    /// Binds the posted values into the session form, saves it with the selected users and the
    /// location text, and copies the save results into the out parameters for SaveForm.
    /// positionMain is joined as in _SaveTempWi. On failure errMsg and the first not-null field id
    /// are returned; promptPrint is set only when the book also allows printing the case.
    /// </summary>
    bool _SaveForm(out string errMsg, out string rtId, out string rcId, out string wiId,
      out string tasksInfo, out string promptNextMsg, out string okDesc, out string updId,
      out bool promptNextSilent, out int notNullFldId, out bool promptNext, out bool promptPrint)
    {
      errMsg = "";
      rcId = "";
      rtId = "";
      wiId = "";
      tasksInfo = "";
      promptNextMsg = "";
      okDesc = "";
      updId = "";
      promptNextSilent = false;
      notNullFldId = 0;
      promptNext = false;
      promptPrint = false;
      try
      {
        string kk = Request["kk"];
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        rtId = fm.MbFormProp.RtId;
        rcId = fm.MbFormProp.RcId;
        wiId = fm.MbFormProp.WiId;
        var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Request["positionMain"]);
        string position = dict == null ? "" : string.Join("|", dict.Select(t => t.Key+"@"+t.Value));
        BindFormFldVals(fm);
        string selectedUsers = Request["selectedUsers"];
        if (!fm.Save(selectedUsers, position, Session))
        {
          errMsg = fm.ErrInfo.ToString();
          notNullFldId = fm.FirstNotNullFId;
          StateManager.log.log(errMsg);
          return false;
        }
        if (!string.IsNullOrEmpty(fm.TasksInfo))
        {
          tasksInfo = fm.TasksInfo;
        }
        if (!string.IsNullOrEmpty(fm.UpdId))
        {
          updId = fm.UpdId;
        }
        if (!string.IsNullOrEmpty(fm.PromptNextMsg))
        {
          promptNextMsg = fm.PromptNextMsg;
        }
        if (!string.IsNullOrEmpty(fm.OkDesc))
        {
          okDesc = fm.OkDesc;
        }
        promptNextSilent = fm.PromptNextSilent;
        promptNext = fm.PromptNext;
        promptPrint = fm.PromptPrint && fm.innerBook.GetCaseBook().canPrintCase;

        return true;
      }
      catch (Exception err)
      {
        errMsg = err.ToString();
        StateManager.log.log("_saveform failed: " + errMsg);
        return false;
      }
    }

    [HttpPost]
    [Visitor]
    public ApiResult SaveForm()
    {
      StateManager.log.log("call saveform");

      string errMsg, rtId, rcId, wiId, tasksInfo, promptNextMsg, okDesc, updId;
      bool promptNextSilent;
      int notNullFldId = 0;
      bool promptNext = false;
      bool promptPrint = false;
      if (_SaveForm(out errMsg, out rtId, out rcId, out wiId, out tasksInfo, out promptNextMsg, out okDesc, out updId, out promptNextSilent, out notNullFldId, out promptNext, out promptPrint))
      {
        if (!string.IsNullOrEmpty(tasksInfo))
        {
          List<object> tsks = new List<object>();

          // tasksInfo is split on both '#' and '@' and read in pairs, so 'x#y@z#w' gives tasks
          // (x,y) and (z,w).
          string[] taskInfo = tasksInfo.Split(new char[] { '#', '@' });
          for (int i = 0; i < taskInfo.Length; i += 2)
          {
            var tk = new
            {
              id = taskInfo[i],
              name = taskInfo[i + 1],
            };
            tsks.Add(tk);
          }
          tasksInfo = JsonConvert.SerializeObject(tsks);
        }
        //获得办理详情路径
        string updUrl = "";
        // The first comma item of updId is split on ':'. A non-empty second part is a work item
        // id, and the URL opens that work item in handling mode with the template of its task;
        // otherwise the first part is a case id and the URL opens that case for editing with
        // update and delete rights.
        if (updId.Length > 0)
        {
          string[]  fild=updId.Split(',')[0].Split(':');
          if (fild.Length>0) {
            string myTaskId = "";
            if (fild[1].Length > 0)
            {
              //获得已完成数据的wiId
              myTaskId = fild[1];
              WorkItem wi = new WxWorkItemsRepository(st).GetOneByWiId(myTaskId);
              WfTask wft = new WfTaskRepository(st).GetOne(wi.TId);
              updUrl = "/form-fill?rtId=" + wft.RtId + "&rcId=" + fild[0] + "&op=1&wiId=" + fild[1] + "&canUntreadWi=0";
            }
            else
            {
              //获得待办数据的rcId
              myTaskId = fild[0];
              cRepCaseRepo repo = new cRepCaseRepo();
              repo.Connect(st, "", "");
              cRepCase curRec = repo.GetOne(myTaskId);
              updUrl = "/form-fill?rtId=" + curRec.RtId + "&rcId=" + fild[0] + "&op=1&u=1&d=1&undo=0";
            }
          }
          
        }

        return Api(new
        {
          tasks = ConvertHelper.ToJsonObj<object>(tasksInfo),
          promptNextMsg = promptNextMsg,
          promptNextSilent = promptNextSilent ? 1 : 0,
          updUrl = updUrl,
          okDesc = okDesc,
          promptNext = promptNext ? 1 : 0,
          promptPrint = promptPrint,
        });
      }
      // Error texts longer than 200 characters are shortened to a generic failure message plus
      // their first 50 characters.
      return Api(-1, errMsg.Length > 200 ? Util.GetString(mRm, "R80702", "操作失败") + " " + errMsg.Substring(0, 50) : errMsg);
    }

    /// <summary>
    /// Binds the posted values, then builds tree treeId for field rtfId on row rowIndex; an unknown
    /// field returns the form's error.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult GetTree()
    {
      try
      {
        StringValues kk = Request.Form["kk"];
        int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
        int treeId = MbFormHelper._GetIntParaFromPost(Request.Form, "treeId");
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        BindFormFldVals(fm);
        int rttId = fm.RttIdOf(rtfId);
        if (rttId == 0)
        {
          return Api(-1, fm.ErrInfo.ToString());
        }
        MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex, rtfId);
        object itm = fm.GetTree(treeId, rtfId, rowIndex);
        return Api(itm);
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Copies all posted values into the form: first the main values with table 0 and row -1, then
    /// for every multi-record table that sent 'rowIndex-{rttId}' the fields named 'F{rtfId}-{row}'
    /// for rows 0 through that index, so 'rowIndex-4' = 2 reads rows 0, 1 and 2. GIS and image
    /// fields are skipped.
    /// </summary>
    private void BindFormFldVals(MbForm fm)
    {
      MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, 0, -1);
      foreach (IESFormTable ft in fm.Tables.Values.Where(x => x.MultiRecords))
      {
        if (Request.Form.ContainsKey("rowIndex-" + ft.RttId.ToString()))
        {
          int rowIndex = int.Parse((string)Request.Form["rowIndex-" + ft.RttId.ToString()]);
          //控件重绘后把表内交叉行数传到了服务器端，因为表内交叉不能由base.SetFldValue()的调用决定表的行数
          if (ft.LayoutStyle == 4)
          {
            // The cross row count is updated before any row value is written.
            fm.UpdCrossRowNum(ft.RttId, rowIndex);
          }
          for (int i = 0; i <= rowIndex; i++)
          {
            foreach (var f in ft.Flds())
            {
              if (f.SpecialBaseType == CESEnum_SpecialBaseType.GIS)
              {
                continue;
              }
              if (f.BaseType == CESEnum_BaseType.Image)//图片字段，即传Multipart过来，也不更新字段值，而是单独处理，否则会清空原来的图片路径
              {
                continue;
              }
              string sName = "F" + f.RtfId.ToString() + "-" + i.ToString();
              if (Request.Form.ContainsKey(sName))
              {
                var vName = Request.Form[sName];
                // Writing row i raises MaxRn to at least i + 1, so a value for row 5 makes MaxRn
                // 6.
                ft.SetFldValue((string)vName, f.RtfId, i);
                //为新增行更新可统计行号
                if (ft.MaxRn < i + 1)
                  ft.MaxRn = i + 1;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns one page of a popup list for a field after binding the posted values; with expend
    /// 'true' the field value is bound a second time with table 0. GetList fills imgFldPath with
    /// picture numbers, which are resolved through GetPicFldPath and mixed into the result as
    /// imgFiles.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult PopList(bool first = false, List<MbListFilter> filters=null)
    {
      try
      {
        string kk = Request["kk"];
        int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
        int stdId = MbFormHelper._GetIntParaFromPost(Request.Form, "stdId");
        int page = ConvertHelper.ToInt32(Request["page"]);
        string search = (string)Request.Form["search"];
        string treeName = (string)Request.Form["treeName"];
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        BindFormFldVals(fm);
        int rttId = fm.RttIdOf(rtfId);
        if (rttId == 0)
        {
          return Api(-1, fm.ErrInfo.ToString());
        }
        if (Request.Form["expend"] == "true")
        {
          MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, 0, rowIndex, rtfId);
        }
        MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex, rtfId);
        var imgFldPath = new List<string>();
        object lstItm = fm.GetList(stdId, rtfId, rowIndex, page, search, treeName, (string)Request.Form["imgflds"], first, imgFldPath, filters);
        if (imgFldPath.Count > 0)
        {
          Dictionary<string, string> imgFileMap = GetPicFldPath(imgFldPath);
          lstItm = Util.Mixin(lstItm, new
          {
            imgFiles = imgFileMap
          });
        }
        return Api(lstItm);
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Deletes a case through a temporary form that is never stored in the session.
    /// </summary>
    [HttpPost]
    public ApiResult DeleteForm(string rtId, string rcId)
    {
      try
      {
        MbForm fm = new MbForm(rtId, thisConn, this.HttpContext);
        if (!fm.Delete(rcId))
        {
          return Api(fm.ErrInfo.ErrNumber, fm.ErrInfo.ToString());
        }
        return Api();
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Undoes work item wiId of case rcId through a form created without a template.
    /// </summary>
    [HttpPost]
    public ApiResult UndoForm(string wiId, string rcId)
    {
      try
      {
        MbForm fm = new MbForm("", thisConn, this.HttpContext);
        if (!fm.Undo(wiId, rcId))
        {
          return Api(-1, fm.ErrInfo.ToString());
        }
        return Api();
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Undoes work items pairwise from two comma lists, taking pairs by position and in order. The
    /// first failure ends the loop and returns its error, and the pairs before it stay undone.
    /// </summary>
    public ApiResult UndoFormBatch(string wiIds, string rcIds)
    {
      try
      {
        string[] widArray = wiIds.Split(',');
        string[] rcidArray = rcIds.Split(',');
        if (widArray.Length == rcidArray.Length)
        {
          MbForm fm = new MbForm("", thisConn, this.HttpContext);

          for (int i = 0; i < widArray.Length; i++)
          {
            if (!fm.Undo(widArray[i], rcidArray[i]))
            {
              return Api(-1, fm.ErrInfo.ToString());
            }
          }
        }
        return Api();
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }
    /// <summary>
    /// Checks an upload against the site size limit and the field's extension list. An oversize
    /// picture with error 55604 on a field with AutoCompress still passes: fileSize receives the
    /// target size and msg the limit message so UploadFile can compress after saving. Extensions
    /// are normalised, so a FileExt of ' JPG,.png' allows '.jpg' and '.png', compared without case.
    /// </summary>
    bool CheckFileLimit(int rtfId, IFormFile file, ref string msg, ref int fileSize)
    {
      ESRtFieldRepo ft = new ESRtFieldRepo();
      ft.Connect(st, "", "");

      ESRtField rtFld = ft.GetOne(rtfId);
      string curLimit = rtFld.FileSizeLimit;
      string curfileEx = rtFld.FileExt;

      ESHomeRepo hRepo = new ESHomeRepo();
      hRepo.Connect(st, "", "");
      ESHome home = hRepo.GetOne(true);

      string fileName = file.FileName;

      if (!home.CheckFileLimit((int)file.Length, rtFld.BaseType == CESEnum_BaseType.File ? "Link" : "pic", rtFld.FileSizeLimit))
      {
        if (home.ErrNumber == 55604 && rtFld.AutoCompress && Regex.IsMatch(file.FileName, "(bmp|jpg|jpeg|png|gif)$", RegexOptions.IgnoreCase))
        {
          // A File field without its own limit falls back to the site AttLimit; every other case
          // uses the field's own limit text.
          var filelimit = rtFld.BaseType == CESEnum_BaseType.File && string.IsNullOrEmpty(curLimit) ? home.AttLimit : curLimit;
          fileSize = Util.GetFileSizeLimit(filelimit);
          msg = home.ErrDescription;
        }
        else
        {
          msg = home.ErrDescription;
          return false;
        }
      }

      if (!string.IsNullOrEmpty(curfileEx))
      {
        if (!curfileEx.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t =>"."+ t.TrimStart('.').Trim().ToLower()).Contains(Path.GetExtension(file.FileName).ToLower()))
        {
          msg = string.Format(Util.GetString(mRm, "R586", "请选择文件类型为\u00A0{0}\u00A0的文件"), curfileEx);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Stores an uploaded file for field rtfId, row rowIndex of the session form and returns its
    /// URL (image) or name (file) plus the random link number prefixed to the stored name. The
    /// order is: size and type check, save under the work directory, compression when
    /// CheckFileLimit allowed it, watermark for images, the client's modification time, and last
    /// the binding through SetFile2Fld.
    /// </summary>
    [Visitor]
    public ApiResult UploadFile(IFormFile file, string kk, int rtfId, int rowIndex = 0)
    {
      if (file == null)
        return Api(-1, mRm.GetString("R84273"));
      string result = "";
      string linkNo = "";
      string fileName = "";
      string filespec = "";
      try
      {
        int fileSize = 0;
        string msg = "";
        try
        {
          if (!CheckFileLimit(rtfId, file, ref msg, ref fileSize))
          {
            return Api(-1, msg);
          }
        }
        catch { }

        CESEnum_BaseType baseType = CESEnum_BaseType.None;
        CESEnum_SpecialBaseType sBaseType = CESEnum_SpecialBaseType.NormalType;
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        MbFuncInfoRepository brepo = new MbFuncInfoRepository();
        brepo.Connect(st, "", "");
        MbFuncInfo finfo = brepo.GetFuncInfoByLinkId(fm.MbFormProp.RtId, true);
        // For a text watermark (Type 0) whose range contains '3', placeholders are filled: '<key>'
        // from the user's info, '<T{rttId}.F{rtfId}>' from row 0 of each table, and any leftover
        // '<T...>' is removed. For example '<T2.F5>' becomes the row 0 value of field 5 in table
        // 2.
        if (finfo.WaterMarkingUseType != CESEnum_WaterMarkingUseType.NoUse && finfo.WaterMarkingUseRange.IndexOf("3") != -1
           && finfo.ESWaterMarking != null && finfo.ESWaterMarking.WaterMarking.Type == 0)
        {
          Dictionary<string, object> rk = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
          cESM esm2 = new cESM();
          esm2.Connect(st, "", "");

          esm2.getUserInfo(ref rk, st.loginInfo.userId, true);

          foreach (string key in rk.Keys)
          {
            finfo.ESWaterMarking.WaterMarking.Word = finfo.ESWaterMarking.WaterMarking.Word.Replace("<" + key + ">", rk[key].ToString());
          }
          foreach (IESFormTable ft in fm.MbFormData.FormTables.Values)
          {
            for (int i = 0; i < ft.FldNum; i++)
            {
              RtFld r = ft.Flds(i);
              string key = "T" + ft.RttId.ToString() + ".F" + r.RtfId.ToString();
              key = "<" + key + ">";
              finfo.ESWaterMarking.WaterMarking.Word = finfo.ESWaterMarking.WaterMarking.Word.Replace(key, ft.FldValue(r.RtfId, 0));
            }
          }
          Regex rTemp = new Regex("\\<T.*?\\>", RegexOptions.Multiline);
          finfo.ESWaterMarking.WaterMarking.Word = rTemp.Replace(finfo.ESWaterMarking.WaterMarking.Word, "");
        }

        try
        {
          // Forbidden file names are refused with status 403 before anything is written.
          if (Util.IsForbiddonUploadFile(file.FileName))
          {
            return Api(-1, "forbidden 403", null, 403);
          }

          // The base and special type of rtfId are found by scanning every table; when no field
          // matches, both keep their defaults and fileName stays empty.
          foreach (IESFormTable it in fm.Tables.Values)
          {
            foreach (var fl in it.Flds().Where(x => x.RtfId == rtfId))
            {
              baseType = fl.BaseType;
              sBaseType = fl.SpecialBaseType;
              bool multiRecords = it.MultiRecords;
            }
          }

          linkNo = Pubfunc.RandomNo();
          string originalName = file.FileName;//保留原文件名
          if (baseType == CESEnum_BaseType.Image)
          {
            fileName = linkNo + "_" + Path.GetFileName(file.FileName);
          }
          else if (baseType == CESEnum_BaseType.File)
          {
            fileName = linkNo + "_" + Path.GetFileName(file.FileName);
          }
          if (sBaseType == CESEnum_SpecialBaseType.GIS)
          {
            // GIS uploads go into a folder named kk_rtfId_rowIndex under their original name and
            // return at once, without binding to the field.
            string Dir = kk + "_" + rtfId + "_" + rowIndex;
            filespec = WorkDir + Path.DirectorySeparatorChar + Dir + Path.DirectorySeparatorChar + Path.GetFileName(file.FileName);
            if (!Directory.Exists(Path.GetDirectoryName(filespec)))
            {
              Directory.CreateDirectory(Path.GetDirectoryName(filespec));
            }
            file.SaveAs(filespec);
            if (fileSize > 0 && !Util.CompressImage(filespec, fileSize))
            {
              return Api(-1, msg);
            }
            result = ServerFilePathToUrl(filespec);
            return Api(new
            {
              success = true,
              localPath = result,
              imgNo = Path.GetFileName(file.FileName)
            });
          }
          filespec = WorkDir + Path.DirectorySeparatorChar + fileName;
          file.SaveAs(filespec);
          if (fileSize > 0 && !Util.CompressImage(filespec, fileSize))
          {
            return Api(-1, msg);
          }
          // Images are read from a memory copy, the watermark is drawn over the full picture size
          // and the result overwrites the saved file; an image watermark (Type 1) loads its
          // picture from ImagePath first.
          if (baseType == CESEnum_BaseType.Image && finfo.WaterMarkingUseType != CESEnum_WaterMarkingUseType.NoUse && finfo.WaterMarkingUseRange.IndexOf("3") != -1
             && finfo.ESWaterMarking != null)
          {
            using (MemoryStream ms = ExportUtil.GetMemoryStream(filespec))
            {
              Bitmap bmp = new Bitmap(ms);
              using (Graphics g = Graphics.FromImage(bmp))
              {
                WaterMarking wm = finfo.ESWaterMarking.WaterMarking;
                string imagePath = wm.ImagePath;
                if (wm.Type == 1 && !string.IsNullOrEmpty(imagePath))
                {
                  using (MemoryStream imageStream = ExportUtil.GetMemoryStream(imagePath))
                  {
                    wm.Image = new Bitmap(new Bitmap(imageStream));
                  }
                }
                wm.Height = bmp.Height;
                wm.Width = bmp.Width;
                wm.Create(g);
              }
              bmp.Save(filespec);
            }
          }
          if (!string.IsNullOrEmpty(Request["lastModified"]))
          {
            long millis;
            if (long.TryParse(Request["lastModified"], out millis))
            {
              // lastModified holds milliseconds since the Unix epoch, taken in the server's local
              // time; 86400000 is one day past it. The value becomes the saved file's last write
              // time.
              DateTime lastModified = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddMilliseconds(millis);
              FileInfo fileInfo = new FileInfo(filespec);
              fileInfo.LastWriteTime = lastModified;
            }
          }

          if (baseType == CESEnum_BaseType.Image)
          {
            result = ServerFilePathToUrl(filespec);
          }
          else if (baseType == CESEnum_BaseType.File)
          {
            result = Path.GetFileName(file.FileName);
          }
          // Binding receives the original upload name as its last argument, while the stored file
          // carries the link number prefix.
          if (!fm.SetFile2Fld(filespec, rtfId, rowIndex, "", originalName))
          {
            return Api(-1, fm.ErrInfo.ErrDescription);
          }
        }
        catch (Exception err)
        {
          return Api(-1, err.Message);
        }

        return Api(new
        {
          localPath = result,
          linkNo = linkNo
        });
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Updates a multi-file field from the posted JSON; _UpdateMultiFileFld writes the path of the
    /// rebuilt zip into newZipPath. An empty path returns empty names; otherwise the reply gives
    /// the relative folder, the zip name and a download URL.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult SaveMultiFile()
    {
      string kk = Request["kk"];
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
      string json = Request["json"];

      ESWeb10.DataRequestCalToMb data = new ESWeb10.DataRequestCalToMb();

      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      string newZipPath = "";
      MbFormHelper._UpdateMultiFileFld(fm, rtfId, rowIndex, json, kk, ref newZipPath);
      string downloadUrl = "";

      if (string.IsNullOrWhiteSpace(newZipPath))
      {
        return Api(new
        {
          dir = "",
          zipName = "",
          downloadUrl = ""
        });
      }

      downloadUrl = ServerFilePathToUrl(newZipPath);
      return Api(new
      {
        dir = Util.MakeRelative(newZipPath),
        zipName = Path.GetFileName(newZipPath),
        downloadUrl = downloadUrl
      });
    }

    /// <summary>
    /// Streams one zip entry to path in chunks of the buffer size, creating the folder first.
    /// </summary>
    private void SaveEntry(ZipFile zip, ZipEntry ze, string path)
    {
      if (!Directory.Exists(Path.GetDirectoryName(path)))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
      }
      using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate))
      {
        byte[] buffer = new byte[12040];//缓冲区
        Stream bis = zip.GetInputStream(ze);
        int sz = 0;
        while ((sz = bis.Read(buffer, 0, buffer.Length)) > 0)
        {
          fs.Write(buffer, 0, sz);
        }
        bis.Close();
        fs.Close();
      }
    }

    /// <summary>
    /// True when the full path of path begins with the full path of baseDir plus one separator; the
    /// added separator keeps a sibling such as 'work2' from counting as inside 'work'.
    /// </summary>
    private static bool IsUnderDir(string baseDir, string path)
    {
      string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lists the files inside a multi-file zip and extracts the missing ones into workDir/id, where
    /// id is the link number or 't' plus the current ticks. The zip comes from the link number or
    /// from a 'chart/...' URL; no zip gives an empty list. Entries whose target falls outside that
    /// folder are skipped, and an error still returns the entries gathered so far.
    /// </summary>
    [Visitor]
    public ApiResult GetMultiFiles(string linkno, string kk = "", string src = "")
    {
      string id = !string.IsNullOrEmpty(linkno) ? linkno : "t" + DateTime.Now.Ticks;
      var entries = new List<object>();
      // dir is the part of workDir from 'chart' onward joined with id, so workDir must contain
      // 'chart'.
      string dirName = Path.Combine(st.loginInfo.workDir.Substring(st.loginInfo.workDir.IndexOf("chart")), id);
      try
      {
        string zipPath = "";
        if (!string.IsNullOrWhiteSpace(linkno))
        {
          cESM esm = new cESM();
          esm.Connect(thisConn.m_stateForBradeTix, "", "");

          zipPath = esm.picToLocal(linkno, 2);
          if (string.IsNullOrEmpty(zipPath))
          {
            EchoError(esm);
          }
        }
        else if (!string.IsNullOrWhiteSpace(src))
        {
          // A relative 'chart/' URL gets a leading slash before it is mapped to a server path.
          if (src.StartsWith("chart/"))
          {
            src = "/" + src;
          }
          zipPath = base.UrlToServerFilePath(src);
        }

        if (string.IsNullOrEmpty(zipPath))
        {
          return Api(new
          {
            files = entries,
            dir = dirName
          });
        }

        if (!System.IO.File.Exists(zipPath))
          throw new FileNotFoundException();
        ZipFile zip = new ZipFile(zipPath);
        List<string> files = new List<string>();
        string entryDir = Path.Combine(st.loginInfo.workDir, id);
        foreach (ZipEntry ze in zip)
        {
          if (ze.IsFile)
          {
            string localFile = Path.Combine(st.loginInfo.workDir, id, ze.Name);
            if (!IsUnderDir(entryDir, localFile))
            {
              continue;
            }
            entries.Add(new
            {
              name = ze.Name,
              size = ze.Size,
              url = ServerFilePathToUrl(Pubfunc.FileSpec(st.loginInfo.workDir + Path.DirectorySeparatorChar + id, ze.Name))
            });
            // Files already extracted by an earlier call are not written again.
            if (!System.IO.File.Exists(localFile))
            {
              SaveEntry(zip, ze, localFile);
            }
          }
        }
        zip.Close();
      }
      catch (Exception)
      {
      }

      return Api(new
      {
        files = entries,
        dir = dirName
      });
    }

    /// <summary>
    /// Returns a URL for the file of a link number. Numbers not starting with P or L are first
    /// looked for in the work directory as 'linkno_*' and the first match is returned; otherwise
    /// the file is fetched through picToLocal and a failure stops with the ESM error.
    /// </summary>
    [Visitor]
    [HttpPost]
    public ApiResult DownloadLinkFile(string linkno, string c = "", string src = "")
    {
      try
      {
        //图片，本机当前工作目录下已存在，那么直接返回
        if (!linkno.StartsWith("P") && !linkno.StartsWith("L"))
        {
          string[] pics = System.IO.Directory.GetFiles(st.loginInfo.workDir, linkno + "_*");
          if (pics.Length > 0)
          {
            return Api(new
            {
              localPath = ServerFilePathToUrl(pics[0])
            });
          }
        }
        //从服务器获取并下载至本地
        cESM esm = new cESM();
        esm.Connect(st, "", "");
        string filePath = esm.picToLocal(linkno, 2);
        if (string.IsNullOrEmpty(filePath))
        {
          EchoError(esm);
        }
        string url = ServerFilePathToUrl(filePath);
        return Api(new
        {
          localPath = url
        });
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }

    /// <summary>
    /// Binds the posted values, then asks the form for the dynamic standard of field rtfId on row
    /// rowIndex and returns the new input style, name, list width and minimum letter count.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult GetDynamicStdName()
    {
      try
      {
        string kk = Request["kk"];
        int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);

        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        BindFormFldVals(fm);
        int rttId = fm.RttIdOf(rtfId);
        if (rttId == 0)
        {
          return Api(-1, fm.ErrInfo.ToString());
        }
        MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex, rtfId);
        string name = "";
        int newInputStyle = 0;
        int listWidth = 0;
        int minLetter = 0;

        if (!fm.GetDynamicStdName(rtfId, rowIndex, ref newInputStyle, ref name, ref listWidth, ref minLetter))
        {
          return Api(-1, fm.ErrInfo.ErrDescription);
        }
        return Api(new
        {
          newInputStyle = newInputStyle,
          name = name,
          listWidthAuto = listWidth,
          minLetter = minLetter
        });
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }
    #region GetAllUsersInfo, 获取所有人员信息
    /// <summary>
    /// Fills the user list and department classes from the 'Dept' list and the role classes from a
    /// second 'Role' list for the same position; errors are logged and returned through errMsg.
    /// </summary>
    private bool _GetAllUsersInfo(int position, ref string userInfos, ref string deptInfos, ref string roleInfos, ref string errMsg)
    {
      Hashtable ht = new Hashtable();
      try
      {
        MbForm fm = MbFormHelper._GetCurrentFm(Request.Form["kk"], this.HttpContext, Session);
        ht = fm.GetUserList("Dept", "", position);
        userInfos = ht["userInfos"].ToString();
        deptInfos = ht["classInfos"].ToString();
        ht = fm.GetUserList("Role", "", position);
        roleInfos = ht["classInfos"].ToString();
        return true;
      }
      catch (Exception err)
      {
        errMsg = err.Message;
        errMsg = err.ToString();
        StateManager.log.log("_saveform failed: " + errMsg);
        return false;
      }
    }
    [HttpPost]
    public ApiResult GetAllUsersInfo()
    {
      // A position below 1 is raised to 1.
      int position = ConvertHelper.ToInt32(Request["position"]);
      position = position < 1 ? 1 : position;
      Dictionary<string, object> treeContent = null;
      List<object> users = new List<object>();
      List<object> roles = new List<object>();
      string userInfos = "";
      string deptInfos = "";
      string roleInfos = "";
      string err = "";
      if (_GetAllUsersInfo(position, ref userInfos, ref deptInfos, ref roleInfos, ref err))
      {
        if (!string.IsNullOrEmpty(userInfos))
        {
          // userInfos and roleInfos are read in pairs after splitting on ',' and '&', so
          // 'u1,A&u2,B' gives (u1,A) and (u2,B).
          string[] aa = userInfos.Split(new char[] { ',', '&' });
          for (int i = 0; i < aa.Length; i += 2)
          {
            var dt = new
            {
              k = aa[i],
              v = aa[i + 1]
            };
            users.Add(dt);
          }
        }

        if (!string.IsNullOrEmpty(deptInfos))
        {
          MbTree tree = new MbTree();
          ESWeb10.DataTreeToMb dataTree = new ESWeb10.DataTreeToMb();

          dataTree.multiSel = true;
          // deptInfos is read in triples of key, name and parent key, and a parent of '0' is sent
          // as empty to GetTreeData.
          string[] aa = deptInfos.Split(new char[] { ',', '&' });
          for (int i = 0; i < aa.Length; i += 3)
          {
            ESWeb10.DataTreeToMb.DataNodeOfTree nd = new ESWeb10.DataTreeToMb.DataNodeOfTree();
            nd.k = aa[i];
            nd.v = aa[i + 1];
            nd.fk = aa[i + 2].Equals("0") ? "" : aa[i + 2];
            dataTree.nodes.Add(nd);
          }

          treeContent = tree.GetTreeData(dataTree);
        }
        if (!string.IsNullOrEmpty(roleInfos))
        {
          string[] aa = roleInfos.Split(new char[] { ',', '&' });
          for (int i = 0; i < aa.Length; i += 2)
          {
            var dt = new
            {
              k = aa[i],
              v = aa[i + 1]
            };
            roles.Add(dt);
          }
        }

        return Api(new
        {
          users = users,
          depts = treeContent,
          roles = roles
        });
      }
      else
      {
        return Api(-1, err);
      }

    }
    #endregion
    #region GetUserList, 获取人员列表
    /// <summary>
    /// Fetches the users and classes of one list type and class for position from the session form.
    /// </summary>
    private bool _GetUserList(string type, string cls, int position, ref string userInfos, ref string classInfos, ref string errMsg)
    {
      Hashtable ht = new Hashtable();
      try
      {
        MbForm fm = MbFormHelper._GetCurrentFm(Request["kk"], this.HttpContext, Session);
        ht = fm.GetUserList(type, cls, position);
        userInfos = ht["userInfos"].ToString();
        classInfos = ht["classInfos"].ToString();
        return true;
      }
      catch (Exception err)
      {
        errMsg = err.ToString();
        StateManager.log.log("_saveform failed: " + errMsg);
        return false;
      }
    }
    [HttpPost]
    public ApiResult GetUserList(string type, string cls, int position)
    {
      string userInfos = "";
      string deptInfos = "";
      string err = "";
      // Users are returned as k/v pairs split the same way as in GetAllUsersInfo; the class text
      // is not returned.
      if (_GetUserList(type, cls, position, ref userInfos, ref deptInfos, ref err))
      {
        List<object> users = new List<object>();
        if (!string.IsNullOrEmpty(userInfos))
        {
          string[] aa = userInfos.Split(new char[] { ',', '&' });
          for (int i = 0; i < aa.Length; i += 2)
          {
            var dt = new
            {
              k = aa[i],
              v = aa[i + 1]
            };
            users.Add(dt);
          }
          JsonConvert.SerializeObject(users);
        }
        return Api(users);
      }
      else
      {
        return Api(-1, err);
      }

    }
    #endregion

    /// <summary>
    /// Builds the print view from a form already in the session (kk, or the request's kk when
    /// blank) and forces op to 0. The rights flags are copied onto the form as in ShowForm; the
    /// reply is a reduced form description.
    /// </summary>
    [VisitorAttribute]
    public ActionResult PrintForm(string kk, string rtId, int op = 0, string wiId = "", string lstWiId = "", int u = 0, int d = 0, int undo = 0, int s = 0, int canUntreadWi = 0, int canWatchWfProc = 0, string tk = "")
    {
      string _kk = string.IsNullOrWhiteSpace(kk) ? Request["kk"] : kk;
      op = 0;


      WebUtility.SetAspSessionIdCookie(this);
      MbForm fm = MbFormHelper._GetCurrentFm(_kk, this.HttpContext, Session);

      fm.MbFormProp.CanUpdate = (u == 1);
      fm.CanDelete = (d == 1);
      fm.CanUndo = (undo == 1);
      fm.MbFormProp.WiId = wiId;
      fm.LstWiId = lstWiId;
      fm.MbFormProp.CanUntreadWi = (canUntreadWi == 1);
      fm.CanWatchWfProc = (canWatchWfProc == 1);


      var pg = AddJsConfgOnForm(st, fm.NeedDeviceAccess(), false, "");
      Util.Mixin(pg, new
      {
        childProcLimitInherit2 = s
      });
      MbScenario scena = fm.MbScenarioObj;
      MbFuncInfo fInfo = fm.MbFuncInfo;
      MbFormViewModel fvm = new MbFormViewModel(fm.MbFormProp, fm.MbFormData, scena, st, fInfo);

      if (RangeHasChart(scena.RangeList))
      {
        SetChartPostbackFlds(fm, scena);
      }


      if (fvm.ErrInfo.ErrNumber != 0)
        return Api(fvm.ErrInfo.ErrNumber, fvm.ErrInfo.ErrDescription);

      ESRtTableRepo ft = new ESRtTableRepo();
      ft.Connect(st, "", "");
      ESRtTables flds = ft.GetAll_Local(fm.MbFormProp.RtId, DBHelper.CreateDba2Local(Util.localDbKey(st), ""));

      List<object> pages = new List<object>();
      int tId = 0;
      List<Trigger> triggers = new List<Trigger>();
      List<object> acts = new List<object>();
      MbChartRepository chartRepo = new MbChartRepository(st);

      List<MbRange> rngs = scena.RangeList;
      if (!string.IsNullOrEmpty(scena.ActionBar))
      {
        acts.Add(ConvertHelper.ToJsonObj<ActionBar>(scena.ActionBar));
      }
      pages.Add(new
      {
        layout = "solid",
        labelPos = "top",
        actionPage = new List<object>(),
        hasAction = false,
        pages = InitRanges(rngs, flds, fm, triggers, chartRepo, false), //采用默认值作为打印部分的数值
        formType = scena.ScenarioType == Enum_ScenarioType.Prt ? "_prt" : scena.TId.ToString(),
        showType = scena.ShowType,
        FormKey = fm.MbFormProp.kk
      });
      tId = (int)scena.ShowType;

      cTmpRepo tr = new cTmpRepo();
      tr.Connect(st, "", "");
      cTmp tmp = tr.GetOne_Local(fInfo.LinkId, thisConn.localDBKey);

      IconProp iProp = string.IsNullOrWhiteSpace(fInfo.IconProp) ? new IconProp() : ConvertHelper.ToJsonObj<IconProp>(fInfo.IconProp);

      return Api(new
      {
        actions = acts,
        autoSave = string.IsNullOrWhiteSpace(tmp.Prop.AutoSaveFillRtfIds) ? new string[] { } : tmp.Prop.AutoSaveFillRtfIds.Split(','),
        directFill = fInfo.DirectFill ? 1 : 2,
        icons = "",
        icon = iProp.icon,
        iconProp = iProp.iconProp,
        id = fInfo.LinkId,
        name = fInfo.FuncName,
        showType = tId,
        pages = pages,
        request = new { },
        tabTitle = fInfo.LinkName,
        xlHeads = new List<object>(),
        tabs = GetRtts(flds),
        views = new List<object>(),
        triggers = triggers,
        autoActiveFld = "",
        isOuterLink = fInfo.IsOuterLink,
        linkUserId = fInfo.LinkUserId,
        linkUserName = fInfo.LinkUserName,

        hasAutoSave = !string.IsNullOrWhiteSpace(tmp.Prop.AutoSaveFillRtfIds) && tmp.Prop.AutoSaveFillRtfIds.Split(',').Count() > 0,
        promptNext = tmp.Prop.PromptNext,
        jsConfig = pg,
        stsXml = fm.GetStsXmlToJson()
      });
    }

    /// <summary>
    /// Binds the posted values of one row, runs the comma list of rule ids for that table and row,
    /// and returns the form's reply.
    /// </summary>
    [Visitor]
    public ApiResult ExecRules()
    {
      string kk = Request["kk"];
      int rttId = ConvertHelper.ToInt32(Request["rttId"]);
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
      string ruleIds = Request["ruleIds"];
      if (string.IsNullOrEmpty(kk))
      {
        return Api(-1, "输入参数有错，没有给出 kk");
      }
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex);
      string res = fm.ExecRules(ruleIds, rttId, rowIndex);
      return Api(res);
    }

    /// <summary>
    /// Runs every rule of the book whose Op list contains '6' through the manualApply path; the
    /// rule output text and flags are discarded.
    /// </summary>
    public ApiResult ExecRulesAfterPrint()
    {
      string kk = Request["kk"];
      if (string.IsNullOrEmpty(kk))
      {
        return Api(-1, "输入参数有错，没有给出 kk");
      }
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      List<EsWeb.Utility.ESWebCore.CaseBookRule> rules = fm.WebBook.thisBook.RulesAll;
      if (rules != null && rules.Count > 0)
      {
        string ruleIds = string.Join(",", rules.FindAll(o => Pubfunc.f_itemExists("6", o.Op, ",")).Select(o => o.Id));
        if (!string.IsNullOrEmpty(ruleIds))
        {
          EsWeb.Utility.Rules ruleRunner = new EsWeb.Utility.Rules(fm.WebBook, st);
          string text = "";
          bool flag = false;
          ruleRunner.Rule_Apply("manualApply", Util.ToList<string>(ruleIds, ','), null, ref flag, ref flag, ref text, ref text, false, -1, -1, -1, -1, -1, true);
        }
      }
      return Api();
    }

    #region ProcessOCRResult, 处理 OCR 识别的文字内容
    //处理 OCR 识别的文字内容
    [Visitor]
    public ApiResult UploadOCRImage(IFormFile file, string kk, int rtfId, int rowIndex = 0, CESEnum_OCRType ocrType = CESEnum_OCRType.增值税发票识别)
    {
      // Saves the upload under a random '.jpg' name in the work directory and hands it to
      // _ProcessOCRImage; the reply gives the image URL and its name without extension as imgNo,
      // and rtfId as 0.
      if (file == null)
        return Api(-1, mRm.GetString("R84273"));
      bool success = false;
      string linkNo = "";
      string wImg = "";
      string ocrInfo = "";
      string localPath = "";
      int rtfId0 = 0;
      string imgNo = "";
      string error = "";
      try
      {
        if (Util.IsForbiddonUploadFile(file.FileName))
        {
          return Api(-1, "forbidden 403", null, 403);
        }

        linkNo = Pubfunc.RandomNo() + ".jpg";
        wImg = WorkDir + Path.DirectorySeparatorChar + linkNo;
        if (!System.IO.Directory.Exists(Path.GetDirectoryName(wImg)))
        {
          System.IO.Directory.CreateDirectory(Path.GetDirectoryName(wImg));
        }

        file.SaveAs(wImg);

        ocrInfo = _ProcessOCRImage(wImg, kk, rtfId, rowIndex, ocrType, ref error);
        localPath = ServerFilePathToUrl(wImg);
        imgNo = Path.GetFileNameWithoutExtension(wImg);
        success = true;
      }
      catch (Exception err)
      {
        error = err.Message;
      }
      return Api(new
      {
        success = success,
        ocrInfo = ocrInfo,
        localPath = localPath,
        rtfId = rtfId0,
        imgNo = imgNo,
        error = error
      });
    }

    //处理 OCR 识别的文字内容
    string _ProcessOCRImage(string fileSpec, string kk, int rtfId, int rowIndex, CESEnum_OCRType ocrType, ref string error)
    {
      // Only the VAT invoice type is handled: a name ending in 'pdf' selects the PDF mode of
      // ReadVatInvoiceOCR, the image is bound to the field and SetOcrInfo writes the recognised
      // values into the form and returns its reply. Other types return an empty string.
      StateManager.log.log("ProcessOCRImage");
      OCRInfo oi = new OCRInfo();

      ESHomeRepo hRepo = new ESHomeRepo();
      hRepo.Connect(st, "", "");
      ESHome home = hRepo.GetOne(true);

      string tmpJson = "";
      if (home.TencentCloudId == "" || home.TencentCloudKey == "")
      {
        oi.Error = "您正在使用腾讯云提供的文字识别服务，请联系管理员在系统设置当中设置腾讯云API密钥。";
      }
      if (ocrType == CESEnum_OCRType.增值税发票识别)
      {
        VatInvoiceOCRHelper vi = new VatInvoiceOCRHelper(home.TencentCloudId, home.TencentCloudKey);
        if (fileSpec.ToLower().EndsWith("pdf"))
        {
          oi = vi.ReadVatInvoiceOCR(fileSpec, true, 1);
        }
        else
        {
          oi = vi.ReadVatInvoiceOCR(fileSpec, false, 1);
        }

        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        fm.RttIdOf(rtfId);
        fm.SetFile2Fld(fileSpec, rtfId, rowIndex, "", "");
        return fm.SetOcrInfo(tmpJson, rtfId, rowIndex, oi);
      }

      return "";
    }

    //身份证OCR接口
    EsWeb.Models.IdCardInfo _IdCardOcr(string imgPath, string frontOrBack)
    {
      // Reads the front or back of an ID card through TencentCloudHelper with the keys stored in
      // the home settings; without keys it returns only an error message.
      StateManager.log.log("IdCardOcr");
      EsWeb.Models.IdCardInfo rs = new EsWeb.Models.IdCardInfo();

      ESHomeRepo hRepo = new ESHomeRepo();
      hRepo.Connect(st, "", "");
      ESHome home = hRepo.GetOne(true);

      if (home.TencentCloudId == "" || home.TencentCloudKey == "")
      {
        rs.Error = "您正在使用腾讯云提供的身份证识别服务，请联系管理员在系统设置当中设置腾讯云API密钥。";
        return rs;
      }
      EsWeb.Models.TencentCloudHelper tc = new EsWeb.Models.TencentCloudHelper(home.TencentCloudId, home.TencentCloudKey, "ap-beijing");
      rs = tc.TXSDK_IDCardOCR(imgPath, frontOrBack, WebUtility.GetAppRoot(this.Request));
      return rs;
    }
    /// <summary>
    /// Processes every non-empty uploaded file in turn; each result overwrites the one before, so
    /// the reply reflects the last file. The file is saved under its own name in the work
    /// directory.
    /// </summary>
    [Visitor]
    public ApiResult UploadIdCard()
    {
      StateManager.log.log("call UploadIdCard");
      var files = Request.Files;
      StateManager.log.log("Files.Count = " + files.Count.ToString());

      string kk = Request["kk"];
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);

      string filespec = "";
      string error = "";
      string tmpJson = "";
      bool success = false;
      string photoUrl = "";
      int photoFldId = 0;
      string photoNo = "";
      foreach (var file in files)
      {
        if (file.Length > 0)
        {
          try
          {
            if (Util.IsForbiddonUploadFile(file.FileName))
            {
              return Api(-1, "forbidden 403", null, 403);
            }

            string fileName = Pubfunc.RandomNo() + ".jpg";
            filespec = WorkDir + Path.DirectorySeparatorChar + Path.GetFileName(file.FileName);
            if (!System.IO.Directory.Exists(Path.GetDirectoryName(filespec)))
            {
              System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filespec));
            }

            file.SaveAs(filespec);
            tmpJson = _ProcessIDCardImg(filespec, kk, rtfId, rowIndex, ref photoUrl, ref photoFldId, ref photoNo, ref error);
            success = true;
          }
          catch (Exception err)
          {
            error = err.Message;
          }
        }
      }
      return Api(new
      {
        success = success,              //上传是否成功
        ocrInfo = tmpJson,              //OCR 的字符串
        localPath = photoUrl,           //返回图片的 url
        rtfId = photoFldId,             //photoFieldId, 字段ID
        imgNo = photoNo,                //正反面都有一个唯一标识码, 用于删除临时文件
        error = error
      });
    }
    /// <summary>
    /// Reads the front side and joins the fields with '|' in a fixed order: name, sex, nation,
    /// birth, address, id number, validity start, validity end, authority, an empty version slot
    /// and the photo path. SetIdCardInfo receives this text and reports the photo field id. An
    /// error or any warning returns an empty string with the message in error.
    /// </summary>
    string _ProcessIDCardImg(string fileSpec, string kk, int rtfId, int rowIndex,
      ref string photoUrl, ref int photoRtfId, ref string photoNo, ref string error)
    {
      EsWeb.Models.IdCardInfo ic = _IdCardOcr(fileSpec, "FRONT");
      if (ic.Error != null)
      {
        error = ic.Error;
        return "";
      }
      if (ic.WarnInfos != "")
      {
        error = ic.WarnInfos;
        return "";
      }

      string tmpJson = ic.Name;                   //姓名
      tmpJson = tmpJson + "|" + ic.Sex;         //性别
      tmpJson = tmpJson + "|" + ic.Nation;        //民族
      tmpJson = tmpJson + "|" + ic.Birth;       //出生
      tmpJson = tmpJson + "|" + ic.Address;     //住址
      tmpJson = tmpJson + "|" + ic.IdNum;       //身份证
      if (ic.ValidDate != "")
      {
        // ValidDate is split on '-' into start and end; an empty ValidDate leaves both slots empty
        // so the slot count stays the same.
        tmpJson = tmpJson + "|" + ic.ValidDate.Split('-')[0];   //有效日期开始
        tmpJson = tmpJson + "|" + ic.ValidDate.Split('-')[1];   //有效日期结束
      }
      else
      {
        tmpJson = tmpJson + "|";   //有效日期开始
        tmpJson = tmpJson + "|";   //有效日期结束
      }
      tmpJson = tmpJson + "|" + ic.Authority;   //签发机关
      tmpJson = tmpJson + "|";   //身份证版别，留空
      tmpJson = tmpJson + "|" + ic.PhotoPath;   //头像图片

      photoUrl = ic.PhotoUrl;
      photoNo = ic.PhotoNo;

      // The form lookup comes after recognition, so a recognition error returns before the form is
      // touched.
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      int rttId = fm.RttIdOf(rtfId);

      return fm.SetIdCardInfo(tmpJson, rtfId, ref photoRtfId, rowIndex);
    }
    #endregion
    #region TranslateGPS, 腾讯地图API, 根据经纬度查询地址信息
    /// <summary>
    /// Asks the map web service to convert the posted lat/lng with type 1 and returns its JSON
    /// unchanged; without a configured TxMapKey it returns the setup message.
    /// </summary>
    [VisitorAttribute]
    public ApiResult TranslateGPS()
    {
      StringValues lat = Request.Form["lat"];
      StringValues lng = Request.Form["lng"];
      try
      {
        string apiUrl = "";
        if (StateManager.ServerInfo.TxMapKey != "")
        {
          apiUrl = "https://apis.map.qq.com/ws/coord/v1/translate?locations=" + lat + "," + lng + "&type=1&key=" + StateManager.ServerInfo.TxMapKey + "";
        }
        else
        {
          return Api(-1, Util.GetString(mRm, "R83748", "请设置腾讯地图开发者密钥，详情参考https://lbs.qq.com/service/webService/webServiceGuide/overview"));
        }
        CESError err = null;
        string resJson = WebUtility.GetData(ref err, apiUrl);
        if (string.IsNullOrEmpty(resJson))
        {
          return Api(-1, err.ErrDescription);
        }
        JObject root = JObject.Parse(resJson);
        return Api(root);
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }
    #endregion
    #region DownloadFromWxAppJs, 下载从企业微信下载的照片或文件
    /// <summary>
    /// Fetches a media file by serverId through the Wx helper of the connection's agent, checks it
    /// against the size limit, binds it to the field and returns its name without extension and its
    /// URL.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult DownloadFromWxServer()
    {
      string serverId = Request["serverId"];
      string kk = Request["kk"];
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);

      StateManager.log.log(string.Format("begin DownloadFromWxServer: kk={0}, rtfId={1}, rowIndex={2}", kk, rtfId, rowIndex));

      int agentId = st.clientInfo.wxAgentId;
      // An agent id of 0 falls back to the app registered for the db; the lookup returns -1 when
      // there is none, leaving 0 and the error below.
      if (agentId == 0)
      {
        int agentId1 = StateManager.AllWxApps.GetAgentId(st.db);
        if (agentId1 != -1)
        {
          agentId = agentId1;
        }
      }

      if (agentId == 0)
      {
        return Api(-1, "没有对应的微信应用, 可能链接被中断。");
      }

      try
      {
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        string msg = "";
        IWxHelper wxHelper = StateManager.GetWxHelper(agentId, ref msg);
        string fileSpec = "";
        if (wxHelper == null)
        {
          return Api(-1, msg);
        }
        fileSpec = wxHelper.DownloadMediaFromWxServer(serverId);
        if (fileSpec == "")
        {
          return Api(-1, msg = wxHelper.ErrInfo.ErrDescription);
        }
        ESRtFieldRepo ft = new ESRtFieldRepo();
        ft.Connect(st, "", "");

        ESRtField rtFld = ft.GetOne(rtfId);
        long fileLen = new FileInfo(fileSpec).Length;
        ESHomeRepo hRepo = new ESHomeRepo();
        hRepo.Connect(st, "", "");
        ESHome home = hRepo.GetOne(true);
        // Over the limit, pictures on fields with AutoCompress and error 55604 are compressed to
        // the field's limit; anything else returns the limit message.
        if (!home.CheckFileLimit((int)fileLen, rtFld.BaseType == CESEnum_BaseType.File ? "Link" : "pic", rtFld.FileSizeLimit))
        {
          if (home.ErrNumber == 55604 && rtFld.AutoCompress && Regex.IsMatch(fileSpec, "(bmp|jpg|jpeg|png|gif)$", RegexOptions.IgnoreCase))
          {
            if (!Util.CompressImage(fileSpec, Util.GetFileSizeLimit(rtFld.FileSizeLimit)))
            {
              return Api(-1, home.ErrDescription);
            }
          }
          else
          {
            return Api(-1, home.ErrDescription);
          }
        }
        string fileName = Path.GetFileNameWithoutExtension(fileSpec);

        if (fm.SetFile2Fld(fileSpec, rtfId, rowIndex, "", ""))
        {
          return Api(new
          {
            localFile = fileName,
            localPath = ServerFilePathToUrl(fileSpec)
          });
        }

        return Api(-1, fm.ErrInfo.ErrDescription);

      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }

    }

    /// <summary>
    /// Same download as DownloadFromWxServer without the db fallback for the agent, followed by ID
    /// card recognition; recognition errors come back in error, not as a failed call.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult DownloadIdCardFromWxServer()
    {
      string serverId = Request["serverId"];
      string kk = Request["kk"];
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);

      StateManager.log.log(string.Format("begin DownloadIdCardFromWxServer: kk={0}, rtfId={1}, rowIndex={2}", kk, rtfId, rowIndex));

      string photoUrl = "";
      int photoRtfId = 0;
      string photoNo = "";

      int agentId = st.clientInfo.wxAgentId;
      if (agentId == 0)
      {
        return Api(-1, "没有对应的微信应用, 可能链接被中断。");
      }

      try
      {
        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        string msg = "";
        IWxHelper wxHelper = StateManager.GetWxHelper(agentId, ref msg);
        string fileSpec = "";
        if (wxHelper == null)
        {
          return Api(-1, msg);
        }
        fileSpec = wxHelper.DownloadMediaFromWxServer(serverId);
        if (fileSpec == "")
        {
          return Api(-1, wxHelper.ErrInfo.ErrDescription);
        }
        string tmpJson = _ProcessIDCardImg(fileSpec, kk, rtfId, rowIndex, ref photoUrl, ref photoRtfId, ref photoNo, ref msg);

        return Api(new
        {
          ocrInfo = tmpJson,                        //OCR 的字符串
          localPath = photoUrl,                     //返回图片的 URL
          rtfId = photoRtfId,                       //photoFieldId
          imgNo = photoNo,
          error = msg
        });
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }
    #endregion
    #region GetTxMapKey, 获取腾讯地图开发者密钥
    /// <summary>
    /// Returns the map key and app name from the server settings.
    /// </summary>
    [Visitor]
    public ApiResult GetTxMapKey()
    {
      var res = new { txMapKey = StateManager.ServerInfo.TxMapKey, txMapAppName = StateManager.ServerInfo.TxMapAppName };

      return Api(res);
    }
    #endregion
    #region SearchAddress, 腾讯地图API, 六级逆地址解析
    /// <summary>
    /// Reverse-geocodes lat/lng without points of interest and adds the map key to the returned
    /// JSON as 'key'.
    /// </summary>
    [VisitorAttribute]
    public ApiResult SearchAddress()
    {
      StringValues lat = Request.Form["lat"];
      StringValues lng = Request.Form["lng"];
      try
      {
        string apiUrl = "";
        if (StateManager.ServerInfo.TxMapKey != "")
        {
          apiUrl = $"https://apis.map.qq.com/ws/geocoder/v1/?location={lat},{lng}&get_poi=0&key={StateManager.ServerInfo.TxMapKey}";
        }
        else
        {
          return Api(-1, Util.GetString(mRm, "R83748", "请设置腾讯地图开发者密钥，详情参考https://lbs.qq.com/service/webService/webServiceGuide/overview"));
        }
        CESError err = null;

        string resJson = WebUtility.GetData(ref err, apiUrl);
        if (string.IsNullOrWhiteSpace(resJson))
        {
          return Api(-1, Util.GetString(mRm, "R84368", "定位失败") + ":" + err.ErrDescription);
        }

        JObject root = JObject.Parse(resJson);
        root.Add("key", StateManager.ServerInfo.TxMapKey);
        return Api(root as JObject);
      }
      catch (Exception err)
      {
        return Api(-1, Util.GetString(mRm, "R84368", "定位失败") + ":" + err.Message);
      }
    }
    #endregion
    /// <summary>
    /// Interprets a scanned code text for field rtfId; an unknown field returns code 4 with the
    /// form's error.
    /// </summary>
    [HttpPost]
    [Visitor]
    public ApiResult InterpretQRCode()
    {

      StringValues kk = Request.Form["kk"];
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
      StringValues fldValue = Request.Form["v"];
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      if (string.IsNullOrEmpty((string)kk))
      {
        return Api(-1, "输入参数有错，没有给出 kk");
      }
      MbForm fm = MbFormHelper._GetCurrentFm((string)kk, this.HttpContext, Session);
      if (fm.RttIdOf(rtfId) == 0)
      {
        return Api(4, fm.ErrInfo.ToString());
      }
      return Api(fm.InterpretQRCode((string)fldValue, rtfId, rowIndex));
    }
    #region CreateSignImg, 创建手写签名的png文件
    /// <summary>
    /// Decodes the posted base64 picture, turns white pixels transparent and saves it as a PNG with
    /// a random name in the work directory; the reply gives the URL, local path and file name, with
    /// both sizes 0.
    /// </summary>
    [VisitorAttribute]
    public ApiResult CreateSignImg()
    {
      StringValues imagebase64 = Request.Form["imagebase64"];
      try
      {
        Bitmap img1 = new Bitmap(new MemoryStream(Convert.FromBase64String(imagebase64)));
        string fileName = Pubfunc.GetRndName() + ".png";
        string filespec = WorkDir + Path.DirectorySeparatorChar + fileName;
        img1.MakeTransparent(Color.White);
        img1.Save(filespec, ImageFormat.Png);
        return Api(new
        {
          wi = 0,
          hi = 0,
          remote = ServerFilePathToUrl(filespec),
          local = filespec,
          link = fileName
        });
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }

    }
    #endregion
    #region SetSignContent, 添加一些控件的签名
    //添加一些控件的签名
    [VisitorAttribute]
    public ApiResult SetSignContent()
    {
      // Signs field rtfId with signId and binds the signature picture named by signPath. The path
      // is mapped from the host root and must lie under WorkDir, else 403; the sign is applied
      // before the file is bound, and either failure returns the form's error.
      try
      {
        string kk = Request["kk"];
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
        int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
        int signId = ConvertHelper.ToInt32(Request["signId"]);
        string wImg = Util.MapPath(Redirect_Host + Request["signPath"].TrimStart('/'));
        if (!IsUnderDir(WorkDir, wImg))
        {
          return Api(-1, "forbidden 403", null, 403);
        }

        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
        if (!fm.SetSignContent(rtfId, signId, rowIndex)
         || !fm.SetFile2Fld(wImg, rtfId, rowIndex, "", ""))
        {
          return Api(-1, fm.ErrInfo.ErrDescription);
        }
        return Api();
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }
    /// <summary>
    /// Returns the signatures the form offers for field rtfId on row rowIndex.
    /// </summary>
    public ApiResult GetSigns()
    {
      try
      {
        string kk = Request["kk"];
        int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
        int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);



        MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);

        return Api(fm.GetSigns(rtfId, rowIndex));
      }
      catch (Exception err)
      {
        return Api(-1, err.Message);
      }
    }
    #endregion
    #region OpenLink, 打开链接
    //打开post页面
    [VisitorAttribute]
    public ApiResult OpenLink()
    {
      // Opens a link cell after binding the row's values; when the link names another template
      // (rtId neither empty nor '0'), that template must be set up as a mobile function, else an
      // error is returned.
      string kk = Request["kk"];
      int rttId = ConvertHelper.ToInt32(Request["rttId"]);
      int rowIndex = ConvertHelper.ToInt32(Request["rowIndex"]);
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      int r = ConvertHelper.ToInt32(Request["r"]);
      int c = ConvertHelper.ToInt32(Request["c"]);

      string rtId = "";

      if (string.IsNullOrEmpty(kk))
      {
        return Api(-1, Util.GetString(mRm, "R212", "输入参数有错，没有给出 kk"));
      }
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex);
      object res = fm.OpenLink(rttId, rowIndex, rtfId, r, c, ref rtId);
      if (!rtId.Equals("") && !rtId.Equals("0") && !MbFormHelper.HasFuncNotWithUser(rtId, st))
      {
        return Api(-1, Util.GetString(mRm, "R212", "链接模板未设置为手机应用模块"));
      }
      return Api(res);
    }

    #endregion
    #region GetPositionInfo，手机从手机百度地图搜索所得地点信息（点击搜索时）
    /// <summary>
    /// Looks up the saved location for the form's case, field rtfId, row rn and the address text;
    /// none gives an error naming the address.
    /// </summary>
    public ApiResult GetPositionInfo()
    {
      int rtfId = ConvertHelper.ToInt32(Request["rtfId"]);
      string kk = Request["kk"];
      string address = Request["address"];
      int rn = ConvertHelper.ToInt32(Request["rn"]);

      string rcId = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session).MbFormProp.RcId;
      ESLocationRepo esRepo = new ESLocationRepo();
      esRepo.Connect(st, "", "");
      ESLocation q = esRepo.GetLocation(rcId, rtfId, rn, address);

      if (q != null)
      {
        return Api(new
        {
          title = q.Name,
          address = q.Address,
          lat = q.Latitude,
          lng = q.Longitude
        });
      }

      return Api(-1, "未找到地址 " + address);
    }


    #endregion
    #region RequestFmt , 格式化
    /// <summary>
    /// Formats v by the style of field fid and returns the text, the formatted value and the style
    /// string.
    /// </summary>
    [VisitorAttribute]
    public ApiResult RequestFmt(string kk, string fid, string v)
    {
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);

      string v_f = "";
      string s = "";

      fm.innerBook.GetESFormat().getValByStyle(fid, ref v, ref v_f, ref s);

      return Api(new
      {
        txt = v,
        vf = v_f,
        fs = s,
      });
    }
    #endregion


    #region GetInventoryStyle, 获取列表样式和查询字段定义, 传入参数 rt_id
    /// <summary>
    /// Describes the list page of a function found by id or by rtId: its columns per table, the
    /// list layout with description, total and filter fields, custom items, watermark and rights. A
    /// function that comes back with FuncId 0 is initialised first and read again. The list is
    /// cached for the work item return path of GetInventory.
    /// </summary>
    [VisitorAttribute]
    public ApiResult GetInventoryStyle()
    {
      int id = ConvertHelper.ToInt32(Request["id"]);
      string rtId = Request["rtId"];

      if (id == 0 && string.IsNullOrWhiteSpace(rtId))
      {
        return Api(-1, mRm.GetString("R84054"));

      }
      MbFuncInfoRepository repo = new MbFuncInfoRepository();
      repo.Connect(st, "", "");

      MbFuncInfo fInfo = string.IsNullOrWhiteSpace(rtId) ? repo.GetOne(id, true) : repo.GetFuncInfoByLinkId(rtId, true);
      if (fInfo.FuncId == 0)
      {
        InitFormOrQryFunc(rtId, false, true);
        fInfo = repo.GetFuncInfoByLinkId(rtId, true);
      }

      if (!IsLogin && !fInfo.Visitor) EchoError(-1, Util.GetString(mRm, "R83186", "连接不存在"));

      ESRtTableRepo ft = new ESRtTableRepo();
      ft.Connect(st, "", "");

      ESRtTables flds = new ESRtTables();
      cESM esm2 = new cESM();
      esm2.Connect(thisConn.m_stateForBradeTix, "", "");
      cUserTmpAcl acl = new cUserTmpAcl();
      esm2.GetBenchTmpTable(ref flds, ref acl, fInfo.LinkId, thisConn.m_stateForBradeTix.loginInfo.userId, thisConn.m_oUserOption);

      // Outer links give callers who are not logged in the create right.
      if (!IsLogin && fInfo.IsOuterLink)
      {
        acl.create = true;
      }

      cTmpRepo tr = new cTmpRepo();
      tr.Connect(st, "", "");
      // The template record is read only for ForbiddenCopyNew and ForbiddenSearch in the reply.
      cTmp tmp = tr.GetOne_Local(fInfo.LinkId, st.webLocalDBKey);

      List<object> fds = new List<object>();
      foreach (ESRtTable rt in flds)
      {
        List<object> _flds = new List<object>();
        foreach (ESRtField f in rt.Fields)
        {
          int baseType = (int)f.BaseType;
          string style = "";

          int stdId = 0;
          string v = "";
          //效果同查看时的处理方式
          GetFldBaseTypeAndStyle(ref baseType, ref style, ref v, ref stdId, "", f, "");
          _flds.Add(new
          {
            bt = baseType,
            fullName = string.IsNullOrWhiteSpace(f.FullName) ? rt.Name + "." + f.Name : f.FullName,
            mark = f.HeadMark,
            rtfId = f.Id,
            id = rt.Id.ToString() + "." + f.Id.ToString(),
            name = f.Name,
            notNull = f.NotNull,
            stdId = f.StdId,
            stdType = f.StdType,
            sty = rt.Style,
            rttId = rt.Id,
            dataType = f.DataType
          });
        }
        fds.Add(new
        {
          id = rt.Id,
          name = rt.Name,
          sty = (int)rt.Style,
          flds = _flds
        });

      }

      MbInventoryListRepository iRepo = new MbInventoryListRepository(st, false);
      MbInventoryList inventoryList = iRepo.GetOne(fInfo.FormList, flds); //有.xml直接装载，无返回查询并创建
      inventoryList = inventoryList == null ? new MbInventoryList() : inventoryList;
      ListSpec pParam = new ListSpec()
      {
        coln = inventoryList.ColNumEachRow,
        hideLabel = false,
        iconFld = inventoryList.IconFldId != 0 ? inventoryList.IconFldId.ToString() : "",
        locFld = inventoryList.LocFldId != 0 ? inventoryList.LocFldId.ToString() : "",
        id = "",
        name = "",
        partLayout = FromLayoutUtils.GetPartLayout(inventoryList.FldTitlePos),
        titleFld = inventoryList.TitleFldId != 0 ? inventoryList.TitleFldId.ToString() : (string.IsNullOrWhiteSpace(inventoryList.SysVar) ? "" : inventoryList.SysVar),
        typ = ((int)inventoryList.ShowType).ToString(),
        multiFldArrange = (int)inventoryList.MultiFldArrange,
        containTitle = inventoryList.ContainTitle
      };
      //至少有三个可用字段的支持，表的第一个字段
      if (inventoryList.Items.Count == 0 && flds.Count > 0)
      {
        // With no single-record table the default columns are the system variables from
        // GetInventorySysVarArr; otherwise the first three fields of the first single-record
        // table.
        ESRtTable rt = flds.FirstOrDefault(o => o.Style == CESEnum_TabStyle.Single);
        if (rt == null)
        {
          string[] sysFlds = GetInventorySysVarArr();
          for (int i = 0; i < sysFlds.Length; i++)
          {
            string item = sysFlds[i];
            inventoryList.Items.Add(new MbInventoryItem() { ListId = fInfo.FormList, FldId = 0, SysVar = item });
          }
        }
        else
        {
          foreach (ESRtField item in rt.Fields.Take<ESRtField>(3))
          {
            inventoryList.Items.Add(new MbInventoryItem() { ListId = fInfo.FormList, FldId = item.Id, SysVar = "" });
          }
        }
      }

      // Cached with a lifetime argument of 5 under 'MbInventoryList-{db}-{rtId}' only when absent,
      // so an existing entry is not refreshed here.
      if (WebCache.Get<MbInventoryList>("MbInventoryList-" + st.db + "-" + rtId) == null)
      {
        WebCache.Set("MbInventoryList-" + st.db + "-" + rtId, inventoryList, 5);
      }

      // Show items become description columns (field ids or 'sysVar.' names), Stat items totals,
      // and Filter items filters, with FilterAndText filters also using text.
      foreach (MbInventoryItem li in inventoryList.Items)
      {
        if (li.UseType == Enum_MbFldUseType.Show)
        {
          if (li.FldId > 0)
          {
            pParam.descFlds.Add(li.FldId.ToString());
          }
          else
          {
            if (!string.IsNullOrEmpty(li.SysVar) && li.SysVar.StartsWith("sysVar."))
            {
              pParam.descFlds.Add(li.SysVar);
            }
          }
        }
        else if (li.UseType == Enum_MbFldUseType.Stat)
        {
          pParam.totalFlds.Add(li.FldId.ToString());
        }
        else if (li.UseType == Enum_MbFldUseType.Filter)
        {
          pParam.filterFlds.Add(new FilterFld()
          {
            FldId = li.FldId.ToString()
          });
        }
        else if (li.UseType == Enum_MbFldUseType.FilterAndText)
        {
          pParam.filterFlds.Add(new FilterFld()
          {
            FldId = li.FldId.ToString(),
            UseText = true
          });
        }
      }
      if (inventoryList.ItemAdvs != null)
      {
        foreach (MbInventoryItemAdv li in inventoryList.ItemAdvs)
        {
          // A title of the form 'a.b' shows only 'b'; ids are 'TabId.FldId'.
          pParam.items.Add(new PartItem()
          {
            colSpan = li.ColSpan,
            label = li.Title.Contains(".") ? li.Title.Split('.')[1] : li.Title,
            id = li.TabId + "." + li.FldId,
            hideLabel = li.HideLabel == 1,
            typ = li.ShowType,
            sysVar = li.SysVar,
            style=li.Style
          });
        }
      }
      MakeWaterMarkingWrapper(fInfo);

      // The list page has no case data, so only user placeholders are filled and every '<T...>'
      // placeholder is removed.
      if (HasWaterMarking(fInfo))
      {
        Dictionary<string, object> rk = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        esm2.getUserInfo(ref rk, st.loginInfo.userId, true);

        foreach (string key in rk.Keys)
        {
          fInfo.ESWaterMarking.WaterMarking.Word = fInfo.ESWaterMarking.WaterMarking.Word.Replace("<" + key + ">", rk[key].ToString());
        }

        Regex rTemp = new Regex("\\<T.*?\\>", RegexOptions.Multiline);
        fInfo.ESWaterMarking.WaterMarking.Word = rTemp.Replace(fInfo.ESWaterMarking.WaterMarking.Word, "");
      }

      return Api(new
      {
        form = fInfo.LinkId,
        title = fInfo.FuncName,
        list = pParam,
        name = fInfo.LinkName,
        cols = fds,
        waterMarking = fInfo.ESWaterMarking == null ? null : fInfo.ESWaterMarking,
        waterMarkingUseRange = fInfo.WaterMarkingUseRange,
        waterMarkingUseType = fInfo.WaterMarkingUseType,
        newCaseEnable = acl.create, //新建案件权限
        forbiddenCopyNew = IsLogin ? tmp.Prop.ForbiddenCopyNew : true,
        forbiddenSearch = tmp.Prop.ForbiddenSearch,
        isWxwork = st.loginInfo.loginType == CESEnum_LoginType.WxWorkMp,
      });
    }

    /// <summary>
    /// True when the function has a watermark in use whose range text contains '1' and a watermark
    /// object exists.
    /// </summary>
    private bool HasWaterMarking(MbFuncInfo func)
    {
      if (func == null)
      {
        return false;
      }

      if (func.WaterMarkingUseType == CESEnum_WaterMarkingUseType.NoUse)
      {
        return false;
      }

      if (func.WaterMarkingUseRange.IndexOf("1") < 0)
      {
        return false;
      }

      if (func.ESWaterMarking == null)
      {
        return false;
      }
      return true;
    }

    #endregion

#region GetInventory, 获取列表数据, 传入参数rt_id , kw , tm , ft ...
    /// <summary>
    /// Returns one page of case records for the list of rtId. pageId, pageSize, filter (keyword)
    /// and filterList (JSON conditions) select the records. dgn=1 marks a return from work item
    /// handling: it reads the list cached by GetInventoryStyle instead of loading it and skips the
    /// default column setup.
    /// </summary>
    [Visitor]
    public ApiResult GetInventory(List<MbListFilter> filters=null)
    {
      string rtId = Request["rtId"];
      int page = ConvertHelper.ToInt32(Request["pageId"]);
      string kw = Request["filter"];  //关键字过滤
      string filterList = Request["filterList"];
      int pageSize = ConvertHelper.ToInt32(Request["pageSize"]);
      int isAdv = ConvertHelper.ToInt32(Request["adv"]);
      //是否是待办办理返回，如果是返回需要匹配待办链接
      int isWiReturn = ConvertHelper.ToInt32(Request["dgn"]);
      string url= Request["url"];

      if (string.IsNullOrWhiteSpace(rtId))
      {
        return Api();
      }

      MbFuncInfoRepository repo = new MbFuncInfoRepository();
      repo.Connect(st, "", "");
      MbFuncInfo fInfo = repo.GetFuncInfoByLinkId(rtId, false);
      if (fInfo == null)
      {
        EchoError(repo);
      }

      if (!IsLogin && !fInfo.Visitor) EchoError(-1, Util.GetString(mRm, "R83186", "连接不存在"));

      ESRtTableRepo ft = new ESRtTableRepo();
      ft.Connect(st, "", "");

      ESRtTables flds = new ESRtTables();

      cESM esm2 = new cESM();
      esm2.Connect(thisConn.m_stateForBradeTix, "", "");
      cUserTmpAcl acl = new cUserTmpAcl();
      if (!esm2.GetBenchTmpTable(ref flds, ref acl, fInfo.LinkId, thisConn.m_stateForBradeTix.loginInfo.userId, thisConn.m_oUserOption))
      {
        EchoError(esm2);
      }

      MbInventoryListRepository iRepo = new MbInventoryListRepository(st, false);
      MbInventoryList inventoryList = null;

      if (isWiReturn == 1)
      {
        inventoryList = WebCache.Get<MbInventoryList>("MbInventoryList-" + st.db + "-" + rtId);
      }
      else
      {
        inventoryList = iRepo.GetOne(fInfo.FormList, flds);
        if (inventoryList == null)
        {
          EchoError(iRepo);
        }
      }
      if (isWiReturn == 0)
      {
        //无权新建案件时不显示
        if (acl.create && !acl.read)
        {
          return Api(new { table = new ArrayList(), totalCount = 0 });
        }

        inventoryList = inventoryList == null ? new MbInventoryList() : inventoryList;

        Enum_MbInventoryShowType st = inventoryList.ShowType;

        //若列表中的项目为空时取前三个可显示字段
        if (inventoryList.Items.Count == 0)
        {
          if (flds.Count > 0)
          {
            ESRtTable rt = flds.FirstOrDefault(o => o.Style == CESEnum_TabStyle.Single);
            if (rt == null)
            {
              string[] sysFlds = GetInventorySysVarArr();
              for (int i = 0; i < sysFlds.Length; i++)
              {
                string item = sysFlds[i];
                inventoryList.Items.Add(new MbInventoryItem() { ListId = fInfo.FormList, FldId = 0, SysVar = item });
              }
            }
            else
            {
              foreach (ESRtField item in rt.Fields.Take<ESRtField>(3))
              {
                inventoryList.Items.Add(new MbInventoryItem() { ListId = fInfo.FormList, FldId = item.Id, FldName = item.Name, TabId = item.RttId, SysVar = "" });
              }
            }

            inventoryList.ItemAdvs.Clear();
            if (!iRepo.Save(inventoryList))
            {
              EchoError(iRepo);
            }
          }
          else
          {
            return Api(new { table = new ArrayList(), totalCount = 0 });
          }
        }
      }

      // A missing cached list or a template without tables gives an empty table.
      if (inventoryList == null || flds.Count == 0)
      {
        return Api(new { table = new List<object>(), totalCount = 0 });
      }

      FiltersModel filters1 = null;
      //查找条件
      if (!string.IsNullOrWhiteSpace(filterList))
      {
        filters1 = ConvertHelper.ToJsonObj<FiltersModel>(filterList);
        // Conditions are turned into filter XML here only to check that the brackets match;
        // GetData builds the XML again.
        if (!Pubfunc.AreBracketMatched(GetCondFilter(flds, filters1)))
        {
          return Api(-1, Util.GetString(mRm, "R84730", "查找条件中的括号不匹配"));
        }
      }
      List<string> sysCols = new List<string>();
      object data;
      data = GetData(rtId, inventoryList, flds, page, kw, pageSize, filters1, isWiReturn,filters);

      // The telephone field ids of the function and the script configuration are mixed into the
      // reply.
      HashSet<int> iid = repo.GetTelRtfIds(fInfo.FuncId);
      object jsConfig = AddJsConfgOnForm(st, true, false,url);

      data = Util.Mixin(data, new { telRtfIds = iid, jsConfig = jsConfig});

      return Api(data);
    }

    #endregion
    #region GetInventoryTotal , 获取统计数据，传入参数 rt_id  filter tm , ft
    /// <summary>
    /// Fetches the values of the given fields over all records matching keyword, condition list and
    /// filters, with page size 0 and page 1, and returns them as a table. A bracket mismatch
    /// returns an empty result; with dgn 1 a failed query also returns an empty result instead of
    /// the error.
    /// </summary>
    [Visitor]
    public ApiResult GetInventoryTotal(string rtId, List<string> flds, string filter, string filterList, List<MbListFilter> filters=null, int dgn = 0)
    {
      ESRtTables tableList2 = new ESRtTables();
      cESM esm2 = new cESM();
      esm2.Connect(thisConn.m_stateForBradeTix, "", "");
      cUserTmpAcl acl = new cUserTmpAcl();
      if (!esm2.GetBenchTmpTable(ref tableList2, ref acl, rtId, thisConn.m_stateForBradeTix.loginInfo.userId, thisConn.m_oUserOption))
      {
        EchoError(esm2);
      }

      FiltersModel filters1 = null;
      if (!string.IsNullOrWhiteSpace(filterList))
      {
        filters1 = ConvertHelper.ToJsonObj<FiltersModel>(filterList);
        if (!Pubfunc.AreBracketMatched(GetCondFilter(tableList2, filters1)))
        {
          return Api();
        }
      }
      //查找条件与排序
      int rc = 0;
      string condFilter = GetCondFilter(tableList2, filters1);
      // ToFilterCond adds the structured filters to the condition text built from filterList.
      EsWeb.Models.EsFuncBook.ToFilterCond(tableList2, filters,  ref condFilter);
      string ordFilters = "";

      //按登录用户权限设置所需返回的列
      string showFields = Util.GetShowField(new CESType_UserOption(), "report");
      string xmlCols = "";
      string ordField = "";
      string ordFields = "";
      string ordType = "";
      string param = "";
      CESEnum_OrdType ordex = CESEnum_OrdType.TableAll;

      cGetData getData = new cGetData();
      getData.Connect(st, "", "");
      CLDBCommon.IESRecordset rs = getData.GetData(rtId, tableList2, ((ESRtTable)tableList2[0]).Name, ref rc, ref ordFilters, thisConn.m_oUserOption, 0, 1,
        st.loginInfo.userId, xmlCols, condFilter, showFields, Util.ToKeywordFilter(filter), ordField, ordex, ordType, param, new List<string>(flds.Distinct()), false, true, false, false, true);
      if (rs == null)
      {
        if (dgn == 1)
        {
          return Api();
        }
        EchoError(getData);
      }
      var dt = Util.ToDataTable(rs,null,"");
      return Api(dt);
    }

    #endregion

    /// <summary>
    /// Turns the filter list into a filter element with one cond per entry. Each fid is
    /// 'rttId.rtfId', and both the table and the field must exist in tabs. For number fields with
    /// =, &gt;, &lt;, &gt;= or &lt;=, v is copied into v2 as well, so '&gt;' with 5 gives v1=5 and
    /// v2=5. A null or empty list gives an empty string.
    /// </summary>
    string GetCondFilter(ESRtTables tabs,FiltersModel filters){
        if (filters == null || filters.list.Count == 0)
        {
            return String.Empty; // No filter!
        }

        XmlDocument doc = new XmlDocument();
        XmlElement F = doc.CreateElement("filter");

        //utilize the infomation from input to generate condFilter
        foreach (var ff in filters.list)
        {
            String[] arr = ff.fid.Split('.');
            var _tmpRt = (from m in tabs where m.Id == int.Parse(arr[0]) select m).FirstOrDefault();
            var _tmpFld = (from m in _tmpRt.Fields where m.Id == int.Parse(arr[1]) select m).FirstOrDefault();
            XmlElement cond = doc.CreateElement("cond");
            Util.SetAttribute(cond, "rttId", _tmpRt.Id);
            cond.SetAttribute("rtTName", _tmpRt.Name);
            Util.SetAttribute(cond, "rtfId", _tmpFld.Id);
            cond.SetAttribute("rtfName", _tmpFld.Name);
            cond.SetAttribute("op1", ff.op);
            cond.SetAttribute("type", "0");
            cond.SetAttribute("itemData", "0");
            Util.SetAttribute(cond, "dataType", (int)_tmpFld.BaseType);
            cond.SetAttribute("v1", ff.v);
            cond.SetAttribute("v2", "");
            cond.SetAttribute("leftBracket", ff.leftBracket);
            cond.SetAttribute("rightBracket", ff.rightBracket);
            cond.SetAttribute("logic", ff.logic);

            if (_tmpFld.BaseType == CESEnum_BaseType.Number)
            {
                if (ff.op == "=" || ff.op == ">" || ff.op == "<" || ff.op == ">=" || ff.op == "<=")
                    cond.SetAttribute("v2", ff.v);
            }
            
            F.AppendChild(cond);
        }

        return F.OuterXml;
    }

    /// <summary>
    /// Builds a field element named 'report' listing each column as a c element, except
    /// 'datatable', which becomes a d element.
    /// </summary>
    string MakeSysCol(List<string> sysCols)
    {
        XmlDocument xd1 = new XmlDocument();
        xd1.AppendChild(xd1.CreateElement("field"));
        xd1.DocumentElement.SetAttribute("name", "report");

        foreach (string s in sysCols)
        {
            XmlElement cel = xd1.CreateElement(s == "datatable" ? "d" : "c");
            cel.InnerText = s;
            xd1.DocumentElement.AppendChild(cel);
        }

        return xd1.OuterXml;
    }




    /// <summary>
    /// Collects the columns the list needs and fetches one page through cGetData. Customized lists
    /// take their columns from ItemAdvs (field items or 'sysVar.' names), others from Items; the
    /// title, icon, location and Stat items are added, and repeats are removed when the list is
    /// passed on. CustomOrd on a template whose first table is single-record sets the 'first' flag
    /// passed to GetData. AppendInfo then adds rights and file details.
    /// </summary>
    object GetData(string rtId, MbInventoryList inventoryList, ESRtTables tabs,
      int page, string kw, int size, FiltersModel filterList,int dgn, List<MbListFilter> filters=null)
    {
      List<string> sysCols = new List<string>();

      if (inventoryList.ShowType == Enum_MbInventoryShowType.Customization)
      {
        foreach (MbInventoryItemAdv item in inventoryList.ItemAdvs)
        {
          if (!string.IsNullOrEmpty(item.SysVar) && item.SysVar.StartsWith("sysVar."))
          {
            sysCols.Add(item.SysVar);
          }
          else if (item.ShowType == Enum_MbInventoryItemAdvShowType.Fld && item.FldId > 0)
          {
            sysCols.Add(item.FldId.ToString());
          }
        }
      }
      else
      {
        foreach (MbInventoryItem item in inventoryList.Items)
        {
          if (!string.IsNullOrEmpty(item.SysVar) && item.SysVar.StartsWith("sysVar."))
          {
            sysCols.Add(item.SysVar);
          }
          else if (item.FldId > 0)
          {
            sysCols.Add(item.FldId.ToString());
          }
        }
      }

      if (inventoryList.TitleFldId > 0)
      {
        sysCols.Add(inventoryList.TitleFldId.ToString());
      }
      else
      {
        if (inventoryList.SysVar.StartsWith("sysVar."))
        {
          sysCols.Add(inventoryList.SysVar);
        }
      }

      if (inventoryList.IconFldId > 0)
      {
        sysCols.Add(inventoryList.IconFldId.ToString());
      }

      if (inventoryList.LocFldId > 0)
      {
        sysCols.Add(inventoryList.IconFldId.ToString());
      }

      //统计也要取
      foreach (MbInventoryItem item in inventoryList.Items)
      {
        if (item.UseType == Enum_MbFldUseType.Stat)
        {
          sysCols.Add(item.FldId.ToString());
        }
      }

      //排序刷新
      cTmpRepo tr = new cTmpRepo();
      tr.Connect(st, "", "");
      cTmp _rep = tr.GetOne_Local(rtId, st.webLocalDBKey);
      bool first = _rep.Prop.CustomOrd && tabs[0].Style == CESEnum_TabStyle.Single;
      int count = 0;
      string condFilter = GetCondFilter(tabs,filterList);
      EsWeb.Models.EsFuncBook.ToFilterCond(tabs, filters, ref condFilter);
      string ordFilters = "";
      //按登录用户权限设置所需返回的列
      string showFields = Util.GetShowField(new CESType_UserOption(), "report");
      DataTable dt = null;

      cGetData getData = new cGetData();
      getData.Connect(st, "", "");
      CLDBCommon.IESRecordset rs = getData.GetData(rtId, tabs, ((ESRtTable)tabs[0]).Name, ref count, ref ordFilters, thisConn.m_oUserOption, size, page,
        st.loginInfo.userId, "", condFilter, showFields, Util.ToKeywordFilter(kw), "", CESEnum_OrdType.TableAll, "", "", new List<string>(sysCols.Distinct()),
        st.loginInfo.isProcessAdmin, true, false, first, false);

      if (rs == null)
      {
        // During a work item return a failure throws ApiException -2010 instead of going through
        // EchoError.
        if (dgn == 1)
        {
          throw new ApiException(-2010, getData.ErrDescription);
        }
        EchoError(getData);
      }

      dt = Util.ToDataTable(rs,null,"");
      return AppendInfo(dt, inventoryList, tabs, count);
    }
    /// <summary>
    /// Adds per-row action flags computed from the hidden '_' columns, then removes every column
    /// whose name starts with '_'. Editing needs a lock state of 0, 3 or 4; deleting also needs a
    /// delete lock state of 0 or 3. A row with lock state 3, no work item and _upd 1 gets u=1,
    /// while any row with a work item gets u=0.
    /// </summary>
    void SetAuth(DataTable dt, int uid)
    {
      dt.Columns.Add("rc");
      dt.Columns.Add("wi");
      dt.Columns.Add("u");
      dt.Columns.Add("d");
      dt.Columns.Add("undo");
      dt.Columns.Add("canWatchWfProc");
      dt.Columns.Add("stopproc");
      dt.Columns.Add("delproc");
      dt.Columns.Add("lock");
      dt.Columns.Add("unlock");
      for (int i = 0; i < dt.Rows.Count; i++)
      {
        DataRow item = dt.Rows[i];
        int dState = (int)item["_lockState"];
        int dDeleteState = (int)item["_lockDeleteState"];

        bool hasWi = item["_wiId"].ToString() != "";
        bool canEdit = (dState == 0 || dState == 3 || dState == 4);
        bool canDel = canEdit && (dDeleteState == 0 || dDeleteState == 3);
        item["rc"] = item["_rcId"];
        item["wi"] = item["_wiId"];
        item["u"] = ((!hasWi && canEdit) && (int)item["_upd"] != 0 ? 1 : 0);
        // Without a work item delete follows _del; with one it needs _First 2, _del 1 and the
        // current user as last filler.
        item["d"] = (((!hasWi && canDel) && (int)item["_del"] != 0) || (hasWi && canDel && (int)item["_First"] == 2 && (int)item["_del"] == 1 && (int)item["_lstFiller"] == uid) ? 1 : 0);
        item["undo"] = (hasWi && canDel && ((int)item["_lstFiller"] == uid) ? 1 : 0);

        item["canWatchWfProc"] = (hasWi && ((int)item["_canWatchWfProc"] == 1) ? 1 : 0);

        item["stopproc"] = (hasWi && st.loginInfo.isProcessAdmin && ((int)item["_procState"] == 0) ? 1 : 0);

        item["delproc"] = ((hasWi && st.loginInfo.isProcessAdmin) && canDel ? 1 : 0);

        item["lock"] = (canDel && ((int)item["_lock"] != 0) ? 1 : 0);

        item["unlock"] = (!canDel && ((int)item["_unlock"] != 0) ? 1 : 0);
      }

      foreach (string colName in (from DataColumn c in dt.Columns where c.ColumnName.StartsWith("_") select c.ColumnName).ToList())
      {
        dt.Columns.Remove(colName);
      }
    }

    /// <summary>
    /// Decorates the fetched table: SetAuth flags, blanked values for fields listed in the first
    /// table's HiddenFlds, a field description for every 'F&lt;number&gt;' column (main or attached
    /// field), picture paths, link file names with tokens and, for map lists, coordinates per case.
    /// The reply also carries totalCount.
    /// </summary>
    public object AppendInfo(DataTable dt, MbInventoryList inventoryList, ESRtTables tabs, int totalCount)
    {
      HashSet<int> hIds = new HashSet<int>();
      List<string> hiddenCols = new List<string>();
      List<string> imgCols = new List<string>();
      List<string> linkFldIds = new List<string>();
      List<object> flds = new List<object>();

      SetAuth(dt, st.loginInfo.userId);

      //表头隐藏列
      foreach (string hIdsStr in tabs.FirstOrDefault<ESRtTable>().HiddenFlds.Split(','))
      {
        if (!string.IsNullOrEmpty(hIdsStr))
        {
          hIds.Add(int.Parse(hIdsStr));
        }
      }
      foreach (DataColumn col in dt.Columns)
      {
        // Only columns named F followed by digits, such as 'F42', are treated as fields.
        if (Regex.IsMatch(col.ColumnName, @"^F\d+$"))
        {
          int IdFld = int.Parse(col.ColumnName.Substring(1));
          if (hIds.Contains(IdFld))
          {
            hiddenCols.Add(col.ColumnName);
          }

          ESRtField fld = tabs.FindFld(IdFld);
          if (fld == null)
          {
            ESAttchField fldAttach = tabs.FindAttchFld(IdFld);
            if (fldAttach != null)
            {
              flds.Add(new
              {
                rtfId = fldAttach.Id,
                name = fldAttach.Name,
                typ = fldAttach.BaseType,
                specBaseType = fldAttach.SpecialBaseType
              });
              if (fldAttach.BaseType == CESEnum_BaseType.Image)
              {
                imgCols.Add(col.ColumnName);
              }
              if (fldAttach.BaseType == CESEnum_BaseType.File)
              {
                linkFldIds.Add(col.ColumnName);
              }
            }
          }
          else
          {
            if (fld.BaseType == CESEnum_BaseType.Image)
            {
              imgCols.Add(col.ColumnName);
            }
            if (fld.BaseType == CESEnum_BaseType.File)
            {
              linkFldIds.Add(col.ColumnName);
            }
            flds.Add(new
            {
              rtfId = fld.Id,
              name = string.IsNullOrEmpty(fld.Alias) ? fld.Name : fld.Alias,
              typ = fld.BaseType,
              specBaseType = (int)fld.SpecialBaseType,
              dataFmtParam = !string.IsNullOrEmpty(fld.DataFormat) ? DataFmtParam.FromXmlString(fld.DataFormat) : null
            });
          }
        }
      }

      //图片转换URL和转换控件内容
      List<string> fileNames = new List<string>();
      List<string> linkFldNames = new List<string>();
      List<string> locStrs = new List<string>();
      bool needLoc = (inventoryList.ShowType == Enum_MbInventoryShowType.Map && inventoryList.LocFldId > 0);
      for (int i = 0; i < dt.Rows.Count; i++)
      {
        DataRow row = dt.Rows[i];
        foreach (string hidden in hiddenCols)
        {
          row[hidden] = DBNull.Value;
        }
        foreach (string img in imgCols)
        {
          if (!string.IsNullOrEmpty(row[img].ToString()))
          {
            fileNames.Add(row[img].ToString());
          }
        }
        foreach (string ls in linkFldIds)
        {
          if (!string.IsNullOrEmpty(row[ls].ToString()))
          {
            linkFldNames.Add(row[ls].ToString());
          }
        }

        if (needLoc)
        {
          locStrs.Add(row["rc"].ToString());
        }
      }

      object fileP = null;
      object linkP = null;
      object pos = null;
      if (fileNames.Count > 0)
      {
        fileP = GetPicFldPath(fileNames);
      }
      if (linkFldNames.Count > 0)
      {
        // Each link carries a token that is the MD5 of the link number followed by the session id.
        Dictionary<string, string> links = CacheHelper.GetLinks(st, linkFldNames);
        linkP = links.Keys.Select(t => new
        {
          linkNo = t,
          token = Util.Md5(t + st.loginInfo.sesId),
          name = links[t]
        });
      }
      if (needLoc)
      {
        ESLocationRepo esRepo = new ESLocationRepo();
        esRepo.Connect(st, "", "");
        // Coordinates are looked up for the case ids of all rows at once and keyed as GetLocations
        // returns them.
        pos = esRepo.GetLocations(string.Join(",", locStrs), inventoryList.LocFldId).ToDictionary(t => t.Key, v => new { lat = v.Value.Latitude, lng = v.Value.Longitude });
      }

      return new { table = dt, flds = flds, fileFiles = fileP, linkFiles = linkP, geo = pos, totalCount = totalCount };

    }

    //报表打印
    [Visitor]
    public ApiResult PrtForm(string kk, bool prt = true)
    {
      // Builds a print layout for the session form. With prt true the template's print scenario is
      // used when one exists, else the form's own scenario; its ranges are reloaded from
      // MbRangeRepository and built as for an existing case.
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);

      MbScenario scena = fm.MbScenarioObj;
      if (prt)
      {
        MbScenarioRepository msRepo = new MbScenarioRepository(st);
        scena = msRepo.GetOne(scena.LinkId, Enum_ScenarioType.Prt);
        if (scena == null)
        {
          scena = fm.MbScenarioObj;
        }
      }
      MbFuncInfo fInfo = fm.MbFuncInfo;
      ESRtTableRepo ft = new ESRtTableRepo();
      ft.Connect(st, "", "");
      ESRtTables flds = ft.GetAll_Local(fm.MbFormProp.RtId, DBHelper.CreateDba2Local(Util.localDbKey(st), ""));

      List<object> pages = new List<object>();
      int tId = 0;
      List<Trigger> triggers = new List<Trigger>();
      List<object> acts = new List<object>();
      MbChartRepository chartRepo = new MbChartRepository(st);
      MbRangeRepository rangeRepo = new MbRangeRepository(st);
      List<MbRange> rngs = rangeRepo.GetAll(scena.ScenarioId);
      pages.Add(new
      {
        pages = InitRanges(rngs, flds, fm, triggers, chartRepo, false),
        formType = scena.ScenarioType == Enum_ScenarioType.Prt ? "_prt" : scena.TId.ToString(),
        showType = scena.ShowType,
        FormKey = fm.MbFormProp.kk
      });
      tId = (int)scena.ShowType;

      return Api(new
      {
        id = fInfo.LinkId,
        title = fInfo.FuncName,
        showType = tId,
        pages = pages,
        name = fInfo.LinkName,
        tabs = GetRtts(flds),
        stsXml = fm.GetStsXmlToJson()
      });
    }

    /// <summary>
    /// Binds the posted row values, then passes lat, lng and v to the form's BindChanged for field
    /// rtfId and returns its result map.
    /// </summary>
    [VisitorAttribute]
    public ApiResult BindChanged(string kk, int rtfId, int rowIndex, double lat = 0, double lng = 0, string v = "")
    {
      MbForm fm = MbFormHelper._GetCurrentFm(kk, this.HttpContext, Session);
      int rttId = fm.RttIdOf(rtfId);
      if (rttId == 0)
      {
        return Api(-1, fm.ErrInfo.ToString());
      }

      MbFormHelper._SetFldValueWithFormValue(Request.Form, fm, rttId, rowIndex);
      Dictionary<string, object> rs = fm.BindChanged(rtfId, rowIndex, lat, lng, v);
      return Api(rs);
    }

    #region GetStdListFilter, 动态查询，标准列表过滤，添加动态查询时根据连接关系设定查询value
    /// <summary>
    /// For each filter field of standard list stdId returns its id, base type and display name,
    /// with choice data where it can be built: tree fields get local tree data, text fields
    /// (BaseType 2) or fields with UseText get their distinct values, and other fields only the
    /// name. Filter ids missing from the list are skipped.
    /// </summary>
    [VisitorAttribute]
    public ApiResult GetStdListFilter(int stdId, List<FilterFld> filterFlds)
    {
      ESStdListRepo t = new ESStdListRepo();
      t.Connect(st, "", "");
      ESStdList sl = t.GetOne(stdId);
      if (sl == null)
      {
        return Api();
      }

      List<object> rs = new List<object>();
      CESType_ListFld[] flds = (from a in sl.GetStdFlds() select a).ToArray();
      foreach (var fld in filterFlds)
      {
        int fId = int.Parse(fld.FldId);
        CESType_ListFld stdFld = flds.FirstOrDefault(f => f.FldId == fId);
        if (stdFld != null)
        {
          string baseName = string.IsNullOrEmpty(stdFld.DispName) ? stdFld.FldName : stdFld.DispName;
          if (!fld.UseText)
          {
            if (stdFld.TreeId != 0)
            {
              ESStdTreeRepo treeRepo = new ESStdTreeRepo();
              treeRepo.Connect(st, "", "");
              ESStdTree tree = treeRepo.GetOne(stdFld.TreeId);
              if (tree == null)
              {
                EchoError(treeRepo);
              }

              int r = 0;
              if (!treeRepo.CreateLocalData(thisConn.localDBKey, tree, ref r, "", "", thisConn.localDba))
              {
                EchoError(treeRepo);
              }
              rs.Add(new
              {
                id = stdFld.FldId,
                baseType = stdFld.BaseType,
                name = baseName,
                data = Util.CreateTreeFromLocal(thisConn.localDba, tree.Id)
              });
              continue;
            }

            if (stdFld.BaseType != 2)
            {
              rs.Add(new
              {
                id = stdFld.FldId,
                baseType = stdFld.BaseType,
                name = baseName
              });
              continue;
            }
          }

          // The one-column query is built from the list itself with grouping off, distinct on and
          // nulls included, so the data holds each stored value once.
          if (fld.UseText || stdFld.BaseType == 2)
          {
            CLDBCommon.IESRecordset myResultSet = null;
            cRuleAgent simpleTestAgent = new cRuleAgent();
            simpleTestAgent.Connect(st, "", Util.localDbKey(st));
            sl.ClearListFld();
            sl.AddListFld(stdFld);
            sl.GrpType = CESEnum_ListGrpType.NoGroup;
            sl.Distinct = true;
            sl.Ds.UseIsNull = true;

            string qrySql = sl.GetSql(st);
            myResultSet = simpleTestAgent.ApplySimple(qrySql);
            if (myResultSet == null)
            {
              EchoError(simpleTestAgent);
            }

            List<string> data = new List<string>();
            while (!myResultSet.eof)
            {
              data.Add(myResultSet.get_fields(0, "").ToString());
              myResultSet.MoveNext();
            }
            myResultSet.Dispose();
            rs.Add(new
            {
              id = stdFld.FldId,
              baseType = stdFld.BaseType,
              name = baseName,
              data = data
            });
          }
        }
      }
      return Api(rs);
    }

    /// <summary>
    /// Returns the id, name and parsed field definitions of standard list stdId; a missing list
    /// gives an empty result.
    /// </summary>
    public ApiResult GetStdListDef(int stdId)
    {
      ESStdListRepo t = new ESStdListRepo();
      t.Connect(st, "", "");
      ESStdList sl = t.GetOne(stdId);
      if (sl == null)
      {
        return Api();
      }

      var def = new
      {
        stdId = sl.Id,
        name = sl.Name,
        flds = new List<StdListFldParam>()
      };

      for (int i = 0; i < sl.CountListFld; i++)
      {
        def.flds.Add(EsWeb.Models.StdListFldParam.Parse(sl.ListFld(i)));
      }
      return Api(def);
    }

    #endregion
    #region ViewPopList
    /// <summary>
    /// Builds a popup list view for stdId and mixes in layout, formats, links and fields. When the
    /// layout has an icon field, that column's non-empty values across all items are resolved into
    /// imgFiles.
    /// </summary>
    public ApiResult ViewPopList(int stdId,
      bool first = false, int page = 1, string search = "", string treeName = "", List<MbListFilter> filters=null)
    {
      EsWeb.Models.EsFuncBook prt = new EsWeb.Models.EsFuncBook(thisConn, this.HttpContext);
      List<string> imgFldIds = new List<string>();
      ESWeb10.DataListToMb data = prt.GetPopListDataView(stdId, page, search, treeName, first, filters);

      EsWeb.Models.MbPopList mbPopList = new EsWeb.Models.MbPopList();
      var dt = Util.Mixin(mbPopList.GetListData(data), new
      {
        layout = data.layout,
        formats = data.fmts,
        links = data.links,
        flds = data.flds
      });
      //取附属字段，含当前表列的附属字段
      if (data.layout != null)
      {
        if (data.layout.IconFld != 0 && imgFldIds != null)
        {
          int fIndex = data.fIds.IndexOf(data.layout.IconFld);
          foreach (ESWeb10.DataListToMb.DataItemOfList item in data.items)
          {
            if (!string.IsNullOrEmpty(item.v[fIndex].ToString()))
            {
              imgFldIds.Add(item.v[fIndex].ToString());
            }
          }
        }
      }
      if (imgFldIds.Count > 0)
      {
        Dictionary<string, string> imgFileMap = GetPicFldPath(imgFldIds);
        dt = Util.Mixin(dt, new
        {
          imgFiles = imgFileMap
        });
      }

      return Api(dt);
    }
    #endregion

    #region GetInventoryFilter, 添加动态查询时根据连接关系设定查询的过滤器
    /// <summary>
    /// 获取动态查询里下拉菜单的备选数据
    /// </summary>
    [VisitorAttribute]
    public ApiResult GetInventoryFilter(string rtId, List<FilterFld> filterFlds, bool dgn = false, bool isQry = false)
    {
      // Returns, per requested filter field of template rtId, its id, base type and display name,
      // with choice data where it can be built. dgn returns names only. Trees come from local tree
      // data, dropdowns from running the dropdown, lists only when the field is filled from them,
      // and text fields or fields with UseText from a distinct query on the field's table; other
      // fields get no data.
      ESRtTables tabs = GetTmpTables(rtId, 0);

      List<object> rs = new List<object>();
      foreach (var fld in filterFlds)
      {
        int fId = int.Parse(fld.FldId);
        ESRtField stdFld = tabs.FindFld(fId);
        if (stdFld != null)
        {
          string baseName = string.IsNullOrEmpty(stdFld.Alias) ? stdFld.Name : stdFld.Alias;
          if (dgn)
          {
            rs.Add(new { id = stdFld.Id, baseType = stdFld.BaseType, name = baseName });
          }
          else
          {
            if (!fld.UseText)
            {
              if (stdFld.StdType == CESEnum_StdType.Tree)
              {
                ESStdTreeRepo treeRepo = new ESStdTreeRepo();
                treeRepo.Connect(st, "", "");
                ESStdTree tree = treeRepo.GetOne(stdFld.StdId);
                if (tree == null)
                {
                  EchoError(treeRepo);
                }

                int r = 0;
                if (!treeRepo.CreateLocalData(thisConn.localDBKey, tree, ref r, "", "", thisConn.localDba))//本地存储数据
                {
                  EchoError(treeRepo);
                }

                rs.Add(new
                {
                  id = stdFld.Id,
                  baseType = stdFld.BaseType,
                  name = baseName,
                  data = Util.CreateTreeFromLocal(thisConn.localDba, tree.Id) //直接从本地树数据形成原服务器形成的结构
                });
                continue;
              }

              //按下拉取值
              if (stdFld.StdType == CESEnum_StdType.DropDown)
              {
                ESStdDropdownRepo t = new ESStdDropdownRepo();
                t.Connect(st, "", "");
                ESStdDropdown stdObj = t.GetOne(stdFld.StdId);
                if (stdObj == null)
                {
                  EchoError(t);
                }

                CLDBCommon.IESRecordset myResultSet = t.Execute(stdObj);
                if (myResultSet == null)
                {
                  EchoError(t);
                }

                List<string> data = new List<string>();
                while (!myResultSet.eof)
                {
                  data.Add(myResultSet.get_fields(0, "").ToString());
                  myResultSet.MoveNext();
                }
                myResultSet.Dispose();

                rs.Add(new
                {
                  id = stdFld.Id,
                  baseType = stdFld.BaseType,
                  name = baseName,
                  data = data
                });
                continue;
              }

              // The field must be filled from its list: ListFill '3->15,4->16' with fId 16
              // contains '->16,' after a comma is appended, and the regex then picks 4 as the list
              // field whose display name is read from each record.
              if (stdFld.StdType == CESEnum_StdType.List &&
                (string.Concat(stdFld.FldStdList[0].ListFill, ",")).Contains("->" + fId.ToString() + ","))
              {
                ESStdListRepo t = new ESStdListRepo();
                t.Connect(st, "", "");
                ESStdList sl = t.GetOne(stdFld.StdId);
                if (sl == null)
                {
                  EchoError(t);
                }

                int r = 0;
                CLDBCommon.IESRecordset myResultSet = t.Execute(sl, ref r);
                if (myResultSet == null)
                {
                  EchoError(t);
                }

                Match m = Regex.Match(stdFld.FldStdList[0].ListFill, @"(?<fid>\d+)-\>" + fId.ToString());
                int iFldId = int.Parse(m.Result("${fid}"));
                string listFldName = (from f in sl.Flds where f.FldId == iFldId select f.DispName).FirstOrDefault();
                List<string> data = new List<string>();
                while (!myResultSet.eof)
                {
                  data.Add(myResultSet.get_fields(listFldName, "").ToString());
                  myResultSet.MoveNext();
                }
                myResultSet.Dispose();

                rs.Add(new
                {
                  id = stdFld.Id,
                  baseType = stdFld.BaseType,
                  name = baseName,
                  data = data
                });
                continue;
              }

              if (stdFld.BaseType != CESEnum_BaseType.TextBox)
              {
                rs.Add(new
                {
                  id = stdFld.Id,
                  baseType = stdFld.BaseType,
                  name = baseName
                });
                continue;
              }
            }

            if (fld.UseText || stdFld.BaseType == CESEnum_BaseType.TextBox)
            {
              cRuleQry rule = new cRuleQry();
              rule.Dts = stdFld.DtName;
              rule.IsDistinct = true;
              rule.UseIsNull = true;
              rule.FillManner.Add(new ESRuleQry_FillItem()
              {
                BaseType = stdFld.BaseType,
                FldName = stdFld.Name,
                Expr = string.Format("{0}.{1}", stdFld.DtName, stdFld.Name)
              });
              string qrySql = rule.GetSpec_(st);
              CLDBCommon.IESRecordset myResultSet = null;
              cRuleAgent rAgent = new cRuleAgent();
              rAgent.Connect(st, "", "");
              myResultSet = rAgent.ApplySimple(qrySql);

              List<string> data = new List<string>();
              while (!myResultSet.eof)
              {
                data.Add(myResultSet.get_fields(0, "").ToString());
                myResultSet.MoveNext();
              }
              myResultSet.Dispose();
              rs.Add(new
              {
                id = stdFld.Id,
                baseType = stdFld.BaseType,
                name = baseName,
                data = data
              });
            }
          }
        }
      }
      return Api(rs);
    }

    /// <summary>
    /// Same as GetInventoryFilter for a query definition id: text, multi-line text and UseText
    /// fields get their distinct values, filtered by the query's data filter when one is set; other
    /// fields get only id, base type and name.
    /// </summary>
    [VisitorAttribute]
    public ApiResult GetQryInventoryFilter(int id, List<FilterFld> filterFlds, bool dgn = false)
    {
      ESQryRepo t = new ESQryRepo();
      t.Connect(st, "", "");
      cESQry q = t.GetOne(id, true);
      List<object> rs = new List<object>();
      foreach (var fld in filterFlds)
      {
        cESQryFld stdFld = ((BOList<cESQryFld>)q.Flds).ItemById(int.Parse(fld.FldId));
        if (stdFld != null)
        {
          string baseName = string.IsNullOrEmpty(stdFld.Alias) ? stdFld.FldName : stdFld.Alias;
          if (dgn)
          {
            rs.Add(new { id = stdFld.FldId, baseType = stdFld.BaseType, name = baseName });
          }
          else
          {
            if (stdFld.BaseType == CESEnum_BaseType.TextBox || fld.UseText || stdFld.BaseType == CESEnum_BaseType.MultiText)
            {
              cRuleQry rule = new cRuleQry();
              rule.Dts = q.Ds.DtName;
              rule.IsDistinct = true;
              rule.UseIsNull = true;
              rule.FillManner.Add(new ESRuleQry_FillItem()
              {
                BaseType = stdFld.BaseType,
                FldName = stdFld.FldName,
                Expr = string.Format("{0}.{1}", q.Ds.DtName, stdFld.FldName)
              });
              if (!string.IsNullOrEmpty(q.Ds.DtFilter))
              {
                rule.FilterCond = q.Ds.DtFilter;
              }
              string qrySql = rule.GetSpec_(st);

              CLDBCommon.IESRecordset myResultSet = null;
              cRuleAgent rAgent = new cRuleAgent();
              rAgent.Connect(st, "", "");
              myResultSet = rAgent.ApplySimple(qrySql);

              List<string> data = new List<string>();
              while (!myResultSet.eof)
              {
                data.Add(myResultSet.get_fields(0, "").ToString());
                myResultSet.MoveNext();
              }
              myResultSet.Dispose();
              rs.Add(new
              {
                id = stdFld.FldId,
                baseType = stdFld.BaseType,
                name = baseName,
                data = data
              });
            }
            else
            {
              rs.Add(new { id = stdFld.FldId, baseType = stdFld.BaseType, name = baseName });
            }
          }
        }
      }
      return Api(rs);
    }
    #endregion
  }
}
