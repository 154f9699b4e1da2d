/*
 * Holds a saved user name and password pair.
 */
namespace ArbeitszeiterfassungMA.Models
{
    public sealed class StoredCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
