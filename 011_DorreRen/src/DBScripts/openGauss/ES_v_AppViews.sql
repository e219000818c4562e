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
create or replace view ES_v_banneritem as select * from ES_BannerItem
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
create or replace view ES_v_boacluser as select * from ES_Acl
;
create or replace view ES_v_boacluser_0 as select * from ES_Acl
;
create or replace view ES_v_bomapnode as
select n.nodeId, n.nodeName, n.mapId, n.objId, n.pic, n.op, n.bannerObjId, n.runProg, n.toUrl, n.graNodeKey, o.ObjName as objName,
  n.BannerObjName, n.UpdTime, n.Params
from ES_MapNode n left join ES_BO o on o.ObjId = n.objId
;
create or replace view ES_v_caselink as
select l.LinkNo, l.RcId, l.Data, l.FileType, l.RtfId, l.Sh, l.R, l.C, l.IsNew, l.Display, l.FileName, l.SaveInto, l.NfsFolderId,
  l.NfsFolder, l.RelaFolder, l.PhyFileName, l.Img, l.Rng, l.Style, l.HeadMark, f.Path as FolderPath, s.Ip, s.Port, s.WinUser,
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
create or replace view ES_v_datafield as select * from ES_DataField
;
create or replace view ES_v_datafieldref as select * from ES_DataField
;
create or replace view ES_v_dataref as select r.*, case r.ObjType when 1 then d.DtName when 2 then fd.DtName || '.' || f.FldName end as ObjName
  from ES_DataRef r left join ES_DataTable d on r.ObjType = 1 and d.DtId = r.ObjId left join ES_DataField f on r.ObjType = 2 and f.FldId = r.ObjId
  left join ES_DataTable fd on fd.DtId = f.DtId
;
create or replace view ES_v_dataref_1 as select * from ES_DataRef
;
create or replace view ES_v_datasource as select * from ES_DataSource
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
create or replace view ES_v_deptorg as select * from ES_Dept
;
create or replace view ES_v_deptorg_1 as select * from ES_Dept
;
create or replace view ES_v_designacl as select a.userid, a.objid, a.dgn, a.qry, a.rewrite, a.map, coalesce(u.UserName, a.username) as username, a.updtime from ES_DesignAcl a left join ES_User u on u.UserId = a.UserId
;
create or replace view ES_v_designermenu as select * from ES_Tmp
;
create or replace view ES_v_dftnfsfolder as select * from ES_NFSFolder
;
create or replace view ES_v_dingapp as select * from ES_DingApp
;
create or replace view ES_v_dmauth as
select a.AUTH_ID, a.FOLDER_ID, a.USER_OR_ROLE, a.USER_ID, a.ROLE_ID, a.DEPT_SCOPE, a.DEPT_IDS, a.R, a.C, a.U, a.D, a.SaveAs, a.OnlineR,
  r.roleName::text as ROLE_NAME, u.UserName::text as USER_NAME
