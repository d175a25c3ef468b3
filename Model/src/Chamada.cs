/*
 * Plain data record for one call, with no logic beyond ToString, which serializes every public
 * property to indented JSON through Newtonsoft.Json.
 */
using System;
using Newtonsoft.Json;

namespace Model
{
    public class Chamada
    {
        public int ID { get; set; }
        public DateTime DataHora { get; set; }
        public string Tipo { get; set; }
        public string Setor { get; set; }
        public string SubSetor { get; set; }
        public string Senha { get; set; }
        public string Nome { get; set; }
        public string HostCall { get; set; }
        /// <summary>
        /// Nullable, unlike DataHora, so it can stay unset.
        /// </summary>
        public DateTime? DataHoraShow { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
