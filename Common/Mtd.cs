/*
 * Static helpers: a fixed location for the structure backup XML and the decryption of Base64
 * ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ModuleReuse.Common
{
    public class Mtd
    {
        /// <summary>
        /// 数据库结构备份的xml路径（程序目录下）
        /// </summary>
        public static string XmlPathSQLStructure
        {
            get
            {
                // Built afresh on each read from the program directory; the SQLCompareXML folder
                // is not created here.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLCompareXML", "SQLStructure.xml");
            }
        }

        /// <summary>
        /// 解密：AES-CBC，密钥与向量均为 key 的 UTF-8 字节，密文为 Base64
        /// </summary>
        public static string Decrypt(string key, string text)
        {
            try
            {
                byte[] bKey = Encoding.UTF8.GetBytes(key);
                byte[] bText = Convert.FromBase64String(text);
                using (Aes aes = Aes.Create())
                {
                    // The key bytes also serve as the IV, which AES needs to be 16 bytes, so only
                    // a key whose UTF-8 form is exactly 16 bytes works; invalid Base64 or bad
                    // padding throws and is passed on unchanged.
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(bKey, bKey))
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bText, 0, bText.Length));
                    }
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