from ES_DMAUTH a left join ES_Role r on r.RoleId = a.ROLE_ID left join ES_User u on u.UserId = a.USER_ID
;
create or replace view ES_v_dmauth_all as select * from ES_DMAUTH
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
  left join ES_DMAUTH a on a.FOLDER_ID = f.FOLDER_ID and a.USER_OR_ROLE = 1 and a.USER_ID = u.UserId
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
create or replace view ES_v_dmmanage_folder_rw as select * from ES_DMMANAGE
;
create or replace view ES_v_done as select * from ES_WorkItem
;
create or replace view ES_v_dtdesignacl as select * from ES_DtDesignAcl
;
create or replace view ES_v_dtonsamert as select * from ES_DataTable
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
create or replace view ES_v_homeinfo as select h.*, g.DirectSql from ES_HomeInfo h left join ES_GlobalSafe g on g.Id = h.Id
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
create or replace view ES_v_lastdonewiidofrc as select * from ES_WorkItem
;
create or replace view ES_v_lastwiidofrc as select * from ES_WorkItem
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
create or replace view ES_v_mbdonenum as select * from ES_WorkItem
;
create or replace view ES_v_mbfunc as select * from ES_MbFunc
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
create or replace view ES_v_mbkpi as select * from ES_MbKpi
;
create or replace view ES_v_mbkpiitem as select * from ES_MbKpiItem
;
create or replace view ES_v_mblistitemgrid as select * from ES_MbListItemGrid
;
create or replace view ES_v_mblistitemgridforqry as select * from ES_MbListItemGrid
;
create or replace view ES_v_mbmenurangefuncitem as select * from ES_MbMenuRangeFuncItem
;
create or replace view ES_v_mbmenurangelist as
select l.MRId, l.FuncId, l.RecNum, l.Title, f.LinkId::text as LinkId, l.ShowType, f.LinkName
from ES_MbMenuRangeList l left join ES_v_mbfunc f on f.FuncId = l.FuncId
;
create or replace view ES_v_mbrangeitem as select * from ES_MbRangeItem
;
create or replace view ES_v_mbscenario as select * from ES_MbScenario
;
create or replace view ES_v_mbscenariofield as select * from ES_MbScenario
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
create or replace view ES_v_prevwilstcomdate as select * from ES_WorkItem
;
create or replace view ES_v_qry as
  select q.StdId, q.ObjId, q.ClassId, q.HasGrp, q.QryNo, q.AutoRmd, q.TaskId, q.RmdByIm, q.RmdByEmail, q.RmdBySm, q.RmdCon, q.IsDistinct,
    q.ImSpec, q.EmailTitle, q.EmailBody, q.SmSpec, q.UpdTime, q.ShowByFilter, q.MbEnable,
    f.StdName, f.DsType, f.DtId, f.Alias, f.Filter, f.Expr, f.GrpExpr, f.UseIsNull, coalesce(d.DtName, f.DtName) as DtName
  from ES_StdQry q left join ES_FillStd f on f.StdId = q.StdId left join ES_DataTable d on d.DtId = f.DtId
;
create or replace view ES_v_qryacluser as
  select q.StdId, a.RoleId, case when a.AuthBy = 0 then ur.UserId else a.UserId end as UserId, a.R, a.Export, a.Prt
  from ES_Acl a join ES_StdQry q on q.ObjId = a.ObjId left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId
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
create or replace view ES_v_recentnewcase as select * from ES_URecent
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
create or replace view ES_v_rtfs as select r.RtfId, r.RtId, r.SheetId, r.FldId, r.RttId, r.RtfNo, r.DataRng, r.Rf, r.Rt, r.Cf, r.Ct, d.DtName || '.' || f.FldName as FullName, r.FldAlias, r.HeadMark, f.FldName as FldName, f.RealName as RealName, f.BaseType as BaseType, f.L as L, f.D as D, f.IfPk as IfPk, f.InnerType as InnerType, r.UpdTime, r.IfHidden, r.OrdNo, r.OrdType, r.GrpNo, r.GrpOrdType, r.GrpSortFlds, r.DataFormat, r.DFApplyToStdList, f.DataType as DataType, f.DtId as DtId, f.FldNo as FldNo, f.IsIdentity as IsIdentity, f.PicType as PicType, r.RtName, d.DtName as DtName, r.State, r.Style, f.DataEncrypt as DataEncrypt, r.StdId, r.OccurNo, r.IsIndex, r."notnull", r.NoClear, r.Locked, r.FldPrompt, r.FillPrompt, r.LinkType, r.LinkRtFld, r.TreeFilter, r.TreeFilterSpec, r.ListGrpSpec, r.TreeSeparateFill, r.StdLstIsMultiSel, r.ListFill, r.Overprint, r.NotPrint, r.IsFindFld, r.LogUpd, r.IsMerge, r.InExprWfLink, r.InExprTmpLock, r.InExprTmpNotice, r.ListFillSpec, r.LinkRt, r.LinkFld, r.StdValRefresh, r.FldSpecial, r.StdType, r.InputFingerPrint, r.RtnTypeOnFpMatched, r.RtnOnFpMatched, r.RtnOnFpMatchFail, r.ScopeOfFpMatch, r.RtfIdForFpMatch, r.FldMeanForFpMatch, r.LinkOpSpec, r.FpTmpSource, r.FpTmpDtId, r.FpTmpFldId, r.ShowFldId, r.MergeDependFld, f.IsVirtual as IsVirtual, r.LinkId, r.ScenarioType, r.TId, r.RtId1, r.RtName1, r.NotNullCond, r.NotNullSpec, r.NotNullDistinct, f.DataDecrypt as DataDecrypt
 , dm.IsUrl, dm.FileSizeLimit, dm.FileExt, dm.TimeFmt, dm.AutoCompress from ES_Rtfs r left join ES_DataField f on f.FldId = r.FldId left join ES_DataTable d on d.DtId = f.DtId left join ES_DataDomain dm on dm.DomainName = f.DataType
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
create or replace view ES_v_sessionuser as select * from ES_SesLog
;
-- The command's name, type and application are ESSystem's (ES_SmCmd, ES_Application), where the command is saved.
create or replace view ES_v_smcmdfill as
select f.CmdId, f.RtId, f.Spec, f.SepaT, f.SepaR, f.SepaF, f.UpdTime, c.AppId, c.CmdName::text as CmdName, c.CmdType, c.CmdDesc::text as CmdDesc,
  a.Db::text as Db
