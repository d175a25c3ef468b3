/*
 * Builds one SQL Server connection string in the constructor from an SGDB record and runs every
 * query through it. The stored password goes through Util.Security.DecryptData before it is placed
 * in the string. Each method opens a new connection for its one call and disposes it when done, so
 * instances hold no open connection between calls. TestarConexao reports reachability as a bool,
 * RetornaDataSet returns query results buffered in a DataSet, and ExecutarQuery runs statements
 * that return no rows.
 */
using Model;
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Dao
{
    public class ConexaoMSSQL
    {
        private string StringDeConexao = "";
        public ConexaoMSSQL(SGDB sgdb, bool WindowsAuthentication = false)
        {
            string Senha = Util.Security.DecryptData(sgdb.Senha);
            // With WindowsAuthentication the string sets Integrated Security and leaves out the
            // port. Otherwise host and port are joined with a comma, so Host "srv" and Porta 1433
            // give "Data Source=srv,1433".
            if (WindowsAuthentication)
            {
                StringDeConexao = "Integrated Security = True;Data Source=" + sgdb.Host + ";Initial Catalog=" + sgdb.Database + ";Persist Security Info=True;User ID=" + sgdb.Usuario + ";Password=" + Senha;
            }
            else
            {
                StringDeConexao = String.Format("Data Source={0},{1};Initial Catalog={2};Persist Security Info=True;TrustServerCertificate=True;User ID={3};Password={4}",
                                                                sgdb.Host, 
                                                                sgdb.Porta, 
                                                                sgdb.Database, 
                                                                sgdb.Usuario, 
                                                                Senha);
            }
        }

        /// <summary>
        /// Returns true only when the connection opens, the query finishes and at least one row
        /// comes back. Any exception, such as a failed open or the 100-second timeout, turns into
        /// false instead of propagating.
        /// </summary>
        public bool TestarConexao()
        {
            bool ok = false;
            try
            {
                String query = "SELECT @@VERSION";

                DataSet dataSet = new DataSet();
                using (SqlConnection conn = new SqlConnection(StringDeConexao))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 100;
                    SqlDataAdapter dataAdapter = new SqlDataAdapter();
                    dataAdapter.SelectCommand = cmd;
                    dataAdapter.Fill(dataSet);
                    conn.Close();
                }
                // The reader walks the buffered DataSet after the connection is closed. Any row at
                // all sets ok.
                var dt = dataSet.CreateDataReader();
                while (dt.Read())
                {
                    ok = true;
                }
            }
            catch
            {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// CommandTimeout 0 removes the time limit. Exceptions reach the caller unchanged. Each
        /// SqlParameter can belong to only one command's collection, so callers should build new
        /// parameter objects for every call.
        /// </summary>
        public DataSet RetornaDataSet(String sql, SqlParameter[] Parametros = null, CommandType TipoDeComando = CommandType.Text)
        {
            using (SqlConnection conn = new SqlConnection(StringDeConexao))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.CommandType = TipoDeComando;
                cmd.CommandTimeout = 0;
                if (Parametros != null)
                    for (int i = 0; i < Parametros.Length; i++)
                    {
                        cmd.Parameters.Add(Parametros[i]);
                    }
                DataSet dataSet = new DataSet();
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = cmd;
                dataAdapter.Fill(dataSet);
                conn.Close();
                return dataSet;
            }
        }

        /// <summary>
        /// No CommandTimeout is set, so the library default of 30 seconds applies. Any failure is
        /// thrown again as a plain Exception that carries only the original message.
        /// </summary>
        public void ExecutarQuery(String sql, SqlParameter[] Parametros = null, CommandType TipoDeComando = CommandType.Text)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(StringDeConexao))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.CommandType = TipoDeComando;
                    if (Parametros != null)
                        for (int i = 0; i < Parametros.Length; i++)
                        {
                            cmd.Parameters.Add(Parametros[i]);
                        }
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
    }
}
