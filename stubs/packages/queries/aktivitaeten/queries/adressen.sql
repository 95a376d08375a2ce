SELECT *, 'adressen' AS bereich FROM Adressen WHERE editdate > :sql_last_value
