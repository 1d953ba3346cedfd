// Stand-in for SMKCOM.Encryption and SMKCOM.UTIL from the maker's common library, which is not
// served. Files are AES encrypted with this stand-in's own key, the IV written first.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SMKCOM
{
    /// <summary>
    /// AES-encrypts UTF-8 text under one key derived when the type loads, and reading takes the
    /// first block-size bytes back as the IV. Writing returns false on I/O or access errors, while
    /// reading lets every error throw.
    /// </summary>
    public class Encryption
    {
        private static readonly byte[] key = new Rfc2898DeriveBytes("SMKCOM stand-in", Encoding.UTF8.GetBytes("TelviRel.stubs"), 1000).GetBytes(32);

        public static bool WriteEncryptedFile(string path, string text)
        {
            try
            {
                using (Aes aes = Aes.Create())
                using (ICryptoTransform encryptor = aes.CreateEncryptor(key, aes.IV))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] data = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(data, 0);
                    cipher.CopyTo(data, aes.IV.Length);
                    File.WriteAllBytes(path, data);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static string ReadEncryptedFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            using (Aes aes = Aes.Create())
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }
    }

    public class UTIL
    {
        /// <summary>Hex MD5 of the file, in lower case.</summary>
        public static string CalculateMD5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
