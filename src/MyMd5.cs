/*
 * Hashes a file's contents with MD5 or SHA-1 and returns the hash as a hex string built by a
 * non-public framework helper; FileUtil uses MD5File to fill and compare its md5 column.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Reflection;

namespace Dorvitec.CommonUtil
{
    public class MyMd5
    {
        public static string MD5File(string fileName)
        {
            return HashFile(fileName, "md5");
        }

        public static string HashFile(string fileName, string algName)
        {
            // A missing file returns string.Empty instead of throwing.
            if (!File.Exists(fileName))
            {
                return string.Empty;
            }
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            byte[] hashBytes = HashData(fs, algName);
            fs.Close();
            return ByteArrayToHexString(hashBytes);
        }

        /// <summary>
        /// Names are matched ignoring case; null throws ArgumentNullException and any name other
        /// than sha1 or md5 throws Exception. The stream is hashed from its current position to its
        /// end.
        /// </summary>
        public static byte[] HashData(System.IO.Stream stream, string algName)
        {
            if (algName == null)
            {
                throw new ArgumentNullException("algName 不能为 null");
            }

            HashAlgorithm algorithm;
            if (String.Compare(algName, "sha1", true) == 0)
            {
                algorithm = SHA1.Create();
            }
            else
            {
                if (String.Compare(algName, "md5", true) != 0)
                {
                    throw new Exception("algName 只能使用 sha1 或 md5");
                }
                algorithm = MD5.Create();
            }
            return algorithm.ComputeHash(stream);
        }

        public static string ByteArrayToHexString(byte[] buf)
        {
            int startIndex = 0;
            Type machineKeySectionType = typeof(MachineKeySection);
            // The hex text comes from MachineKeySection's non-public static ByteArrayToHexString,
            // found by reflection and invoked with the buffer and a second argument of 0.
            MethodInfo byteArrayToHexString = machineKeySectionType.GetMethod("ByteArrayToHexString", BindingFlags.Static | BindingFlags.NonPublic);
            return (string)byteArrayToHexString.Invoke(null, new object[] { buf, startIndex });
        }
    }
}
