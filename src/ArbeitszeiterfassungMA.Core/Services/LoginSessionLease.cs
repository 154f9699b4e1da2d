using System;
using System.Data.Common;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Holds the connection that owns the login lock of one employee. The lock lives as long as
    /// this connection, so the lease must be disposed when the user signs off.
    /// </summary>
    public sealed class LoginSessionLease : IDisposable
    {
        private readonly DbConnection _connection;
        private readonly DatabaseProvider _provider;
        private readonly string _lockName;
        private bool _disposed;

        public LoginSessionLease(DbConnection connection, DatabaseProvider provider, string lockName, int mitarbeiterId, string benutzername)
        {
            _connection = connection;
            _provider = provider;
            _lockName = lockName;
            MitarbeiterId = mitarbeiterId;
            Benutzername = benutzername;
        }

        public int MitarbeiterId { get; private set; }
        public string Benutzername { get; private set; }

        /// <summary>
        /// The lock is released explicitly before the connection is disposed, because a pooled
        /// connection would otherwise keep it after Dispose. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                TimeEntryService.ReleaseLoginSessionLockAsync(_connection, _provider, _lockName).GetAwaiter().GetResult();
            }
            catch
            {
            }

            _connection.Dispose();
        }
    }
}
