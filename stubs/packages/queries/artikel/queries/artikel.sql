SELECT * FROM ARTSATZA WHERE editdate > :sql_last_value
