-- Views of ESSystem. Each statement ends at a line holding only ";" (the installer runs the script batch by batch).
create or replace view ES_v_designermenu as select * from ES_Tmp
;
create or replace view ES_v_homeinfo as select * from ES_HomeInfo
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
create or replace view ES_v_smq as select * from ES_SmQSend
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
create or replace view ES_v_wxmp as select * from ES_WxMp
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
create or replace view ES_v_WxApp as select * from ES_WxApp
;
