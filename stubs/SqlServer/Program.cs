// Stand-in for SQL Server: dotnet run --project stubs/SqlServer -- PORT USER PASSWORD SCRIPT...
using System;
using System.Threading;

var servidor = new SqlServer.ServidorTds(int.Parse(args[0]), args[1], args[2], args[3..]);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + servidor.Porta);
Thread.Sleep(Timeout.Infinite);
