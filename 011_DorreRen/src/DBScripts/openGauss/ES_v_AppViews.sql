-- Views of an application database. Each statement ends at a line holding only ";" (the installer runs the script batch by batch).
create or replace view ES_v_acl as
  select a.AuthId, a.ObjId, a.AuthBy, a.UserId, a.RoleId, a.DeptScope, a.DeptIds, a.R, a.Export, a.ExportList, a.C, a.U, a.D, a.ReadScope, a.PartInProc, a.FillBySub, a.FillBySuper, a.SelfUpd, a.Prt, a.SaveLocal, a.FillFlds, a.HiddenFlds, a.ByFlds, a.ExpDesc, a.ExpSpec, a.ExpDts, a.ExpJoinCond, a.Lock, a.Unlock, a.InitData, a.DeleteDetails, a.InitPic, a.CreateWord, a.CanWatchWfProc, a.RelaDoc, a.batchUpd, a.UpdTime, coalesce(r.RoleName, a.RoleName) as RoleName, coalesce(u.UserName, a.UserName) as UserName, coalesce(u.AccState, a.AccState) as AccState, a.RtId, a.CU, a.W, a.Oper, a.Dgn, a.StdId, a.ObjName, a.ObjType, a.CmdId, a.CmdName, a.MobilePhone, a.TName
  from ES_Acl a left join ES_User u on a.AuthBy = 1 and u.UserId = a.UserId left join ES_Role r on a.AuthBy = 0 and r.RoleId = a.RoleId
;
create or replace view ES_v_acldept as
select a.AuthId, a.DeptId, a.ObjId, a.UpdTime, d.DeptName::text as DeptName
from ES_AclDept a left join ES_Dept d on d.DeptId = a.DeptId
;
-- Every rule but the query kinds (query, procedure query, web API reader, CAX query, calculation, data check, simple query),
-- with the destination its own table holds: the data table (with its data source and transactions) or the template.
create or replace view ES_v_allupdrules as
select r.RuleId, q.DtIdDest, d.DtName::text as DtName, r.UpdTime, r.RtId::text as RtId, r.RuleName::text as RuleName, r.RuleDesc, r.RuleType,
  r.RuleSpec, r.AppOrder, r.Op::text as Op, r.FilterCond, r.DbType, r.TIds::text as TIds, r.CreTime, r.CreUId, r.CreUName::text as CreUName, r.UpdUId,
  r.UpdUName::text as UpdUName, r.Ver, r.UseIsNull, d.DsId, d.SupportTrans as UseTrans, q.RtIdDest::text as RtIdDest, null::int as IsRollback,
  r.NotAddRcIdRel, r.AppHide, r.AppMenu, r.AppVBA, q.DistinctFromSelf, r.UpdTmpCase, d.DtName::text as DtNameDest, r.UpdWfHisData, r.NotTriggerWi,
  r.RuleRemark::text as RuleRemark, r.ReSave, r.ExecCond::text as ExecCond, null::int as FldIdDest, null::int as RefType, null::int as WftId
from ES_Rules r left join (
    select RuleId, DtIdDest, null::varchar(20) as RtIdDest, null::int as DistinctFromSelf from ES_RuleUpd
    union all select RuleId, DtIdDest, RtIdDest, DistinctFromSelf from ES_RuleInsDetail
    union all select RuleId, DtIdDest, RtIdDest, null from ES_RuleDelDetail
    union all select RuleId, DtIdDest, null, DistinctFromSelf from ES_RuleInsDT
    union all select RuleId, null, RtIdDest, DistinctFromSelf from ES_RuleNewCase
    union all select RuleId, null, RtIdDest, null from ES_RuleDelCase
    union all select RuleId, null, RtIdDest, DistinctFromSelf from ES_RuleNewWord
    union all select RuleId, null, null, DistinctFromSelf from ES_RuleWebApiWriter
  ) q on q.RuleId = r.RuleId
  left join ES_DataTable d on d.DtId = q.DtIdDest
where r.RuleType not in (0, 11, 13, 15, 17, 18, 19)
;
create or replace view ES_v_attchfld as select a.*, r.DtId, b.FldId, d.DtName || '.' || a.Name as FullName
  from ES_AttchFld a left join ES_Rtts r on r.RttId = a.RttId left join ES_DataTable d on d.DtId = r.DtId left join ES_Rtfs b on b.RtfId = a.BindRtfId
;
create or replace view ES_v_autoid as
  select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId, c.Path, c.FullName as ClassFullName,
  r.Pattern, r.Sample, r.ReUse, r.GenAtSave
  from ES_FillStd f left join ES_StdClass c on c.ClassId = f.ClassId left join ES_IdRule r on r.StdId = f.StdId where f.StdType = 2
;
-- A subject's items with the name of the field each is filtered by (as the field list of Frame/GetFilterFlds names it: a
-- query's data field, a template's field by its data field), which nothing writes in ES_BannerItem.
create or replace view ES_v_banneritem as
select i.BannerId, i.No, i.ObjId, i.ObjName, i.IsStart, i.FilterFldId, (d.DtName || '.' || f.FldName)::varchar(50) as FilterFldName, i.ClassId,
  i.ClassName, i.FullName, i.UpdTime, i.rtId
from ES_BannerItem i left join ES_BO o on o.ObjId = i.ObjId left join ES_Rtfs r on o.ObjType <> 2 and r.RtfId = i.FilterFldId
  left join ES_DataField f on f.FldId = case when o.ObjType = 2 then i.FilterFldId else r.FldId end left join ES_DataTable d on d.DtId = f.DtId
;
create or replace view ES_v_bianalysedrill as
select a.DrillId, a.CId, a.Name, a.Type, a.Level1TableFldId, a.Level2TableFldId, a.Level3TableFldId, a.Level4TableFldId,
  a.CodeTableFldId, a.CodeRange, a.CodeShowTableFldId, a.KeyTableFldId, a.KeyParentTableFldId, a.KeyShowTableFldId, a.Auto,
  a.StdId, f.StdName::text as StdName, f.StdType
from ES_BIAnalyseDrill a left join ES_FillStd f on f.StdId = a.StdId
;
create or replace view ES_v_bitable as
select b.TableId, b.TableName, b.ClassId, b.BuiltIn, b.DtId, b.ObjId, b.GenDataView, b.DataView, b.FilterCond, b.RuleSpec,
  b.DBType, b.CreateTime, b.CreateUserId, b.CreateUser, c.FullName::text as FullName, b.OrderNum
from ES_BITable b left join ES_TmpClass c on c.ClassId = b.ClassId
;
create or replace view ES_v_bitablefield as
select b.TableFldId, b.TableId, b.FldId, b.Rename, b.CalFormula, b.SumMode, b.OrderNum, b.GeoType, b.SrcTableFldId, b.SrcReNodeId,
  d.DtName, f.FldName, b.OrderType
from ES_BITableField b left join ES_DataField f on f.FldId = b.FldId left join ES_DataTable d on d.DtId = f.DtId
;
create or replace view ES_v_bkplan as select * from ES_BkPlan
;
create or replace view ES_v_bo as select b.objid, b.objname, b.objtype, b.classid, b.optype, b.objno, b.qryonly, b.creuid, b.creuname, b.cretime, b.upduid, b.upduname, b.updtime, b.boordnum, b.logoimgdata, b.classname, b.fullname, b.level, b.ordnum, b.ordpath, b.path, coalesce(t.RtId, b.rtid) as rtid, b.ifcheckout, b.tmpordnum, b.checkoutbyname from ES_BO b left join ES_Tmp t on t.ObjId = b.ObjId
;
-- ES_p_InRoleGrantDepts(userId, roleId, deptScope, deptIds): whether a role's grant reaches the user of the role: always when it
-- names no departments (scope 0 or an empty list), else when he serves in the role in one it names (deptIds, a comma list;
-- scope 1: or in one under it, by ES_Dept.Path ".1.5."), in the departments ES_v_userrole_0 gives him (his ES_UserRole_Dept
-- ones when he holds the role for some, else his own). The rights views join a role's grant to its users by it.
create or replace function ES_p_InRoleGrantDepts(p_userId int, p_roleId int, p_deptScope int, p_deptIds text) returns boolean
language sql stable
as $$
  select coalesce(p_deptScope, 0) = 0 or coalesce(p_deptIds, '') = '' or exists (select 1
    from ES_UserRole ur join ES_User u on u.UserId = ur.UserId
      left join ES_UserRole_Dept urd on ur.DeptScope = 1 and urd.UserId = ur.UserId and urd.RoleId = ur.RoleId
      join ES_Dept d on d.DeptId = case when ur.DeptScope = 1 then urd.DeptId else u.DeptId end
    where ur.UserId = p_userId and ur.RoleId = p_roleId and string_to_array(p_deptIds, ',')
      && case when p_deptScope = 1 then string_to_array(trim(d.Path, '.'), '.') else array[d.DeptId::text] end)
$$
;
create or replace view ES_v_boacluser as
  select a.AuthId, a.ObjId, a.AuthBy, case when a.AuthBy = 0 then ur.UserId else a.UserId end as UserId, a.RoleId, a.DeptScope, a.DeptIds, a.R, a.Export, a.ExportList, a.C, a.U, a.D, a.ReadScope, a.PartInProc, a.FillBySub, a.FillBySuper, a.SelfUpd, a.Prt, a.SaveLocal, a.FillFlds, a.HiddenFlds, a.ByFlds, a.ExpDesc, a.ExpSpec, a.ExpDts, a.ExpJoinCond, a.Lock, a.Unlock, a.InitData, a.DeleteDetails, a.InitPic, a.CreateWord, a.CanWatchWfProc, a.RelaDoc, a.batchUpd, a.UpdTime, a.RoleName, a.UserName, a.AccState, a.RtId, a.CU, a.W, a.Oper, a.Dgn, a.StdId, a.ObjName, a.ObjType, a.CmdId, a.CmdName, a.MobilePhone, a.TName
  from ES_Acl a left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId and ES_p_InRoleGrantDepts(ur.UserId, ur.RoleId, a.DeptScope, a.DeptIds)
;
create or replace view ES_v_boacluser_0 as select * from ES_Acl
;
create or replace view ES_v_bomapnode as
select n.nodeId, n.nodeName, n.mapId, n.objId, n.pic, n.op, n.bannerObjId, n.runProg, n.toUrl, n.graNodeKey, o.ObjName as objName,
  n.BannerObjName, n.UpdTime, n.Params
from ES_MapNode n left join ES_BO o on o.ObjId = n.objId
;
-- Dropped first: the view of a database made before has ES_CaseLink's own Img (text) where the file's bytes (Data) now stand.
drop view if exists ES_v_caselink
;
create or replace view ES_v_caselink as
select l.LinkNo, l.RcId, l.Data, l.FileType, l.RtfId, l.Sh, l.R, l.C, l.IsNew, l.Display, l.FileName, l.SaveInto, l.NfsFolderId,
  l.NfsFolder, l.RelaFolder, l.PhyFileName, l.Data as Img, l.Rng, l.Style, l.HeadMark, f.Path as FolderPath, s.Ip, s.Port, s.WinUser,
  s.WinUserPwd, l.LinkNo as No
from ES_CaseLink l left join ES_NFSFolder f on f.FolderId = l.NfsFolderId left join ES_NFSServer s on s.ServerId = f.ServerId
;
create or replace view ES_v_caselink_casepic_rcadd as select * from ES_CaseLink
;
create or replace view ES_v_casepic as
select p.PicNo, p.RcId, p.Img, p.FileType, p.RtfId, p.Sh, p.R, p.C, p.IsNew, p.Rng, p.Style, p.HeadMark, p.SaveInto,
  p.NfsFolderId, p.NfsFolder, p.RelaFolder, p.PhyFilename, p.HaveThumbnail, p.ThumbnailName, p.Thumbnail, f.Path as FolderPath,
  s.Ip, s.Port, s.WinUser, s.WinUserPwd, p.PicNo as No, p.UseFor
from ES_CasePic p left join ES_NFSFolder f on f.FolderId = p.NfsFolderId left join ES_NFSServer s on s.ServerId = f.ServerId
;
create or replace view ES_v_caseprtlog as select l.RcId, l.PrtTime, l.PrtUId, l.Computer, l.Ip, l.TId, l.WiId, t.TName, l.PrtId, u.UserName, l.Computer as Client
  from ES_CasePrtLog l left join ES_User u on u.UserId = l.PrtUId left join ES_WfTask t on t.TId = l.TId
;
create or replace view ES_v_caxwriterclass as select * from ES_CaxWriterClass
;
create or replace view ES_v_caxwriterlist as select * from ES_CAXWriter
;
create or replace view ES_v_datadomain as select * from ES_DataDomain
;
create or replace view ES_v_datafield as
select f.FldId, f.DataType, f.DtId, f.FldName, f.FldNo, f.BaseType, f.InnerType, f.RealName, f.L, f.UpdTime, f.IsIdentity, f.NotNull, f.IfPk,
  f.IdxId, f.PicType, f.Expr, t.DtName::text as DtName, f.D, t.RealName::text as TabRealName, f.IsVirtual, f.DataEncrypt, f.DataDecrypt,
  f.DataFormat, (t.DtName || '.' || f.FldName)::text as FldFullName, f.RealName::text as FldRealName, f.IfPk as IsPk, t.State, t.IsView,
  t.BuiltIn, t.DsId, f.ObjId, f.RefType, f.RefId, f.RefName, f.RtId, f.RtName, t.IfCanMap, t.IsWebApi
from ES_DataField f left join ES_DataTable t on t.DtId = f.DtId
;
-- Dropped first: the view of a database made before has the field's columns, not the references'.
drop view if exists ES_v_datafieldref
;
create or replace view ES_v_datafieldref as select ObjId, RefType, RefId, cast(null as int) as RefName, cast(null as text) as RtId, RtName from ES_DataRef where ObjType = 2
;
create or replace view ES_v_dataref as select r.*, case r.ObjType when 1 then d.DtName when 2 then fd.DtName || '.' || f.FldName end as ObjName
  from ES_DataRef r left join ES_DataTable d on r.ObjType = 1 and d.DtId = r.ObjId left join ES_DataField f on r.ObjType = 2 and f.FldId = r.ObjId
  left join ES_DataTable fd on fd.DtId = f.DtId
;
create or replace view ES_v_dataref_1 as select * from ES_DataRef
;
create or replace view ES_v_datasource as
select s.DsId, s.DsName, s.DsType, s.DbmsType, s.DataSrc, s.Port, s.UId, s.Pwd, s.Db, s.LnkServerName, s.SubType, s.SupportTrans, s.CreTime,
  s.State, s.JoinType, s.UpdTime, s.Provider, (select count(*) from ES_DataTable t where t.DsId = s.DsId)::int as NumReg
from ES_DataSource s
;
-- Dropped first: the view of a database made before ends with the column ES_BITables.sql adds to the table (DsName),
-- which this one does not give.
drop view if exists ES_v_datatable
;
create or replace view ES_v_datatable as
select t.DtId, t.DtName, t.State, t.RealName, t.UpdTime, t.DsId, t.CreDate, t.Schem, t.Catalog, t.RefName, t.IsView, t.IfReadOnly,
  t.IfCanMap, t.BuiltIn, t.CreUId, t.CreUName, t.UpdUId, t.UpdUName, s.DsId as FDsId, s.DsName::text as FDsName, s.DbmsType,
  s.SupportTrans, c.Path::text as Path, s.DataSrc::text as DataSrc, t.IsWebApi, t.WebApiClassPath, t.RefNameBak, t.RtId, t.DtId1,
  t.DtName1, t.State1, t.DtId2, t.DtName2, t.State2, t.MapByRtNames, t.RowCount, t.TotalKB, t.TotalMB, t.UsedKB, t.UsedMB,
  t.UnusedKB, t.UnusedMB
from ES_DataTable t left join ES_DataSource s on s.DsId = t.DsId left join ES_ViewTable v on v.DtId = t.DtId
  left join ES_ViewClass c on c.ClassId::text = v.ClassId::text
;
create or replace view ES_v_datatableref as select ObjId, RefType, RefId, cast(null as int) as RefName, cast(null as text) as RtId, RtName from ES_DataRef where ObjType = 1
;
create or replace view ES_v_dept as select * from ES_Dept
;
create or replace view ES_v_deptaddpropsetting as
select p.FldId, p.DefaultVal, p.StdId, f.StdName, p.UpdTime
from ES_DeptAddPropSetting p left join ES_FillStd f on f.StdId = p.StdId
;
create or replace view ES_v_deptadmin as select * from ES_DeptAdmin
;
-- Every column of ES_Dept (ES_BITables.sql's too), the Org columns, which nothing writes in ES_Dept, from the organisation
-- (IsOrg 1) of the department's superior chain, itself included: ES_v_deptorg a row for each (a user's organisation is the one
-- of the longest OrgPath; the sameOrg scopes take the departments under an organisation), ES_v_deptorg_1 one for the nearest.
do $$
declare
  cols text := (select string_agg(case when a.attname in ('orgno', 'orgfullname', 'orgid', 'orgname', 'orgpath')
      then 'o.' || case a.attname when 'orgno' then 'DeptNo' when 'orgid' then 'DeptId' when 'orgname' then 'DeptName' else substr(a.attname, 4) end
        || '::' || format_type(a.atttypid, a.atttypmod) || ' as ' || a.attname
      else 'd.' || quote_ident(a.attname) end, ', ' order by a.attnum)
    from pg_attribute a where a.attrelid = 'ES_Dept'::regclass and a.attnum > 0 and not a.attisdropped);
