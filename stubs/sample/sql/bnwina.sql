-- Sample seed for the SQL Server stand-in: the article database with its deletion queue and its disabled trigger.
CREATE TABLE artikel_deleted (Schluessel NVARCHAR(50), Loeschdatum DATETIME);
INSERT INTO artikel_deleted VALUES ('A1', '2020-01-01 00:00:00.000'), ('A2', '2099-01-01 00:00:00.000');
INSERT INTO sys_triggers VALUES ('elastic_artikel_delete', 1);
