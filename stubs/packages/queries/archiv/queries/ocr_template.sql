SELECT o.*, f.archivfileid FROM ArchivOcr o JOIN [{0}].dbo.ArchivFiles f ON f.id = o.fileid WHERE o.editdate > :sql_last_value
