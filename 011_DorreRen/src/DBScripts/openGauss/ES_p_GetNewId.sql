-- GetNewId and GetNewId_s: hand out ids from the ES_SysId counters (DBHelper.GetSysId and GetSysId_s
-- run "call GetNewId (?,?)" and "call GetNewId_s (?,?)"). Each statement ends at a line holding only ";".
-- GetNewId(idName, n) reserves n ids and returns the first one, in idName (a call answers with the
-- values of the procedure's parameters).
create or replace procedure GetNewId(inout p_idName int, inout p_n int)
language plpgsql
as $$
declare
  v_first int;
begin
  update ES_SysId set MaxId = coalesce(MaxId, 0) + p_n where IdName = p_idName
  returning MaxId - p_n + 1 into v_first;
  if not found then
    raise exception 'The SysId % is not defined', p_idName;
  end if;
  p_idName := v_first;
end
$$
;
-- GetNewId_s(idName, n): like GetNewId, but the counter starts again each day; returns the first id,
-- the day, the digit count (0: the caller's default) and the prefix ("P" for pictures' numbers, "L" for links', which the
-- program tells apart by it). It is a function, which openGauss's call runs; PostgreSQL runs it as "select * from GetNewId_s(...)".
create or replace function GetNewId_s(p_idName int, p_n int)
returns table (newId int, idDate timestamp, noNum int, prefix varchar)
language plpgsql
as $$
begin
  return query
    update ES_SysId set
      MaxId = case when MaxDate is null or MaxDate::date <> current_date then p_n else coalesce(MaxId, 0) + p_n end,
      MaxDate = current_date
    where IdName = p_idName
    returning MaxId - p_n + 1, MaxDate, 0, (case p_idName when 33 then 'P' when 34 then 'L' else '' end)::varchar;
end
$$
;
-- ES_p_AutoIdNum(stdId, prefix, n): reserves n numbers of automatic number stdId under prefix (ESStdAutoIdRepo._GenerateNewId,
-- before its transaction writes them to ES_IdUsed): ES_IdRec's MaxNum of (StdId, Prefix) moves on by n, the row made when there
-- is none; answers one row with the counter before the move. The standard's lock keeps two first calls from making two rows.
create or replace function ES_p_AutoIdNum(p_stdId int, p_prefix varchar, p_n int)
returns table (oldMaxNum int)
language plpgsql
as $$
declare
  v_max int;
begin
  perform pg_advisory_xact_lock(p_stdId);
  update ES_IdRec set MaxNum = coalesce(MaxNum, 0) + p_n, GenDate = localtimestamp where StdId = p_stdId and Prefix = p_prefix
  returning MaxNum - p_n into v_max;
  if not found then
    v_max := 0;
    insert into ES_IdRec (StdId, Prefix, MaxNum, GenDate) values (p_stdId, p_prefix, p_n, localtimestamp);
  end if;
  return query select v_max;
end
$$
;
-- ES_p_newSession(computer, ip, appDb, userId, loginType, openId, authToken, authTokenExpire, serverName): a new session
-- of the user in the application whose Db is appDb (ESSessionRepo.BeginOne, on ESSystem): its id from the session-id
-- counter (ES_SysId 14), its ES_SesLog row with the application (ES_Application by its Db), the user's login and name
-- (the application's ES_User), the times, the token and its expiry; answers one row with the id. A function, as GetNewId_s.
create or replace function ES_p_newSession(p_computer varchar, p_ip varchar, p_appDb varchar, p_userId int, p_loginType int,
  p_openId varchar, p_authToken varchar, p_authTokenExpire timestamp, p_serverName varchar)
returns table (newSesId varchar)
language plpgsql
as $$
declare
  v_sesId varchar;
  v_login varchar;
  v_name varchar;
begin
  update ES_SysId set MaxId = coalesce(MaxId, 0) + 1 where IdName = 14 returning MaxId::varchar into v_sesId;
  if not found then
    raise exception 'The SysId % is not defined', 14;
  end if;
  execute format('select userLogin, UserName from %I.ES_User where userId = $1', lower(p_appDb)) into v_login, v_name using p_userId;
  insert into ES_SesLog (SesId, AppId, Db, Computer, Ip, BeginTime, LastActTime, UserId, UserLogin, UserName, LoginType, OpenId,
    AuthToken, AuthTokenExpire, ServerName)
  values (v_sesId, (select a.appId from ES_Application a where a.Db = p_appDb), p_appDb, p_computer, p_ip, localtimestamp, localtimestamp,
    p_userId, v_login, v_name, p_loginType, p_openId, p_authToken, p_authTokenExpire, p_serverName);
  return query select v_sesId;
end
$$
;
-- isnull(value, default): the SQL that rules keep in their specs is written in SQL Server's form
-- (cRuleBase's DbType), ISNULL included.
create or replace function isnull(p_v anyelement, p_default anyelement) returns anyelement
language sql immutable
as $$ select coalesce(p_v, p_default) $$
;
-- nvarchar: the type the program's queries cast to on every DBMS (cMenuRepo.GetWiTree: cast(a.tId as nvarchar)).
do $$ begin create domain nvarchar as varchar; exception when duplicate_object then null; end $$
;
-- getdate(): the current local time, as the program's SQL Server-style queries ask for it.
create or replace function getdate() returns timestamp
language sql
as $$ select localtimestamp $$
;
-- Text assigned to a timestamp column (ESSessionRepo's ES_LoginStats.LogDate, to_char(now(),'yyyy-mm-dd')),
-- as openGauss takes it; PostgreSQL needs the cast made.
do $$ begin create cast (text as timestamp) with inout as assignment; exception when duplicate_object then null; end $$
;
-- fcharindex(find, text): where find first stands in text (1-based, 0 when it does not), as the
-- program's openGauss queries name SQL Server's CHARINDEX (cACMgr, the template export).
create or replace function fcharindex(p_find text, p_in text) returns int
language sql immutable
as $$ select coalesce(position(p_find in p_in), 0) $$
;
-- fconcat(a, b, ...): the texts joined, a null standing as empty, as the program's openGauss queries
-- name CONCAT (the template export's WebApi lookup, BOTable's like filters, the BI date groups).
create or replace function fconcat(variadic p_parts text[]) returns text
language sql immutable
as $$ select array_to_string(p_parts, '') $$
;
-- ES_p_AdjustClassPath(id, splitChar) and its kin for the classes of standards (by standard type, the
-- classes of every type), views and WebApis: after a class is added or moved under id, the classes get
-- their Path (".1.5.", the ids from the root), Level (1 at the top) and FullName (the names from the root
-- joined by splitChar) again, as ES_p_AdjustDeptPath does for departments; all of them, which covers id
-- and the classes under it.
create or replace procedure ES_p_AdjustClassPath_(p_table text, p_splitChar varchar)
language plpgsql
as $$
begin
  execute format('with recursive t(ClassId, Path, Lvl, FullName) as (
    select c.ClassId, ''.'' || c.ClassId || ''.'', 1, c.ClassName::text from %1$I c where coalesce(c.SuperId, 0) = 0
    union all
    select c.ClassId, t.Path || c.ClassId || ''.'', t.Lvl + 1, t.FullName || $1 || c.ClassName
      from %1$I c join t on c.SuperId = t.ClassId)
  update %1$I c set Path = t.Path, Level = t.Lvl, FullName = t.FullName from t where c.ClassId = t.ClassId', p_table) using p_splitChar;
end
$$
;
create or replace procedure ES_p_AdjustClassPath(p_id int, p_splitChar varchar)
language plpgsql
as $$ begin call ES_p_AdjustClassPath_('es_tmpclass', p_splitChar); end $$
;
create or replace procedure ES_p_AdjustStdClassPath(p_id int, p_splitChar varchar, p_stdType int)
language plpgsql
as $$ begin call ES_p_AdjustClassPath_('es_stdclass', p_splitChar); end $$
;
create or replace procedure ES_p_AdjustViewClassPath(p_id int, p_splitChar varchar)
language plpgsql
as $$ begin call ES_p_AdjustClassPath_('es_viewclass', p_splitChar); end $$
;
create or replace procedure ES_p_AdjustWebApiClassPath(p_id int, p_splitChar varchar)
language plpgsql
as $$ begin call ES_p_AdjustClassPath_('es_webapiclass', p_splitChar); end $$
;
-- ES_p_AdjustDeptPath(id, splitChar): after a department is saved, the departments get their Path
-- (".1.5.", the ids from the root), Level (1 at the top), FullName and DeptFullName (the names from the
-- root joined by splitChar; those under the company's "_groot" start below it, as the Excel imports and
-- exports name them), SuperNo and SuperFullName (the parent's) again; all of them, which covers
-- id and the departments under it.
create or replace procedure ES_p_AdjustDeptPath(p_id int, p_splitChar varchar)
language plpgsql
as $$
begin
  with recursive t(DeptId, Path, Lvl, FullName, Prefix) as (
    select d.DeptId, '.' || d.DeptId || '.', 1, d.DeptName::text,
      case when d.DeptNo = '_groot' then '' else d.DeptName || p_splitChar end from ES_Dept d where coalesce(d.SuperId, 0) = 0
    union all
    select d.DeptId, t.Path || d.DeptId || '.', t.Lvl + 1, t.Prefix || d.DeptName, t.Prefix || d.DeptName || p_splitChar
      from ES_Dept d join t on d.SuperId = t.DeptId)
  update ES_Dept d set Path = t.Path, Level = t.Lvl, FullName = t.FullName, DeptFullName = t.FullName
    from t where d.DeptId = t.DeptId;
  update ES_Dept d set SuperNo = p.DeptNo, SuperFullName = p.FullName from ES_Dept p where p.DeptId = d.SuperId;
end
$$
;
-- ES_p_SaveURecent(userId, recType, pk1, recentUseNum): pk1 becomes the user's latest item of recType
-- (ESUserRepo.SaveURecent; GetURecent lists them by RecNo descending); only the latest recentUseNum stay.
create or replace procedure ES_p_SaveURecent(p_userId int, p_recType varchar, p_pk1 varchar, p_recentUseNum int)
language plpgsql
as $$
declare
  v_no int;
begin
  delete from ES_URecent where UserId = p_userId and RecType = p_recType and Pk1 = p_pk1;
  select coalesce(max(RecNo), 0) + 1 into v_no from ES_URecent where UserId = p_userId and RecType = p_recType;
  insert into ES_URecent (UserId, RecType, RecNo, Pk1, RecTime) values (p_userId, p_recType, v_no, p_pk1, now());
  delete from ES_URecent where UserId = p_userId and RecType = p_recType and RecNo <= v_no - p_recentUseNum;
end
$$
;
-- Data sync's deletion markers: each ES_ table with UpdTime (those ESSyncSettingRepo.ExportSysTab carries) gets <name>_d_
-- with its columns in its order, where DBHelper.InsertData2_d_ copies the rows it deletes; also on an upgrade.
do $$ declare t text; c record; begin
for t in select table_name from information_schema.columns join information_schema.tables using (table_schema, table_name)
  where table_schema = current_schema and table_type = 'BASE TABLE' and column_name = 'updtime' and table_name like 'es\_%' and table_name not like '%\_d\_' loop
  execute format('create table if not exists %I (like %I)', t || '_d_', t);
  for c in select attname, format_type(atttypid, atttypmod) ty from pg_attribute where attrelid = format('%I', t)::regclass and attnum > 0 and not attisdropped
    and attname not in (select column_name from information_schema.columns where table_schema = current_schema and table_name = t || '_d_') order by attnum loop
    execute format('alter table %I add column %I %s', t || '_d_', c.attname, c.ty);
  end loop;
end loop; end $$
;
