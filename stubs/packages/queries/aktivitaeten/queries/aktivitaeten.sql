SELECT *, 'aktivitaeten' AS bereich FROM Aktivitaeten WHERE editdate > :sql_last_value
