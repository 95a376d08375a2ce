SELECT * FROM Referenzen WHERE editdate > :sql_last_value
