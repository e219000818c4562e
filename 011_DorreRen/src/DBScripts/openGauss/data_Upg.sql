-- The version row of ESUpg. Each statement ends at a line holding only ";".
insert into updateInfo (version) select '' where not exists (select 1 from updateInfo)
;
