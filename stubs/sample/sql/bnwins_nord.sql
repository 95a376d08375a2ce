-- Sample seed for the SQL Server stand-in: the second tenant's database, without archive blob databases.
CREATE TABLE Archive (Pfad NVARCHAR(255), Attribut INT);
