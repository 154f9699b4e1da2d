/*
 * Holds database connection settings. Provider picks the engine, and the other values default to a
 * local SQL Server Express instance using integrated security.
 */
namespace ArbeitszeiterfassungMA.Models
{
    public enum DatabaseProvider
    {
        SqlServer,
        MySql,
        LocalDb,
        SqlExpress
    }

    public sealed class DatabaseSettings
    {
        public DatabaseProvider Provider { get; set; } = DatabaseProvider.SqlExpress;
        /// <summary>
        /// True for SqlServer, LocalDb and SqlExpress, so only MySql gives false.
        /// </summary>
        public bool IsSqlServerFamily => Provider == DatabaseProvider.SqlServer || Provider == DatabaseProvider.LocalDb || Provider == DatabaseProvider.SqlExpress;
        public string Server { get; set; } = ".\\SQLEXPRESS";
        public string DatabaseName { get; set; } = "Arbeitszeiterfassung";
        public bool IntegratedSecurity { get; set; } = true;
        public bool TrustServerCertificate { get; set; } = true;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// 3306 is the usual MySQL port. The SQL Server family providers still carry this value by
        /// default.
        /// </summary>
        public int Port { get; set; } = 3306;
        public string DataFilePath { get; set; } = string.Empty;
    }
}
