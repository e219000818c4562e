-- Rows that the programs expect to find in an application database. Each statement ends at a line
-- holding only ";".
insert into ES_HomeInfo (Id, appId, ShowErrorOnUpgradeDB) select 1, 0, 0 where not exists (select 1 from ES_HomeInfo)
;
insert into ES_GlobalSafe (id) select 1 where not exists (select 1 from ES_GlobalSafe)
;
-- The outbound WebApi log's settings: the one row (Id 1) that ESWebApiRepo reads and updates.
insert into ES_WebApiLogSetting (Id) select 1 where not exists (select 1 from ES_WebApiLogSetting)
;
-- The built-in administrators role and the Admin user (empty password) in it.
insert into ES_Role (RoleId, roleName, BuiltIn) select 1, 'Administrators', 1 where not exists (select 1 from ES_Role where RoleId = 1)
;
insert into ES_User (userId, userLogin, userPwd, UserName, DispName, BuiltIn, AccState, UType)
select 1, 'Admin', '', 'Admin', 'Admin', 1, 0, 0 where not exists (select 1 from ES_User where userId = 1)
;
insert into ES_UserRole (RoleId, UserId) select 1, 1 where not exists (select 1 from ES_UserRole where RoleId = 1 and UserId = 1)
;
-- Its options row (the program writes one with every user it adds; options are only updated later).
insert into ES_UserOption (UserId, QryAutoFill, MultiPage, PageSize, ShowTodo, ShowDoing, ShowRecentUse, RecentUseNum, CloseBookAutoRefresh)
select 1, 1, 1, 50, 1, 1, 1, 10, 1 where not exists (select 1 from ES_UserOption where UserId = 1)
;
-- The root department that users and departments without a parent go under (ESDeptRepo.GetOne("_root")).
insert into ES_Dept (DeptId, DeptNo, DeptName, SuperId, Path, Level, IsOrg, IsOuter, OrdNum)
select 1, '_root', '_root', 0, '.1.', 1, 1, 0, 0 where not exists (select 1 from ES_Dept where DeptNo = '_root')
;
-- The built-in (system) data tables, the application's users (their view, as a message rule and the users'
-- added properties look them up), departments and the IM queue a message rule writes into, with their fields;
-- their real names are quoted as ESDBFieldRepo saves a field's (the database check compares them).
insert into ES_DataTable (DtId, DtName, RealName, State, DsId, IsView, BuiltIn, IfReadOnly, IfCanMap)
select v.* from (values (1, 'ES_User', 'ES_v_User1', 1, 0, 0, 1, 1, 0), (2, 'ES_Dept', 'ES_Dept', 1, 0, 0, 1, 1, 0),
  (3, 'ES_ImQ', 'ESSystem.ES_ImQ', 1, 0, 0, 1, 1, 0)) v
where not exists (select 1 from ES_DataTable where BuiltIn = 1)
;
insert into ES_DataField (FldId, DtId, FldName, FldNo, BaseType, RealName, L, IsVirtual)
select v.* from (values (1, 1, 'UserId', 1, 1, '"userid"', 0, 0), (2, 1, 'UserLogin', 2, 2, '"userlogin"', 50, 0),
  (3, 1, 'UserName', 3, 2, '"username"', 300, 0), (4, 1, 'DeptId', 4, 1, '"deptid"', 0, 0),
  (5, 2, 'DeptId', 1, 1, '"deptid"', 0, 0), (6, 2, 'DeptNo', 2, 2, '"deptno"', 200, 0),
  (7, 2, 'DeptName', 3, 2, '"deptname"', 50, 0), (8, 2, 'SuperId', 4, 1, '"superid"', 0, 0),
  (9, 3, 'UserName', 1, 2, '"username"', 300, 0), (10, 3, 'ImBody', 2, 2, '"imbody"', 0, 0)) v
where not exists (select 1 from ES_DataField where DtId in (1, 2, 3))
;
-- One counter per CESEnum_SysId value (1..97); department, role and user ids go on after the rows above,
-- data table (6) and field (7) ids after the built-in ones.
insert into ES_SysId (IdName, MaxId, MaxDate)
select g, case when g in (2, 3, 4) then 1 when g = 6 then 3 when g = 7 then 10 else 0 end, current_date from generate_series(1, 97) g
where not exists (select 1 from ES_SysId s where s.IdName = g)
;
