-- Tables of ESUpg. Each statement ends at a line holding only ";" (the installer runs the script batch by batch).
create table if not exists sysfile (
  tmpAdd text,
  fileId int,
  fileName text,
  ifNeedReg int,
  folder int,
  coverExists int,
  tmpDel text,
  tmpSpec text,
  tmpDesc text,
  tmpEnt text,
  content bytea
)
;
create table if not exists updateInfo (
  version text
)
;
