using Bll;
using Dao;
using Microsoft.Data.SqlClient;
using Model;
using Newtonsoft.Json;
using SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in with the schema and writes Config.json and Paineis.json into
    /// the test's folder, where BllPainel and Utils read them.
    /// </summary>
    public class Ambiente
    {
        public static readonly string ArquivoConfig = Path.Combine(AppContext.BaseDirectory, "Config.json");
        public readonly ServidorTds Servidor = new ServidorTds(0, "painel", "Segredo1", Path.Combine(AppContext.BaseDirectory, "PainelSenha.sql"));

        public Ambiente()
        {
            EscreverConfig();
            // tv-ordem and tv-ult each appear in two panels; the tests below expect GetSenha to
            // reach the second panel's sectors after the first's, while GetLastSenhas uses only
            // the first panel.
            var paineis = new List<Painel>
            {
                NovoPainel("painel-ordem", "tv-ordem", ("Ordem1", new[] { "A", "B" }), ("Ordem2", new[] { "A" })),
                NovoPainel("painel-ordem-2", "tv-ordem", ("Ordem0", new[] { "A" })),
                NovoPainel("painel-conf", "tv-conf", ("Conf", new[] { "A" })),
                NovoPainel("painel-conf-2", "tv-conf-2", ("Conf", new[] { "A" })),
                NovoPainel("painel-ult", "tv-ult", ("Ult", new[] { "A" })),
                NovoPainel("painel-ult-2", "tv-ult", ("Ult", new[] { "A" })),
            };
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Paineis.json"), JsonConvert.SerializeObject(paineis));
        }

        private static Painel NovoPainel(string hash, string hashTV, params (string Nome, string[] SubSetor)[] setores)
        {
            var painel = new Painel { Nome = hash, Hash = hash };
            painel.ListHash.Add(hashTV);
            painel.Setor = setores.Select(s => new Setor { Nome = s.Nome, SubSetor = s.SubSetor.ToList() }).ToList();
            return painel;
        }

        // The administrator's Config.json: plain password marked to be encrypted.
        public void EscreverConfig()
        {
            var configuracao = new Configuracao { ChamarNome = true };
            configuracao.Conexao = new SGDB { Host = "127.0.0.1", Porta = Servidor.Porta.ToString(), Usuario = "painel", Senha = "Segredo1" };
            File.WriteAllText(ArquivoConfig, configuracao.ToString());
        }

        /// <summary>
        /// Unlike the config file, ConexaoMSSQL is given the password already encrypted, so a wrong
        /// password is encrypted too and reaches the server as a failed login.
        /// </summary>
        public ConexaoMSSQL Conexao(string senha = "Segredo1") =>
            new ConexaoMSSQL(new SGDB { Host = "127.0.0.1", Porta = Servidor.Porta.ToString(), Usuario = "painel", Senha = Security.EncryptData(senha) });

        // As the calling program writes a call.
        public void Inserir(string setor, string subsetor, string senha, string nome = null) =>
            Conexao().ExecutarQuery("INSERT INTO PainelSenha.Chamadas (DataHoraInsert, Tipo, Setor, SubSetor, Senha, Nome, HostCall) VALUES (GETDATE(), 'Normal', @SETOR, @SUBSETOR, @SENHA, @NOME, 'PC-TESTE')",
                new[] { Texto("@SETOR", setor), Texto("@SUBSETOR", subsetor), Texto("@SENHA", senha), Texto("@NOME", nome) });

        public void Exibir(string senha, DateTime quando, string host = null) =>
            Conexao().ExecutarQuery("UPDATE PainelSenha.Chamadas SET DataHoraShow = @DATA, HostShow = @HOST WHERE Senha = @SENHA",
                new[] { Texto("@DATA", quando.ToString("yyyy-MM-dd HH:mm:ss.fff")), Texto("@HOST", host), Texto("@SENHA", senha) });

        public DataRow Ler(int id) =>
            Conexao().RetornaDataSet("SELECT HostShow, DataHoraShow FROM PainelSenha.Chamadas WHERE ID = @ID",
                new[] { new SqlParameter("@ID", SqlDbType.Int) { Value = id } }).Tables[0].Rows[0];

        private static SqlParameter Texto(string nome, string valor) =>
            new SqlParameter(nome, SqlDbType.VarChar, 50) { Value = (object)valor ?? DBNull.Value };
    }

    public class BllPainelTests : IClassFixture<Ambiente>
    {
        private readonly Ambiente ambiente;

        public BllPainelTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void Configuracao_CifraASenhaUmaVez_EEscreveOModeloQuandoFalta()
        {
            // The test starts from a plain-password file: the first BllPainel must encrypt the
            // password and clear Recalcular, and the second must leave the file byte for byte as
            // it is.
            ambiente.EscreverConfig();
            var bll = new BllPainel();
            var gravada = JsonConvert.DeserializeObject<Configuracao>(File.ReadAllText(Ambiente.ArquivoConfig));
            Assert.False(gravada.Conexao.Recalcular);
            Assert.Equal("Segredo1", Security.DecryptData(gravada.Conexao.Senha));
            string texto = File.ReadAllText(Ambiente.ArquivoConfig);
            new BllPainel();
            Assert.Equal(texto, File.ReadAllText(Ambiente.ArquivoConfig));
            Assert.True(new ConexaoMSSQL(bll.configuracao.Conexao).TestarConexao());

            // Without Config.json, BllPainel writes the default template and keeps that default as
            // its configuration; the real file is then written back for the other tests.
            File.Delete(Ambiente.ArquivoConfig);
            var modelo = new BllPainel();
            Assert.Equal(new Configuracao().ToString(), File.ReadAllText(Ambiente.ArquivoConfig));
            ambiente.EscreverConfig();
            Assert.Equal(new Configuracao().ToString(), modelo.configuracao?.ToString());
        }

        [Fact]
        public void GetSenha_CodigoDesconhecido_RegistraPainelSemSenha()
        {
            // An unknown code gets null and is added as a panel holding only that code and no
            // sectors.
            Assert.Null(new BllPainel().GetSenha("tv-nova"));
            Assert.Contains(Utils.GetListPaineis(), p => p.ListHash.SequenceEqual(new[] { "tv-nova" }) && p.Setor.Count == 0);
        }

        [Fact]
        public void GetSenha_PainelSetorSubSetor_EDezSegundosDeExibicao()
        {
            // Calls go in the reverse of the expected order (Z1, C1, B1, A1), so the result must
            // follow the panels' sector and subsector order, not insertion order: Ordem1/A,
            // Ordem1/B, Ordem2/A, then Ordem0 from the second panel.
            ambiente.Inserir("Ordem0", "A", "Z1", "Joao");
            ambiente.Inserir("Ordem2", "A", "C1");
            ambiente.Inserir("Ordem1", "B", "B1");
            ambiente.Inserir("Ordem1", "A", "A1", "Ana Maria Souza");

            var chamada = new BllPainel().GetSenha("tv-ordem");
            // The full name Ana Maria Souza is expected back as first and last name only.
            Assert.Equal(("A1", "Ana Souza"), (chamada.Senha, chamada.Nome));
            // Shown 5 seconds ago, A1 is still current; shown 11 seconds ago, the next call moves
            // on to B1.
            ambiente.Exibir("A1", DateTime.Now.AddSeconds(-5));
            Assert.Equal("A1", new BllPainel().GetSenha("tv-ordem").Senha);
            ambiente.Exibir("A1", DateTime.Now.AddSeconds(-11));
            Assert.Equal("B1", new BllPainel().GetSenha("tv-ordem").Senha);
            ambiente.Exibir("B1", DateTime.Now.AddSeconds(-11));
            Assert.Equal("C1", new BllPainel().GetSenha("tv-ordem").Senha);
            ambiente.Exibir("C1", DateTime.Now.AddSeconds(-11));
            chamada = new BllPainel().GetSenha("tv-ordem");
            Assert.Equal(("Z1", "Joao"), (chamada.Senha, chamada.Nome));
        }

        [Fact]
        public void ConfirmaSenha_MarcaComOHashDoPainel_SoAPrimeiraVez()
        {
            ambiente.Inserir("Conf", "A", "F1");
            int id = new BllPainel().GetSenha("tv-conf").ID;

            new BllPainel().ConfirmaSenha("tv-conf", id);
            // Waits up to 100 × 50 ms = 5 s for HostShow to be filled, since the write may land
            // after ConfirmaSenha returns; HostShow must hold the panel's hash, not the TV code.
            for (int i = 0; i < 100 && ambiente.Ler(id)["HostShow"] is DBNull; i++)
                Thread.Sleep(50);
            var primeira = ambiente.Ler(id);
            Assert.Equal("painel-conf", primeira["HostShow"]);

            // A second confirmation from another panel must change neither HostShow nor
            // DataHoraShow; the one-second pause gives any late write time to show.
            new BllPainel().ConfirmaSenha("tv-conf-2", id);
            Thread.Sleep(1000);
            Assert.Equal(primeira.ItemArray, ambiente.Ler(id).ItemArray);
        }

        [Fact]
        public void GetLastSenhas_QuatroMaisRecentesDoPrimeiroPainel()
        {
            foreach (var senha in new[] { "U1", "U2", "U3", "U4", "U5", "U6" })
                ambiente.Inserir("Ult", "A", senha);
            // U1 to U5 are shown by painel-ult from 9 down to 5 minutes ago, and U6, the latest,
            // by painel-ult-2, so only the first panel's four most recent, U5 to U2, come back.
            for (int i = 1; i <= 5; i++)
                ambiente.Exibir("U" + i, DateTime.Now.AddMinutes(i - 10), "painel-ult");
            ambiente.Exibir("U6", DateTime.Now.AddMinutes(-1), "painel-ult-2");

            Assert.Equal(new[] { "U5", "U4", "U3", "U2" }, new BllPainel().GetLastSenhas("tv-ult").Select(c => c.Senha));
        }

        [Fact]
        public void TestarConexao_FalsoComSenhaErrada()
        {
            Assert.True(ambiente.Conexao().TestarConexao());
            Assert.False(ambiente.Conexao("errada").TestarConexao());
        }
    }
}
