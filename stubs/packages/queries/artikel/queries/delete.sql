SELECT * FROM artikel_deleted WHERE Loeschdatum > :sql_last_value
