-- Taula on TFCMSG.Save desa cada missatge rebut (cDB.Execute)
CREATE TABLE Missatges (
    DataHora bigint NOT NULL,
    Origen int NOT NULL,
    Desti int NOT NULL,
    Tipus int NOT NULL,
    Dades nvarchar(255) NULL
);
