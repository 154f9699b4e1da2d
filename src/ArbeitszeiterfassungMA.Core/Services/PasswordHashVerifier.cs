using System;
using System.Globalization;
using System.Security.Cryptography;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Checks passwords against hashes stored as PBKDF2$&lt;iterations&gt;$&lt;salt, base64&gt;$&lt;hash,
    /// base64&gt; with HMAC-SHA256. The hash length follows the stored hash.
    /// </summary>
    public static class PasswordHashVerifier
    {
        public static bool Verify(string password, string storedHash)
        {
            // A null, empty or malformed hash never verifies, so an employee without a password
            // cannot sign in with an empty one.
            if (string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }

            string[] teile = storedHash.Trim().Split('$');
            int iterationen;
            if (teile.Length != 4
                || !string.Equals(teile[0], "PBKDF2", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(teile[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterationen)
                || iterationen <= 0)
            {
                return false;
            }

            byte[] salt;
            byte[] erwartet;
            try
            {
                salt = Convert.FromBase64String(teile[2]);
                erwartet = Convert.FromBase64String(teile[3]);
            }
            catch (FormatException)
            {
                return false;
            }

            if (salt.Length == 0 || erwartet.Length == 0)
            {
                return false;
            }

            byte[] berechnet = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, iterationen, HashAlgorithmName.SHA256, erwartet.Length);
            // Fixed-time comparison, so the time taken does not tell how many bytes matched.
            return CryptographicOperations.FixedTimeEquals(berechnet, erwartet);
        }
    }
}