from ES_SmFill f left join ESSystem.ES_SmCmd c on c.CmdId = f.CmdId left join ESSystem.ES_Application a on a.appId = c.AppId
;
create or replace view ES_v_smq as select * from ES_SmQSend
;
create or replace view ES_v_smqryacluser as select * from ES_Acl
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
create or replace view ES_v_stdref as select * from ES_FillStd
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
create or replace view ES_v_tmpacluser as
  select a.AuthId, a.ObjId, a.AuthBy, case when a.AuthBy = 0 then ur.UserId else a.UserId end as UserId, a.RoleId, a.DeptScope, a.DeptIds, a.R, a.Export, a.ExportList, a.C, a.U, a.D, a.ReadScope, a.PartInProc, a.FillBySub, a.FillBySuper, a.SelfUpd, a.Prt, a.SaveLocal, a.FillFlds, a.HiddenFlds, a.ByFlds, a.ExpDesc, a.ExpSpec, a.ExpDts, a.ExpJoinCond, a.Lock, a.Unlock, a.InitData, a.DeleteDetails, a.InitPic, a.CreateWord, a.CanWatchWfProc, a.RelaDoc, a.batchUpd, a.UpdTime, a.RoleName, a.UserName, a.AccState, t.RtId, a.CU, a.W, a.Oper, a.Dgn, a.StdId, a.ObjName, a.ObjType, a.CmdId, a.CmdName, a.MobilePhone, a.TName
  from ES_Acl a join ES_Tmp t on t.ObjId = a.ObjId left join ES_UserRole ur on a.AuthBy = 0 and ur.RoleId = a.RoleId
