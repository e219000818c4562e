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
-- One counter per CESEnum_SysId value (1..97); department, role and user ids go on after the rows above.
insert into ES_SysId (IdName, MaxId, MaxDate)
select g, case when g in (2, 3, 4) then 1 else 0 end, current_date from generate_series(1, 97) g
where not exists (select 1 from ES_SysId s where s.IdName = g)
;
