using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Util
{
    /// <summary>
    /// Encrypts the database password kept in Config.json: AES with a key fixed here, a random IV
    /// written before the ciphertext, the whole as Base64 text.
    /// </summary>
    public static class Security
    {
        private static readonly byte[] Chave = Encoding.ASCII.GetBytes("PainelSenha-BackEnd-Chave-AES256");

        public static string EncryptData(string texto)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Chave;
                byte[] cifrado = aes.EncryptCbc(Encoding.UTF8.GetBytes(texto), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cifrado).ToArray());
            }
        }

        public static string DecryptData(string texto)
        {
            byte[] dados = Convert.FromBase64String(texto);
            using (var aes = Aes.Create())
            {
                aes.Key = Chave;
                return Encoding.UTF8.GetString(aes.DecryptCbc(dados.AsSpan(16), dados.AsSpan(0, 16)));
            }
        }
    }
}
