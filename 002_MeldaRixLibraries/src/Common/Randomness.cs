using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Libraries.Common
{
    public static class Randomness
    {
        private const string SaltCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Returns count characters drawn uniformly from letters and digits with a cryptographic
        /// random generator.
        /// </summary>
        public static string GenerateRandomSalt(int count)
        {
            var salt = new StringBuilder(count);
            var buffer = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                while (salt.Length < count)
                {
                    rng.GetBytes(buffer);
                    uint value = System.BitConverter.ToUInt32(buffer, 0);
                    // Rejects the top partial range so every character is equally likely.
                    if (value >= uint.MaxValue - (uint.MaxValue % (uint)SaltCharacters.Length))
                    {
                        continue;
                    }
                    salt.Append(SaltCharacters[(int)(value % (uint)SaltCharacters.Length)]);
                }
            }
            return salt.ToString();
        }
    }
}
