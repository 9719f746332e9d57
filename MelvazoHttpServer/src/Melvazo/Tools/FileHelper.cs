/*
 * Computes a file's MD5 checksum as a 32-character lowercase hex string by reading the whole file
 * into one buffer and hashing it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Melvazo.Tools
{
    public class FileHelper
    {
        /// <summary>
        /// 计算文件的MD5校验和
        /// </summary>
        /// <param name="fileName">文件的完整路径及文件名</param>
        /// <returns>MD5校验和</returns>
        public static string CheckSum(string fileName)
        {
            FileStream fileStream = null;
            try
            {
                // FileShare.ReadWrite lets the file be opened even while other handles are reading
                // or writing it.
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, (int)fileStream.Length);
                fileStream.Close();

                // BitConverter yields uppercase pairs joined by hyphens, such as "D4-1D-8C-…", so
                // the next two steps strip the hyphens and lowercase the result.
                string md5 = System.BitConverter.ToString(new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(buffer));
                md5 = md5.Replace("-", "");
                return md5.ToLower();
            }
            finally
            {
                // The stream is null only if the constructor threw. Closing an already-closed
                // FileStream is harmless.
                if (null != fileStream)
                {
                    fileStream.Close();
                }
            }
        }

    }
}
