/*
 * Reads and updates call records in PainelSenha.Chamadas for a display panel. All three methods
 * share one ConexaoMSSQL built from the configuration. GetSenha returns the oldest call for a
 * sector and subsector that has not been shown or was shown moments ago. ConfirmaSenha stamps that
 * call with the display's host in the background. GetLastSenhas lists the calls stamped with that
 * host. A call therefore appears in a host's history only after its confirmation update has run.
 */
using Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Dao
{
    public class DaoPainel
    {
        private Configuracao configuracao;
        private ConexaoMSSQL con;

        public DaoPainel(Configuracao config)
        {
            configuracao = config;
            // The optional argument is left out, so the connection uses SQL Server login with host
            // and port, not Windows authentication.
            con = new ConexaoMSSQL(configuracao.Conexao);
        }

        public Chamada GetSenha(string _setor, string _subsetor)
        {
            Chamada chamada = null;
            // A call stays eligible for 10 seconds after it is shown. For example, with
            // DataHoraShow at 12:00:00, a read at 12:00:08 gives DATEDIFF 8 and still returns it,
            // while a read at 12:00:11 gives 11 and skips it. Among the eligible rows, the lowest
            // ID wins.
            String sql = @"select top 1 ID, DataHoraInsert, Tipo, Setor, SubSetor, Senha, Nome, DataHoraShow, HostCall from PainelSenha.Chamadas 
                    WHERE (DATAHORASHOW IS NULL OR DATEDIFF(SECOND, DATAHORASHOW, GETDATE()) <= 10)
                    AND Setor = @SETOR AND SubSetor = @SUBSETOR
                    order by id asc";

            SqlParameter[] Parametros = new SqlParameter[] { new SqlParameter("@SETOR", SqlDbType.VarChar, 50) { Value = _setor },
                                                       new SqlParameter("@SUBSETOR", SqlDbType.VarChar, 50) { Value = _subsetor }};

            // Because of TOP 1 the loop runs at most once. When no row matches, the method returns
            // null.
            var dt = con.RetornaDataSet(sql, Parametros, CommandType.Text).CreateDataReader();
            while (dt.Read())
            {
                chamada = new Chamada();

                // DataHoraInsert is converted without a check, so this column must not be NULL.
                // Convert.ToDateTime throws on DBNull.
                chamada.DataHora = Convert.ToDateTime(dt["DataHoraInsert"]);
                // DBNull.Value.ToString() yields an empty string, so these checks skip NULL
                // columns and leave the property at its default.
                if (!String.IsNullOrEmpty(dt["ID"].ToString()))
                {
                    chamada.ID = Convert.ToInt32(dt["ID"]);
                }
                if (!String.IsNullOrEmpty(dt["Tipo"].ToString()))
                {
                    chamada.Tipo = dt["Tipo"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["Setor"].ToString()))
                {
                    chamada.Setor = dt["Setor"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["SubSetor"].ToString()))
                {
                    chamada.SubSetor = dt["SubSetor"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["Senha"].ToString()))
                {
                    chamada.Senha = dt["Senha"].ToString();
                }
                // With ChamarNome on, only the first and last words are kept, for example "Ana
                // Maria Souza" becomes "Ana Souza"; a single word, as in "Ana", stays as it is.
                if (configuracao.ChamarNome && !String.IsNullOrEmpty(dt["Nome"].ToString()))
                {
                    chamada.Nome = dt["Nome"].ToString();
                    String[] nomePartes = chamada.Nome.Split(' ');
                    if (nomePartes.Length > 1)
                        chamada.Nome = String.Format("{0} {1}", nomePartes[0], nomePartes[nomePartes.Length - 1]);
                }
                if (!String.IsNullOrEmpty(dt["DataHoraShow"].ToString()))
                {
                    chamada.DataHoraShow = Convert.ToDateTime(dt["DataHoraShow"]);
                }
                if (!String.IsNullOrEmpty(dt["HostCall"].ToString()))
                {
                    chamada.HostCall = dt["HostCall"].ToString();
                }
            }
            return chamada;
        }

        /// <summary>
        /// The update runs on the thread pool and the method returns at once. Exceptions thrown
        /// inside the task never reach the caller. The DATAHORASHOW IS NULL condition means only
        /// the first host to confirm a call is recorded, and later confirmations change no rows.
        /// </summary>
        public void ConfirmaSenha(string hashTV, int idSenha)
        {
            Task.Run(() =>
            {
                string sql = "UPDATE PainelSenha.Chamadas set DataHoraShow = GETDATE(), HostShow = @HOST WHERE ID = @ID AND DATAHORASHOW IS NULL";
                SqlParameter[] Parametros = new SqlParameter[] {
                                                                new SqlParameter("@ID", SqlDbType.Int){ Value = idSenha },
                                                                new SqlParameter("@HOST", SqlDbType.VarChar, 50){ Value = hashTV }
                                                       };
                con.ExecutarQuery(sql, Parametros);
            });
        }

        /// <summary>
        /// Returns at most four calls, newest DataHoraShow first, limited to those this host
        /// confirmed. The list is empty when there are none.
        /// </summary>
        public List<Chamada> GetLastSenhas(string hashTV)
        {
            List<Chamada> lista = new List<Chamada>();

            // Senha is selected twice, and the second read below just sets the same value again.
            String sql = "SELECT TOP 4 ID, Tipo, Senha, Setor, SubSetor, Senha, HostCall FROM PainelSenha.Chamadas WHERE HostShow = @HOST ORDER BY DataHoraShow DESC";

            SqlParameter[] Parametros = new SqlParameter[] { new SqlParameter("@HOST", SqlDbType.VarChar, 50) { Value = hashTV } };

            var dt = con.RetornaDataSet(sql, Parametros, CommandType.Text).CreateDataReader();
            while (dt.Read())
            {
                Chamada chamada = new Chamada();

                if (!String.IsNullOrEmpty(dt["ID"].ToString()))
                {
                    chamada.ID = Convert.ToInt32(dt["ID"]);
                }
                if (!String.IsNullOrEmpty(dt["Senha"].ToString()))
                {
                    chamada.Senha = dt["Senha"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["Tipo"].ToString()))
                {
                    chamada.Tipo = dt["Tipo"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["Setor"].ToString()))
                {
                    chamada.Setor = dt["Setor"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["SubSetor"].ToString()))
                {
                    chamada.SubSetor = dt["SubSetor"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["Senha"].ToString()))
                {
                    chamada.Senha = dt["Senha"].ToString();
                }
                if (!String.IsNullOrEmpty(dt["HostCall"].ToString()))
                {
                    chamada.HostCall = dt["HostCall"].ToString();
                }
                // DataHora, Nome and DataHoraShow are not selected here, so they keep their
                // defaults in every item.
                lista.Add(chamada);
            }
            return lista;
        }
    }
}