begin
  execute 'create or replace view ES_v_deptorg as select ' || cols || ' from ES_Dept d join ES_Dept o on o.IsOrg = 1 and d.Path like o.Path || ''%''';
  execute 'create or replace view ES_v_deptorg_1 as select ' || cols || ' from ES_Dept d join ES_Dept o on o.DeptId = (select p.DeptId'
    || ' from ES_Dept p where p.IsOrg = 1 and d.Path like p.Path || ''%'' order by length(p.Path) desc limit 1)';
end
$$
;
create or replace view ES_v_designacl as select a.userid, a.objid, a.dgn, a.qry, a.rewrite, a.map, coalesce(u.UserName, a.username) as username, a.updtime from ES_DesignAcl a left join ES_User u on u.UserId = a.UserId
;
-- Each template (ES_Tmp) once for each user given design rights on it (ES_DesignAcl by ObjId), with the user and his rights, and
-- the template's class (ES_TmpClass): its FullName (the names from the root joined by ",") as MenuPath, its Level and Path, which
-- nothing writes in ES_Tmp; every column of ES_Tmp, ES_BITables.sql's too, in its place (the list is read from the table).
do $$
begin
  execute (select 'create or replace view ES_v_designermenu as select ' || string_agg(case a.attname
      when 'userid' then 'd.UserId' when 'username' then 'd.UserName' when 'qry' then 'd.Qry' when 'rewrite' then 'd.Rewrite as ReWrite'
      when 'map' then 'd.Map' when 'dgn' then 'd.Dgn' when 'menupath' then 'c.FullName::text as MenuPath' when 'level' then 'c.Level'
      when 'path' then 'c.Path::text as Path' else 't.' || quote_ident(a.attname) end, ', ' order by a.attnum)
    || ' from ES_DesignAcl d join ES_Tmp t on t.ObjId = d.ObjId left join ES_TmpClass c on c.ClassId = t.ClassId'
    from pg_attribute a where a.attrelid = 'ES_Tmp'::regclass and a.attnum > 0 and not a.attisdropped);
end
$$
;
create or replace view ES_v_dftnfsfolder as
select f.FolderId, f.AppId, f.IsHostDir, f.ServerId, f.FolderName, f.FolderDesc, f.Path, f.UseFor, f.DftAttSpace, f.HostDirId,
  f.UpdTime, s.ServerName, s.Ip, s.WinUser, s.WinUserPwd, s.Port, f.SaveFileInNFS
from ES_NFSFolder f left join ES_NFSServer s on s.ServerId = f.ServerId where f.DftAttSpace = 1
;
create or replace view ES_v_dingapp as select * from ES_DingApp
;
create or replace view ES_v_dmauth as
select a.AUTH_ID, a.FOLDER_ID, a.USER_OR_ROLE, a.USER_ID, a.ROLE_ID, a.DEPT_SCOPE, a.DEPT_IDS, a.R, a.C, a.U, a.D, a.SaveAs, a.OnlineR,
  r.roleName::text as ROLE_NAME, u.UserName::text as USER_NAME
from ES_DMAUTH a left join ES_Role r on r.RoleId = a.ROLE_ID left join ES_User u on u.UserId = a.USER_ID
;
-- A folder's grants and those of the folders it inherits from (its parent's while INHERIT_SUPER is 1, and on up).
create or replace view ES_v_dmauth_all as
with recursive s(FOLDER_ID, FROM_ID) as (
  select FOLDER_ID, FOLDER_ID from ES_DMFOLDER
  union all
  select s.FOLDER_ID, f.PARENT_FOLDER_ID from s join ES_DMFOLDER f on f.FOLDER_ID = s.FROM_ID where f.INHERIT_SUPER = 1 and f.PARENT_FOLDER_ID > 0)
select a.AUTH_ID, s.FOLDER_ID, a.USER_OR_ROLE, a.USER_ID, a.ROLE_ID, a.DEPT_SCOPE, a.DEPT_IDS, a.R, a.C, a.U, a.D, a.SaveAs, a.OnlineR,
  r.roleName::text as ROLE_NAME, u.UserName::text as USER_NAME
from s join ES_DMAUTH a on a.FOLDER_ID = s.FROM_ID left join ES_Role r on r.RoleId = a.ROLE_ID left join ES_User u on u.UserId = a.USER_ID
;
create or replace view ES_v_dmdoc as
select d.DOC_ID, d.REVISION, d.REPOSITORY_ID, d.FOLDER_ID, d.DOC_NAME, d.FILENAME_USER, d.PHYURL, d.VERSION, d.CAXDOCTYPE, d.OPERATOR_ID, d.OPERATOR_NAME,
  d.OPERATE_TIME, d.SIZE_G, d.SIZE_M, d.SIZE_B, d.CRC, d.STATE, d.EXT, d.CHECKOUT_BY_ID, d.CHECKOUT_BY_NAME, d.CHECKOUT_TIME, d.CREATOR_ID,
  d.CREATOR_NAME, d.CREATE_TIME, d.CHECKOUT_COMPUTER_NAME, d.CHECKOUT_COMPUTER_IP, d.CHECKOUT_KK, f.PATH_ID, f.PATH_NAME, f.FOLDER_NAME,
  r.NAME as REPOSITORY_NAME, d.FILE_ID, r.PHYPATH as REPOSITORY_PHYPATH, r.SERVER, r.PORT
from ES_DMDOC d left join ES_DMREPOSITORY r on r.REPOSITORY_ID = d.REPOSITORY_ID left join ES_DMFOLDER f on f.FOLDER_ID = d.FOLDER_ID
;
create or replace view ES_v_dmdoc_all as
select v.DOC_ID, v.REVISION, d.REPOSITORY_ID, v.FOLDER_ID, v.DOC_NAME, v.FILENAME_USER, v.PHYURL, v.VERSION, v.CAXDOCTYPE, d.OPERATOR_ID,
  d.OPERATOR_NAME, d.OPERATE_TIME, v.SIZE_G, v.SIZE_M, v.SIZE_B, v.CRC, d.STATE, d.EXT, d.CHECKOUT_BY_ID, d.CHECKOUT_BY_NAME, d.CHECKOUT_TIME,
  d.CREATOR_ID, d.CREATOR_NAME, d.CREATE_TIME, d.CHECKOUT_COMPUTER_NAME, d.CHECKOUT_COMPUTER_IP, d.CHECKOUT_KK, f.PATH_ID, f.PATH_NAME,
  f.FOLDER_NAME, r.NAME as REPOSITORY_NAME, v.FILE_ID, r.PHYPATH as REPOSITORY_PHYPATH, r.SERVER, r.PORT, r.WinUser, r.WinUserPWd
from (select DOC_ID, REVISION, FOLDER_ID, DOC_NAME, FILENAME_USER, PHYURL, VERSION, CAXDOCTYPE, SIZE_G, SIZE_M, SIZE_B, CRC, FILE_ID from ES_DMDOC
  union all select DOC_ID, REVISION, FOLDER_ID, DOC_NAME, FILENAME_USER, PHYURL, VERSION, CAXDOCTYPE, SIZE_G, SIZE_M, SIZE_B, CRC, FILE_ID
  from ES_DMDOC_HISTORY) v join ES_DMDOC d on d.DOC_ID = v.DOC_ID join ES_DMREPOSITORY r on r.REPOSITORY_ID = d.REPOSITORY_ID
  left join ES_DMFOLDER f on f.FOLDER_ID = v.FOLDER_ID
;
create or replace view ES_v_dmdoc_rc as
select d.RC_ID, d.DOC_ID, d.CAXFORM, d.REVISION, d.RT_ID, d.DOC_NAME, d.FILENAME_USER, d.CAXDOCTYPE, d.STATE, d.CHECKOUT_BY_ID,
  d.OPERATE_TIME, rc.RcDesc::text as RcDesc, rc.FillDate, d.PATH_NAME, rc.RtId::text as RtId, t.RtName::text as RtName
from ES_DMDOC_RC d left join ES_RepCase rc on rc.RcId = d.RC_ID left join ES_Tmp t on t.RtId = rc.RtId
;
create or replace view ES_v_dmfolder as
select f.FOLDER_ID, f.FOLDER_NAME, f.PARENT_FOLDER_ID, f.PATH_ID, f.PATH_NAME, f.FOLDER_LEVEL, f.INHERIT_SUPER,
  p.FOLDER_NAME::text as PARENT_FOLDER_NAME, p.PATH_ID::text as PARENT_PATH_ID, p.PATH_NAME::text as PARENT_PATH_NAME, f.REPOSITORY_ID,
  r.NAME::text as REPOSITORY_NAME, f.r, f.c, f.u, f.d, f.m, f.SaveAs, f.OnlineR, f.USER_ID, f.X
from ES_DMFOLDER f left join ES_DMFOLDER p on p.FOLDER_ID = f.PARENT_FOLDER_ID left join ES_DMREPOSITORY r on r.REPOSITORY_ID = f.REPOSITORY_ID
;
-- A role's grant naming departments (DEPT_IDS) is the right of the role's users in them (ES_p_InRoleGrantDepts).
create or replace view ES_v_dmfolder_withauth as
select f.FOLDER_ID, f.FOLDER_NAME, f.PARENT_FOLDER_ID, f.PATH_ID, f.PATH_NAME, f.FOLDER_LEVEL, f.INHERIT_SUPER, f.REPOSITORY_ID, u.UserId as USER_ID,
  case when max(mg.USER_ID) is not null then 1 else coalesce(max(a.R), 0) end as r,
  case when max(mg.USER_ID) is not null then 1 else coalesce(max(a.C), 0) end as c,
  case when max(mg.USER_ID) is not null then 1 else coalesce(max(a.U), 0) end as u,
  case when max(mg.USER_ID) is not null then 1 else coalesce(max(a.D), 0) end as d,
  case when max(mg.USER_ID) is not null then 1 else 0 end as m,
  case when max(mg.USER_ID) is not null then 1 else coalesce(max(a.SaveAs), 0) end as SaveAs,
  case when max(mg.USER_ID) is not null then 1 else coalesce(max(a.OnlineR), 0) end as OnlineR
from ES_DMFOLDER f cross join ES_User u
  left join ES_UserRole ur on ur.UserId = u.UserId
  left join ES_v_dmauth_all a on a.FOLDER_ID = f.FOLDER_ID and (a.USER_OR_ROLE = 1 and a.USER_ID = u.UserId or a.USER_OR_ROLE = 0 and a.ROLE_ID = ur.RoleId
    and ES_p_InRoleGrantDepts(u.UserId, ur.RoleId, a.DEPT_SCOPE, a.DEPT_IDS))
  left join ES_DMMANAGE mg on mg.REPOSITORY_ID = f.REPOSITORY_ID and mg.USER_ID = u.UserId
group by f.FOLDER_ID, f.FOLDER_NAME, f.PARENT_FOLDER_ID, f.PATH_ID, f.PATH_NAME, f.FOLDER_LEVEL, f.INHERIT_SUPER, f.REPOSITORY_ID, u.UserId
;
-- ES_p_GetDmFolderWithUserAuth(userId, onlyGetCanCreate, onlyGetOneLevel, parentPath): the document folders the user
-- has a right on, with their parent and repository (ESDmFolderRepo.GetAllWithAuth); one level: the children of the
-- folder with that path (the top folders when it is empty).
create or replace function ES_p_GetDmFolderWithUserAuth(p_userId int, p_onlyGetCanCreate int, p_onlyGetOneLevel int, p_parentPath varchar)
returns table (FOLDER_ID int, FOLDER_NAME varchar, PARENT_FOLDER_ID int, PATH_ID varchar, PATH_NAME varchar, FOLDER_LEVEL int,
  INHERIT_SUPER int, PARENT_FOLDER_NAME varchar, PARENT_PATH_ID varchar, PARENT_PATH_NAME varchar, REPOSITORY_ID int,
  REPOSITORY_NAME varchar, r int, c int, u int, d int, m int, SaveAs int, OnlineR int)
language sql
as $$
  select f.FOLDER_ID, f.FOLDER_NAME::varchar, f.PARENT_FOLDER_ID, f.PATH_ID::varchar, f.PATH_NAME::varchar, f.FOLDER_LEVEL, f.INHERIT_SUPER,
    p.FOLDER_NAME::varchar, p.PATH_ID::varchar, p.PATH_NAME::varchar, f.REPOSITORY_ID, rp.NAME::varchar,
    f.r::int, f.c::int, f.u::int, f.d::int, f.m::int, f.SaveAs::int, f.OnlineR::int
  from ES_v_dmfolder_withauth f
    left join ES_DMFOLDER p on p.FOLDER_ID = f.PARENT_FOLDER_ID
    left join ES_DMREPOSITORY rp on rp.REPOSITORY_ID = f.REPOSITORY_ID
  where f.USER_ID = p_userId and f.r + f.c + f.u + f.d + f.m + f.SaveAs + f.OnlineR > 0
    and (p_onlyGetCanCreate = 0 or f.c = 1)
    and (p_onlyGetOneLevel = 0 or coalesce(p.PATH_ID, '') = p_parentPath)
  order by f.PATH_ID
$$
;
-- ES_p_GetDocDependOn(docId): the documents the document depends on, and theirs in turn (ES_DMDOC_LINK rows with
-- DEPENDON = 1), one row per link: the depending document, the document it depends on and that one's name (ESDmDocRepo).
create or replace function ES_p_GetDocDependOn(p_docId int)
returns table (DOC_ID int, LINKTO_DOC_ID int, DOC_NAME varchar)
language sql
as $$
  with recursive t(DOC_ID, LINKTO_DOC_ID) as (
    select l.DOC_ID, l.LINKTO_DOC_ID from ES_DMDOC_LINK l where l.DOC_ID = p_docId and l.DEPENDON = 1
    union
    select l.DOC_ID, l.LINKTO_DOC_ID from ES_DMDOC_LINK l join t on l.DOC_ID = t.LINKTO_DOC_ID where l.DEPENDON = 1)
  select t.DOC_ID, t.LINKTO_DOC_ID, d.DOC_NAME::varchar from t left join ES_DMDOC d on d.DOC_ID = t.LINKTO_DOC_ID
