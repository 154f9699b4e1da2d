/*
 * Carries the outcome of a login attempt. Use the Ok and Fail factories, since the setters are
 * private.
 */
namespace ArbeitszeiterfassungMA.Models
{
    public sealed class LoginResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public MitarbeiterOption User { get; private set; }

        public static LoginResult Ok(MitarbeiterOption user)
        {
            return new LoginResult
            {
                Success = true,
                Message = "Anmeldung erfolgreich.",
                User = user
            };
        }

        /// <summary>
        /// User stays null on failure, so callers must check Success before reading it.
        /// </summary>
        public static LoginResult Fail(string message)
        {
            return new LoginResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
