-- Tabellen fanns i aldre databaser; felet om den saknas ignoreras.
DROP TABLE EX_TILLFALLIG --OK
GO
CREATE TABLE EX_ORDER (ORDER_NR int NOT NULL, KUND_NR int NOT NULL, BELOPP decimal(10,2) NULL)
GO
INSERT INTO EX_LOGG (TXT, TID) VALUES ('2009.2.1', getdate())
GO
