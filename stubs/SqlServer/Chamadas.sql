-- Stand-in for SQL Server: calls for a try, as the calling program would write them.
INSERT INTO PainelSenha.Chamadas (DataHoraInsert, Tipo, Setor, SubSetor, Senha, Nome, HostCall) VALUES (GETDATE(), 'Normal', 'Recepcao', 'Guiche 1', 'A001', 'Ana Maria Souza', 'PC-RECEPCAO-1');
INSERT INTO PainelSenha.Chamadas (DataHoraInsert, Tipo, Setor, SubSetor, Senha, Nome, HostCall) VALUES (GETDATE(), 'Preferencial', 'Recepcao', 'Guiche 2', 'P001', 'Joao', 'PC-RECEPCAO-2');
INSERT INTO PainelSenha.Chamadas (DataHoraInsert, Tipo, Setor, SubSetor, Senha, Nome, HostCall) VALUES (GETDATE(), 'Normal', 'Recepcao', 'Guiche 1', 'A002', 'Carlos Eduardo Lima', 'PC-RECEPCAO-1');
