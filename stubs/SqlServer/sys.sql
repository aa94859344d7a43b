-- The instance's sys database: its SQL logins, its Extended Events sessions (defined, and running)
-- and the events the sessions caught, read by the XEvent reader stand-in.
create table sql_logins (name text, password text);
insert into sql_logins values ('amuser', 'ampass'), ('auditor', 'audit1');
create table server_event_sessions (event_session_id integer, name text);
insert into server_event_sessions values (65536, 'AuditLogins'), (65537, 'AuditBatches'), (65538, 'StoppedAudit');
create table dm_xe_sessions (address integer, name text);
insert into dm_xe_sessions values (1, 'AuditLogins'), (2, 'AuditBatches');
create table xe_events (id integer primary key autoincrement, session_name text, name text,
  collect_system_time text default (strftime('%Y-%m-%d %H:%M:%f+00:00', 'now')), actions text default '{}', fields text default '{}');
