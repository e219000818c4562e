-- Views of ESSystem. Each statement ends at a line holding only ";" (the installer runs the script batch by batch).
create or replace view ES_v_designermenu as select * from ES_Tmp
;
create or replace view ES_v_homeinfo as
select h.version, h.ShowErrorOnUpgradeDB, h.appId, h.Id, h.UseNfs, h.SaveFileInNfs, h.UpdTime, h.CompanyName, h.Address, h.Zip, h.Tel,
  h.Fax, h.Email, h.WebUrl, h.BankName, h.BankAccount, h.TaxNo, h.JPerson, h.AcctMonth_Type, h.AcctMonth, h.AcctDay, h.AcctTime, h.CaseDesc,
  h.DBName, h.DomainUser, h.RoleGrp, h.AllowOuter, h.LdEnable, h.LdHost, h.LdPort, h.LdBaseDn, h.LdBindDn, h.LdPasswd, h.LDUidFirst,
  h.LDLoginNameProp, h.LDFilter, h.AttLimit, h.MenuStyle, h.HideHead, h.HideGridline, h.HideEditbox, h.WorkSectionPromptStyle,
  h.FillCaseOpenPrompt, h.ExecRulePrompt, h.FillSecurity, h.WfConExec, h.ShowAppTitle, h.AppTitle, h.AppWindowCaption, h.UseFingerPrint,
  h.NfsMenuEnable, h.SmsVerify, h.SmsValidPeriod, h.EmailVerify, h.EmailValidPeriod, h.PrimaryTitle, h.PrimaryContentType, h.PrimaryContent,
  h.DisplayAssistant, h.AssistantTitle, h.AssistantContentType, h.AssistantContent, h.CustomAppTitle, h.AppBackgroundImage, h.DirectSql,
  h.TodoOrderBy, h.TodoOrd, h.MultiPage, h.PageSize, h.ShowDoneWi, h.WiDateUnit, h.WiDateNum, h.ShowRecentUse, h.RecentUseNum, h.ShowTodo,
  h.ShowDoing, h.ShowOffLineFillIn, h.MbFirstPage, h.UseDateObj, h.UseTreeObj, h.UsePicObj, h.GridStyle, h.DirLogoImgData,
  h.CloseBookAutoRefresh, h.DftBanner, h.DftRtId, h.EnableUserAutoTask, h.TmpFirst, h.TodoShowTmpClass, h.UseBI, h.BIUrl, h.WebSetting,
  h.UseNotice, h.TencentCloudSecretId, h.TencentCloudSecretKey, h.WaterMarkingUseforWeb, h.SynLogin, h.ExitOnNewLogin, h.ESWebUrl,
  s.UseSmtp, s.UseSMS as UseSms, s.UseOtpAuth, s.RegUserEnabled, s.ResetPwd, s.ConsolidatedAccount, s.MaintainUser, s.SmsLogin,
  s.AdminCantViewLog, s.AdminCantDelLog, h.MultiPwd, h.UseSync, h.SyncRole
from ES_HomeInfo h left join ES_SysInfo s on s.Id = h.Id
;
create or replace view ES_v_imq as
select q.CreTime, q.UserId, q.TaskId, q.AppId, q.ImBody, q.SendTime, q.SourceType, q.SourceId, q.UserName, q.UserLogin, q.State, q.ErrDesc,
  q.Target, q.FromDisp, q.ImId, a.appName
from ES_ImQ q left join ES_Application a on a.appId = q.AppId
;
create or replace view ES_v_imq_bak as
select q.ImId, q.CreTime, q.UserId, q.TaskId, q.AppId, q.ImBody, q.SendTime, q.SourceType, q.SourceId, q.UserName, q.UserLogin, q.State, q.ErrDesc,
  q.Target, q.FromDisp, a.appName
from ES_ImQ_bak q left join ES_Application a on a.appId = q.AppId
;
create or replace view ES_v_notice as
select n.Id, n.AppId, n.RcId, n.RtId, n.Title, n.Content, n.NoticeType, n.ValidDays, n.CreTime, a.Db::text as Db
from ES_Notice n left join ES_Application a on a.appId = n.AppId
;
create or replace view ES_v_reports as select * from ES_Tmp
;
create or replace view ES_v_seslog as
select s.UserId, s.SesId, s.AppId, s.Computer, s.Ip, s.BeginTime, s.UserLogin, s.UserName, s.AgentId, s.AgentName, s.LastActTime, s.ModuName, s.LoginType,
  s.ServerName, a.appName::text as AppName, s.AppAlias, s.Db, s.AuthToken, s.ModublName, s.OpenId, s.AuthTokenExpire
