-- Sample seed for the SQL Server stand-in: the default tenant's database, with one archive blob database.
CREATE TABLE Archive (Pfad NVARCHAR(255), Attribut INT);
INSERT INTO Archive VALUES ('SQL:=|127.0.0.1,14330|BNWINARCHIV|S', 0), ('SQL:=|127.0.0.1,14330|ALTARCHIV|S', 2);
