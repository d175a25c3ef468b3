/*
 * Configuracao holds database connection settings (SGDB), a Proxy and a ChamarNome flag, while
 * Painel groups named Setor entries, each with its own list of sub-sector names. Constructors
 * pre-fill the lists and defaults, so a newly built object never has null collections or a null
 * Conexao or Proxy. Every class except Setor renders itself as indented JSON in ToString.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Model
{
    public class Painel
    {
        public string Nome { get; set; }
        public List<string> ListHash { get; set; }
        public string Hash { get; set; }
        public List<Setor> Setor { get; set; }

        public Painel()
        {
            ListHash = new List<string>();
            // Each new Painel gets its own random GUID string as Hash; when Newtonsoft.Json
            // deserializes a Painel, it calls this constructor and then overwrites Hash if the
            // JSON carries one.
            Hash = Guid.NewGuid().ToString();
            Setor = new List<Setor>();
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class Setor
    {
        public string Nome { get; set; }
        public List<string> SubSetor { get; set; }

        public Setor()
        {
            SubSetor = new List<string>();
        }
    }

    public class Configuracao
    {
        /// <summary>
        /// Public field rather than property; Newtonsoft.Json still includes it in ToString.
        /// </summary>
        public Proxy Proxy;

        public SGDB Conexao { get; set; }
        public bool ChamarNome { get; set; }

        public Configuracao()
        {
            Conexao = new SGDB();
            Proxy = new Proxy();
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class Proxy
    {
        public string Host { get; set; }
        /// <summary>
        /// Nullable, so an unset port serializes as null rather than 0.
        /// </summary>
        public int? Porta { get; set; }
        public string Script { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class SGDB
    {
        public string Host { get; set; }
        public string Database { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string Porta { get; set; }
        public bool Recalcular { get; set; }

        public SGDB()
        {
            Recalcular = true;
            Host = "localhost";
            Database = "dbname";
            Usuario = "usuario";
            Senha = "senha";
            // Porta is kept as a string, so its default "0" is text rather than a number.
            Porta = "0";
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
