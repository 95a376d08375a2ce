-- Sample seed for the SQL Server stand-in: settings table and tenants of the ALVEDORUser database.
CREATE TABLE logGrunddaten (GrdFeld NVARCHAR(100), GrdInhalt NVARCHAR(4000));
CREATE TABLE logFirmen (firmenKuerzel NVARCHAR(20));
INSERT INTO logFirmen VALUES ('default'), ('nord');
