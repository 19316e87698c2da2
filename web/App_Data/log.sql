-- Log database (ConnLog): the audit log.
CREATE TABLE tbAuditLog (logid INTEGER PRIMARY KEY AUTOINCREMENT, logtime TEXT NOT NULL, logtype TEXT, logtext TEXT);
