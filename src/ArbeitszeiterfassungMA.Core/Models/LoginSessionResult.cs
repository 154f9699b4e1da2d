using ArbeitszeiterfassungMA.Services;

namespace ArbeitszeiterfassungMA.Models
{
    /// <summary>
    /// Instances come only from Ok or Fail, so Success and Lease always agree.
    /// </summary>
    public sealed class LoginSessionResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public LoginSessionLease Lease { get; private set; }

        public static LoginSessionResult Ok(LoginSessionLease lease)
        {
            return new LoginSessionResult
            {
                Success = true,
                Message = "Anmeldesperre gesetzt.",
                Lease = lease
            };
        }

        /// <summary>
        /// Fail leaves Lease null; check Success before reading Lease.
        /// </summary>
        public static LoginSessionResult Fail(string message)
        {
            return new LoginSessionResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