$$
;
-- ES_p_AdjustDmFolderPath(folderId, splitChar): the folder's and its subfolders' path ids (".1.5."), path names (the
-- names from the repository's root folder, joined by splitChar) and levels again, from their parents (ESDmFolderRepo).
create or replace procedure ES_p_AdjustDmFolderPath(p_folderId int, p_splitChar varchar)
language plpgsql
as $$
begin
  with recursive t(FOLDER_ID, PATH_ID, PATH_NAME, FOLDER_LEVEL) as (
    select f.FOLDER_ID, coalesce(p.PATH_ID, '.') || f.FOLDER_ID || '.', coalesce(p.PATH_NAME || p_splitChar, '') || f.FOLDER_NAME,
        coalesce(p.FOLDER_LEVEL, 0) + 1
      from ES_DMFOLDER f left join ES_DMFOLDER p on p.FOLDER_ID = f.PARENT_FOLDER_ID
     where f.FOLDER_ID = p_folderId
    union all
    select f.FOLDER_ID, t.PATH_ID || f.FOLDER_ID || '.', t.PATH_NAME || p_splitChar || f.FOLDER_NAME, t.FOLDER_LEVEL + 1
      from ES_DMFOLDER f join t on f.PARENT_FOLDER_ID = t.FOLDER_ID)
  update ES_DMFOLDER f set PATH_ID = t.PATH_ID, PATH_NAME = t.PATH_NAME, FOLDER_LEVEL = t.FOLDER_LEVEL from t where f.FOLDER_ID = t.FOLDER_ID;
end
$$
;
create or replace view ES_v_dmlog as
select a.*, b.LOG_NO, b.OBJECT_ID, b.OBJECT_TYPE, b.OP_TYPE, b.OP_SPEC, b.REPOSITORY_ID, b.PATH_ID, b.CONTENT, b.DOC_REVISION
from ES_DMLOG a join ES_DMLOG_DETAIL b on b.LOG_ID = a.LOG_ID
;
create or replace view ES_v_dmmanage as
select m.REPOSITORY_ID, m.USER_ID, u.UserName as USER_NAME from ES_DMMANAGE m left join ES_User u on u.UserId = m.USER_ID
;
-- The repository's managers (USER_OR_ROLE 2) with every right on each of its folders.
create or replace view ES_v_dmmanage_folder_rw as
select m.REPOSITORY_ID, m.USER_ID, u.UserName::text as USER_NAME, 0 as AUTH_ID, f.FOLDER_ID, 2 as USER_OR_ROLE, 0 as ROLE_ID, 0 as DEPT_SCOPE,
  cast(null as varchar(500)) as DEPT_IDS, 1 as R, 1 as C, 1 as U, 1 as D, 1 as SaveAs, 1 as OnlineR, cast(null as text) as ROLE_NAME
from ES_DMMANAGE m join ES_DMFOLDER f on f.REPOSITORY_ID = m.REPOSITORY_ID left join ES_User u on u.UserId = m.USER_ID
;
-- A user's done work items (MbDoneList: Mb/DoneList by TaskId and ComBy): his finished normal work items (state 2, type <= 2,
-- as cGetData.GetData_done takes them) with their task, template and case, his rights on the template (as ES_v_TmpAclUser gives
-- them, which stands after this view) and the case's process state (_procState, as GetData_done gives it), which nothing writes
-- in ES_WorkItem.
create or replace view ES_v_done as
select w.WiId, w.PiId, w.State, w.CheckoutBySesId, w.CheckoutBy, w.CheckoutByName, w.RcId, w.IsFirst, w.TId, w.State1, w.DlDate, w.ComDate, w.WiType,
  w.CreBy, w.CreByName, w.CreBy_A, w.CreByName_A, w.CreDate, w.WiDesc, w.ComBy, w.ComByName, w.ComBy_A, w.ComByName_A, w.RtnBy, w.RtnByName,
  w.RtnTime, w.RmdTime, w.Temp1, w.AutoCommit, w.RemindText, w.prevWiId, w.SubWiId, w.lastWi, w.TName, t.tName::text as TaskName, w.PId,
  r.RtId::text as RtId, t.IfReadOnly::numeric as IfReadOnly, w.IfRemind, w.ReUnit, w.ReNum, w.DelFlag, w.HasGrp, w.LogoutAfterCommit, w.SaveRetData,
  w.NextWi, w.UserId, w.DeptId, w.OrgId, w.AutoCommitType, w.ExecRuleQry, w.CondSpec, w.TId::int as TaskId, w.UserLogin, w.UserName,
  m.RtName::text as RtName, w.Num, w.IconProp, w.ReadCount, r.LstFiller, w.Undo,
  coalesce(acl.D, 0) as _del, coalesce(acl.CanWatchWfProc, 0) as CanWatchWfProc,
  w.PrevLstComDate, w.TodoUserId, w._rcId, w._wiId, w._state1, w._dlDate, w._First, r.LockState as _lockState, r.LockDeleteState as _lockDeleteState,
  w._lstFiller, w._canWatchWfProc, w._read, w._tId, w._canReturn, w._saveRetData, t.TodoUserCanDel as _todoUserCanDel, w._comDate, w.openstate,
  w.openByName, w.openById, w.OrdNum, coalesce(c.State, 0)::int as _procState
from ES_WorkItem w left join ES_RepCase r on r.RcId = w.RcId left join ES_Tmp m on m.RtId = r.RtId left join ES_WfTask t on t.tId = w.TId
  left join ES_WfCase c on c.PiId = w.PiId
  left join (select a.ObjId, case when a.AuthBy = 0 then ur.UserId else a.UserId end as UserId, max(a.D) as D, max(a.CanWatchWfProc) as CanWatchWfProc
    from ES_Acl a left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId and ES_p_InRoleGrantDepts(ur.UserId, ur.RoleId, a.DeptScope, a.DeptIds)
    group by 1, 2) acl on acl.ObjId = m.ObjId and acl.UserId = w.ComBy
where w.State = 2 and w.WiType <= 2
;
create or replace view ES_v_dtdesignacl as select * from ES_DtDesignAcl
;
-- Each pair of tables on one template (a table with itself too); dropped first: the view of a database made before ends
-- with the column ES_BITables.sql adds to the table (DsName), which this one does not give.
drop view if exists ES_v_dtonsamert
;
create or replace view ES_v_dtonsamert as
select t.DtId, t.DtName, t.State, t.RealName, t.UpdTime, t.DsId, t.CreDate, t.Schem, t.Catalog, t.RefName, t.IsView, t.IfReadOnly,
  t.IfCanMap, t.BuiltIn, t.CreUId, t.CreUName, t.UpdUId, t.UpdUName, t.FDsId, t.FDsName, t.DbmsType, t.SupportTrans, t.Path, t.DataSrc,
  t.IsWebApi, t.WebApiClassPath, t.RefNameBak, r1.RtId::text as RtId, t.DtId as DtId1, t.DtName::text as DtName1, t.State as State1,
  t2.DtId as DtId2, t2.DtName::text as DtName2, t2.State as State2, t.MapByRtNames, t.RowCount, t.TotalKB, t.TotalMB, t.UsedKB, t.UsedMB,
  t.UnusedKB, t.UnusedMB
from ES_Rtts r1 join ES_DataTable t on t.DtId = r1.DtId join ES_Rtts r2 on r2.RtId = r1.RtId join ES_DataTable t2 on t2.DtId = r2.DtId
;
-- Dropped first: the view of a database made before ends with the column ES_BITables.sql adds to the table (mia),
-- which this one does not give.
drop view if exists ES_v_fillstd
;
create or replace view ES_v_fillstd as
select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId,
  c.Path::text as Path, c.FullName::text as ClassFullName, f.Pattern, f.Sample, f.ReUse, f.GenAtSave, f.OcrName, f.OcrType,
  f.BuiltIn, f.BuiltInId, f.DsType, f.DtId, f.Filter, f.Expr, f.UseIsNull, d.DtName::text as DtName, f.VFldId, f.VFldName,
  f.OrdFldId, f.OrdFldName, f.OrdType, f.Alias, f.GrpExpr, f.PartNum, f.SplitChars, f.CodeType, f.PartsDesc, f.LogoFileName,
  f.LogoImgData, f.PureBarcode, f.TextStyle, f.ErrorCorrectionLevel, f.ProtectiveStrip, f.WebUrl, f.ClassName, f.Level, f.OrdNum,
  f.OrdPath, f.HasGrp, f.IsDistinct, f.ShowByFilter, f.NoPage, f.RepeatSel, f.PageSize, f.QryType, f.ThumbShowInGrid,
  f.MouseEnterShowPic, f.ControlType, f.MaxOfRow, f.SplitChar, f.SortFlds, f.Style, f.KeyLen, f.LeafOnly, f.MultiSelect, f.OrdBy,
  f.Ord, f.refType, f.objType, f.RtName, f.ObjName
from ES_FillStd f left join ES_StdClass c on c.ClassId = f.ClassId left join ES_DataTable d on d.DtId = f.DtId
;
create or replace view ES_v_fsapp as select * from ES_FsApp
;
-- The switches the administrator saves in ESSystem (ES_SysInfo, as its own ES_v_homeinfo gives them) in place of the application's columns, which nothing writes.
create or replace view ES_v_homeinfo as
select h.version, h.ShowErrorOnUpgradeDB, h.appId, h.Id, h.UseNfs, h.SaveFileInNfs, h.UpdTime, h.CompanyName, h.Address, h.Zip, h.Tel, h.Fax,
  h.Email, h.WebUrl, h.BankName, h.BankAccount, h.TaxNo, h.JPerson, h.AcctMonth_Type, h.AcctMonth, h.AcctDay, h.AcctTime, h.CaseDesc,
  h.DBName, h.DomainUser, h.RoleGrp, h.AllowOuter, h.LdEnable, h.LdHost, h.LdPort, h.LdBaseDn, h.LdBindDn, h.LdPasswd, h.LDUidFirst,
  h.LDLoginNameProp, h.LDFilter, h.AttLimit, h.MenuStyle, h.HideHead, h.HideGridline, h.HideEditbox, h.WorkSectionPromptStyle,
  h.FillCaseOpenPrompt, h.ExecRulePrompt, h.FillSecurity, h.WfConExec, h.ShowAppTitle, h.AppTitle, h.AppWindowCaption, h.UseFingerPrint,
  h.NfsMenuEnable, h.SmsVerify, h.SmsValidPeriod, h.EmailVerify, h.EmailValidPeriod, h.PrimaryTitle, h.PrimaryContentType, h.PrimaryContent,
  h.DisplayAssistant, h.AssistantTitle, h.AssistantContentType, h.AssistantContent, h.CustomAppTitle, h.AppBackgroundImage, h.TodoOrderBy,
  h.TodoOrd, h.MultiPage, h.PageSize, h.ShowDoneWi, h.WiDateUnit, h.WiDateNum, h.ShowRecentUse, h.RecentUseNum, h.ShowTodo, h.ShowDoing,
  h.ShowOffLineFillIn, h.MbFirstPage, h.UseDateObj, h.UseTreeObj, h.UsePicObj, h.GridStyle, h.DirLogoImgData, h.CloseBookAutoRefresh,
  h.DftBanner, h.DftRtId, h.EnableUserAutoTask, h.TmpFirst, h.TodoShowTmpClass, h.UseBI, h.BIUrl, h.WebSetting, h.UseNotice,
  h.TencentCloudSecretId, h.TencentCloudSecretKey, h.WaterMarkingUseforWeb, h.SynLogin, h.ExitOnNewLogin, h.ESWebUrl, s.UseSmtp,
  s.UseSMS as UseSms, s.UseOtpAuth, s.RegUserEnabled, s.ResetPwd, s.ConsolidatedAccount, s.MaintainUser, s.SmsLogin, s.AdminCantViewLog,
  s.AdminCantDelLog, h.MultiPwd, h.UseSync, h.SyncRole, g.DirectSql
from ES_HomeInfo h left join ES_GlobalSafe g on g.Id = h.Id left join ESSystem.ES_SysInfo s on s.Id = h.Id
;
create or replace view ES_v_idused as select * from ES_IdUsed
;
create or replace view ES_v_idxfld as select x.*, f.FldName from ES_IdxFld x left join ES_DataField f on f.FldId = x.FldId
;
create or replace view ES_v_idxtable as select i.*, d.DtName from ES_IdxTable i left join ES_DataTable d on d.DtId = i.DtId
;
create or replace view ES_v_imq as select * from ES_ImQ
;
create or replace view ES_v_imq_bak as select * from ES_ImQ_bak
;
create or replace view ES_v_job as
select j.DeptId, j.RoleId, d.DeptName::text as DeptName, d.Path, r.DeptScope
from ES_Job j left join ES_Dept d on d.DeptId = j.DeptId left join ES_Role r on r.RoleId = j.RoleId
;
-- A case's last finished work item and its last work item of any state (undoing a step points the case at them and takes
-- its data from the first), of the kinds that carry the case's data, as DealData_Wi2Rc_ takes them.
create or replace view ES_v_lastdonewiidofrc as
select distinct on (w.RcId) w.* from ES_WorkItem w where w.State = 2 and w.WiType in (0, 2, 6) order by w.RcId, w.ComDate desc, w.WiId desc
;
create or replace view ES_v_lastwiidofrc as
select distinct on (w.RcId) w.* from ES_WorkItem w where w.WiType in (0, 2, 6) order by w.RcId, w.CreDate desc, w.WiId desc
;
create or replace view ES_v_lineandmapnode as
select l.mapId, l.lineKey, l.startNodeId, l.endNodeId, l.style, s.graNodeKey as startNodeKey, e.graNodeKey as endNodeKey,
  l.UpdTime
from ES_MapLine l left join ES_MapNode s on s.nodeId = l.startNodeId left join ES_MapNode e on e.nodeId = l.endNodeId
;
create or replace view ES_v_log as
select l.LogId, l.LogType, l.OpTime, l.SesId, l.UserId, l.UserLogin, l.UserName, l.Computer, l.AppName, l.Ip, l.FuncName, l.OpDesc, l.RtId,
  t.RtName::text as RtName, l.RcId, l.WiId, l.AppNo, l.LoginType, l.LoginTypeDesc, l.AgentId, l.AgentLogin, l.AgentName, l.SqlStmt, l.Yy, l.Mm, l.Dd
from ES_Log l left join ES_Tmp t on t.RtId = l.RtId
;
create or replace view ES_v_logbkplan as select * from ES_LogBkPlan
;
create or replace view ES_v_loginlog as
select l.LogId, l.OpTime, l.UserId, l.UserLogin, l.Computer, l.Ip, l.LoginType, l.LoginTypeDesc, l.State, l.StateDesc, l.ErrMsg, u.DeptId, u.UserName::varchar(500)
from ES_LoginLog l left join ES_User u on u.UserId = l.UserId
;
-- The mobile in-hand summary (MbTodoList.GetDoingList: Mb/DoingSummary): the normal work items each user has open (checked out,
-- state 1) with their task and template.
create or replace view ES_v_MbDoing as select wi.CheckoutBy, rc.RtId, t.RtName, wi.TId, wft.TName, wi.WiDesc, wi.IconProp
  from ES_WorkItem wi join ES_RepCase rc on rc.RcId = wi.RcId
  join ES_Tmp t on t.RtId = rc.RtId join ES_WfTask wft on wft.TId = wi.TId
  where wi.State = 1 and wi.WiType <= 2
;
-- The mobile done summary (DoneNumRepository: Mb/DoneSummary): per user and task the normal work items he finished (state 2,
-- as cGetData.GetData_done takes them) and when he last did. Dropped first: the view of a database made before is ES_WorkItem's.
drop view if exists ES_v_mbdonenum
;
create or replace view ES_v_mbdonenum as select wi.ComBy, rc.RtId, t.RtName, wi.TId as TaskId, wft.TName as TaskName,
  count(*) as Num, max(wi.IconProp) as IconProp, max(wi.ComDate) as LastComDate
  from ES_WorkItem wi join ES_RepCase rc on rc.RcId = wi.RcId
  join ES_Tmp t on t.RtId = rc.RtId join ES_WfTask wft on wft.TId = wi.TId
  where wi.State = 2 and wi.WiType <= 2
  group by wi.ComBy, rc.RtId, t.RtName, wi.TId, wft.TName
;
-- A mobile function (MbFuncInfoRepository) with its template's or query's name, class (ES_BO, ES_TmpClass) and query-only
-- switch (ES_Tmp), and its fill-in user's name, which nothing writes in ES_MbFunc.
create or replace view ES_v_mbfunc as
select f.FuncId, f.LinkType, f.LinkId, f.FuncName, f.ListId, f.UpdTime, f.Enable, f.FuncNo, f.OpType, f.Version, b.ObjName::text as LinkName,
  b.ClassId::numeric as ClassId, c.ClassName::text as ClassName, c.Path::text as Path, f.MpId, f.Icon, f.DirectFill, f.DirectFillName,
  f.IsOuterLink, f.LinkUserId, u.UserName::text as LinkUserName, f.Visitor, f.WaterMarkingUseType, f.WaterMarkingUseRange, f.IconProp,
  t.QryOnly::numeric as QryOnly, f.PrtCfg, f.ApplyConditionFormat, f.OrdNum, f.UserId, f.ObjType, f.ObjId, f.ObjName, f.RtId, f.QryId, f.W
from ES_MbFunc f left join ES_Tmp t on f.LinkType = 0 and t.RtId = f.LinkId left join ES_StdQry q on f.LinkType = 1 and q.StdId::text = f.LinkId
  left join ES_BO b on b.ObjId = coalesce(t.ObjId, q.ObjId) left join ES_TmpClass c on c.ClassId = b.ClassId left join ES_User u on u.UserId = f.LinkUserId
;
-- A mobile list's items (MbInventoryItemRepository, MbInventoryItemAdvRepository) with their field's name and table: on a
-- template's list the field is the template's (ES_Rtfs, table RttId), on a query's list (ForQry) a data field (table DtId).
create or replace view ES_v_MbInventoryItem as
select i.ItemId, i.ListId, i.FldId, i.OrdNum, f.FldName, r.RttId as TabId, i.SysVar, i.UseType
from ES_MbInventoryItem i left join ES_Rtfs r on r.RtfId = i.FldId left join ES_DataField f on f.FldId = r.FldId
;
create or replace view ES_v_MbInventoryItemForQry as
select i.ItemId, i.ListId, i.FldId, i.OrdNum, f.FldName, f.DtId as TabId, i.SysVar, i.UseType
from ES_MbInventoryItem i left join ES_DataField f on f.FldId = i.FldId
;
create or replace view ES_v_MbInventoryItemAdv as
select i.ItemId, i.ListId, i.FldId, i.OrdNum, f.FldName, r.RttId as TabId, i.Title, i.FontSize, i.ColSpan, i.HideLabel, i.Align, i.ShowType,
  i.SysVar, i.Style
