SELECT * FROM ArchivFiles WHERE editdate > :sql_last_value
