SELECT * FROM Adressen