from ES_MbInventoryItemAdv i left join ES_Rtfs r on r.RtfId = i.FldId left join ES_DataField f on f.FldId = r.FldId
;
create or replace view ES_v_MbInventoryItemAdvForQry as
select i.ItemId, i.ListId, i.FldId, i.OrdNum, f.FldName, f.DtId as TabId, i.Title, i.FontSize, i.ColSpan, i.HideLabel, i.Align, i.ShowType,
  i.SysVar, i.Style
from ES_MbInventoryItemAdv i left join ES_DataField f on f.FldId = i.FldId
;
-- A mobile KPI (MbKpiRepository) with its template's or query's name and its template's mobile icon (ES_MbFunc).
create or replace view ES_v_mbkpi as
select k.KPId, k.RtId, k.Title, k.ChartType, k.DataScope, k.FilterDesc, k.FilterSpec, coalesce(t.RtName, b.ObjName)::text as RtName,
  f.IconProp, k.Spec, k.Dts, k.JoinCond
from ES_MbKpi k left join ES_Tmp t on t.RtId = k.RtId left join ES_StdQry q on q.StdId::text = k.RtId left join ES_BO b on b.ObjId = q.ObjId
  left join ES_MbFunc f on f.LinkId = k.RtId
;
-- A KPI's items (MbKpiItemRepository) with their data field's full name, base type and table.
create or replace view ES_v_mbkpiitem as
select i.ItemId, i.KPId, i.FldId, i.ItemType, i.StaticType, i.GrpType, i.OrdNum, (d.DtName || '.' || f.FldName)::text as FullName, i.OrdType,
  f.BaseType, f.DtId
from ES_MbKpiItem i left join ES_DataField f on f.FldId = i.FldId left join ES_DataTable d on d.DtId = f.DtId
;
-- A grid list item's columns (MbListItemGridRepository) with their field's name: on a template's list the template's field
-- (ES_Rtfs), on a query's list (ForQry) a data field.
create or replace view ES_v_mblistitemgrid as
select g.ListItemId, g.FldIndex, g.TabId, g.FldId, f.FldName::text as FldName, g.UpdTime
from ES_MbListItemGrid g left join ES_Rtfs r on r.RtfId = g.FldId left join ES_DataField f on f.FldId = r.FldId
;
create or replace view ES_v_mblistitemgridforqry as
select g.ListItemId, g.FldIndex, g.TabId, g.FldId, f.FldName::text as FldName, g.UpdTime
from ES_MbListItemGrid g left join ES_DataField f on f.FldId = g.FldId
;
-- A menu section's function items (MbMenuRangeFuncItemRepo) with their section's title.
create or replace view ES_v_mbmenurangefuncitem as
select i.ItemId, i.MRId, i.RtId, i.Name, i.Act, i.Link, i.Style, i.IconProp, m.Title as RangeTitle, i.OrdNum, i.Icon
from ES_MbMenuRangeFuncItem i left join ES_MbMenuRange m on m.MRId = i.MRId
;
create or replace view ES_v_mbmenurangelist as
select l.MRId, l.FuncId, l.RecNum, l.Title, f.LinkId::text as LinkId, l.ShowType, f.LinkName
from ES_MbMenuRangeList l left join ES_v_mbfunc f on f.FuncId = l.FuncId
;
-- A mobile layout's items (MbRangeItemRepository) with their template field's table, base type, head mark, not-null switch, name
-- (its alias when it has one), data type and standard (ES_RTF_STD: the first one's id; dynamic, 6, with several or a condition);
-- a query's items (its function's LinkType 1) hold a data field's id, and take its base type, name and data type.
create or replace view ES_v_mbrangeitem as
select i.ItemId, i.RangeId, i.RtfId, i.Title, i.UpdTime, i.Expand, i.FldOrder, r.RttId, i.ListId, i.Style, i.TitleStyle, i.Attrs, i.OnlyCamera,
  f.BaseType, i.Hidden, i.ColSpan, i.InputStyle, i.DynamicLayout, i.HideLabel, i.FontSize, r.HeadMark::int as HeadMark,
  nullif(r."notnull", '')::int as "notnull", (select s.StdId from ES_RTF_STD s where s.RtfId = i.RtfId order by s.No limit 1) as StdId,
  (select case when count(*) > 1 or max(s.OpCond) <> '' then 6 else max(s.stdType) end from ES_RTF_STD s where s.RtfId = i.RtfId) as StdType,
  coalesce(nullif(r.FldAlias, ''), f.FldName)::text as FldName, i.ShowType, f.DataType::text as DataType, i.ChartId, i.SwitchOpt, i.TAOpt,
  i.StyleFactor, i.Phone
from ES_MbRangeItem i left join ES_MbRange g on g.RangeId = i.RangeId left join ES_MbScenario s on s.ScenarioId = g.ScenarioId
  left join ES_MbFunc m on m.FuncId = s.FuncId left join ES_Rtfs r on r.RtfId = i.RtfId and m.LinkType is distinct from 1
  left join ES_DataField f on f.FldId = coalesce(r.FldId, case when m.LinkType = 1 then i.RtfId end)
;
-- A mobile function's layouts (MbScenarioRepository) with the task each is linked to (ES_MbScenarioLink, 0 for none) and
-- its name, and the function's name, link and link type.
create or replace view ES_v_mbscenario as
select s.ScenarioId, s.FuncId, s.ScenarioType, s.ShowType, coalesce(l.TId, 0) as TId, t.tName::text as TName, s.State, f.FuncName::text as FuncName,
  f.LinkId::text as LinkId, f.LinkType, s.Layout, s.UpdTime, s.ActionBar, s.RttId, s.DtName, s.Style, s.FldName, s.RtfId, s.Title, s.Hidden
from ES_MbScenario s left join ES_MbScenarioLink l on l.ScenarioId = s.ScenarioId left join ES_WfTask t on t.tId = l.TId
  left join ES_MbFunc f on f.FuncId = s.FuncId
;
-- The template fields of each layout (ESMbTables20.GetAll, by link, layout type and task): each item's field with its
-- table's name and style, its title (the item's, else the field's name) and its hidden switch.
create or replace view ES_v_mbscenariofield as
select s.ScenarioId, s.FuncId, s.ScenarioType, s.ShowType, s.TId, s.TName, s.State, s.FuncName, s.LinkId, s.LinkType, s.Layout, s.UpdTime,
  s.ActionBar, r.RttId, d.DtName::text as DtName, t.Style, f.FldName::text as FldName, i.RtfId, coalesce(nullif(i.Title, ''), f.FldName)::text as Title,
  i.Hidden
from ES_v_mbscenario s join ES_MbRange g on g.ScenarioId = s.ScenarioId join ES_MbRangeItem i on i.RangeId = g.RangeId
  join ES_Rtfs r on r.RtfId = i.RtfId left join ES_Rtts t on t.RttId = r.RttId left join ES_DataField f on f.FldId = r.FldId
  left join ES_DataTable d on d.DtId = f.DtId
;
-- The mobile to-do summary (TodoNumRepository): per user and task the current work items on him (ES_WiTodo),
-- as the web to-do list takes them (cGetData.GetData_todo: running, normal, not suspended, not first).
create or replace view ES_v_mbtodonum as select td.UserId, rc.RtId, t.RtName, wi.TId as TaskId, wft.TName as TaskName,
  count(*) as Num, max(wi.IconProp) as IconProp, sum(coalesce(td.HaveRead, 0)) as ReadCount
  from ES_WorkItem wi join ES_WiTodo td on td.WiId = wi.WiId join ES_RepCase rc on rc.RcId = wi.RcId
  join ES_Tmp t on t.RtId = rc.RtId join ES_WfTask wft on wft.TId = wi.TId
  where wi.State = 0 and wi.WiType <= 2 and wi.State1 <> 1 and wi.IsFirst <> 1
  group by td.UserId, rc.RtId, t.RtName, wi.TId, wft.TName
;
create or replace view ES_v_nextwi_1 as
select l.PrevWiId, wi.WiId, wi.WiType, wi.State, wi.State1, wi.ComByName, wi.IsFirst, t.IfReadOnly, rc.RtId
from ES_WiLink l join ES_WorkItem wi on wi.WiId = l.WiId left join ES_WfTask t on t.TId = wi.TId
  left join ES_RepCase rc on rc.RcId = wi.RcId
;
create or replace view ES_v_nfsauth as
select a.AuthId, a.AuthType, a.UserId, a.RoleId, a.DeptScope, a.DeptIds, a.FolderId, a.CreDir, a.DelDir, a.RenameDir, a.CreFile, a.UpdFile,
  a.DeleteFile, a.DownloadFile, a.ListSub, r.roleName as RoleName, u.UserName, a.UpdTime, a.ServerId, a.Path, a.FolderName, a.Ip, a.Port,
  a.WinUser, a.WinUserPwd, a.Readable, a.Writeable
from ES_NfsAuth a left join ES_Role r on r.RoleId = a.RoleId left join ES_User u on u.UserId = a.UserId
;
create or replace view ES_v_nfsfolder as
select f.FolderId, f.AppId, f.IsHostDir, f.ServerId, f.FolderName, f.FolderDesc, f.Path, f.UseFor, f.DftAttSpace, f.HostDirId,
  f.UpdTime, s.ServerName, s.Ip, s.WinUser, s.WinUserPwd, s.Port, f.SaveFileInNFS
from ES_NFSFolder f left join ES_NFSServer s on s.ServerId = f.ServerId
;
create or replace view ES_v_nfsuserauth as select * from ES_NfsAuth
;
create or replace view ES_v_nfsuserauth_max as select * from ES_NfsAuth
;
-- A user's rights on each shared folder (NFSFolderRepo.GetUserFolder, GetUserFolderAci): the greatest of the folder's grants to
-- the user and to his roles (ES_UserRole), with the folder's name and path and its server's address and login (ES_NFSServer).
create or replace view ES_v_nfsuserauth_max_0 as
select f.FolderId, f.FolderName, case when a.RoleId > 0 then ur.UserId else a.UserId end as UserId, s.Ip, s.Port, f.Path, s.WinUser, s.WinUserPwd,
  max(a.CreDir) as CreDir, max(a.DelDir) as DelDir, max(a.RenameDir) as RenameDir, max(a.CreFile) as CreFile, max(a.UpdFile) as UpdFile,
  max(a.DeleteFile) as DeleteFile, max(a.DownloadFile) as DownloadFile, max(a.ListSub) as ListSub
from ES_NfsAuth a join ES_NFSFolder f on f.FolderId = a.FolderId left join ES_NFSServer s on s.ServerId = f.ServerId
  left join ES_UserRole ur on a.RoleId > 0 and ur.RoleId = a.RoleId
group by f.FolderId, f.FolderName, case when a.RoleId > 0 then ur.UserId else a.UserId end, s.Ip, s.Port, f.Path, s.WinUser, s.WinUserPwd
;
create or replace view ES_v_notice as select * from ES_Notice
;
create or replace view ES_v_outerlink as select * from ES_OuterLink
;
create or replace view ES_v_outerlinkacl as
select a.LinkId, a.RoleId, a.DeptScope, a.DeptIds, r.roleName::text as RoleName
from ES_OuterLinkAcl a left join ES_Role r on r.RoleId = a.RoleId
;
create or replace view ES_v_prevwi as
select l.WiId as NextWi, wi.WiId, wi.WiType, wi.TId, t.TName, wi.State
from ES_WiLink l join ES_WorkItem wi on wi.WiId = l.PrevWiId left join ES_WfTask t on t.TId = wi.TId
;
create or replace view ES_v_qry as
  select q.StdId, q.ObjId, q.ClassId, q.HasGrp, q.QryNo, q.AutoRmd, q.TaskId, q.RmdByIm, q.RmdByEmail, q.RmdBySm, q.RmdCon, q.IsDistinct,
    q.ImSpec, q.EmailTitle, q.EmailBody, q.SmSpec, q.UpdTime, q.ShowByFilter, q.MbEnable,
    f.StdName, f.DsType, f.DtId, f.Alias, f.Filter, f.Expr, f.GrpExpr, f.UseIsNull, coalesce(d.DtName, f.DtName) as DtName
  from ES_StdQry q left join ES_FillStd f on f.StdId = q.StdId left join ES_DataTable d on d.DtId = f.DtId
;
create or replace view ES_v_qryacluser as
  select q.StdId, a.RoleId, case when a.AuthBy = 0 then ur.UserId else a.UserId end as UserId, a.R, a.Export, a.Prt
  from ES_Acl a join ES_StdQry q on q.ObjId = a.ObjId left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId and ES_p_InRoleGrantDepts(ur.UserId, ur.RoleId, a.DeptScope, a.DeptIds)
;
create or replace view ES_v_qryfldlink as
select l.FldId, l.StdId, l.No, l.RtId, l.Url, l.Para, l.EditMode, l.LinkIgnoreFill, l.OpCond, l.CheckAuth, t.RtName::text as RtName,
  l.UpdTime
from ES_QryFldLink l left join ES_Tmp t on t.RtId = l.RtId
;
create or replace view ES_v_rcadd as
select a.RcId, a.XlsFile, a.FileType, a.SaveInto, a.NfsFolderId, a.NfsFolder, a.RelaFolder, a.PhyFileName, f.Path as FolderPath,
  s.Ip, s.Port, s.WinUser, s.WinUserPwd
from ES_RcAdd a left join ES_NFSFolder f on f.FolderId = a.NfsFolderId left join ES_NFSServer s on s.ServerId = f.ServerId
;
-- The templates a user lately made cases of: the rows of RecType 1 (Enum_URecType.eRecTmpNewCase) with their names and web mark.
create or replace view ES_v_recentnewcase as
select r.UserId, r.RecType, r.RecNo, r.Pk1, r.RecTime, r.Pk1::text as RtId, t.RtName::text as RtName, p.WebFillable
from ES_URecent r left join ES_Tmp t on t.RtId = r.Pk1 left join ES_TmpProp p on p.RtId = r.Pk1
where r.RecType = '1'
;
create or replace view ES_v_recentopentmp as select * from ES_URecent
;
create or replace view ES_v_reports as select r.RcId, r.RcDesc, t.RtName, fu.userLogin as FstLoginName, r.FillUserName as FstUserName,
  r.FillDate as FstCreDate, lu.userLogin as LstLoginName, r.LstFillerName as LstUserName, r.LstFillDate as LstUpdDate, r.State
  from ES_RepCase r left join ES_Tmp t on t.RtId = r.RtId left join ES_User fu on fu.userId = r.FillUser left join ES_User lu on lu.userId = r.LstFiller
;
create or replace view ES_v_role as select * from ES_Role
;
create or replace view ES_v_roleacl as select * from ES_Acl
;
create or replace view ES_v_roleclass as select * from ES_RoleClass
;
-- The template fields' automatic-number parts bound to a field (ES_RTF_IDBIND), with the field's template and table and
-- the part's kind; dropped first, as a database made before has ES_Rtfs's columns in it.
drop view if exists ES_v_rtfidbind
;
create view ES_v_rtfidbind as
select b.StdId, b.RtfId, b.PartId, b.BindRtfId, b.BindRttId, r.RtId, r.RttId, p.PartType
from ES_RTF_IDBIND b left join ES_Rtfs r on r.RtfId = b.RtfId left join ES_IdPart p on p.StdId = b.StdId and p.PartId = b.PartId
;
create or replace view ES_v_rtflink as
select l.RtfId, l.RtId, l.No, l.Url, l.Para, l.EditMode, l.LinkIgnoreFill, l.OpCond, l.CheckAuth, l.CloseOriCase, l.SaveOriCase,
  t.RtName::text as RtName, l.UpdTime
