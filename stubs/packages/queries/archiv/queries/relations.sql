SELECT * FROM ArchivRelations WHERE editdate > :sql_last_value
