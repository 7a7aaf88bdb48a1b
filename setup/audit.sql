-- audit.db: the admin program's audit log (written by its log4net appender, read by Audit_Log).
CREATE TABLE log_tb (Date DATETIME, Message TEXT, User TEXT);
