-- Stand-in for the target server's Informix databases (see Informix.cs): only the tables and views
-- the tool reads and writes, the views as plain tables. Run it in the folder INFORMIX_STANDIN_DIR
-- names:  sqlite3 unitydirdb.db < informix.sql   (it creates unitymbxdb1.db beside it).
CREATE TABLE vw_version (version TEXT);
INSERT INTO vw_version VALUES ('14.0.1.10000-1');
CREATE TABLE vw_location (smtpdomain TEXT, isprimary INTEGER);
INSERT INTO vw_location VALUES ('cuc.example.com', 1);
CREATE TABLE vw_MailboxStoreMap (MailDatabase TEXT);
INSERT INTO vw_MailboxStoreMap VALUES ('unitymbxdb1');

ATTACH DATABASE 'unitymbxdb1.db' AS unitymbxdb1;
CREATE TABLE unitymbxdb1.vw_message (messageobjectid TEXT, mailboxobjectid TEXT, folderobjectid TEXT);
CREATE TABLE unitymbxdb1.tbl_gsuitemap (messageobjectid TEXT, mailboxobjectid TEXT, field2 TEXT,
    time3 DATETIME, time4 DATETIME, time5 DATETIME, flag6 SMALLINT, folderobjectid TEXT,
    flag8 SMALLINT, flag9 SMALLINT, flag10 SMALLINT, flag11 SMALLINT, field12 TEXT);
