-- Rows that the programs expect to find in ESSystem. Each statement ends at a line holding only ";".
-- The system settings row (Id 1); an empty SysPwd is the empty password of the system administrator.
insert into ES_SysInfo (Id, SysPwd, version) select 1, '', '' where not exists (select 1 from ES_SysInfo)
;
insert into ES_HomeInfo (Id, ShowErrorOnUpgradeDB) select 1, 0 where not exists (select 1 from ES_HomeInfo)
;
-- One counter per CESEnum_SysId value (1..97); idName 1 numbers the applications.
insert into ES_SysId (IdName, MaxId, MaxDate)
select g, 0, current_date from generate_series(1, 97) g where not exists (select 1 from ES_SysId s where s.IdName = g)
;
-- The server's timer operations, one row per CESEnum_SysOpInterval value (1..6): every how many ticks each runs
-- (0 turns one off); ESSysSettingRepo.GetSysOpInteval expects all six.
insert into ES_SysOpInterval (OpId, Interval, UpdTime)
select g, 1, current_timestamp from generate_series(1, 6) g where not exists (select 1 from ES_SysOpInterval s where s.OpId = g)
;
-- The global security settings row (Id 1) of the console's security nodes.
insert into ES_GlobalSafe (id) select 1 where not exists (select 1 from ES_GlobalSafe)
;
-- The top department of the global address book ("_groot", the company: ESHomeRepo.SaveGlobal names it, the
-- imports put new departments under it, users of ESSystem default to it), id 1 of the department counter.
insert into ES_Dept (DeptId, DeptNo, DeptName, SuperId, Path, FullName, DeptFullName, Level, IsOrg, IsOuter, OrdNum)
select 1, '_groot', '', 0, '.1.', '', '', 1, 1, 0, 1 where not exists (select 1 from ES_Dept where DeptNo = '_groot')
;
update ES_SysId set MaxId = 1 where IdName = 2 and MaxId < 1
;
