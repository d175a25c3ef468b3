/*
 * Loads a Configuracao from Config.json in the application base directory and answers call queries
 * for a TV identified by a hash. When the file is missing, a default configuration is written and
 * used. Each query method picks the panels from Utils.GetListPaineis whose ListHash contains the
 * hash. If none match, it asks Utils.CreatePainel to register the hash. Otherwise it queries
 * DaoPainel, built with the loaded configuracao.
 */
using Dao;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Util;

namespace Bll
{
    public class BllPainel
    {
        public Configuracao configuracao;
        public BllPainel()
        {
            string arquivoConfig = string.Format("{0}/Config.json", AppContext.BaseDirectory);

            if (!File.Exists(arquivoConfig))
            {
                var configuracaoPadrao = new Configuracao();
                File.WriteAllText(arquivoConfig, configuracaoPadrao.ToString());
                configuracao = configuracaoPadrao;
            }
            else
            {
                string json = File.ReadAllText(arquivoConfig);
                configuracao = JsonConvert.DeserializeObject<Configuracao>(json);
                var senhaCifrada = false;

                // A stored password is replaced by the Security.EncryptData result only when
                // Recalcular is set and Senha is non-empty. Recalcular is then cleared, so the
                // rewritten file is not processed again on the next start.
                if (configuracao.Conexao != null && configuracao.Conexao.Recalcular && !string.IsNullOrEmpty(configuracao.Conexao.Senha))
                {
                    configuracao.Conexao.Senha = Security.EncryptData(configuracao.Conexao.Senha);
                    configuracao.Conexao.Recalcular = false;
                    senhaCifrada = true;
                }

                // The file is rewritten only when the password changed, leaving an unchanged file
                // untouched.
                if (senhaCifrada)
                {
                    File.Delete(arquivoConfig);
                    File.WriteAllText(arquivoConfig, configuracao.ToString());
                }
            }
        }

        public Chamada GetSenha(string hashTV)
        {
            var paineis = new List<Painel>();
            var listPaineis = Utils.GetListPaineis();
            if (listPaineis.Where(e => e.ListHash.Contains(hashTV)).Count() > 0)
                paineis = listPaineis.Where(e => e.ListHash.Contains(hashTV)).ToList();
            else
            {
                // An unknown hash is registered and yields null without querying DaoPainel.
                Utils.CreatePainel(hashTV);
                return null;
            }

            // Searches panel by panel, then setor, then subsetor, and returns the first non-null
            // Chamada found.
            foreach (var painel in paineis)
            {
                foreach (var setor in painel.Setor)
                {
                    foreach (var subsetor in setor.SubSetor)
                    {
                        var chamada = new DaoPainel(configuracao).GetSenha(setor.Nome, subsetor);
                        if (chamada != null)
                        {
                            return chamada;
                        }
                   }
                }
            }
            return null;
        }

        public void ConfirmaSenha(string hashTV, int idSenha)
        {
            var paineis = new List<Painel>();
            var listPaineis = Utils.GetListPaineis();
            // After CreatePainel, paineis stays empty, so the loop below does nothing.
            if (listPaineis.Where(e => e.ListHash.Contains(hashTV)).Count() > 0)
                paineis = listPaineis.Where(e => e.ListHash.Contains(hashTV)).ToList();
            else
                Utils.CreatePainel(hashTV);

            foreach (var painel in paineis)
            {
                // Confirms on every matching panel, passing the panel's own Hash rather than
                // hashTV.
                new DaoPainel(configuracao).ConfirmaSenha(painel.Hash, idSenha);
            }
        }

        public List<Chamada> GetLastSenhas(string hashTV)
        {
            var paineis = new List<Painel>();
            var listPaineis = Utils.GetListPaineis();
            if (listPaineis.Where(e => e.ListHash.Contains(hashTV)).Count() > 0)
                paineis = listPaineis.Where(e => e.ListHash.Contains(hashTV)).ToList();
            else
            {
                Utils.CreatePainel(hashTV);
            }

            foreach (var painel in paineis)
            {
                // Returns after the first matching panel only, ignoring any others.
                return new DaoPainel(configuracao).GetLastSenhas(painel.Hash);
            }
            // Reached only when no panel matched the hash.
            return null;
        }
    }
}
