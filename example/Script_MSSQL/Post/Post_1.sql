UPDATE BA_AGDAPS SET POST_TO_RUN = NULL
GO
INSERT INTO EX_LOGG (TXT, TID) VALUES ('Efterbehandling', getdate())
GO
PRINT 'Efterbehandling klar'
GO
