SELECT * FROM Kontakte