from ES_RtfLink l left join ES_Tmp t on t.RtId = l.RtId
;
create or replace view ES_v_rtfmatchonsamefld as select * from ES_Rtfs
;
-- The template's fields with their table field's and data type's settings, and the field's standard (StdId, StdType):
-- its AutoIdGen and StdMia (ES_RTF_STD) and its StdName (ES_FillStd); no column holds a template field's SpecialBaseType.
create or replace view ES_v_rtfs as select r.RtfId, r.RtId, r.SheetId, r.FldId, r.RttId, r.RtfNo, r.DataRng, r.Rf, r.Rt, r.Cf, r.Ct, d.DtName || '.' || f.FldName as FullName, r.FldAlias, r.HeadMark, f.FldName as FldName, f.RealName as RealName, f.BaseType as BaseType, f.L as L, f.D as D, f.IfPk as IfPk, f.InnerType as InnerType, r.UpdTime, r.IfHidden, r.OrdNo, r.OrdType, r.GrpNo, r.GrpOrdType, r.GrpSortFlds, r.DataFormat, r.DFApplyToStdList, f.DataType as DataType, f.DtId as DtId, f.FldNo as FldNo, f.IsIdentity as IsIdentity, f.PicType as PicType, r.RtName, d.DtName as DtName, r.State, r.Style, f.DataEncrypt as DataEncrypt, r.StdId, r.OccurNo, r.IsIndex, r."notnull", r.NoClear, r.Locked, r.FldPrompt, r.FillPrompt, r.LinkType, r.LinkRtFld, r.TreeFilter, r.TreeFilterSpec, r.ListGrpSpec, r.TreeSeparateFill, r.StdLstIsMultiSel, r.ListFill, r.Overprint, r.NotPrint, r.IsFindFld, r.LogUpd, r.IsMerge, r.InExprWfLink, r.InExprTmpLock, r.InExprTmpNotice, r.ListFillSpec, r.LinkRt, r.LinkFld, r.StdValRefresh, r.FldSpecial, r.StdType, r.InputFingerPrint, r.RtnTypeOnFpMatched, r.RtnOnFpMatched, r.RtnOnFpMatchFail, r.ScopeOfFpMatch, r.RtfIdForFpMatch, r.FldMeanForFpMatch, r.LinkOpSpec, r.FpTmpSource, r.FpTmpDtId, r.FpTmpFldId, r.ShowFldId, r.MergeDependFld, f.IsVirtual as IsVirtual, r.LinkId, r.ScenarioType, r.TId, r.RtId1, r.RtName1, r.NotNullCond, r.NotNullSpec, r.NotNullDistinct, f.DataDecrypt as DataDecrypt
 , dm.IsUrl, dm.FileSizeLimit, dm.FileExt, dm.TimeFmt, dm.AutoCompress
 , s.AutoIdGen, fs.StdName, s.StdMia, null::int as SpecialBaseType
 from ES_Rtfs r left join ES_DataField f on f.FldId = r.FldId left join ES_DataTable d on d.DtId = f.DtId left join ES_DataDomain dm on dm.DomainName = f.DataType
 left join lateral (select s.AutoIdGen, s.StdMia from ES_RTF_STD s where s.RtfId = r.RtfId and s.StdId = r.StdId order by s.No limit 1) s on true
 left join ES_FillStd fs on fs.StdId = r.StdId
;
-- Every column of ES_RTF_STD, ES_BITables.sql's too (it remakes this view as select * before this script runs),
-- with the standard's StdName from ES_FillStd, which nothing writes in ES_RTF_STD.
do $$
begin
  execute (select 'create or replace view ES_v_rtfstd as select ' || string_agg(case when a.attname = 'stdname'
      then 's.StdName::varchar(200) as StdName' else 'r.' || quote_ident(a.attname) end, ', ' order by a.attnum)
    || ' from ES_RTF_STD r left join ES_FillStd s on s.StdId = r.StdId'
    from pg_attribute a where a.attrelid = 'ES_RTF_STD'::regclass and a.attnum > 0 and not a.attisdropped);
end
$$
;
create or replace view ES_v_rtts as select r.RttId, r.RtId, r.SheetId, r.DtId, r.OccurNo, r.Style, r.Extendable, r.Extendable1, r.IfHidden, r.Num, r.Alias, r.HasGrp, r.Required, r.UpdTime, r.SysFldOrd, d.DtName as DtName, d.RealName as RealName, d.State as State, d.DsId as DsId, s.DsName as DsName, d.RefName as RefName, d.SupportTrans as SupportTrans, d.BuiltIn as BuiltIn, m.RtName as RtName, h.SheetName as SheetName, r.ShowType, r.StatisticPos, r.StatisticType, r.LabelColor, r.NotSaveEmptyVal, s.DbmsType as DBmsType
  from ES_Rtts r left join ES_DataTable d on d.DtId = r.DtId left join ES_DataSource s on s.DsId = d.DsId
  left join ES_Tmp m on m.RtId = r.RtId left join es_tmpsheet h on h.RtId = r.RtId and h.sheetId = r.SheetId
;
create or replace view ES_v_ruledelcase as
select d.RuleId, d.RtIdDest, t.RtName::text as RtNameDest, d.UpdTime
from ES_RuleDelCase d left join ES_Tmp t on t.RtId = d.RtIdDest
;
create or replace view ES_v_ruledeldeta as
select d.RuleId, d.RtIdDest, d.DtIdDest, dt.DtName::text as DtName, t.RtName::text as RtNameDest, d.UpdTime
from ES_RuleDelDetail d left join ES_DataTable dt on dt.DtId = d.DtIdDest left join ES_Tmp t on t.RtId = d.RtIdDest
;
create or replace view ES_v_rulefill as
select u.RuleId, u.RtfIdDest, u.Expr, u.Op, u.Ord, u.Num, u.Locked, u.UpdTime, f.FldName::text as FldName, f.BaseType, r.HeadMark::int as HeadMark,
  r.SheetId, f.PicType::text as PicType, u.SpecialBaseType
from ES_RuleFill u left join ES_Rtfs r on r.RtfId = u.RtfIdDest left join ES_DataField f on f.FldId = r.FldId
;
create or replace view ES_v_ruleinsdeta as select d.*, r.RtId from ES_RuleInsDetail d join ES_Rules r on r.RuleId = d.RuleId
;
create or replace view ES_v_ruleinsdt as
select d.RuleId, d.DtIdDest, d.SDts, d.JoinCond, d.AttRtfIds, d.AttForm, d.AttPdf, d.AttShowRtfIds, d.MsgTarget, d.UpdWhenExists, d.DistinctFromSelf,
  d.UpdTime, dt.DtName::text as DtName
from ES_RuleInsDT d left join ES_DataTable dt on dt.DtId = d.DtIdDest
;
create or replace view ES_v_rulenewcase as
select d.RuleId, d.RtIdDest, d.FillerType, d.FillerRtfId, d.IfQuickOpen, d.AutoCommit, d.DistinctFromSelf, d.IsDistinct, d.UpdTime, t.RtName::text as RtNameDest
from ES_RuleNewCase d left join ES_Tmp t on t.RtId = d.RtIdDest
;
create or replace view ES_v_rulenewword as
select d.RuleId, d.RtIdDest, d.DistinctFromSelf, d.IfQuickOpen, d.UpdTime, t.RtName::text as RtNameDest
from ES_RuleNewWord d left join ES_Tmp t on t.RtId = d.RtIdDest
;
create or replace view ES_v_ruleprocedure as
select p.RuleId, p.RttIdDest, p.SDts, p.JoinCond, p.HInterval, p.IntervalUnit, p.StartCondText, p.StartCondSpec, p.StopCondText, p.StopCondSpec,
  p.StopCondJudgeAt, p.ProcedureName, p.SqlObjectType, p.RecordsetCols, p.IfClearDataFld, p.IfDelRow, p.FillIfNotMatch, p.FillAtTop,
  p.DistinctFromSelf, r.UpdTime, r.RtId::text as RtId, r.RuleName, r.RuleDesc, r.RuleType, r.RuleSpec, r.AppOrder, r.Op, r.FilterCond, r.TIds,
  r.CreTime, r.CreUId, r.CreUName, r.UpdUId, r.UpdUName, r.Ver, r.UseIsNull, r.RuleRemark, r.UnFilterBeforeClear, r.AppHide, r.AppMenu, r.AppVBA,
  r.ExecCond, dt.DtName::text as DtName, t.Style
from ES_RuleProcedure p join ES_Rules r on r.RuleId = p.RuleId left join ES_Rtts t on t.RttId = p.RttIdDest left join ES_DataTable dt on dt.DtId = t.DtId
;
create or replace view ES_v_ruleqry as
select r.RuleId, r.RtId, r.RuleName, r.RuleDesc, r.RuleType, r.RuleSpec, r.AppOrder, r.Op, r.FilterCond, r.DbType, r.TIds, r.CreTime, r.CreUId, r.CreUName,
  r.UpdTime, r.UpdUId, r.UpdUName, r.Ver, r.UseIsNull, r.RuleRemark, r.FillFirstOp, r.UnFilterBeforeClear, q.RttIdDest, q.SDts::text as SDts,
  q.JoinCond::text as JoinCond, q.InputVars::text as InputVars, q.IsDistinct, q.TopN, r.AppHide, r.AppMenu, r.AppVBA, q.ExecCondition::text as ExecCondition,
  q.ExecConSpec::text as ExecConSpec, q.IfClearDataFld, q.IfDelRow, q.FillIfNotMatch, q.FillAtTop, q.IfReOrder, dt.DtName::text as DtName, t.Style,
  q.DistinctFromSelf, q.HInterval, q.IntervalUnit, q.StartCondText::text as StartCondText, q.StartCondSpec::text as StartCondSpec,
  q.StopCondText::text as StopCondText, q.StopCondSpec::text as StopCondSpec, q.StopCondJudgeAt, q.OrdBySpec::varchar(3000) as OrdBySpec, q.OrdBy, q.IsNullLock,
  q.IsUnLock, q.WebApiIdDest, w.WebApiName::text as WebApiNameDest, r.NotAddRcIdRel, q.SortFlds::text as SortFlds, q.CaxDocType, q.CaxDts::varchar(500) as CaxDts,
  q.CaxDtNames::varchar(500) as CaxDtNames, q.OptimizedManualSelection, q.Optimized, q.PageSize, r.UpdTmpCase, r.UpdWfHisData, r.NotTriggerWi, r.ReSave, r.ExecCond
from ES_Rules r left join (
    select RuleId, RttIdDest, SDts, JoinCond, SortFlds, InputVars, IsDistinct, TopN, ExecCondition, ExecConSpec, IfClearDataFld, IfDelRow, FillIfNotMatch,
      FillAtTop, IfReOrder, DistinctFromSelf, HInterval, IntervalUnit, StartCondText, StartCondSpec, StopCondText, StopCondSpec, StopCondJudgeAt, CaxDocType,
      CaxDts, CaxDtNames, OptimizedManualSelection, Optimized, OrdBySpec, OrdBy, PageSize, IsNullLock, IsUnLock, null::int as WebApiIdDest from ES_RuleQry
    union all
    select RuleId, RttIdDest, SDts, JoinCond, null, InputVars, IsDistinct, TopN, ExecCondition, ExecConSpec, IfClearDataFld, IfDelRow, FillIfNotMatch,
      FillAtTop, IfReOrder, DistinctFromSelf, HInterval, IntervalUnit, StartCondText, StartCondSpec, StopCondText, StopCondSpec, StopCondJudgeAt, null,
      null, null, null, null, OrdBySpec, OrdBy, null, IsNullLock, IsUnLock, WebApiIdDest from ES_RuleWebApiReader
    union all
    select RuleId, RttIdDest, SDts, JoinCond, null, null, null, null, null, null, IfClearDataFld, IfDelRow, FillIfNotMatch,
      FillAtTop, null, DistinctFromSelf, HInterval, IntervalUnit, StartCondText, StartCondSpec, StopCondText, StopCondSpec, StopCondJudgeAt, null,
      null, null, null, null, null, null, null, null, null, null from ES_RuleProcedure
  ) q on q.RuleId = r.RuleId
  left join ES_Rtts t on t.RttId = q.RttIdDest left join ES_DataTable dt on dt.DtId = t.DtId left join ES_WebApi w on w.WebApiId = q.WebApiIdDest
;
create or replace view ES_v_ruleupd as
select u.RuleId, u.DtIdDest, dt.DtName::text as DtName, u.UpdTime, u.RtId, u.RuleName, u.RuleDesc, u.RuleType, u.RuleSpec, u.AppOrder, u.Op, u.FilterCond,
  u.DbType, u.TIds, u.CreTime, u.CreUId, u.CreUName, u.UpdUId, u.UpdUName, u.Ver, u.UseIsNull, u.DsId, u.UseTrans, u.RtIdDest, u.IsRollback,
  u.NotAddRcIdRel, u.AppHide, u.AppMenu, u.AppVBA, u.DistinctFromSelf, u.UpdTmpCase, u.DtNameDest, u.UpdWfHisData, u.NotTriggerWi, u.RuleRemark,
  u.ReSave, u.ExecCond, u.FldIdDest, u.RefType, u.WftId
from ES_RuleUpd u left join ES_DataTable dt on dt.DtId = u.DtIdDest
;
create or replace view ES_v_ruleupd_autocommit as select * from ES_RuleUpd
;
create or replace view ES_v_ruleupd_calcstate as select * from ES_RuleUpd
;
create or replace view ES_v_ruleupd_rtiddest as select * from ES_RuleUpd
;
create or replace view ES_v_rulewebapireader as select * from ES_v_ruleqry
;
create or replace view ES_v_rulewebapiwriter as
select d.RuleId, d.WebApiIdDest, d.DistinctFromSelf, d.SDts, d.JoinCond, d.UpdTime, w.WebApiName::text as WebApiNameDest
from ES_RuleWebApiWriter d left join ES_WebApi w on w.WebApiId = d.WebApiIdDest
;
create or replace view ES_v_seslog as select * from ES_SesLog
;
create or replace view ES_v_sessionuser as
select s.UserId, s.SesId, s.AppId, s.Computer, s.Ip, s.BeginTime, s.UserLogin, s.UserName, s.AgentId, s.AgentName, s.LastActTime, s.ModuName,
  s.LoginType, s.ServerName, s.AppName, s.AppAlias, s.Db, s.AuthToken, s.ModublName, u.DeptId, d.DeptName
from ES_SesLog s left join ES_User u on u.UserId = s.UserId left join ES_Dept d on d.DeptId = u.DeptId
;
-- The command's name, type and application are ESSystem's (ES_SmCmd, ES_Application), where the command is saved.
create or replace view ES_v_smcmdfill as
select f.CmdId, f.RtId, f.Spec, f.SepaT, f.SepaR, f.SepaF, f.UpdTime, c.AppId, c.CmdName::text as CmdName, c.CmdType, c.CmdDesc::text as CmdDesc,
  a.Db::text as Db
from ES_SmFill f left join ESSystem.ES_SmCmd c on c.CmdId = f.CmdId left join ESSystem.ES_Application a on a.appId = c.AppId
;
create or replace view ES_v_smq as select * from ES_SmQSend
;
-- Each special query's command (its ObjName, as ESSmCmdQryRepo.GetOne(name) finds it) with each user it is granted to (ES_Acl, as
-- cBORepo saves SaveSmQryAuth's grants), by himself or through his roles (ES_p_InRoleGrantDepts); the SMS centre checks the
-- sender's right by it. Dropped first: the view of a database made before has ES_Acl's columns.
drop view if exists ES_v_smqryacluser
;
create or replace view ES_v_smqryacluser as
select distinct q.CmdId, b.ObjName::text as CmdName, u.UserId, u.UserName::text as UserName, u.MobilePhone::text as MobilePhone
from ES_SmQry q join ES_BO b on b.ObjId = q.ObjId join ES_Acl a on a.ObjId = q.ObjId
  left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId and ES_p_InRoleGrantDepts(ur.UserId, ur.RoleId, a.DeptScope, a.DeptIds)
  join ES_User u on u.UserId = case when a.AuthBy = 0 then ur.UserId else a.UserId end
;
create or replace view ES_v_std2dbarcode as
  select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId, c.Path, c.FullName as ClassFullName,
  b.PartNum, b.SplitChars, b.CodeType, b.PartsDesc, b.LogoFileName, b.LogoImgData, b.PureBarcode, b.TextStyle, b.ErrorCorrectionLevel, b.ProtectiveStrip, b.WebUrl,
  f.BuiltIn, f.BuiltInId
  from ES_FillStd f left join ES_StdClass c on c.ClassId = f.ClassId left join ES_2dBarcode b on b.StdId = f.StdId where f.StdType = 8
;
create or replace view ES_v_stdclass as select * from ES_StdClass
;
create or replace view ES_v_stddropdown as select * from ES_FillStd where StdType = 3
;
create or replace view ES_v_stdfld as
  select s.FldId, s.StdId, s.Op, s.OrdType, s.UpdTime, s.GrpInList, s.HiddenInList, s.Num, s.IsFilter, s.DataFormat, s.Alias, s.DispTotal,
    f.FldName, f.BaseType, f.RealName, f.DtId, s.SpecialBaseType, s.LinkType, s.LinkOpSpec, s.IsReturn, s.DispName, s.TreeId, s.TreeFldId, s.TreeName
  from ES_StdFld s left join ES_DataField f on f.FldId = s.FldId
;
create or replace view ES_v_stdformcontrol as
  select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId, f.DsType, f.DtId, f.Filter, f.Expr, f.UseIsNull, c.Path, c.FullName as ClassFullName, (select d.DtName from ES_DataTable d where d.DtId = f.DtId) as DtName,
  f.VFldId, f.VFldName, f.OrdFldId, f.OrdFldName, f.OrdType, s.ControlType, s.MaxOfRow, s.SplitChar
  from ES_FillStd f left join ES_StdClass c on c.ClassId = f.ClassId left join ES_StdFormControl s on s.StdId = f.StdId where f.StdType = 12
;
create or replace view ES_v_stdlist as
  select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId, f.BuiltIn, f.BuiltInId, f.DsType, f.DtId, f.Filter, f.Expr, f.UseIsNull, f.GrpExpr, c.Path, c.FullName as ClassFullName, (select d.DtName from ES_DataTable d where d.DtId = f.DtId) as DtName,
  s.HasGrp, s.IsDistinct, s.ShowByFilter, s.NoPage, s.RepeatSel, s.PageSize, s.QryType, s.ThumbShowInGrid, s.MouseEnterShowPic
  from ES_FillStd f left join ES_StdClass c on c.ClassId = f.ClassId left join ES_StdList s on s.StdId = f.StdId where f.StdType = 5
