SELECT *, 'aktivitaeten' AS bereich FROM Aktivitaeten
