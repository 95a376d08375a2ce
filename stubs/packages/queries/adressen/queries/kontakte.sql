SELECT * FROM Kontakte WHERE editdate > :sql_last_value
