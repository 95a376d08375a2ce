SELECT * FROM Adressen WHERE editdate > :sql_last_value
