INSERT INTO EX_LOGG (TXT, TID) VALUES ('Forbehandling', getdate())
GO
PRINT 'Forbehandling klar'
GO
