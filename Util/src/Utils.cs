using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Util
{
    /// <summary>
    /// The panels live in Paineis.json beside Config.json, in the program's folder.
    /// </summary>
    public static class Utils
    {
        private static string Arquivo => Path.Combine(AppContext.BaseDirectory, "Paineis.json");

        public static List<Painel> GetListPaineis()
        {
            if (!File.Exists(Arquivo))
                return new List<Painel>();
            return JsonConvert.DeserializeObject<List<Painel>>(File.ReadAllText(Arquivo));
        }

        /// <summary>
        /// Registers an unknown TV code as a new panel with no sectors; the administrator gives it
        /// sectors by editing the file.
        /// </summary>
        public static void CreatePainel(string hashTV)
        {
            var paineis = GetListPaineis();
            var painel = new Painel { Nome = hashTV };
            painel.ListHash.Add(hashTV);
            paineis.Add(painel);
            File.WriteAllText(Arquivo, JsonConvert.SerializeObject(paineis, Formatting.Indented));
        }
    }
}
