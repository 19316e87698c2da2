-- Main database (ConnMain, APPUSER, DeviceParam): settings, uploaded files, users and privileges.
CREATE TABLE dbPDPConfig (cfggroup TEXT NOT NULL, cfgname TEXT NOT NULL, cfgvalue TEXT, PRIMARY KEY (cfggroup, cfgname));
CREATE TABLE tbUploadFiles (fileid INTEGER PRIMARY KEY AUTOINCREMENT, filepath TEXT NOT NULL);
-- role: admin, audit, base or empty for a plain user.
CREATE TABLE tbUser (usernum INTEGER PRIMARY KEY, userid TEXT NOT NULL UNIQUE, username TEXT, role TEXT NOT NULL DEFAULT '');
CREATE TABLE tbUserPriv (usernum INTEGER NOT NULL, privname TEXT NOT NULL, PRIMARY KEY (usernum, privname));

INSERT INTO dbPDPConfig VALUES ('Config', 'NeedOtherDogSvr', '0');
INSERT INTO dbPDPConfig VALUES ('Config', 'OtherDogSvrIP', '127.0.0.1');
INSERT INTO dbPDPConfig VALUES ('Config', 'OtherDogSvrPort', '9100');
INSERT INTO dbPDPConfig VALUES ('Config', 'NoCheckRepeat', '0');
INSERT INTO tbUser VALUES (1, 'admin', 'Administrator', 'admin');
INSERT INTO tbUser VALUES (2, 'auditor', 'Auditor', 'audit');
INSERT INTO tbUser VALUES (3, 'config', 'Configurer', 'base');
INSERT INTO tbUser VALUES (4, 'clerk', 'Clerk', '');
INSERT INTO tbUser VALUES (5, 'guest', 'Guest', '');
INSERT INTO tbUserPriv VALUES (4, 'edit');

-- Demo tables of the example site: a record and its related tags.
CREATE TABLE tbDemo (id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT, price DECIMAL(10,2), secret TEXT);
CREATE TABLE tbDemoTag (id INTEGER NOT NULL, tag TEXT NOT NULL);
INSERT INTO tbDemo (title, price) VALUES ('First', 1.50);
INSERT INTO tbDemo (title, price) VALUES ('Second', 2.25);
INSERT INTO tbDemoTag VALUES (1, 'red');
INSERT INTO tbDemoTag VALUES (1, 'blue');
