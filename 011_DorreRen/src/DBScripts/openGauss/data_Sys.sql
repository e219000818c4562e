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
