/*
 * Decodes data files whose bytes are Base64 text of TripleDES-encrypted, gzip-compressed strings,
 * undoing those steps in reverse order. The path overload reads the whole file in 1 KB chunks and
 * passes the bytes on. The byte-array overload resets the shared static cipher's key and IV on
 * every call.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Ionic.Zlib;

namespace Magma_B
{
    public class Utils
    {
        private static TripleDESCryptoServiceProvider tDes = new TripleDESCryptoServiceProvider();
        private static string Key = "YOUR_3DES_KEY_16";

        private static void setKey()
        {
            // The UTF-8 encoding of Key must be 16 or 24 bytes, or the setter throws.
            tDes.Key = Encoding.UTF8.GetBytes(Key);
        }

        public static string ReadDataFile(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int len = 0;
                    byte[] bufBytes = new byte[1024];
                    while (0 < (len = fs.Read(bufBytes, 0, bufBytes.Length)))
                    {
                        ms.Write(bufBytes, 0, len);
                    }
                    return ReadDataFile(ms.ToArray());
                }
            }
        }

        public static string ReadDataFile(byte[] bytes)
        {
            setKey();

            byte[] encBytes = Convert.FromBase64String(Encoding.UTF8.GetString(bytes));
            tDes.IV = Convert.FromBase64String("zroGGDZijaA=");
            ICryptoTransform ict = tDes.CreateDecryptor();
            byte[] rtnBytes = ict.TransformFinalBlock(encBytes, 0, encBytes.Length);

            return GZipStream.UncompressString(rtnBytes);
        }
    }
}
