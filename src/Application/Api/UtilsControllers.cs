/*
 * Provides password hashing and random string generation for the controllers. GetMD5 hashes the
 * UTF-8 text with MD5, hashes the resulting hex string again with both MD5 and SHA-1, and keeps 64
 * characters of the joined hex. CreatePassword and CreatePASS build strings from fixed alphabets
 * through NextIndex, which draws from a cryptographic random number generator and rejects biased
 * values.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using GARDELIANeedStuff.Responses.Billing.Auth;
using GARDELIANeedStuff.Requests.Billing.Auth;

namespace ValnoVo.Application.Api
{
    public class UtilsControllers : BaseControllers
    {
        public static string GetMD5(string pass)
        {
            try
            {
                using (HashAlgorithm md5 = MD5.Create())
                {
                    using (HashAlgorithm sha = SHA1.Create())
                    {
                        string firstHash = GetString(md5.ComputeHash(Encoding.UTF8.GetBytes(pass)));
                        // The joined hex is 32 MD5 characters plus 40 SHA-1 characters, 72 in all.
                        // Substring(8, 64) drops the first 8 and keeps the last 64.
                        return (GetString(md5.ComputeHash(Encoding.UTF8.GetBytes(firstHash))) + GetString(sha.ComputeHash(Encoding.UTF8.GetBytes(firstHash)))).Substring(8, 64);
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static string GetString(byte[] bytes)
        {
            if (bytes == null)
                return string.Empty;

            if (bytes.Length == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (byte b in bytes)
            {
                // Each byte becomes two lowercase hex digits, so a 16-byte MD5 digest gives 32
                // characters.
                sb.AppendFormat("{0:x2}", b);
            }

            return sb.ToString();
        }

        public static string CreatePassword(int length)
        {
            // The 61 characters are the lowercase letters, the uppercase letters without O and the
            // ten digits.
            const string valid = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ1234567890";
            StringBuilder res = new StringBuilder();
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
            {
                while (0 < length--)
                {
                    res.Append(valid[NextIndex(rnd, valid.Length)]);
                }
            }
            return res.ToString();
        }

        public static string CreatePASS(int length)
        {
            // The 34 characters are the uppercase letters without O and the digits 1 to 9.
            const string valid = "ABCDEFGHIJKLMNPQRSTUVWXYZ123456789";
            StringBuilder res = new StringBuilder();
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
            {
                while (0 < length--)
                {
                    res.Append(valid[NextIndex(rnd, valid.Length)]);
                }
            }
            return res.ToString();
        }

        /// <summary>
        /// Reads 4 random bytes as a uint and redraws any value at or above the largest multiple of
        /// max below uint.MaxValue, so the modulo is unbiased. For max 34, uint.MaxValue % 34 is
        /// 17, the limit is 4294967278, and only the 18 values from there upward are redrawn.
        /// </summary>
        private static int NextIndex(RandomNumberGenerator rnd, int max)
        {
            byte[] buffer = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)max;
            uint value;
            do
            {
                rnd.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);
            return (int)(value % (uint)max);
        }

    }
}
