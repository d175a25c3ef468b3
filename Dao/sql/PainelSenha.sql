CREATE SCHEMA PainelSenha
GO
CREATE TABLE PainelSenha.Chamadas (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    DataHoraInsert DATETIME NOT NULL,
    Tipo VARCHAR(50),
    Setor VARCHAR(50),
    SubSetor VARCHAR(50),
    Senha VARCHAR(50),
    Nome VARCHAR(100),
    HostCall VARCHAR(50),
    HostShow VARCHAR(50),
    DataHoraShow DATETIME NULL
)
