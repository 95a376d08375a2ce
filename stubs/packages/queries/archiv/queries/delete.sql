SELECT * FROM ArchivDeleted WHERE editdate > :sql_last_value
