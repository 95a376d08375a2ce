SELECT *, 'adressen' AS bereich FROM Adressen