;
create or replace view ES_v_stdocr as select * from ES_FillStd where StdType = 11
;
create or replace view ES_v_stdqrysubtab as
select s.StdId, s.DtId, s.Alias, s.LabelColor, s.Expr, s.JoinCond, s.Num, s.IsDistinct, s.UpdTime, d.DtName::text as DtName
from ES_StdQrySubTab s left join ES_DataTable d on d.DtId = s.DtId
;
-- Where each standard is used (as ESFillStdRepo.GetNoRefInfo counts it): ObjType the user's kind (Enum_DataRef_ObjType: 4 a
-- template's field, 2 a table's field, 3 a Word template's parameter), RtName its template, ObjName its name; dropped first: the
-- view of a database made before has the standard's columns.
drop view if exists ES_v_stdref
;
create or replace view ES_v_stdref as
select 4 as ObjType, t.RtName::text as RtName, (d.DtName || '.' || f.FldName)::text as ObjName, r.StdId
from ES_Rtfs r join ES_Tmp t on t.RtId = r.RtId left join ES_DataField f on f.FldId = r.FldId left join ES_DataTable d on d.DtId = f.DtId
union
select 4, t.RtName, d.DtName || '.' || f.FldName, s.StdId
from ES_RTF_STD s join ES_Rtfs r on r.RtfId = s.RtfId join ES_Tmp t on t.RtId = r.RtId left join ES_DataField f on f.FldId = r.FldId
  left join ES_DataTable d on d.DtId = f.DtId
union
select 2, null, d.DtName || '.' || f.FldName, s.TreeId
from ES_StdFld s join ES_FillStd l on l.StdId = s.StdId left join ES_DataField f on f.FldId = s.FldId left join ES_DataTable d on d.DtId = f.DtId
where s.TreeId <> 0
union
select 2, null, d.DtName || '.' || f.FldName, p.StdId
from (select FldId, StdId from ES_UserAddPropSetting union select FldId, StdId from ES_DeptAddPropSetting) p
  join ES_DataField f on f.FldId = p.FldId left join ES_DataTable d on d.DtId = f.DtId
union
select 3, t.RtName, w.ParamName, w.StdId from ES_WordParam w join ES_Tmp t on t.RtId = w.RtId
;
create or replace view ES_v_stdtree as
  select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId, f.BuiltIn, f.BuiltInId, f.DsType, f.DtId, f.Filter, f.Expr, f.UseIsNull, f.SortFlds, c.Path, c.FullName as ClassFullName, (select d.DtName from ES_DataTable d where d.DtId = f.DtId) as DtName,
  t.Style, t.KeyLen, t.LeafOnly, f.MultiSelect, t.OrdBy, t.Ord, t.SplitChar, t.IsDistinct
  from ES_FillStd f left join ES_StdClass c on c.ClassId = f.ClassId left join ES_StdTree t on t.StdId = f.StdId where f.StdType = 4
;
create or replace view ES_v_sysvar_user1 as select u.userId, coalesce(u.UserName, '') as vUserName, coalesce(u.userLogin, '') as vUserLogin,
  coalesce(d.DeptNo, '') as vDeptNo, coalesce(d.DeptName, '') as vDept, coalesce(d.FullName, '') as vDeptFullName, coalesce(d.OrgName, '') as vOrg,
  coalesce(d.OrgNo, '') as vOrgNo, coalesce(d.OrgFullName, '') as vOrgFullName, coalesce(u.DispName, '') as vUserDisp,
  coalesce(u.MobilePhone, '') as vUserMobilePhone, coalesce(u.userPwd, '') as vUserPwd, current_date::timestamp as vDate, localtimestamp as vNow,
  to_char(localtimestamp, 'YYYYMMDDHH24MISSMS') as vTimeStamp
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId
;
create or replace view ES_v_tasksche as select * from ES_TaskSche
;
create or replace view ES_v_tmp as select t.*, b.OrdPath from ES_Tmp t left join ES_BO b on b.ObjId = t.ObjId
;
-- A template's rights by user (his own and his roles'), W (he may write its cases: create or update, RepCase/CaseNew) from C and U
-- and Oper (he may work on its cases: lists them, cESM.GetTmpAcl_withUser) from R, C, U and D, which nothing writes in ES_Acl.W and Oper.
create or replace view ES_v_tmpacluser as
  select a.AuthId, a.ObjId, a.AuthBy, case when a.AuthBy = 0 then ur.UserId else a.UserId end as UserId, a.RoleId, a.DeptScope, a.DeptIds, a.R, a.Export, a.ExportList, a.C, a.U, a.D, a.ReadScope, a.PartInProc, a.FillBySub, a.FillBySuper, a.SelfUpd, a.Prt, a.SaveLocal, a.FillFlds, a.HiddenFlds, a.ByFlds, a.ExpDesc, a.ExpSpec, a.ExpDts, a.ExpJoinCond, a.Lock, a.Unlock, a.InitData, a.DeleteDetails, a.InitPic, a.CreateWord, a.CanWatchWfProc, a.RelaDoc, a.batchUpd, a.UpdTime, a.RoleName, a.UserName, a.AccState, t.RtId, a.CU, case when coalesce(a.C, 0) > 0 or coalesce(a.U, 0) > 0 then 1 else 0 end as W,
  case when coalesce(a.R, 0) > 0 or coalesce(a.C, 0) > 0 or coalesce(a.U, 0) > 0 or coalesce(a.D, 0) > 0 then 1 else 0 end as Oper, a.Dgn, a.StdId, a.ObjName, a.ObjType, a.CmdId, a.CmdName, a.MobilePhone, a.TName
  from ES_Acl a join ES_Tmp t on t.ObjId = a.ObjId left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId and ES_p_InRoleGrantDepts(ur.UserId, ur.RoleId, a.DeptScope, a.DeptIds)
