-- GetNewId and GetNewId_s: hand out ids from the ES_SysId counters (DBHelper.GetSysId/GetSysId_s
-- run them as "call GetNewId (?,?)"). Each statement ends at a line holding only ";".
-- GetNewId(idName, n) reserves n ids and returns the first one.
create or replace function GetNewId(p_idName int, p_n int)
returns table (newId int)
language plpgsql
as $$
begin
  return query
    update ES_SysId set MaxId = coalesce(MaxId, 0) + p_n
    where IdName = p_idName
    returning MaxId - p_n + 1;
end
$$
;
-- GetNewId_s(idName, n): like GetNewId, but the counter starts again each day; returns the first
-- id, the day, the digit count (0: the caller's default) and the prefix.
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
    returning MaxId - p_n + 1, MaxDate, 0, ''::varchar;
end
$$
;