;
create or replace view ES_v_tmpacluser_r as select * from ES_v_tmpacluser
;
create or replace view ES_v_tmpacluser_rf as select * from ES_Acl
;
create or replace view ES_v_tmpclass as select * from ES_TmpClass
;
create or replace view ES_v_tmpclasstree as select * from ES_TmpClass
;
create or replace view ES_v_tmpdesigner as select * from ES_Tmp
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
create or replace view ES_v_user as
select u.userId, u.userLogin, u.userPwd, u.imId, u.PwdType, u.P2, u.AddPwd, u.AddPwdType, u.UserName, u.MobilePhone, u.UType, u.DeptId,
  u.BuiltIn, d.DeptNo::text as DeptNo, d.DeptName::text as DeptName, d.FullName::text as DeptFullName, d.Path, u.FirstName, u.LastName,
  u.DispName, u.Email, u.PwdDate, u.AccState, u.RegState, u.LockDate, u.Domain, u.LdDn, u.IpList, u.MacList, u.SynLogin, u.ExitOnNewLogin,
  u.IsOuter, u.OCompany, u.OAddress, u.OZipcode, u.OTelephone, u.PwdNoChange, u.UseOtpAuth, u.OtpTokenId, u.NoAgent, u.ImSignature,
  u.RoleNames, u.LoginCheckType, u.FpEnabled, u.FpGathered, u.SmsVerify, u.SmsVCode, u.SmsVCodeTime, u.EmailVerify, u.EmailVCode,
  u.EmailVCodeTime, u.WxAccount, u.LstLoginTime, u.OrdNum, u.WxUserId, u.DingUserId, u.FsUserId, u.OpenId, u.UpdTime,
  o.FpTemplate1::text as FpTemplate1, o.FpTemplate2::text as FpTemplate2, u.SleepMn, u.LinkId, u.MailAccount, u.MailAccountPwd,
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
create or replace view ES_v_useragent as select * from ES_User
;
create or replace view ES_v_userdatafilter as select * from ES_UserDataFilter
;
create or replace view ES_v_userdbtableinfo as select * from ES_DataTable
;
create or replace view ES_v_userdeptshouldbe as select * from ES_User
;
create or replace view ES_v_usermenu as
  select a.UserId, 1 as ObjType, t.ObjId, t.RtId as Id, t.RtId, t.RtName as Name, '' as Menu, '' as MenuPath, '' as MenuIdPath,
    0 as HasGrp, '' as OrdPath, t.OrdNum, t.OrdNum as TmpOrdNum, t.RtNo, a.C, a.R,
    (case when a.C > 0 then 'C' else '' end) || (case when a.R > 0 then 'R' else '' end) || (case when a.U > 0 then 'U' else '' end) || (case when a.D > 0 then 'D' else '' end) as ItmType,
    (select b.BoOrdNum from ES_BO b where b.ObjId = t.ObjId) as BoOrdNum
  from ES_Tmp t join ES_Acl a on a.ObjId = t.ObjId
  union all
  select a.UserId, 2, a.ObjId, cast(q.StdId as varchar), '', f.StdName, '', '', '', 0, '', 0, 0, q.QryNo, 0, a.R, 'R', (select b.BoOrdNum from ES_BO b where b.ObjId = q.ObjId)
  from ES_StdQry q join ES_Acl a on q.ObjId = a.ObjId left join ES_FillStd f on f.StdId = q.StdId
;
create or replace view ES_v_usermgr as select * from ES_UserMgr
;
create or replace view ES_v_usermgrdesc as select * from ES_UserMgr
;
create or replace view ES_v_usermustchgpwd as select * from ES_User
;
create or replace view ES_v_useroption as select * from ES_UserOption
;
create or replace view ES_v_userrole as select * from ES_UserRole
;
create or replace view ES_v_userrole_0 as select * from ES_UserRole
;
create or replace view ES_v_userrs as select * from ES_User
;
create or replace view ES_v_usershortcut as
select b.UserId, b.RtId, t.RtNo::text as RtNo, t.RtName::text as RtName
from ES_NewRepBar b left join ES_Tmp t on t.RtId = b.RtId
;
create or replace view ES_v_usersysrole as select * from ES_UserRole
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
select g.SubWiId, g.WiId, g.TId, w.State as SubState
from ES_VWiGroup g left join ES_WorkItem w on w.WiId = g.SubWiId
;
create or replace view ES_v_webapi as
select w.WebApiId, w.WebApiName, w.CreUId, w.CreUName, w.CreTime, w.UpdUId, w.UpdUName, w.UpdTime, w.OtherCanUpd, w.ClassId, w.RequestData,
  w.ResponseData, w.ApiUrl, w.StruType, w.IsDataSource, w.Method, c.Path, c.ClassName, c.FullName as ClassFullName, w.RtName