from ES_SesLog s left join ES_Application a on a.appId = s.AppId
;
create or replace view ES_v_sessionuser as select * from ES_SesLog
;
-- Every short message, as the console's SMS nodes list them (RenteRelQ.WriteAllSmQ writes them all): those waiting in the
-- send queue, those sent or given up (its archive) and those received, in the columns of ES_SmQSend and their types.
create or replace view ES_v_smq as
select smId, appId, smType, creTime, mobilePhone, smText, relaId, UserId, userName, pri, state, sendTime, errCount, errDesc, RecvTime
from ES_SmQSend
union all select SmId, AppId, SmType, CreTime, MobilePhone, SmText, RelaId, UserId, UserName, Pri, State, SendTime, ErrCount, ErrDesc, null::varchar(50)
from ES_SmQSend_bak
union all select SmId, AppId, null, null, MobilePhone::varchar(500), SmText, null::varchar(20), null, null::varchar(300), null, State, null, null,
  null::varchar(500), RecvTime
from ES_SmQRecv
;
create or replace view ES_v_sysvar_user1 as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_tasksche as select * from ES_TaskSche
;
create or replace view ES_v_tmpdesigner as select * from ES_Tmp
;
create or replace view ES_v_tmpnotice as
select n.AppId, n.RtId, n.Expr, n.Spec, n.ExpHasDate, n.HasEndTime, n.ValidDays, a.Db::text as Db, n.RtName, n.ObjId
from ES_TmpNotice n left join ES_Application a on a.appId = n.AppId
;
create or replace view ES_v_tmpuserdata as select * from ES_Tmp
;
create or replace view ES_v_user as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_user1 as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_useragent as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_userdeptshouldbe as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_usermustchgpwd as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_userrs as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_validagent as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_wfstarter as select * from ES_WorkFlow
;
create or replace view ES_v_wfstarterbyrc as select * from ES_WorkFlow
;
-- The WeChat official accounts (WxMpRepository) with their application's database (Db: the account's login goes to it), which
-- nothing writes in ES_WxMp.
create or replace view ES_v_wxmp as
select m.Id, m.Name, m.EsAppId, m.MpType, m.WxAccount, m.WxAppId, m.WxAppSecret, m.Token, m.EncodingAESKey, m.Url, m.DefaultReply, a.Db::text as Db
from ES_WxMp m left join ES_Application a on a.appId = m.EsAppId
;
create or replace view ES_v_wxsysvar as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_ImQWaiting_all as
select q.ImId, q.CreTime, q.UserId, q.TaskId, q.AppId, q.ImBody, q.SendTime, q.SourceType, q.SourceId, q.UserName,
  q.UserLogin, q.State, q.ErrDesc, q.Target, q.FromDisp, a.Db
from ES_ImQ q left join ES_Application a on a.appId = q.AppId
where coalesce(q.State, 0) = 0
;
-- A backup plan with its schedule (ES_AutoTask holds its name and timing).
create or replace view ES_v_bkplan as
select t.*, p.Path, p.DelOld, p.DelNum, p.DelUnit, p.BkNfsFile, p.FilePath, p.LastTime from ES_BkPlan p join ES_AutoTask t on t.TaskId = p.TaskId
;
-- A log backup plan with its schedule.
create or replace view ES_v_LogBkPlan as
select t.*, p.Path, p.DelOld, p.DelNum, p.DelUnit, p.ClearLog, p.LogScope, p.LastTime from ES_LogBkPlan p join ES_AutoTask t on t.TaskId = p.TaskId
;
-- The messaging apps of each application, with the application's database.
create or replace view ES_v_FsApp as
select f.Id, f.AppId, f.FsAppId, f.FsAppName, f.FsAppSecret, a.Db, f.Url, f.ScanLogin from ES_FsApp f left join ES_Application a on a.appId = f.AppId
;
create or replace view ES_v_DingApp as
select d.Id, d.AppId, a.Db, d.CorpId, d.AgentId, d.DingAppName, d.Secret, d.AppKey, d.Token, d.EncodingAESKey, d.Url, d.CustomMenu, d.ScanLogin
from ES_DingApp d left join ES_Application a on a.appId = d.AppId
;
-- The WeChat work apps (WxAppRepository) with their application's database (Db: the app's login goes to it), which its save
-- (MbSys/SaveWxApp) never gives, as ES_v_DingApp and ES_v_FsApp give theirs.
create or replace view ES_v_WxApp as
select w.Id, w.AppId, a.Db::text as Db, w.CorpId, w.AgentId, w.WxAppName, w.Secret, w.AdminSecret, w.Token, w.EncodingAESKey, w.CustomMenu,
  w.RedirectDomain, w.Url, w.ScanLogin, w.AppType, w.UpdTime
from ES_WxApp w left join ES_Application a on a.appId = w.AppId
;
