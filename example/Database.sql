-- Exempeldatabasens tabeller: versionsraderna och systemflaggorna.
CREATE TABLE BA_DB_VERSION (
    LOP_NR_VERSION decimal(6,1) NOT NULL,
    LOP_NR_VER decimal(6,1) NOT NULL,
    LOP_NR_RAD int NULL,
    VERSION_TXT nvarchar(255) NULL,
    ERROR_TXT nvarchar(255) NULL,
    AGDASYSTEM nvarchar(1) NULL,
    ERROR_SQL nvarchar(255) NULL,
    IS_SYNCHRONIZED bit NULL,
    CHECKSUM nvarchar(50) NULL
)
GO
CREATE TABLE BA_AGDAPS (
    SYSTEM_NAMN nvarchar(50) NULL
)
GO
INSERT INTO BA_AGDAPS (SYSTEM_NAMN) VALUES ('Exempel')
GO
-- Skapad av 2009.1\Ver_1.sql, som databasen redan har kört.
CREATE TABLE EX_KUND (
    KUND_NR int NOT NULL,
    NAMN nvarchar(50) NULL
)
GO
INSERT INTO BA_DB_VERSION (LOP_NR_VERSION, LOP_NR_VER, LOP_NR_RAD, VERSION_TXT, ERROR_TXT, AGDASYSTEM, ERROR_SQL, IS_SYNCHRONIZED, CHECKSUM)
VALUES (2009.1, 1.0, -1, '', '', 'J', '', 0, NULL)
GO
