-- The monitoring database: two audited instances on this machine, the second a named instance given
-- with its port, and one SQL Server 2008 that the agent's query leaves out.
create table AM_ManagedObject (RESOURCEID integer, TYPE text);
insert into AM_ManagedObject values (10000001, 'MSSQL-DB-Server'), (10000002, 'MSSQL-DB-Server'), (10000003, 'MSSQL-DB-Server');
create table AM_RESOURCECONFIG (RESOURCEID integer, MACHINENAME text, DATABASENAME text, USERNAME text, PASSWORD blob);
insert into AM_RESOURCECONFIG values
  (10000001, 'localhost,14331', '', 'auditor', EncryptByPassPhrase('amkey', 'audit1')),
  (10000002, 'localhost', 'INST1,14332', 'auditor', EncryptByPassPhrase('amkey', 'audit1')),
  (10000003, 'localhost,14333', '', 'auditor', EncryptByPassPhrase('amkey', 'audit1'));
create table AM_MSSQLDETAILS (RESOURCEID integer, VERSION text);
insert into AM_MSSQLDETAILS values (10000001, 'Microsoft SQL Server 2016 (SP2)'), (10000002, 'Microsoft SQL Server 2019 (RTM)'), (10000003, 'Microsoft SQL Server 2008 R2');
create table AM_MONITOR_DISABLECOLLECTION (RESOURCEID integer, COMPONENTNAME text);
insert into AM_MONITOR_DISABLECOLLECTION values (10000001, 'SHOWAUDITDATA'), (10000002, 'SHOWAUDITDATA'), (10000003, 'SHOWAUDITDATA');
