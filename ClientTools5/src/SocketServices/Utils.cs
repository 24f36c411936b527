/*
 * Static helpers for the socket services: splitting a sequence into fixed-size chunks, joining
 * several PDF byte arrays into one, and a matching pair of string encrypt and decrypt routines.
 * Encrypt and Decrypt derive the same 256-bit key from the shared password and salt fields and use
 * the same IV, so Decrypt can only read text that was encrypted with the same three fields.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TwainDotNet;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class Utils
    {
        /// <summary>
        /// Picks every chunkSize-th element as a chunk start and skips to it; with five items and
        /// chunkSize 2, starts 0, 2 and 4 give [a,b], [c,d], [e]. Chunks are lazy and re-enumerate
        /// source.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> SplitList<T>(IEnumerable<T> source, int chunkSize = 0)
        {
            return source
              .Where((x, i) => i % chunkSize == 0)
              .Select((x, i) => source.Skip(i * chunkSize).Take(chunkSize));
        }

        public static byte[] MergePDFFiles(IEnumerable<byte[]> InFiles)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (iTextSharp.text.Document document = new iTextSharp.text.Document(PageSize.A4, 0, 0, 0, 0))
                {
                    using (PdfCopy pdf = new PdfCopy(document, ms))
                    {
                        // Pages from each input are appended in input order, so inputs of 2 and 3
                        // pages give a 5-page result; PdfReader page numbers start at 1, hence i +
                        // 1.
                        document.Open();
                        PdfReader reader = null;
                        PdfImportedPage page = null;
                        foreach (var pdfInFile in InFiles)
                        {
                            reader = new PdfReader(pdfInFile);
                            for (int i = 0; i < reader.NumberOfPages; i++)
                            {
                                page = pdf.GetImportedPage(reader, i + 1);
                                pdf.AddPage(page);
                            }
                            // Writes out and releases the copier's data for this reader before the
                            // next input is read.
                            pdf.FreeReader(reader);
                            reader.Close();
                        }
                    }
                }
                ms.Flush();
                // Read only after the document and copier are disposed, which completes the PDF in
                // the stream.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Password, salt and IV text shared by Encrypt and Decrypt; changing any of them makes
        /// earlier output undecryptable.
        /// </summary>
        private static readonly string PasswordHash = "PASSWORD_PLACEHOLDER";
        private static readonly string SaltKey = "SALT_PLACEHOLDER";
        private static readonly string VIKey = "IV_PLACEHOLDER16";
        /// <summary>
        /// AES Encryptor
        /// </summary>
        public static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            var password = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey));
            // 256 / 8 = 32 key bytes, which selects a 256-bit key.
            byte[] keyBytes = password.GetBytes(256 / 8);

            // Zero padding fills the last 16-byte block with zero bytes, so a 20-byte UTF-8 input
            // becomes 32 bytes of ciphertext.
            RijndaelManaged symmetricKey = new RijndaelManaged()
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };

            ICryptoTransform encryptor = symmetricKey.CreateEncryptor
                (keyBytes, Encoding.ASCII.GetBytes(VIKey));
            byte[] cipherTextBytes;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // Taken after FlushFinalBlock so that the padded final block is included.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// AES Decryptor
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            // Decryption uses no padding, so the zero bytes added by Encrypt come back and are
            // trimmed here.
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
    }
}
