/*
 * Creates the configured database if it is absent, brings its schema up to the current set of
 * tables, columns and indexes for either MySQL or the SQL Server family, and offers a simple
 * connection test. Settings come from the INI settings store on every call. Connections come from
 * the connection factory: first against a server-level database to create the target, then against
 * the target itself to run the schema commands. Every schema command checks before it creates or
 * alters, so the whole sequence can be run repeatedly against an existing database. Exceptions
 * inside the public methods are not rethrown but turned into a failed OperationResult carrying the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Holds no state besides the two injected collaborators. Both public methods call LoadAsync
    /// each time rather than caching settings, so one instance can serve repeated calls.
    /// </summary>
    public sealed class DatabaseBootstrapService
    {
        /// <summary>
        /// Source of the provider, database name and optional data file path, read at the start of
        /// each public call.
        /// </summary>
        private readonly IniDatabaseSettingsStore _settingsStore;
        /// <summary>
        /// Opens connections either to the target database or, with useMasterDatabase set, to a
        /// server-level database used for CREATE DATABASE.
        /// </summary>
        private readonly DatabaseConnectionFactory _connectionFactory;

        /// <summary>
        /// Neither argument is checked for null here. A null one surfaces later as a failed result
        /// from the public methods, because their catch blocks take any exception.
        /// </summary>
        public DatabaseBootstrapService(IniDatabaseSettingsStore settingsStore, DatabaseConnectionFactory connectionFactory)
        {
            _settingsStore = settingsStore;
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Succeeds when settings load and a connection to the target database opens. It runs no
        /// query, so a database that exists but has no tables still counts as reachable. A target
        /// database that does not exist yet makes the open fail, so on a new server
        /// EnsureDatabaseReadyAsync has to run first.
        /// </summary>
        public async Task<OperationResult> TestConnectionAsync()
        {
            try
            {
                var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
                // The connection is only opened and then disposed; the using block exists to close
                // it, and the value itself is never used.
                using (await _connectionFactory.CreateOpenConnectionAsync(settings, useMasterDatabase: false).ConfigureAwait(false))
                {
                    return OperationResult.Ok("Datenbankverbindung erfolgreich.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from loading settings, becomes a failed result
                // whose text ends with the exception message.
                return OperationResult.Fail($"Verbindung fehlgeschlagen: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs two stages in order: create the database through the admin connection, then apply
        /// the provider's command list through a fresh connection to the target. Commands run one
        /// by one without a transaction. If one fails, the rest are skipped and the earlier ones
        /// stay applied; a later call resumes because each command skips work already done.
        /// </summary>
        public async Task<OperationResult> EnsureDatabaseReadyAsync()
        {
            try
            {
                var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
                // Must come before opening the target connection below, because that connection
                // names the database this step may be creating.
                await EnsureDatabaseExistsAsync(settings).ConfigureAwait(false);

                // Second connection, this time to the target database, so the schema commands and
                // the DATABASE() checks in the MySQL list run inside it.
                using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings, useMasterDatabase: false).ConfigureAwait(false))
                {
                    // Only MySql selects the MySQL list; every other provider value gets the SQL
                    // Server list, matching the branch in EnsureDatabaseExistsAsync.
                    var commands = settings.Provider == DatabaseProvider.MySql ? GetMySqlCommands() : GetSqlServerCommands();
                    foreach (var command in commands)
                    {
                        // Each command is awaited before the next starts, which the lists rely on:
                        // tables are created before the indexes, foreign keys and column additions
                        // that name them.
                        await ExecuteNonQueryAsync(connection, command).ConfigureAwait(false);
                    }
                }

                return OperationResult.Ok("Datenbank ist bereit.");
            }
            catch (Exception ex)
            {
                // Same conversion as in TestConnectionAsync; callers see only the message text,
                // not the exception type or stack.
                return OperationResult.Fail($"Datenbankinitialisierung fehlgeschlagen: {ex.Message}");
            }
        }

        /// <summary>
        /// Issues a single guarded CREATE DATABASE whose form depends on the provider and on
        /// whether a data file path is configured. When the database already exists, the
        /// server-side guard makes the statement do nothing.
        /// </summary>
        private async Task EnsureDatabaseExistsAsync(DatabaseSettings settings)
        {
            // MySQL branch: one statement guarded by IF NOT EXISTS, then a return so the SQL
            // Server code below is not reached.
            if (settings.Provider == DatabaseProvider.MySql)
            {
                using (var adminConnection = await _connectionFactory.CreateOpenConnectionAsync(settings, useMasterDatabase: true).ConfigureAwait(false))
                {
                    // The name is quoted with backticks and escaped, since identifiers cannot be
                    // passed as command parameters. IF NOT EXISTS leaves an existing database and
                    // its character set as they are; utf8mb4 with utf8mb4_unicode_ci applies only
                    // on creation. Example: the name zeit`db becomes `zeit``db`.
                    var sql = $"CREATE DATABASE IF NOT EXISTS `{EscapeMySqlIdentifier(settings.DatabaseName)}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;";
                    await ExecuteNonQueryAsync(adminConnection, sql).ConfigureAwait(false);
                }
                return;
            }

            // Every non-MySQL provider reaches this admin connection.
            using (var adminConnection = await _connectionFactory.CreateOpenConnectionAsync(settings, useMasterDatabase: true).ConfigureAwait(false))
            {
                // A file location is used only when a path is set and the provider belongs to the
                // SQL Server family. Otherwise the plain statement below runs and the server
                // places the files itself.
                if (!string.IsNullOrWhiteSpace(settings.DataFilePath) && settings.IsSqlServerFamily)
                {
                    // Example: C:\Daten\Zeit.mdf gives C:\Daten, which is created if missing; a
                    // bare file name such as Zeit.mdf gives an empty directory, and nothing is
                    // created. The directory is made on the machine running this code, while
                    // FILENAME is read by the server, so this prepares the path only when both are
                    // the same machine.
                    var directory = Path.GetDirectoryName(settings.DataFilePath);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // DB_ID returns NULL when no database has that name, so creation happens only
                    // once. The name appears in two forms: as a string literal for DB_ID and the
                    // logical file NAME, where quotes are doubled, and as a bracketed identifier,
                    // where ] is doubled.
                    var sqlWithFile = $@"IF DB_ID(N'{EscapeSqlLiteral(settings.DatabaseName)}') IS NULL
BEGIN
    CREATE DATABASE [{EscapeSqlIdentifier(settings.DatabaseName)}]
    ON PRIMARY (NAME = N'{EscapeSqlLiteral(settings.DatabaseName)}', FILENAME = N'{EscapeSqlLiteral(settings.DataFilePath)}');
END";

                    await ExecuteNonQueryAsync(adminConnection, sqlWithFile).ConfigureAwait(false);
                    // Returns so that the plain CREATE DATABASE below is not also sent after this
                    // one.
                    return;
                }

                // Same existence guard without ON PRIMARY, so the server chooses file names and
                // locations.
                var sql = $@"IF DB_ID(N'{EscapeSqlLiteral(settings.DatabaseName)}') IS NULL
BEGIN
    CREATE DATABASE [{EscapeSqlIdentifier(settings.DatabaseName)}];
END";
                await ExecuteNonQueryAsync(adminConnection, sql).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// All SQL reaches the server as plain text with no parameters; values inside it are
        /// escaped by the helpers at the end of the class. The affected row count is discarded. No
        /// command timeout is set here, so whatever the provider uses by default applies to long
        /// DDL.
        /// </summary>
        private static async Task ExecuteNonQueryAsync(DbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the SQL Server schema steps in the order they must run. Each string is one batch
        /// guarded by an existence check, so running the list on an up-to-date database changes
        /// nothing.
        /// </summary>
        private static IReadOnlyList<string> GetSqlServerCommands()
        {
            // OBJECT_ID with N'U' finds user tables, COL_LENGTH returns NULL for a missing column
            // or table, and sys.indexes is checked by index name and table. Columns already in a
            // CREATE TABLE, such as Arbeitsort, are also added by ALTER for databases created
            // before them. ProjektId exists only through its ALTER, so its index follows that
            // ALTER. Added NOT NULL columns carry a named default, which fills existing rows, so
            // the seeded settings row Id 1 gets 0 for ProjektarbeitModulFreigeschaltet.
            // Fingerprint slots run from 1 to 4, one row per employee and slot, and rows are
            // deleted with their employee.
            return new[]
            {
                @"IF OBJECT_ID(N'dbo.Einstellungen', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Einstellungen
    (
        Id INT NOT NULL CONSTRAINT PK_Einstellungen PRIMARY KEY DEFAULT 1,
        MonatsStunden DECIMAL(5,2) NOT NULL DEFAULT 120,
        TagesStunden DECIMAL(4,2) NOT NULL DEFAULT 6,
        JahresUrlaub INT NOT NULL DEFAULT 30,
        MariaeHimmelfahrtAktiv BIT NOT NULL DEFAULT 0,
        ArbeitszeitZukunftEinbuchungErlaubt BIT NOT NULL DEFAULT 0
    );
END",
                @"IF OBJECT_ID(N'dbo.Mitarbeiter', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Mitarbeiter
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Mitarbeiter PRIMARY KEY,
        Name NVARCHAR(120) NOT NULL,
        Einsatzort NVARCHAR(120) NULL,
        MonatsStunden DECIMAL(5,2) NOT NULL DEFAULT 120,
        TagesStunden DECIMAL(4,2) NOT NULL DEFAULT 6,
        JahresUrlaub INT NOT NULL DEFAULT 30,
        MariaeHimmelfahrtAktiv BIT NOT NULL DEFAULT 0,
        Aktiv BIT NOT NULL DEFAULT 1,
        PrimaerHomeoffice BIT NOT NULL DEFAULT 0,
        ArbeitszeitpruefungAktiv BIT NOT NULL DEFAULT 1,
        ErstelltAm DATETIME NOT NULL DEFAULT GETDATE(),
        PasswortHash NVARCHAR(400) NULL
    );
END",
                @"IF OBJECT_ID(N'dbo.Zeiteintraege', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Zeiteintraege
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Zeiteintraege PRIMARY KEY,
        MitarbeiterId INT NOT NULL,
        Datum DATE NOT NULL,
        Beginn TIME(0) NULL,
        Ende TIME(0) NULL,
        PauseMinuten INT NOT NULL DEFAULT 0,
        EffektivStunden DECIMAL(5,2) NOT NULL DEFAULT 0,
        Typ NVARCHAR(20) NOT NULL DEFAULT N'Arbeit',
        Arbeitsort INT NOT NULL DEFAULT 0,
        Notiz NVARCHAR(500) NULL,
        ErstelltAm DATETIME NOT NULL DEFAULT GETDATE(),
        CONSTRAINT FK_Zeiteintraege_Mitarbeiter FOREIGN KEY (MitarbeiterId) REFERENCES dbo.Mitarbeiter(Id)
    );
END",
                @"IF OBJECT_ID(N'dbo.AuditProtokoll', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.AuditProtokoll
    (
        Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AuditProtokoll PRIMARY KEY,
        Zeitpunkt DATETIME NOT NULL CONSTRAINT DF_AuditProtokoll_Zeitpunkt DEFAULT GETDATE(),
        BenutzerMitarbeiterId INT NULL,
        BenutzerName NVARCHAR(160) NULL,
        BetroffenerMitarbeiterId INT NULL,
        BetroffenerMitarbeiterName NVARCHAR(160) NULL,
        Aktion NVARCHAR(80) NOT NULL,
        Entitaet NVARCHAR(80) NOT NULL,
        EntitaetId INT NULL,
        Datum DATE NULL,
        AlterWert NVARCHAR(MAX) NULL,
        NeuerWert NVARCHAR(MAX) NULL,
        Begruendung NVARCHAR(1000) NULL,
        RegelCodes NVARCHAR(500) NULL
    );
END",
                @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuditProtokoll_Zeitpunkt' AND object_id = OBJECT_ID(N'dbo.AuditProtokoll'))
BEGIN
    CREATE INDEX IX_AuditProtokoll_Zeitpunkt ON dbo.AuditProtokoll(Zeitpunkt);
END",
                @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuditProtokoll_Betroffener' AND object_id = OBJECT_ID(N'dbo.AuditProtokoll'))
BEGIN
    CREATE INDEX IX_AuditProtokoll_Betroffener ON dbo.AuditProtokoll(BetroffenerMitarbeiterId, Zeitpunkt);
END",
                @"IF NOT EXISTS (SELECT 1 FROM dbo.Einstellungen WHERE Id = 1)
BEGIN
    INSERT INTO dbo.Einstellungen (Id, MonatsStunden, TagesStunden, JahresUrlaub, MariaeHimmelfahrtAktiv)
    VALUES (1, 120, 6, 30, 0);
END",
                @"IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'IX_Zeiteintraege_Mitarbeiter_Datum'
      AND object_id = OBJECT_ID(N'dbo.Zeiteintraege')
)
BEGIN
    CREATE INDEX IX_Zeiteintraege_Mitarbeiter_Datum ON dbo.Zeiteintraege(MitarbeiterId, Datum);
END",
                @"IF COL_LENGTH('dbo.Zeiteintraege', 'Arbeitsort') IS NULL
BEGIN
    ALTER TABLE dbo.Zeiteintraege ADD Arbeitsort INT NOT NULL CONSTRAINT DF_Zeiteintraege_Arbeitsort DEFAULT 0;
END",
                @"IF COL_LENGTH('dbo.Zeiteintraege', 'ProjektId') IS NULL
BEGIN
    ALTER TABLE dbo.Zeiteintraege ADD ProjektId INT NULL;
END",
                @"IF COL_LENGTH('dbo.Einstellungen', 'ProjektarbeitModulFreigeschaltet') IS NULL
BEGIN
    ALTER TABLE dbo.Einstellungen ADD ProjektarbeitModulFreigeschaltet BIT NOT NULL CONSTRAINT DF_Einstellungen_Projektarbeit DEFAULT 0;
END",
                @"IF OBJECT_ID(N'dbo.Projekte', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Projekte
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_Projekte PRIMARY KEY,
        Name NVARCHAR(160) NOT NULL,
        Beschreibung NVARCHAR(1000) NULL,
        Planstunden DECIMAL(10,2) NOT NULL DEFAULT 0,
        Beginn DATE NOT NULL DEFAULT CONVERT(date, GETDATE()),
        Ende DATE NULL,
        BenoetigteMitarbeiter INT NOT NULL DEFAULT 0,
        ArbeitsortErlaubt INT NOT NULL DEFAULT 2,
        Aktiv BIT NOT NULL DEFAULT 1,
        ErstelltAm DATETIME NOT NULL DEFAULT GETDATE(),
        AktualisiertAm DATETIME NOT NULL DEFAULT GETDATE()
    );
END",
                @"IF OBJECT_ID(N'dbo.Projekte', N'U') IS NOT NULL AND COL_LENGTH('dbo.Projekte', 'ArbeitsortErlaubt') IS NULL
BEGIN
    ALTER TABLE dbo.Projekte ADD ArbeitsortErlaubt INT NOT NULL CONSTRAINT DF_Projekte_ArbeitsortErlaubt DEFAULT 2;
END",
                @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Zeiteintraege_ProjektId' AND object_id = OBJECT_ID(N'dbo.Zeiteintraege'))
BEGIN
    CREATE INDEX IX_Zeiteintraege_ProjektId ON dbo.Zeiteintraege(ProjektId);
END",
                @"IF COL_LENGTH('dbo.Mitarbeiter', 'PrimaerHomeoffice') IS NULL
BEGIN
    ALTER TABLE dbo.Mitarbeiter ADD PrimaerHomeoffice BIT NOT NULL CONSTRAINT DF_Mitarbeiter_PrimaerHomeoffice DEFAULT 0;
END",
                @"IF COL_LENGTH('dbo.Mitarbeiter', 'ArbeitszeitpruefungAktiv') IS NULL
BEGIN
    ALTER TABLE dbo.Mitarbeiter ADD ArbeitszeitpruefungAktiv BIT NOT NULL CONSTRAINT DF_Mitarbeiter_Arbeitszeitpruefung DEFAULT 1;
END",
                @"IF OBJECT_ID(N'dbo.MitarbeiterFingerprints', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.MitarbeiterFingerprints
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_MitarbeiterFingerprints PRIMARY KEY,
        MitarbeiterId INT NOT NULL,
        Slot INT NOT NULL,
        FingerName NVARCHAR(80) NULL,
        ScannerProvider NVARCHAR(80) NOT NULL CONSTRAINT DF_MitarbeiterFingerprints_ScannerProvider DEFAULT N'SecuGenHamsterPro20',
        TemplateFormat NVARCHAR(40) NOT NULL CONSTRAINT DF_MitarbeiterFingerprints_TemplateFormat DEFAULT N'SG400',
        TemplateData VARBINARY(MAX) NOT NULL,
        TemplateHash NVARCHAR(128) NULL,
        Quality INT NOT NULL CONSTRAINT DF_MitarbeiterFingerprints_Quality DEFAULT 0,
        ErstelltAm DATETIME NOT NULL CONSTRAINT DF_MitarbeiterFingerprints_ErstelltAm DEFAULT GETDATE(),
        AktualisiertAm DATETIME NOT NULL CONSTRAINT DF_MitarbeiterFingerprints_AktualisiertAm DEFAULT GETDATE(),
        CONSTRAINT CK_MitarbeiterFingerprints_Slot CHECK (Slot BETWEEN 1 AND 4),
        CONSTRAINT FK_MitarbeiterFingerprints_Mitarbeiter FOREIGN KEY (MitarbeiterId) REFERENCES dbo.Mitarbeiter(Id) ON DELETE CASCADE
    );
END",
                @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_MitarbeiterFingerprints_Mitarbeiter_Slot' AND object_id = OBJECT_ID(N'dbo.MitarbeiterFingerprints'))
BEGIN
    CREATE UNIQUE INDEX UX_MitarbeiterFingerprints_Mitarbeiter_Slot ON dbo.MitarbeiterFingerprints(MitarbeiterId, Slot);
END",
                @"IF OBJECT_ID(N'dbo.ProgrammSitzungen', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ProgrammSitzungen
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProgrammSitzungen PRIMARY KEY,
        MitarbeiterId INT NULL,
        Benutzername NVARCHAR(120) NOT NULL,
        Rechnername NVARCHAR(120) NOT NULL,
        Programmversion NVARCHAR(40) NOT NULL,
        GestartetAm DATETIME NOT NULL DEFAULT GETDATE(),
        LetzteAktivitaetAm DATETIME NOT NULL DEFAULT GETDATE()
    );
END"
            };
        }

        /// <summary>
        /// Returns the MySQL counterpart of the SQL Server list, run against the target database.
        /// Tables use CREATE TABLE IF NOT EXISTS with InnoDB and utf8mb4, and the audit and
        /// fingerprint indexes are declared inline with their tables rather than as separate steps.
        /// </summary>
        private static IReadOnlyList<string> GetMySqlCommands()
        {
            // MySQL has no IF NOT EXISTS for ADD COLUMN or CREATE INDEX. Those steps therefore
            // look up INFORMATION_SCHEMA for the current DATABASE(), store either the change or
            // the no-op SELECT 1 in the session variable @sql, and run it as a prepared statement.
            // Such a string holds several statements and a user variable, so the connection must
            // accept both in one command. The settings row Id 1 is inserted through SELECT with
            // WHERE NOT EXISTS, which inserts nothing when the row is already there.
            return new[]
            {
                @"CREATE TABLE IF NOT EXISTS `Einstellungen`
(
    `Id` INT NOT NULL PRIMARY KEY,
    `MonatsStunden` DECIMAL(5,2) NOT NULL DEFAULT 120,
    `TagesStunden` DECIMAL(4,2) NOT NULL DEFAULT 6,
    `JahresUrlaub` INT NOT NULL DEFAULT 30,
    `MariaeHimmelfahrtAktiv` TINYINT(1) NOT NULL DEFAULT 0,
    `ArbeitszeitZukunftEinbuchungErlaubt` TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                @"CREATE TABLE IF NOT EXISTS `Mitarbeiter`
(
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(120) NOT NULL,
    `Einsatzort` VARCHAR(120) NULL,
    `MonatsStunden` DECIMAL(5,2) NOT NULL DEFAULT 120,
    `TagesStunden` DECIMAL(4,2) NOT NULL DEFAULT 6,
    `JahresUrlaub` INT NOT NULL DEFAULT 30,
    `MariaeHimmelfahrtAktiv` TINYINT(1) NOT NULL DEFAULT 0,
    `Aktiv` TINYINT(1) NOT NULL DEFAULT 1,
    `PrimaerHomeoffice` TINYINT(1) NOT NULL DEFAULT 0,
    `ArbeitszeitpruefungAktiv` TINYINT(1) NOT NULL DEFAULT 1,
    `ErstelltAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `PasswortHash` VARCHAR(400) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                @"CREATE TABLE IF NOT EXISTS `Zeiteintraege`
(
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `MitarbeiterId` INT NOT NULL,
    `Datum` DATE NOT NULL,
    `Beginn` TIME NULL,
    `Ende` TIME NULL,
    `PauseMinuten` INT NOT NULL DEFAULT 0,
    `EffektivStunden` DECIMAL(5,2) NOT NULL DEFAULT 0,
    `Typ` VARCHAR(20) NOT NULL DEFAULT 'Arbeit',
    `Arbeitsort` INT NOT NULL DEFAULT 0,
    `Notiz` VARCHAR(500) NULL,
    `ErstelltAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CONSTRAINT `FK_Zeiteintraege_Mitarbeiter`
        FOREIGN KEY (`MitarbeiterId`) REFERENCES `Mitarbeiter`(`Id`)
        ON UPDATE RESTRICT
        ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                @"CREATE TABLE IF NOT EXISTS `AuditProtokoll`
(
    `Id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `Zeitpunkt` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `BenutzerMitarbeiterId` INT NULL,
    `BenutzerName` VARCHAR(160) NULL,
    `BetroffenerMitarbeiterId` INT NULL,
    `BetroffenerMitarbeiterName` VARCHAR(160) NULL,
    `Aktion` VARCHAR(80) NOT NULL,
    `Entitaet` VARCHAR(80) NOT NULL,
    `EntitaetId` INT NULL,
    `Datum` DATE NULL,
    `AlterWert` TEXT NULL,
    `NeuerWert` TEXT NULL,
    `Begruendung` VARCHAR(1000) NULL,
    `RegelCodes` VARCHAR(500) NULL,
    INDEX `IX_AuditProtokoll_Zeitpunkt` (`Zeitpunkt`),
    INDEX `IX_AuditProtokoll_Betroffener` (`BetroffenerMitarbeiterId`, `Zeitpunkt`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Zeiteintraege'
          AND COLUMN_NAME = 'Arbeitsort'
    ),
    'SELECT 1',
    'ALTER TABLE `Zeiteintraege` ADD COLUMN `Arbeitsort` INT NOT NULL DEFAULT 0'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Zeiteintraege'
          AND COLUMN_NAME = 'ProjektId'
    ),
    'SELECT 1',
    'ALTER TABLE `Zeiteintraege` ADD COLUMN `ProjektId` INT NULL'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Einstellungen'
          AND COLUMN_NAME = 'ProjektarbeitModulFreigeschaltet'
    ),
    'SELECT 1',
    'ALTER TABLE `Einstellungen` ADD COLUMN `ProjektarbeitModulFreigeschaltet` TINYINT(1) NOT NULL DEFAULT 0'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"CREATE TABLE IF NOT EXISTS `Projekte`
(
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(160) NOT NULL,
    `Beschreibung` VARCHAR(1000) NULL,
    `Planstunden` DECIMAL(10,2) NOT NULL DEFAULT 0,
    `Beginn` DATE NOT NULL,
    `Ende` DATE NULL,
    `BenoetigteMitarbeiter` INT NOT NULL DEFAULT 0,
    `ArbeitsortErlaubt` INT NOT NULL DEFAULT 2,
    `Aktiv` TINYINT(1) NOT NULL DEFAULT 1,
    `ErstelltAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `AktualisiertAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Projekte'
          AND COLUMN_NAME = 'ArbeitsortErlaubt'
    ),
    'SELECT 1',
    'ALTER TABLE `Projekte` ADD COLUMN `ArbeitsortErlaubt` INT NOT NULL DEFAULT 2'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.STATISTICS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Zeiteintraege'
          AND INDEX_NAME = 'IX_Zeiteintraege_ProjektId'
    ),
    'SELECT 1',
    'CREATE INDEX `IX_Zeiteintraege_ProjektId` ON `Zeiteintraege` (`ProjektId`)'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Mitarbeiter'
          AND COLUMN_NAME = 'PrimaerHomeoffice'
    ),
    'SELECT 1',
    'ALTER TABLE `Mitarbeiter` ADD COLUMN `PrimaerHomeoffice` TINYINT(1) NOT NULL DEFAULT 0'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"SET @sql := (SELECT IF(
    EXISTS(
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND TABLE_NAME = 'Mitarbeiter'
          AND COLUMN_NAME = 'ArbeitszeitpruefungAktiv'
    ),
    'SELECT 1',
    'ALTER TABLE `Mitarbeiter` ADD COLUMN `ArbeitszeitpruefungAktiv` TINYINT(1) NOT NULL DEFAULT 1'
));
PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;",
                @"INSERT INTO `Einstellungen` (`Id`, `MonatsStunden`, `TagesStunden`, `JahresUrlaub`, `MariaeHimmelfahrtAktiv`)
SELECT 1, 120, 6, 30, 0
WHERE NOT EXISTS (SELECT 1 FROM `Einstellungen` WHERE `Id` = 1);",
                @"CREATE TABLE IF NOT EXISTS `MitarbeiterFingerprints`
(
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `MitarbeiterId` INT NOT NULL,
    `Slot` INT NOT NULL,
    `FingerName` VARCHAR(80) NULL,
    `ScannerProvider` VARCHAR(80) NOT NULL DEFAULT 'SecuGenHamsterPro20',
    `TemplateFormat` VARCHAR(40) NOT NULL DEFAULT 'SG400',
    `TemplateData` LONGBLOB NOT NULL,
    `TemplateHash` VARCHAR(128) NULL,
    `Quality` INT NOT NULL DEFAULT 0,
    `ErstelltAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `AktualisiertAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY `UX_MitarbeiterFingerprints_Mitarbeiter_Slot` (`MitarbeiterId`, `Slot`),
    KEY `IX_MitarbeiterFingerprints_Mitarbeiter` (`MitarbeiterId`),
    CONSTRAINT `FK_MitarbeiterFingerprints_Mitarbeiter`
        FOREIGN KEY (`MitarbeiterId`) REFERENCES `Mitarbeiter`(`Id`)
        ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                @"CREATE TABLE IF NOT EXISTS `ProgrammSitzungen`
(
    `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `MitarbeiterId` INT NULL,
    `Benutzername` VARCHAR(120) NOT NULL,
    `Rechnername` VARCHAR(120) NOT NULL,
    `Programmversion` VARCHAR(40) NOT NULL,
    `GestartetAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `LetzteAktivitaetAm` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;"
            };
        }

        /// <summary>
        /// Makes text usable inside a single-quoted T-SQL literal by doubling each quote, so O'Neil
        /// becomes O''Neil; null is treated as empty text. Used for the DB_ID name and for the
        /// logical file name and path.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
            => (value ?? string.Empty).Replace("'", "''");

        /// <summary>
        /// Doubles each closing bracket for use inside [ ], so a]b becomes a]]b; an opening bracket
        /// needs no change there. Null is treated as empty text.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
            => (value ?? string.Empty).Replace("]", "]]");

        /// <summary>
        /// Doubles each backtick for use inside MySQL backtick quoting, so a`b becomes a``b; null
        /// is treated as empty text.
        /// </summary>
        private static string EscapeMySqlIdentifier(string value)
            => (value ?? string.Empty).Replace("`", "``");
    }
}
