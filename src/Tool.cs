/*
 * Computes MD5 hashes of files or byte arrays as 32-character uppercase hexadecimal strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WebGameShellNet
{
    public class Tool
    {
        //文件MD5
        public static string GetFileMD5(string path)
        {
            return GetMemMD5(File.ReadAllBytes(path));
        }
        //内存数据MD5
        public static string GetMemMD5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter gives pairs such as 0A-1F, and removing the dashes yields 0A1F.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
            }
        }
    }
}
