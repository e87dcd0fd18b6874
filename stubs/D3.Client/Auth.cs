// Stand-in for the maker's D3.Client library, which no registry serves: the sign-in proof.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace D3.Client
{
    public static class Auth
    {
        /// <summary>
        /// SHA-1 (hex) of the password salted with the hash of the reversed username, hashed again
        /// with the challenge.
        /// </summary>
        public static string ComputeProof(string username, string password, string challenge)
        {
            var salt = Sha1Hex(new string(username.Reverse().ToArray()));
            return Sha1Hex(Sha1Hex(password + salt) + challenge);
        }

        private static string Sha1Hex(string data)
        {
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