from ES_WebApi w left join ES_WebApiClass c on c.ClassId = w.ClassId
;
create or replace view ES_v_webapiclass as select * from ES_WebApiClass
;
create or replace view ES_v_webapifld as select * from ES_WebApiFld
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
create or replace view ES_v_wfstarter as select * from ES_WorkFlow
;
create or replace view ES_v_wfstarterbyrc as select * from ES_WorkFlow
;
create or replace view ES_v_wftfinishedbefore as select * from ES_WfTask
;
create or replace view ES_v_wftrtfid as select * from ES_WfTask
;
create or replace view ES_v_wftrules as
select w.RuleId, w.TId, t.tName::text as TName, w.UpdTime
from ES_WftRules w left join ES_WfTask t on t.tId = w.TId
;
create or replace view ES_v_wftuserrole as select * from ES_WfTask
;
create or replace view ES_v_wi_done as select * from ES_WorkItem
;
create or replace view ES_v_wi_open as select * from ES_WorkItem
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
create or replace view ES_v_wiautocommit as select * from ES_WorkItem
;
create or replace view ES_v_wilinkdesc as select * from ES_WiLink
;
create or replace view ES_v_wilinkrc as select * from ES_WiLink
;
create or replace view ES_v_wilist as
select wi.WiId, wi.PiId, wi.RcId, wi.TId, wi.State, wi.State1, wi.IsFirst, wi.WiType, wi.CreBy, wi.CreByName, wi.CreDate, wi.WiDesc,
  wi.DlDate, wi.ComDate, wi.ComBy, wi.ComByName, wi.ComByName_A, wi.CheckoutBy as CheckOutBy, wi.CheckoutByName as CheckOutByName,
  wi.RtnBy, wi.RtnByName, wi.RtnTime, wi.RmdTime, wi.AutoCommit, wi.RemindText, wi.IfRemind, wi.ReUnit, wi.ReNum, wi.HasGrp,
  t.TName, t.TName as TaskName, t.PId, t.RtId, t.IfReadOnly, t.DelFlag, t.LogoutAfterCommit, t.SaveRetData
from ES_WorkItem wi left join ES_WfTask t on t.TId = wi.TId
;
create or replace view ES_v_wiopenstate as select * from ES_WorkItem
;
create or replace view ES_v_witodo as select * from ES_WiTodo
;
create or replace view ES_v_WiTodoS as select u.userLogin as UserLoginName, u.UserName, w.WiId, fu.userLogin as FstLoginName, r.FillUserName as FstUserName,
  r.FillDate as FstCreDate, w.CreDate, cu.userLogin as CreByLoginName, w.CreByName, w.WiDesc, t.tName as TName, m.RtName, w.DlDate,
  (case w.State when 0 then (case w.State1 when 0 then '%unfinished%' when 1 then '%staging%(' || coalesce(w.ComByName, '') || ')' when 2 then '%returned%(' || coalesce(w.RtnByName, '') || ')' else '' end)
    when 1 then '%opened%(' || coalesce(w.CheckoutByName, '') || ')' when 2 then '%finished%' when 3 then '%notdeal%' else '' end) as StateDesc, w.RcId
  from ES_WiTodo d join ES_WorkItem w on w.WiId = d.WiId join ES_User u on u.userId = d.UserId left join ES_RepCase r on r.RcId = w.RcId
  left join ES_Tmp m on m.RtId = r.RtId left join ES_WfTask t on t.tId = w.TId left join ES_User fu on fu.userId = r.FillUser left join ES_User cu on cu.userId = w.CreBy
;
create or replace view ES_v_wiuserinfo as select * from ES_WorkItem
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
create or replace view ES_v_wxfunc as select * from ES_MbFunc
;
create or replace view ES_v_wxfuncrecent as select * from ES_MbFunc
;
create or replace view ES_v_wxmp as select * from ES_WxMp
;
create or replace view ES_v_wxsysvar as select * from ES_User
;
create or replace view ES_v_wxwfselfacluser as select * from ES_WfSelfAcl
;
create or replace view ES_v_wxwftask as select * from ES_WfTask
;
create or replace view ES_v_wxwftfld as select * from ES_WfTask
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
