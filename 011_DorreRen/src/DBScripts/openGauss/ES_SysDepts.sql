-- The global address book of ESSystem (the console's departments and users, ESDeptRepo and ESUserRepo
-- over ESSystem): the department tables, those their saves and deletes check and the global safety
-- settings, as in ES_AppTables.sql (ES_User is in ES_SysTables.sql). Each statement ends at a line holding only ";".
create table if not exists ES_Dept (
  DeptId int,
  DeptNo varchar(200),
  DeptName varchar(50),
  SuperId int,
  SuperNo varchar(20),
  Path text,
  DispName varchar(200),
  FullName varchar(500),
  IsOrg int,
  IsOuter int,
  OrdNum int,
  SuperFullName varchar(500),
  Level int,
  UpdTime timestamp,
  LinkId int,
  DeptFullName text,
  OrgNo text,
  OrgFullName text,
  OrgId int,
  OrgName text,
  OrgPath text
)
;
create table if not exists ES_DeptAdmin (
  DeptId int,
  UserId int,
  UpdTime timestamp
)
;
create table if not exists ES_Job (
  DeptId int,
  RoleId int,
  DeptName text,
  Path text,
  DeptScope int
)
;
create table if not exists ES_Role (
  roleSpec text,
  roleName varchar(50),
  SuperDeptId int,
  ClassId text,
  RoleId int,
  RoleDesc varchar(500),
  BuiltIn int,
  BuiltInId int,
  CreUId int,
  CreUName varchar(50),
  CreTime timestamp,
  UpdUId int,
  UpdUName varchar(50),
  UpdTime timestamp,
  OtherCanUpd int,
  CanAssign int,
  HasSuper int,
  SuperRoleId int,
  SuperRoleName varchar(50),
  SuperDeptType int,
  SuperDeptName varchar(50),
  DeptScope int,
  ClassFullName text,
  Path text
)
;
create table if not exists ES_UserMgr (
  UserId int,
  MgrType int,
  RoleId int,
  DeptId int,
  MgrId int,
  UpdTime timestamp,
  UserName text,
  RoleName text,
  DeptName text,
  MgrName text
)
;
create table if not exists ES_AclDept (
  AuthId int,
  DeptId int,
  ObjId int,
  UpdTime timestamp,
  DeptName text
)
;
create table if not exists ES_DeptAddProp (
  DeptId int,
  UpdTime timestamp
)
;
create table if not exists ES_UserRole (
  RoleId int,
  UserId int,
  DeptScope int,
  DeptIds varchar(2000),
  UpdTime timestamp,
  RoleName text,
  AccState int,
  UserName text,
  UserLogin text,
  DeptId int,
  DeptName text,
  UserDeptId int,
  RoleBuiltIn int,
  DeptNo text,
  DeptFullName text,
  UType int,
  BuiltIn int,
  BuiltInId int,
  Path text,
  DispName text,
  OrdNum text,
  IsAdmin int,
  IsDesigner int,
  IsDeptAdmin int,
  IsDBAdmin int,
  IsAuthAdmin int,
  IsProcAdmin int,
  IsNoticeAdmin int,
  IsDocAdmin int,
  IsDocUser int,
  IsOwner int,
  IsLogAdmin int,
  IsNFSAdmin int,
  IsDeptNFSAdmin int,
  IsAIUser int
)
;
create table if not exists ES_UserRole_Dept (
  UserId int,
  RoleId int,
  DeptScope int,
  DeptId int
)
;
create table if not exists ES_DeptApp (
  DeptId int,
  AppId int
)
;
create table if not exists ES_GlobalSafe (
  tmpProtectPwd varchar(500),
  id int,
  LoginSleepMn int,
  DelTmpNeedPwd int,
  DelTmpDataNeedPwd int,
  AllowUnprotect int,
  DelAppNeedPwd int,
  DelPwd varchar(500),
  PwdType int,
  DirectSql int,
  AssRWDeptSet int,
  AssRWRoleSet int,
  AssExcludeAdmin int,
  AssRWScope int, AssDgnScope int, AssDgnDeptSet int, AssDgnRoleSet int, AssRWHasDesignAuth int,
  DesignAllUserIds varchar(4000), DesignAllViewUserIds varchar(4000), DesignAllApiUserIds varchar(4000),
  PwdMinLen int, PwdMaxDay int, PwdCaseMixed int, PwdNumCharMixed int, PwdHasSpecialChar int, PwdCycle int,
  ChgPwdAtFstLogin int, ResetPwdBySMS int, ErrTimesAllowed int, PwdExpNotLogin int, AwakeAutomatically int
)
;
-- The global safety settings' one row (ESGlobalSafeRepo, read when a user is saved).
insert into ES_GlobalSafe (id) select 1 where not exists (select 1 from ES_GlobalSafe)
;
create or replace view ES_v_dept as select * from ES_Dept
;
create or replace view ES_v_deptadmin as select * from ES_DeptAdmin
;
create or replace view ES_v_deptorg as select * from ES_Dept
;
create or replace view ES_v_usermgrdesc as select * from ES_UserMgr
;