;
create or replace view ES_v_tmpacluser_r as select * from ES_v_tmpacluser
;
-- The fields a user may fill and those hidden from him, and his rights on the cases (cESM, cACMgr): the rows of ES_v_tmpacluser
-- (the user's by himself and by his roles), CU (may create or update: the fields of a new case are filled by it) from C and U.
create or replace view ES_v_tmpacluser_rf as
  select a.AuthId, a.ObjId, a.AuthBy, a.UserId, a.RoleId, a.DeptScope, a.DeptIds, a.R, a.Export, a.ExportList, a.C, a.U, a.D, a.ReadScope, a.PartInProc, a.FillBySub, a.FillBySuper, a.SelfUpd, a.Prt, a.SaveLocal, a.FillFlds, a.HiddenFlds, a.ByFlds, a.ExpDesc, a.ExpSpec, a.ExpDts, a.ExpJoinCond, a.Lock, a.Unlock, a.InitData, a.DeleteDetails, a.InitPic, a.CreateWord, a.CanWatchWfProc, a.RelaDoc, a.batchUpd, a.UpdTime, a.RoleName, a.UserName, a.AccState, a.RtId::text as RtId,
  case when coalesce(a.C, 0) > 0 or coalesce(a.U, 0) > 0 then 1 else 0 end as CU, a.W, a.Oper, a.Dgn, a.StdId, a.ObjName, a.ObjType, a.CmdId, a.CmdName, a.MobilePhone, a.TName
  from ES_v_tmpacluser a
;
create or replace view ES_v_tmpclass as select * from ES_TmpClass
;
create or replace view ES_v_tmpclasstree as select * from ES_TmpClass
;
create or replace view ES_v_tmpdesigner as select * from ES_v_designermenu
;
create or replace view ES_v_tmpnotice as select * from ES_TmpNotice
;
create or replace view ES_v_tmprmd as
select r.RmdId, r.RmdName, r.RtId, r.TaskId, r.TriggerType, r.RtfId, r.Cond, r.Expr, r.TriggerCond, r.TriggerExpr, r.RmdTimeType,
  r.RmdTimeNum, r.RmdTimeUnit, r.RmdTimeVal, r.Title, r.Body, r.CreTime, r.CreUId, r.CreUName, r.UpdTime, r.UpdUId, r.UpdUName, a.Enable
from ES_TmpRmd r left join ES_AutoTask a on a.TaskId = r.TaskId
;
create or replace view ES_v_tmpuserdata as select * from ES_Tmp
;
create or replace view ES_v_tmpword as select * from ES_TmpWord
;
-- A user's to-dos: current normal work items (state 0, type <= 2) with their to-do user, task, template and case.
create or replace view ES_v_todo as select w.RcId, w.WiId, w.PiId, w.TId as TaskId, w.WiType, w.WiDesc, w.State, w.DlDate, d.UserId, r.RtId, w.CreDate,
  u.userLogin as UserLogin, u.UserName, w.prevWiId as PrevWiId, m.RtName, t.tName as TaskName, t.IfReadOnly, t.CanReturn, w.IsFirst, w.State1,
  coalesce((select max(a.D) from ES_v_TmpAclUser a where a.RtId = r.RtId and a.UserId = d.UserId), 0) as _del,
  coalesce((select max(a.CanWatchWfProc) from ES_v_TmpAclUser a where a.RtId = r.RtId and a.UserId = d.UserId), 0) as CanWatchWfProc,
  t.SaveRetData, d.HaveRead as _read, t.TodoUserCanDel as _todoUserCanDel, r.LockState as _lockState, r.LockDeleteState as _lockDeleteState,
  r.LstFiller as _lstFiller, w.RemindText
  from ES_WiTodo d join ES_WorkItem w on w.WiId = d.WiId join ES_User u on u.userId = d.UserId left join ES_RepCase r on r.RcId = w.RcId
  left join ES_Tmp m on m.RtId = r.RtId left join ES_WfTask t on t.tId = w.TId
  where w.State = 0 and w.WiType <= 2
;
create or replace view ES_v_urulefill as
select u.RuleId, u.FldIdDest, u.Expr, u.IsUnique, u.Ord, f.FldName::text as FldName, f.BaseType, u.UpdTime, u.RtId, u.RuleName, u.FldNameDest, u.SourceExp,
  u.DataEncryptDest
from ES_URuleFill u left join ES_DataField f on f.FldId = u.FldIdDest
;
create or replace view ES_v_urulefillapi as
select u.RuleId, u.RtfIdDest, u.Expr, a.TabType, f.ApiTId as ApiTid, f.FldName::text as FldName, a.TabName::text as TabName, f.BaseType, u.UpdTime, u.IfIndex,
  u.RttId, u.Style, u.RtfNo
from ES_URuleFillRt u left join ES_WebApiFld f on f.ApiFId = u.RtfIdDest left join ES_WebApiTab a on a.ApiTId = f.ApiTId
;
create or replace view ES_v_urulefilldataencrypt as select * from ES_URuleFill
;
create or replace view ES_v_urulefillrt as
select u.RuleId, u.RtfIdDest, u.Expr, u.TabType, u.ApiTid, f.FldName::text as FldName, u.TabName, f.BaseType, u.UpdTime, u.IfIndex, r.RttId, t.Style,
  u.RtfNo
from ES_URuleFillRt u left join ES_Rtfs r on r.RtfId = u.RtfIdDest left join ES_DataField f on f.FldId = r.FldId left join ES_Rtts t on t.RttId = r.RttId
;
-- SleepMn: the minutes since the user was locked (LockDate), which the login's automatic unlock compares with LoginSleepMn.
create or replace view ES_v_user as
select u.userId, u.userLogin, u.userPwd, u.imId, u.PwdType, u.P2, u.AddPwd, u.AddPwdType, u.UserName, u.MobilePhone, u.UType, u.DeptId,
  u.BuiltIn, d.DeptNo::text as DeptNo, d.DeptName::text as DeptName, d.FullName::text as DeptFullName, d.Path, u.FirstName, u.LastName,
  u.DispName, u.Email, u.PwdDate, u.AccState, u.RegState, u.LockDate, u.Domain, u.LdDn, u.IpList, u.MacList, u.SynLogin, u.ExitOnNewLogin,
  u.IsOuter, u.OCompany, u.OAddress, u.OZipcode, u.OTelephone, u.PwdNoChange, u.UseOtpAuth, u.OtpTokenId, u.NoAgent, u.ImSignature,
  u.RoleNames, u.LoginCheckType, u.FpEnabled, u.FpGathered, u.SmsVerify, u.SmsVCode, u.SmsVCodeTime, u.EmailVerify, u.EmailVCode,
  u.EmailVCodeTime, u.WxAccount, u.LstLoginTime, u.OrdNum, u.WxUserId, u.DingUserId, u.FsUserId, u.OpenId, u.UpdTime,
  o.FpTemplate1::text as FpTemplate1, o.FpTemplate2::text as FpTemplate2, floor(extract(epoch from localtimestamp - u.LockDate) / 60)::int as SleepMn, u.LinkId, u.MailAccount, u.MailAccountPwd,
  u.AccessToken, u.XDomainX, u.UserToken, u.ChgPwdAtFstLogin, u.vDate, u.vNow, u.vUserName, u.vUserLogin, u.vDispName, u.vDeptNo, u.vDept,
  u.vDeptFullName, u.vOrgNo, u.vOrg, u.vOrgFullName, u.SesId, u.vUserDisp, u.vUserMobilePhone, u.vUserPwd, u.vTimeStamp, u.StdId, u.V,
  u.RoleId, u.RoleName, u.UserDeptIdShouldBe, u.BuiltInDesc, u.AccStateDesc, u.FpEnabledDesc, u.FpGatheredDesc, u.UserDesc, u.NoPassReason,
  u.UTypeDesc, u.LinkIdDesc, u.Approver, u.DealTime, u.NotSynLogin, u.AgentUserId, u.RtId, u.userId1, u.agentId
from ES_User u left join ES_Dept d on d.DeptId = u.DeptId left join ES_UserOption o on o.UserId = u.UserId
;
create or replace view ES_v_user1 as select * from ES_User
;
create or replace view ES_v_useraddpropsetting as
select p.FldId, p.DefaultVal, p.StdId, f.StdName, p.PersonalCanUpd, p.ShowInList, p.UpdTime
from ES_UserAddPropSetting p left join ES_FillStd f on f.StdId = p.StdId
;
-- The clients (their ES_User row) whose work the agent AgentUserId does in each template or query RtId, from the agent
-- settings in force (open, begun and, when they end by time, not due): in all of them (TmpScope 0) or in those of TmpIds.
create or replace view ES_v_useragent as
select u.userId, u.userLogin, u.userPwd, u.imId, u.PwdType, u.P2, u.AddPwd, u.AddPwdType, u.UserName, u.MobilePhone, u.UType, u.DeptId,
  u.BuiltIn, u.DeptNo, u.DeptName, u.DeptFullName, u.Path, u.FirstName, u.LastName, u.DispName, u.Email, u.PwdDate, u.AccState,
  u.RegState, u.LockDate, u.Domain, u.LdDn, u.IpList, u.MacList, u.SynLogin, u.ExitOnNewLogin, u.IsOuter, u.OCompany, u.OAddress,
  u.OZipcode, u.OTelephone, u.PwdNoChange, u.UseOtpAuth, u.OtpTokenId, u.NoAgent, u.ImSignature, u.RoleNames, u.LoginCheckType,
  u.FpEnabled, u.FpGathered, u.SmsVerify, u.SmsVCode, u.SmsVCodeTime, u.EmailVerify, u.EmailVCode, u.EmailVCodeTime, u.WxAccount,
  u.LstLoginTime, u.OrdNum, u.WxUserId, u.DingUserId, u.FsUserId, u.OpenId, u.UpdTime, u.FpTemplate1, u.FpTemplate2, u.SleepMn,
  u.LinkId, u.MailAccount, u.MailAccountPwd, u.AccessToken, u.XDomainX, u.UserToken, u.ChgPwdAtFstLogin, u.vDate, u.vNow, u.vUserName,
  u.vUserLogin, u.vDispName, u.vDeptNo, u.vDept, u.vDeptFullName, u.vOrgNo, u.vOrg, u.vOrgFullName, u.SesId, u.vUserDisp,
  u.vUserMobilePhone, u.vUserPwd, u.vTimeStamp, u.StdId, u.V, u.RoleId, u.RoleName, u.UserDeptIdShouldBe, u.BuiltInDesc, u.AccStateDesc,
  u.FpEnabledDesc, u.FpGatheredDesc, u.UserDesc, u.NoPassReason, u.UTypeDesc, u.LinkIdDesc, u.Approver, u.DealTime, u.NotSynLogin,
  g.AgentUserId, o.RtId::text as RtId, u.userId1, u.agentId
from ES_AgentSet s join ES_AgentUser g on g.UserId = s.UserId join ES_User u on u.UserId = s.UserId
  join (select RtId from ES_Tmp union all select cast(StdId as varchar) from ES_StdQry) o
    on g.TmpScope = 0 or position(',' || o.RtId || ',' in ',' || g.TmpIds || ',') > 0
where s.State = 0 and s.BeginTime <= localtimestamp and (s.RevokeStyle <> 0 or s.DueTime >= localtimestamp)
;
create or replace view ES_v_userdatafilter as select * from ES_UserDataFilter
;
-- The created tables of the application (not built in, not views, not on another data source) with the templates that map them
-- and their rows and size on the server (all of it used: PostgreSQL keeps no space for a table beyond its pages); dropped first:
-- the view of a database made before ends with the column ES_BITables.sql adds to the table (DsName), which this one does not give.
drop view if exists ES_v_userdbtableinfo
;
create or replace view ES_v_userdbtableinfo as
select t.DtId, t.DtName, t.State, t.RealName, t.UpdTime, t.DsId, t.CreDate, t.Schem, t.Catalog, t.RefName, t.IsView, t.IfReadOnly,
  t.IfCanMap, t.BuiltIn, t.CreUId, t.CreUName, t.UpdUId, t.UpdUName, t.FDsId, t.FDsName, t.DbmsType, t.SupportTrans, t.Path, t.DataSrc,
  t.IsWebApi, t.WebApiClassPath, t.RefNameBak, t.RtId, t.DtId1, t.DtName1, t.State1, t.DtId2, t.DtName2, t.State2,
  (select string_agg(distinct m.RtName, ',') from ES_Rtts r join ES_Tmp m on m.RtId = r.RtId where r.DtId = t.DtId)::text as MapByRtNames,
  st.n_live_tup::int as RowCount, pg_total_relation_size(c.oid) / 1024.0 as TotalKB, pg_total_relation_size(c.oid) / 1048576.0 as TotalMB,
  pg_total_relation_size(c.oid) / 1024.0 as UsedKB, pg_total_relation_size(c.oid) / 1048576.0 as UsedMB, 0::numeric as UnusedKB,
  0::numeric as UnusedMB
from ES_DataTable t
  left join pg_class c on c.relname = lower(t.RealName) and c.relkind = 'r'
    and c.relnamespace = (select relnamespace from pg_class where oid = 'ES_DataTable'::regclass)
  left join pg_stat_user_tables st on st.relid = c.oid
where t.State = 1 and coalesce(t.BuiltIn, 0) = 0 and coalesce(t.IsView, 0) = 0 and coalesce(t.DsId, 0) = 0
;
create or replace view ES_v_userdeptshouldbe as select * from ES_User
;
-- A user's menu: the templates and queries he has rights on by himself and through his roles (ES_v_boacluser), each once.
create or replace view ES_v_usermenu as
  select a.UserId, 1 as ObjType, t.ObjId, t.RtId as Id, t.RtId, t.RtName as Name, '' as Menu, '' as MenuPath, '' as MenuIdPath,
    0 as HasGrp, '' as OrdPath, t.OrdNum, t.OrdNum as TmpOrdNum, t.RtNo, a.C, a.R,
    (case when a.C > 0 then 'C' else '' end) || (case when a.R > 0 then 'R' else '' end) || (case when a.U > 0 then 'U' else '' end) || (case when a.D > 0 then 'D' else '' end) as ItmType,
    (select b.BoOrdNum from ES_BO b where b.ObjId = t.ObjId) as BoOrdNum, (select b.LogoImgData from ES_BO b where b.ObjId = t.ObjId) as LogoImgData
  from ES_Tmp t join (select UserId, ObjId, max(C) as C, max(R) as R, max(U) as U, max(D) as D from ES_v_boacluser group by UserId, ObjId) a
    on a.ObjId = t.ObjId
  union all
  select a.UserId, 2, a.ObjId, cast(q.StdId as varchar), '', f.StdName, '', '', '', 0, '', 0, 0, q.QryNo, 0, a.R, 'R', (select b.BoOrdNum from ES_BO b where b.ObjId = q.ObjId),
    (select b.LogoImgData from ES_BO b where b.ObjId = q.ObjId)
  from ES_StdQry q join (select UserId, ObjId, max(R) as R from ES_v_boacluser group by UserId, ObjId) a on q.ObjId = a.ObjId
    left join ES_FillStd f on f.StdId = q.StdId
;
create or replace view ES_v_usermgr as select * from ES_UserMgr
;
create or replace view ES_v_usermgrdesc as select * from ES_UserMgr
;
create or replace view ES_v_usermustchgpwd as select * from ES_User
;
create or replace view ES_v_useroption as select * from ES_UserOption
;
-- Every column of ES_UserRole (ES_BITables.sql's too; it remakes ES_v_userrole as select * before this script runs), those
-- that nothing writes in ES_UserRole from the role, the user and the department: ES_v_userrole a row for each of the user's
-- roles with the user's department, ES_v_userrole_0 one for each department the user serves in the role (scope 1 those of
-- ES_UserRole_Dept, else the user's own); UserDeptId and UserDeptName are the user's department.
do $$
declare
  cols text := (select string_agg(coalesce(c.expr || '::' || format_type(a.atttypid, a.atttypmod) || ' as ' || a.attname,
      'ur.' || quote_ident(a.attname)), ', ' order by a.attnum)
    from pg_attribute a left join (values ('rolename', 'r.roleName'), ('accstate', 'u.AccState'), ('username', 'u.UserName'),
      ('userlogin', 'u.userLogin'), ('deptid', 'd.DeptId'), ('deptname', 'd.DeptName'), ('userdeptid', 'u.DeptId'), ('rolebuiltin', 'r.BuiltIn'),
      ('deptno', 'd.DeptNo'), ('deptfullname', 'd.FullName'), ('utype', 'u.UType'), ('builtin', 'u.BuiltIn'), ('builtinid', 'r.BuiltInId'),
      ('path', 'd.Path'), ('dispname', 'u.DispName'), ('ordnum', 'u.OrdNum'), ('userdeptname', 'ud.DeptName')) c(col, expr) on c.col = a.attname
    where a.attrelid = 'ES_UserRole'::regclass and a.attnum > 0 and not a.attisdropped);
  src text := ' from ES_UserRole ur left join ES_Role r on r.RoleId = ur.RoleId left join ES_User u on u.UserId = ur.UserId'
    || ' left join ES_Dept ud on ud.DeptId = u.DeptId';
begin
  execute 'create or replace view ES_v_userrole as select ' || cols || src || ' left join ES_Dept d on d.DeptId = u.DeptId';
  execute 'create or replace view ES_v_userrole_0 as select ' || cols || src
    || ' left join ES_UserRole_Dept urd on ur.DeptScope = 1 and urd.UserId = ur.UserId and urd.RoleId = ur.RoleId'
    || ' left join ES_Dept d on d.DeptId = case when ur.DeptScope = 1 then urd.DeptId else u.DeptId end';
end
$$
;
create or replace view ES_v_userrs as select * from ES_User
;
create or replace view ES_v_usershortcut as
select b.UserId, b.RtId, t.RtNo::text as RtNo, t.RtName::text as RtName
from ES_NewRepBar b left join ES_Tmp t on t.RtId = b.RtId
;
-- A user's roles with his system role flags (ESUserRepo reads the first row of the user): administrator when one of his
-- roles is the built-in administrators role (no role holds the other flags). Dropped first: the view of a database made
-- before ends with the column ES_BITables.sql adds to the table (userdeptname), which this one does not give.
drop view if exists ES_v_usersysrole
;
create or replace view ES_v_usersysrole as
select ur.RoleId, ur.UserId, ur.DeptScope, ur.DeptIds, ur.UpdTime, ur.RoleName, ur.AccState, ur.UserName, ur.UserLogin, ur.DeptId, ur.DeptName,
  ur.UserDeptId, ur.RoleBuiltIn, ur.DeptNo, ur.DeptFullName, ur.UType, ur.BuiltIn, ur.BuiltInId, ur.Path, ur.DispName, ur.OrdNum,
  max(case when r.BuiltIn = 1 and r.roleName = 'Administrators' then 1 else 0 end) over (partition by ur.UserId) as IsAdmin, ur.IsDesigner,
  ur.IsDeptAdmin, ur.IsDBAdmin, ur.IsAuthAdmin, ur.IsProcAdmin, ur.IsNoticeAdmin, ur.IsDocAdmin, ur.IsDocUser, ur.IsOwner, ur.IsLogAdmin,
  ur.IsNFSAdmin, ur.IsDeptNFSAdmin, ur.IsAIUser
from ES_UserRole ur left join ES_Role r on r.RoleId = ur.RoleId
;
create or replace view ES_v_validagent as select * from ES_User
;
-- Dropped first: the view of a database made before ends with the column ES_BITables.sql adds to the table (directsql),
-- which this one does not give.
drop view if exists ES_v_view
;
create or replace view ES_v_view as
select v.DtId, v.DefineType, v.DefineData, v.SelectStmt, v.CreateStmt, v.ViewDesc, v.BaseTables, v.JoinCond, v.Filter, v.UseIsNull,
  v.ClassId, v.Remark, c.Path::text as Path, c.FullName::text as ClassFullName, v.IsDistinct, v.UpdTime, v.NotAddRcIdRel, d.DtName::text as DtName
from ES_ViewTable v left join ES_ViewClass c on c.ClassId::text = v.ClassId::text left join ES_DataTable d on d.DtId = v.DtId
;
create or replace view ES_v_viewclass as select * from ES_ViewClass
;
create or replace view ES_v_virtualwi as select * from ES_VirtualWi
;
create or replace view ES_v_vwigroup as
select g.SubWiId, g.WiId, v.TId::int as TId, w.State as SubState
from ES_VWiGroup g left join ES_WorkItem w on w.WiId = g.SubWiId left join ES_WorkItem v on v.WiId = g.WiId
;
create or replace view ES_v_webapi as
select w.WebApiId, w.WebApiName, w.CreUId, w.CreUName, w.CreTime, w.UpdUId, w.UpdUName, w.UpdTime, w.OtherCanUpd, w.ClassId, w.RequestData,
  w.ResponseData, w.ApiUrl, w.StruType, w.IsDataSource, w.Method, c.Path, c.ClassName, c.FullName as ClassFullName, w.RtName
from ES_WebApi w left join ES_WebApiClass c on c.ClassId = w.ClassId
;
create or replace view ES_v_webapiclass as select * from ES_WebApiClass
;
create or replace view ES_v_webapifld as
select w.ApiTId, w.ApiFId, w.FldPath, w.FldName, w.DefaultVal, w.IsShow, w.SuccCode, w.UpdTime, w.BaseType, w.InnerType, w.DataType, w.L,
  w.FldId, w.IgnoreQuotation, d.D
from ES_WebApiFld w left join ES_DataDomain d on d.DomainName = w.DataType
;
create or replace view ES_v_webapilog as
select l.LogId, l.WebApiId, l.State, l.OpTime, l.UserId, l.UserLogin, l.UserName, l.Computer, l.Ip, l.OpDesc, l.AppNo, l.AgentId,
  l.AgentLogin, l.AgentName, l.LoginType, w.WebApiName::varchar(300) as WebApiName, l.LoginTypeDesc, l.StateDesc, l.AppName
from ES_WebApiLog l left join ES_WebApi w on w.WebApiId = l.WebApiId
;
create or replace view ES_v_webapiref as
  select w.WebApiIdDest as WebApiId, t.RtName from ES_RuleWebApiWriter w join ES_Rules r on r.RuleId = w.RuleId join ES_Tmp t on t.RtId = r.RtId
  union select w.WebApiIdDest, t.RtName from ES_RuleWebApiReader w join ES_Rules r on r.RuleId = w.RuleId join ES_Tmp t on t.RtId = r.RtId
;
create or replace view ES_v_wfselfacluser as select * from ES_WfSelfAcl
;
-- Each process instance (ES_WfCase) with its workflow, its starter (InitUser) and his department, organisation (the last of
-- his department's by OrgPath, as a user's) and name, and the case of its first work item, which nothing writes in ES_WorkFlow:
-- the steps whose users are worked out from the starter read him by PiId, a case's save its starter by RcId.
create or replace view ES_v_wfstarter as
select c.PId::int as PId, w.PSpec, w.RtId, c.PiId::text as PiId, c.InitUser as UserId, u.DeptId::numeric as DeptId,
  (select o.OrgId from ES_v_DeptOrg o where o.DeptId = u.DeptId order by o.OrgPath desc limit 1)::numeric as OrgId,
  u.UserName::text as CreByName, f.RcId::text as RcId, w.PName, w.PDesc, w.Enable, w.ShowAll, w.ShowSelf
from ES_WfCase c left join ES_WorkFlow w on w.PId = c.PId left join ES_User u on u.UserId = c.InitUser
  left join ES_WorkItem f on f.PiId = c.PiId and f.IsFirst > 0
;
create or replace view ES_v_wfstarterbyrc as select * from ES_v_wfstarter
;
create or replace view ES_v_wftfinishedbefore as select * from ES_WfTask
;
create or replace view ES_v_wftrtfid as select * from ES_WfTask
;
create or replace view ES_v_wftrules as
select w.RuleId, w.TId, t.tName::text as TName, w.UpdTime
from ES_WftRules w left join ES_WfTask t on t.tId = w.TId
;
-- Each user of each role (ES_UserRole) with the role's BuiltInId and the user's account state and department, which the steps
-- whose users a role gives read by RoleId; every column of ES_WfTask in its place (ES_BITables.sql's too), the others empty.
do $$
begin
  execute (select 'create or replace view ES_v_wftuserrole as select ' || string_agg(coalesce(case a.attname when 'userid' then 'ur.UserId'
      when 'roleid' then 'ur.RoleId' when 'builtinid' then 'coalesce(r.BuiltInId, 0)' when 'accstate' then 'u.AccState' when 'deptid' then 'u.DeptId' end,
      'null') || '::' || format_type(a.atttypid, a.atttypmod) || ' as ' || quote_ident(a.attname), ', ' order by a.attnum)
    || ' from ES_UserRole ur join ES_User u on u.UserId = ur.UserId left join ES_Role r on r.RoleId = ur.RoleId'
    from pg_attribute a where a.attrelid = 'ES_WfTask'::regclass and a.attnum > 0 and not a.attisdropped);
end
$$
;
-- Views giving every column of ES_WorkItem in its place, those that nothing writes in ES_WorkItem taken from their sources
-- and cast to the column's type: ES_v_prevwilstcomdate each work item with the last completion time of the items before
-- it (a case's steps are shown in that order); ES_v_wi_done the work items a user finished (ComBy), ES_v_wi_open those he
-- has open (CheckoutBy), each with its task's name, its case's template and locks and the user's rights on the template,
-- as cGetData.GetData_done lists them; ES_v_wiopenstate each work item with its case's open state (ES_RepCase) and its
-- task's read-only flag (MarkOpen); ES_v_wiautocommit the open work items whose task commits them by itself now, one a to-do
-- user (UserId, OrdNum), as the task's TSpec sets it: AutoCommitType 1 a data writer's task (commitByData) once a rule wrote
-- to its case (CommitByDataWriter), 2 a task going on when its to-do user sent it (SenderIsSelfAutoCommit), 0 (the server's)
-- a task due (DeadLine's AutoCommit), with whether the queries before the save run (ExecRuleQry); ES_v_wiuserinfo each user
-- (no work item) with his department and organisation (the last of his department's by OrgPath, as a user's), which the
-- steps whose users are worked out from the starter or the sender read.
do $$
declare v record;
begin
  for v in select * from (values
    ('ES_v_prevwilstcomdate', '{"prevlstcomdate": "select max(p.ComDate) from ES_WiLink l join ES_WorkItem p on p.WiId = l.PrevWiId where l.WiId = w.WiId"}', '',
      'ES_WorkItem w'),
    ('ES_v_wi_done', '{"tname": "t.TName", "rtid": "rc.RtId", "_rcid": "w.RcId", "_wiid": "w.WiId", "_state1": "w.State1", "_dldate": "w.DlDate",
      "_first": "w.IsFirst", "_lockstate": "rc.LockState", "_lockdeletestate": "rc.LockDeleteState", "_lstfiller": "rc.LstFiller", "_comdate": "w.ComDate",
      "_del": "coalesce((select max(a.D) from ES_v_TmpAclUser a where a.RtId = rc.RtId and a.UserId = w.ComBy), 0)",
      "_canwatchwfproc": "coalesce((select max(a.CanWatchWfProc) from ES_v_TmpAclUser a where a.RtId = rc.RtId and a.UserId = w.ComBy), 0)"}', ', w.PiId::text as _piId',
      'ES_WorkItem w left join ES_WfTask t on t.TId = w.TId left join ES_RepCase rc on rc.RcId = w.RcId where w.State = 2 and w.WiType <= 2'),
    ('ES_v_wi_open', '{"tname": "t.TName", "rtid": "rc.RtId", "_rcid": "w.RcId", "_wiid": "w.WiId", "_state1": "w.State1", "_dldate": "w.DlDate",
      "_first": "w.IsFirst", "_lockstate": "rc.LockState", "_lockdeletestate": "rc.LockDeleteState", "_lstfiller": "rc.LstFiller",
      "_del": "coalesce((select max(a.D) from ES_v_TmpAclUser a where a.RtId = rc.RtId and a.UserId = w.CheckoutBy), 0)",
      "_canwatchwfproc": "coalesce((select max(a.CanWatchWfProc) from ES_v_TmpAclUser a where a.RtId = rc.RtId and a.UserId = w.CheckoutBy), 0)"}', '',
      'ES_WorkItem w left join ES_WfTask t on t.TId = w.TId left join ES_RepCase rc on rc.RcId = w.RcId where w.State = 1'),
    ('ES_v_wiopenstate', '{"openstate": "rc.OpenState", "openbyname": "rc.OpenByName", "openbyid": "rc.OpenBy", "ifreadonly": "t.IfReadOnly"}', '',
      'ES_WorkItem w left join ES_WfTask t on t.TId = w.TId left join ES_RepCase rc on rc.RcId = w.RcId'),
    ('ES_v_wiautocommit', '{"rtid": "t.RtId", "tname": "t.TName", "userid": "d.UserId", "ordnum": "d.OrdNum", "autocommittype": "m.Type",
      "execruleqry": "case m.Type when 1 then m.ByDataQry when 0 then m.DlQry else 0 end"}', '',
      'ES_WorkItem w join ES_WiTodo d on d.WiId = w.WiId join ES_WfTask t on t.TId = w.TId left join ES_RepCase rc on rc.RcId = w.RcId
      cross join lateral (select case when t.TSpec like ''% commitByData="1"%'' and rc.CommitByDataWriter = 1 then 1
        when t.TSpec like ''% SenderIsSelfAutoCommit="1"%'' and d.UserId = w.CreBy then 2 when t.TSpec like ''% AutoCommit="1"%'' and w.DlDate <= now() then 0
        end as Type, (t.TSpec like ''% CommitByDataExecRuleQry="1"%'')::int as ByDataQry, (t.TSpec like ''% AutoCommitExecRuleQry="1"%'')::int as DlQry) m
      where w.State in (0, 1) and m.Type is not null'),
    ('ES_v_wiuserinfo', '{"userid": "u.UserId", "deptid": "u.DeptId",
      "orgid": "select o.OrgId from ES_v_DeptOrg o where o.DeptId = u.DeptId order by o.OrgPath desc limit 1"}', '', 'ES_User u left join ES_WorkItem w on false')) s(name, cols, tail, src)
  loop
    execute (select 'create or replace view ' || v.name || ' as select ' || string_agg(coalesce('(' || (v.cols::jsonb ->> a.attname) || ')::'
        || format_type(a.atttypid, a.atttypmod), 'w.' || quote_ident(a.attname)) || ' as ' || quote_ident(a.attname), ', ' order by a.attnum)
      || v.tail || ' from ' || v.src
      from pg_attribute a where a.attrelid = 'ES_WorkItem'::regclass and a.attnum > 0 and not a.attisdropped);
  end loop;
end
$$
;
create or replace view ES_v_wi_todo as
select t.TName, wi.CreByName, wi.CreDate, wi.WiDesc, wi.DlDate, td.UserId as TodoUserId, rc.RtId, wi.RcId as _rcId, wi.WiId as _wiId,
  wi.State1 as _state1, wi.DlDate as _dlDate, wi.IsFirst as _First, rc.LockState as _lockState, rc.LockDeleteState as _lockDeleteState,
  rc.LstFiller as _lstFiller, case when wi.IsFirst = 1 then 1 else 0 end as _del, 1 as _canWatchWfProc, td.HaveRead as _read,
  wi.TId as _tId, t.CanReturn as _canReturn, t.SaveRetData as _saveRetData, 0 as _todoUserCanDel
from ES_WorkItem wi join ES_WiTodo td on td.WiId = wi.WiId
  left join ES_WfTask t on t.TId = wi.TId left join ES_RepCase rc on rc.RcId = wi.RcId
where wi.State in (0, 1)
;
-- The links between work items with their process and the description of the route between their tasks (ES_WfLink), which
-- nothing writes in ES_WiLink (the process state shows it on the line).
create or replace view ES_v_wilinkdesc as
select l.WiId, l.PrevWiId, w.PiId::text as PiId, r.LinkDesc::text as LinkDesc, l.FromRcId, l.ToRcId
from ES_WiLink l join ES_WorkItem w on w.WiId = l.WiId join ES_WorkItem p on p.WiId = l.PrevWiId
  left join ES_WfLink r on r.TId = p.TId and r.TTId = w.TId
;
-- The links from a work item of one case to one of another (a parallel step's copy of the case, a step going on in another
-- case): the process and the two cases, which nothing writes in ES_WiLink.
create or replace view ES_v_wilinkrc as
select l.WiId, l.PrevWiId, w.PiId::text as PiId, l.LinkDesc, p.RcId::text as FromRcId, w.RcId::text as ToRcId
from ES_WiLink l join ES_WorkItem w on w.WiId = l.WiId join ES_WorkItem p on p.WiId = l.PrevWiId
where p.RcId <> w.RcId
;
create or replace view ES_v_wilist as
select wi.WiId, wi.PiId, wi.RcId, wi.TId, wi.State, wi.State1, wi.IsFirst, wi.WiType, wi.CreBy, wi.CreByName, wi.CreDate, wi.WiDesc,
  wi.DlDate, wi.ComDate, wi.ComBy, wi.ComByName, wi.ComByName_A, wi.CheckoutBy as CheckOutBy, wi.CheckoutByName as CheckOutByName,
  wi.RtnBy, wi.RtnByName, wi.RtnTime, wi.RmdTime, wi.AutoCommit, wi.RemindText, wi.IfRemind, wi.ReUnit, wi.ReNum, wi.HasGrp,
  t.TName, t.TName as TaskName, t.PId, t.RtId, t.IfReadOnly, t.DelFlag, t.LogoutAfterCommit, t.SaveRetData
from ES_WorkItem wi left join ES_WfTask t on t.TId = wi.TId
;
create or replace view ES_v_witodo as
select d.WiId, d.UserId, d.HaveRead, u.UserName::text as UserName, u.AccState, u.Email::text as Email, u.OrdNum
from ES_WiTodo d left join ES_User u on u.userId = d.UserId
;
create or replace view ES_v_WiTodoS as select u.userLogin as UserLoginName, u.UserName, w.WiId, fu.userLogin as FstLoginName, r.FillUserName as FstUserName,
  r.FillDate as FstCreDate, w.CreDate, cu.userLogin as CreByLoginName, w.CreByName, w.WiDesc, t.tName as TName, m.RtName, w.DlDate,
  (case w.State when 0 then (case w.State1 when 0 then '%unfinished%' when 1 then '%staging%(' || coalesce(w.ComByName, '') || ')' when 2 then '%returned%(' || coalesce(w.RtnByName, '') || ')' else '' end)
    when 1 then '%opened%(' || coalesce(w.CheckoutByName, '') || ')' when 2 then '%finished%' when 3 then '%notdeal%' else '' end) as StateDesc, w.RcId
  from ES_WiTodo d join ES_WorkItem w on w.WiId = d.WiId join ES_User u on u.userId = d.UserId left join ES_RepCase r on r.RcId = w.RcId
  left join ES_Tmp m on m.RtId = r.RtId left join ES_WfTask t on t.tId = w.TId left join ES_User fu on fu.userId = r.FillUser left join ES_User cu on cu.userId = w.CreBy
;
create or replace view ES_v_wordparam as
select p.ParamId, p.RtId, p.ParamName, p.ParamDesc, p.ParamType, p.ParamNo, p.MultiLine, p.ListFill, p.StdId, f.StdName, f.StdType,
  p.UpdTime
from ES_WordParam p left join ES_FillStd f on f.StdId = p.StdId
;
create or replace view ES_v_wordstd as
select w.FldId, w.StdId, w.ListFill, w.UpdTime, f.StdName, f.StdType
from ES_WordStd w left join ES_FillStd f on f.StdId = w.StdId
;
create or replace view ES_v_wxapp as select * from ES_WxApp
;
-- The mobile functions of templates with each user who has rights on the template (MbFormHelper.HasFunc: UserHasHunc reads ObjId
-- by RtId and UserId): the template's object and the users of its rights (ES_v_TmpAclUser), which nothing writes in ES_MbFunc.
create or replace view ES_v_wxfunc as
select f.FuncId, f.LinkType, f.LinkId, f.FuncName, f.ListId, f.UpdTime, f.Enable, f.FuncNo, f.OpType, f.Version, f.LinkName, f.ClassId,
  f.ClassName, f.Path, f.MpId, f.Icon, f.DirectFill, f.DirectFillName, f.IsOuterLink, f.LinkUserId, f.LinkUserName, f.Visitor,
  f.WaterMarkingUseType, f.WaterMarkingUseRange, f.IconProp, f.QryOnly, f.PrtCfg, f.ApplyConditionFormat, f.OrdNum, a.UserId::text as UserId, f.ObjType,
  a.ObjId::text as ObjId, f.ObjName, a.RtId::text as RtId, f.QryId, f.W
from ES_MbFunc f join ES_v_TmpAclUser a on a.RtId = f.LinkId
where f.LinkType = 0
;
-- A user's recent mobile functions (MbFuncInfoRepository.GetRecentFuncIds: Mb/GetRecent and Mb/GetDesk, by UserId, latest first by
-- OrdNum): the functions of the templates and queries he last used on the mobile (ES_URecent of type 1: MbForm/NewForm's new
-- cases, MbQry/ShowQry's queries), OrdNum the recent's RecNo. Dropped first: OrdNum is a number here (the reader orders by it;
-- the table's text would put 10 before 9).
drop view if exists ES_v_wxfuncrecent
;
create or replace view ES_v_wxfuncrecent as
select f.FuncId, f.LinkType, f.LinkId, f.FuncName, f.ListId, f.UpdTime, f.Enable, f.FuncNo, f.OpType, f.Version, f.LinkName, f.ClassId,
  f.ClassName, f.Path, f.MpId, f.Icon, f.DirectFill, f.DirectFillName, f.IsOuterLink, f.LinkUserId, f.LinkUserName, f.Visitor,
  f.WaterMarkingUseType, f.WaterMarkingUseRange, f.IconProp, f.QryOnly, f.PrtCfg, f.ApplyConditionFormat, u.RecNo as OrdNum, u.UserId::text as UserId, f.ObjType,
  f.ObjId, f.ObjName, f.RtId, f.QryId, f.W
from ES_MbFunc f join ES_URecent u on u.Pk1 = f.LinkId and u.RecType = '1'
;
create or replace view ES_v_wxmp as select * from ES_WxMp
;
create or replace view ES_v_wxsysvar as select * from ES_User
;
create or replace view ES_v_wxwfselfacluser as select * from ES_WfSelfAcl
;
-- A workflow's tasks on the mobile (WfTaskRepository: Mb/TodoList's and Mb/DoneList's title and batch flag) with their template's
-- name (ES_Tmp) and the batch flag of their definition (TSpec), which nothing writes in ES_WfTask. Dropped first: the view of a
-- database made before ends with the columns ES_BITables.sql adds to the table, which nothing reads through it.
drop view if exists ES_v_wxwftask
;
create or replace view ES_v_wxwftask as
select t.rtId, m.RtName::text as rtName, t.tId, t.tName, t.TType, t.DelFlag, t.CanReturn, t.SaveRetData,
  case when xml_is_well_formed_document(t.TSpec) then (xpath('/Task/@CanBatchDealWi', t.TSpec::xml))[1]::text::int end as CanBatchDealWi,
  t._dealPrt, t._readPrt, t.PrtEnabled, t.PrtReadEnabled, t.PId, t.TDesc, t.Flag, t.IfReadOnly, t.SavePrompt, t.LogoutAfterCommit, t.BackData,
  t.OtherVisible, t.rtIdNew, t.pIdNew, t.RttId, t.RtfId, t.DtName, t.FldName, t.BaseType, t.SpecialBaseType, t.L, t.StdName, t.StdType, t.StdId,
  t.WiId, t.UserId, t.RoleId, t.BuiltInId, t.AccState, t.deptId, t.rtfs, t.ShapeName, t.PrintTimes, t.TSpec, t.TodoUserCanDel
from ES_WfTask t left join ES_Tmp m on m.RtId = t.rtId
;
-- The fields a user fills at a step on the mobile (WiDealer: Mb/DoWis, by RtId and TId, ordered by RttId): one row per task and
-- field its definition (TSpec's Flds) marks editable, with the template field's table and field (ES_Rtts, ES_DataTable, ES_Rtfs,
-- ES_DataField) and its first standard (ES_RTF_STD, ES_FillStd). Dropped first, as ES_v_wxwftask.
drop view if exists ES_v_wxwftfld
;
create or replace view ES_v_wxwftfld as
select t.rtId, t.rtName, t.tId, t.tName, t.TType, t.DelFlag, t.CanReturn, t.SaveRetData, t.CanBatchDealWi, t._dealPrt, t._readPrt, t.PrtEnabled,
  t.PrtReadEnabled, t.PId, t.TDesc, t.Flag, t.IfReadOnly, t.SavePrompt, t.LogoutAfterCommit, t.BackData, t.OtherVisible, t.rtIdNew, t.pIdNew,
  r.RttId::text as RttId, r.RtfId::text as RtfId, d.DtName::text as DtName, f.FldName::text as FldName, f.BaseType::text as BaseType,
  t.SpecialBaseType, f.L::text as L, s.StdName::text as StdName, s.StdType::text as StdType, s.StdId::text as StdId, t.WiId, t.UserId,
  t.RoleId, t.BuiltInId, t.AccState, t.deptId, t.rtfs, t.ShapeName, t.PrintTimes, t.TSpec, t.TodoUserCanDel
from (select w.*, unnest(xpath('/Task/Flds/Fld[@EditAble="1"]', w.TSpec::xml)) as Fld from ES_WfTask w where xml_is_well_formed_document(w.TSpec)) t
  join ES_Rtts rt on rt.RtId = t.rtId join ES_DataTable d on d.DtId = rt.DtId and d.DtName = (xpath('/Fld/@DTName', t.Fld))[1]::text
  join ES_Rtfs r on r.RttId = rt.RttId join ES_DataField f on f.FldId = r.FldId and f.FldName = (xpath('/Fld/@rtfName', t.Fld))[1]::text
  left join ES_FillStd s on s.StdId = (select rs.StdId from ES_RTF_STD rs where rs.RtfId = r.RtfId order by rs.No, rs.StdId limit 1)
;
create or replace view ES_v_wxworkitems as select w.PiId, coalesce(l.PrevWiId, '') as prevwi, w.WiId, t.tName, w.WiDesc, w.State, w.ComDate, w.ComByName,
  w.RcId, w.CreBy, w.CreByName, w.CreDate, d.UserId, coalesce(u.UserName, '') as userName, w.ComBy,
  (case w.State when 0 then (case w.State1 when 0 then '%unfinished%' when 1 then '%staging%(' || coalesce(w.ComByName, '') || ')' when 2 then '%returned%(' || coalesce(w.RtnByName, '') || ')' else '' end)
    when 1 then '%opened%(' || coalesce(w.CheckoutByName, '') || ')' when 2 then '%finished%' when 3 then '%notdeal%' else '' end) as StateDesc, w.TId, w.WiType
  from ES_WorkItem w left join ES_WiTodo d on d.WiId = w.WiId left join ES_User u on u.userId = d.UserId left join ES_WfTask t on t.tId = w.TId
  left join ES_WiLink l on l.WiId = w.WiId
;
create or replace view ES_v_Rtf_PropBind as select * from ES_Rtf_PropBind
;
create or replace view ES_v_RuleProcedureParam as
select p.RuleId, p.Name, p.DataType, p.L, p.D, p.IsOutput, p.InputExpr, p.Num, p.RtfIdDest, p.UpdTime, f.FldName::text as FldName, f.BaseType
from ES_RuleProcedureParam p left join ES_Rtfs r on r.RtfId = p.RtfIdDest left join ES_DataField f on f.FldId = r.FldId
;
-- Dropped first: the view of a database made before ends with RtId where ES_WfLink's UpdTime now stands.
drop view if exists ES_v_WfLink
;
create or replace view ES_v_WfLink as select l.*, w.RtId from ES_WfLink l join ES_WorkFlow w on w.PId = l.PId
;
create or replace view ES_v_WfStarterAssign as select * from ES_WfTask
;
create or replace view ES_v_WftDataTrans as select * from ES_WftDataTrans
;
create or replace view ES_v_WftFld as select f.*, w.RtId from ES_WftFld f join ES_WfTask t on t.TId = f.TId join ES_WorkFlow w on w.PId = t.PId
;
create or replace view ES_v_WftJointCond as select * from ES_WftJointCond
;
