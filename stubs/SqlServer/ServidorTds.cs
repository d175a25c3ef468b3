// Stand-in for SQL Server: accepts Microsoft.Data.SqlClient over TDS 7.4 (TLS inside TDS, SQL
// logins, SQL batches and sp_executesql) and runs every statement on one SQLite database.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class ServidorTds
    {
        private const string FormatoData = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly byte[] Colacao = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Cp1252;
        private readonly TcpListener listener;
        private readonly string usuario, senha;
        /// <summary>
        /// The database lives only in memory, so all tables and rows vanish when the process stops,
        /// unlike SQL Server, which keeps them on disk.
        /// </summary>
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private readonly X509Certificate2 certificado;

        public int Porta => ((IPEndPoint)listener.LocalEndpoint).Port;

        static ServidorTds()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp1252 = Encoding.GetEncoding(1252);
        }

        /// <summary>
        /// Runs each script, split on GO lines, then listens on 127.0.0.1:porta (0 picks a free port).
        /// </summary>
        public ServidorTds(int porta, string usuario, string senha, params string[] scripts)
        {
            this.usuario = usuario;
            this.senha = senha;
            db.Open();
            // GETDATE here returns text in FormatoData, unlike SQL Server, which returns a
            // datetime value.
            db.CreateFunction("GETDATE", () => DateTime.Now.ToString(FormatoData, CultureInfo.InvariantCulture));
            db.CreateFunction("DATEDIFF", (string parte, string inicio, string fim) => DateDiff(parte, inicio, fim));
            foreach (var script in scripts)
                foreach (var lote in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (lote.Trim().Length > 0)
                        lock (db)
                            Comando(lote, new List<(string, object)>()).ExecuteNonQuery();

            using (var rsa = RSA.Create(2048))
                certificado = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            listener = new TcpListener(IPAddress.Loopback, porta);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var cliente = listener.AcceptTcpClient();
                    new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // SQL Server counts the second boundaries crossed; SECOND is the only part the project uses.
        private static long? DateDiff(string parte, string inicio, string fim)
        {
            // Any other datepart throws NotSupportedException, unlike SQL Server, which accepts
            // parts such as MINUTE or DAY.
            if (!parte.Equals("SECOND", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("DATEDIFF " + parte);
            if (inicio == null || fim == null)
                return null;
            return DateTime.Parse(fim, CultureInfo.InvariantCulture).Ticks / TimeSpan.TicksPerSecond
                - DateTime.Parse(inicio, CultureInfo.InvariantCulture).Ticks / TimeSpan.TicksPerSecond;
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    cliente.NoDelay = true;
                    var envelope = new EnvelopePrelogin(cliente.GetStream());
                    Ler(cliente.GetStream());
                    // VERSION and ENCRYPTION (required); the TLS handshake then runs inside prelogin packets.
                    Enviar(cliente.GetStream(), new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 0x10, 0, 0x03, 0xE8, 0, 0, 3 });
                    using (var ssl = new SslStream(envelope))
                    {
                        ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = certificado, EnabledSslProtocols = SslProtocols.Tls12 });
                        envelope.Ativo = false;
                        if (!Login(ssl, Ler(ssl).Dados))
                            return;
                        while (true)
                        {
                            var (tipo, dados) = Ler(ssl);
                            if (tipo == 0x01)
                                Enviar(ssl, Executar(Encoding.Unicode.GetString(dados.AsSpan(Cabecalhos(dados))), new List<(string, object)>()));
                            else if (tipo == 0x03)
                                Enviar(ssl, Rpc(dados));
                            else if (tipo == 0x06)
                                Enviar(ssl, Done(new BinaryWriter(new MemoryStream()), 0x20, 0));
                        }
                    }
                }
                catch (Exception e)
                {
                    // End of stream is the client closing the connection; anything else is reported.
                    if (!(e is IOException))
                        Console.Error.WriteLine("SQL Server stand-in: " + e.Message);
                }
            }
        }

        private bool Login(Stream s, byte[] dados)
        {
            string Campo(int posicao) => Encoding.Unicode.GetString(dados, BitConverter.ToUInt16(dados, posicao), BitConverter.ToUInt16(dados, posicao + 2) * 2);
            var bytesSenha = new byte[BitConverter.ToUInt16(dados, 46) * 2];
            for (int i = 0; i < bytesSenha.Length; i++)
            {
                int b = dados[BitConverter.ToUInt16(dados, 44) + i] ^ 0xA5;
                bytesSenha[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string nome = Campo(40);
            var w = new BinaryWriter(new MemoryStream());
            // Only the one login given to the constructor is accepted, unlike SQL Server, which
            // checks the logins it stores.
            if (nome != usuario || Encoding.Unicode.GetString(bytesSenha) != senha)
            {
                Erro(w, 18456, 14, "Login failed for user '" + nome + "'.");
                Enviar(s, Done(w, 0x02, 0));
                return false;
            }
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Colacao);
            w.Write((byte)0);
            var ack = new BinaryWriter(new MemoryStream());
            ack.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarchar(ack, "SQL Server stand-in");
            ack.Write(new byte[] { 16, 0, 0, 0 });
            Token(w, 0xAD, ack);
            Enviar(s, Done(w, 0, 0));
            return true;
        }

        // ALL_HEADERS opens every request: its first four bytes give its whole length.
        private static int Cabecalhos(byte[] dados) => BitConverter.ToInt32(dados, 0);

        // sp_executesql: the statement, the declarations, then one value per declared parameter.
        private byte[] Rpc(byte[] dados)
        {
            // Every RPC request is treated as sp_executesql, unlike SQL Server, which runs the
            // procedure it names; parameters other than integers and varchar or nvarchar throw.
            int p = Cabecalhos(dados) + 6;
            var parametros = new List<(string, object)>();
            while (p < dados.Length)
            {
                string nome = Encoding.Unicode.GetString(dados, p + 1, dados[p] * 2);
                p += 1 + dados[p] * 2 + 1;
                byte tipo = dados[p++];
                object valor = null;
                if (tipo == 0x26)
                {
                    int tamanho = dados[p + 1];
                    p += 2;
                    if (tamanho > 0)
                        valor = tamanho == 8 ? BitConverter.ToInt64(dados, p) : tamanho == 4 ? BitConverter.ToInt32(dados, p) : tamanho == 2 ? BitConverter.ToInt16(dados, p) : dados[p];
                    p += tamanho;
                }
                else if (tipo == 0xE7 || tipo == 0xA7)
                {
                    int tamanho = BitConverter.ToUInt16(dados, p + 7);
                    p += 9;
                    if (tamanho != 0xFFFF)
                    {
                        valor = (tipo == 0xE7 ? Encoding.Unicode : Cp1252).GetString(dados, p, tamanho);
                        p += tamanho;
                    }
                }
                else
                    throw new NotSupportedException("parameter type 0x" + tipo.ToString("X2"));
                parametros.Add((nome, valor));
            }
            return Executar((string)parametros[0].Item2, parametros.GetRange(2, parametros.Count - 2));
        }

        private byte[] Executar(string sql, List<(string, object)> parametros)
        {
            lock (db)
            {
                try
                {
                    var w = new BinaryWriter(new MemoryStream());
                    using (var leitor = Comando(sql, parametros).ExecuteReader())
                    {
                        if (leitor.FieldCount == 0)
                            return Done(w, 0x10, leitor.RecordsAffected);
                        w.Write((byte)0x81);
                        w.Write((ushort)leitor.FieldCount);
                        for (int i = 0; i < leitor.FieldCount; i++)
                        {
                            // Every column is described as NVARCHAR and each value is sent as its
                            // invariant-culture text, unlike SQL Server, which sends each column's
                            // own type, so numbers and dates reach the client as strings.
                            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F });
                            w.Write(Colacao);
                            BVarchar(w, leitor.GetName(i));
                        }
                        long linhas = 0;
                        for (; leitor.Read(); linhas++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < leitor.FieldCount; i++)
                            {
                                if (leitor.IsDBNull(i))
                                {
                                    w.Write((ushort)0xFFFF);
                                    continue;
                                }
                                var texto = Encoding.Unicode.GetBytes(Convert.ToString(leitor.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ushort)texto.Length);
                                w.Write(texto);
                            }
                        }
                        return Done(w, 0x10, linhas);
                    }
                }
                catch (SqliteException e)
                {
                    var w = new BinaryWriter(new MemoryStream());
                    // Errors carry 50000 plus the SQLite error code and SQLite's message at
                    // severity 16, not SQL Server's own error numbers and texts.
                    Erro(w, 50000 + e.SqliteErrorCode, 16, e.Message);
                    return Done(w, 0x02, 0);
                }
            }
        }

        private SqliteCommand Comando(string sql, List<(string, object)> parametros)
        {
            var comando = db.CreateCommand();
            comando.CommandText = Traduzir(sql);
            foreach (var (nome, valor) in parametros)
                comando.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            return comando;
        }

        // Only what the project's T-SQL needs is rewritten for SQLite.
        private static string Traduzir(string sql)
        {
            // A schema becomes a separate attached in-memory database, so names such as
            // PainelSenha.Chamadas resolve as database.table.
            sql = Regex.Replace(sql, @"^\s*CREATE\s+SCHEMA\s+(\w+)\s*$", "ATTACH DATABASE ':memory:' AS $1", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, "@@VERSION", "'SQL Server stand-in on SQLite ' || sqlite_version()", RegexOptions.IgnoreCase);
            var top = Regex.Match(sql, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        private static void BVarchar(BinaryWriter w, string texto)
        {
            w.Write((byte)texto.Length);
            w.Write(Encoding.Unicode.GetBytes(texto));
        }

        private static void Token(BinaryWriter w, byte token, BinaryWriter corpo)
        {
            var bytes = ((MemoryStream)corpo.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static void Erro(BinaryWriter w, int numero, byte classe, string mensagem)
        {
            var corpo = new BinaryWriter(new MemoryStream());
            corpo.Write(numero);
            corpo.Write((byte)1);
            corpo.Write(classe);
            corpo.Write((ushort)mensagem.Length);
            corpo.Write(Encoding.Unicode.GetBytes(mensagem));
            BVarchar(corpo, "SqlServer");
            BVarchar(corpo, "");
            corpo.Write(1);
            Token(w, 0xAA, corpo);
        }

        private static byte[] Done(BinaryWriter w, ushort status, long linhas)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(linhas);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        // One message: the payloads of its packets up to the one marked end of message.
        internal static (byte Tipo, byte[] Dados) Ler(Stream s)
        {
            var dados = new MemoryStream();
            var cabecalho = new byte[8];
            do
            {
                s.ReadExactly(cabecalho, 0, 8);
                var carga = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
                s.ReadExactly(carga, 0, carga.Length);
                dados.Write(carga);
            } while ((cabecalho[1] & 0x01) == 0);
            return (cabecalho[0], dados.ToArray());
        }

        // Every reply is type 0x04, in packets of at most 4096 bytes, each sent with one write.
        internal static void Enviar(Stream s, byte[] dados, byte tipo = 0x04)
        {
            int posicao = 0;
            do
            {
                int tamanho = Math.Min(4088, dados.Length - posicao);
                var pacote = new byte[tamanho + 8];
                pacote[0] = tipo;
                pacote[1] = (byte)(posicao + tamanho == dados.Length ? 1 : 0);
                pacote[2] = (byte)((tamanho + 8) >> 8);
                pacote[3] = (byte)(tamanho + 8);
                pacote[6] = 1;
                Array.Copy(dados, posicao, pacote, 8, tamanho);
                s.Write(pacote, 0, pacote.Length);
                s.Flush();
                posicao += tamanho;
            } while (posicao < dados.Length);
        }
    }

    // Carries the TLS handshake inside prelogin packets while Ativo, then passes raw TLS through.
    internal class EnvelopePrelogin : Stream
    {
        private readonly Stream rede;
        private byte[] pendente = Array.Empty<byte>();
        private int posicao;
        public bool Ativo = true;

        public EnvelopePrelogin(Stream rede)
        {
            this.rede = rede;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!Ativo)
                return rede.Read(buffer, offset, count);
            if (posicao == pendente.Length)
            {
                pendente = ServidorTds.Ler(rede).Dados;
                posicao = 0;
            }
            int lidos = Math.Min(count, pendente.Length - posicao);
            Array.Copy(pendente, posicao, buffer, offset, lidos);
            posicao += lidos;
            return lidos;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Ativo)
                ServidorTds.Enviar(rede, buffer.AsSpan(offset, count).ToArray(), 0x12);
            else
                rede.Write(buffer, offset, count);
        }

        public override void Flush() => rede.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
