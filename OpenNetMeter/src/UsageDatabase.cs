/*
 * Static helpers for the SQLite store of daily usage. AddUsage applies the schema on every call,
 * so a missing file is created. DeleteBefore and ReadAdapterNames return early when the file does
 * not exist. Adapter, process and day values are kept in their own tables and turned into ids with
 * an insert-or-ignore followed by a select, inside the same transaction as the byte updates.
 * Execute, Scalar and Command wrap parameterised commands on a connection each public method opens
 * and disposes itself.
 */
using Microsoft.Data.Sqlite;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;

namespace OpenNetMeter;

/// <summary>
/// The SQLite store of daily usage: one ProcessDate row per process, adapter and day, with the
/// names and days kept in their own tables.
/// </summary>
internal static class UsageDatabase
{
    private const string FileName = "usage.db";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the schema on an existing database changes
    /// nothing. The UNIQUE constraints make insert-or-ignore plus select yield one id per name or
    /// day. The ProcessDate primary key is the conflict target of the upsert in AddUsage.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS Adapter (ID INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS Process (ID INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS Date (ID INTEGER PRIMARY KEY, Year INTEGER NOT NULL, Month INTEGER NOT NULL, Day INTEGER NOT NULL, UNIQUE (Year, Month, Day));
        CREATE TABLE IF NOT EXISTS ProcessDate (
            ProcessID INTEGER NOT NULL REFERENCES Process (ID),
            AdapterID INTEGER NOT NULL REFERENCES Adapter (ID),
            DateID INTEGER NOT NULL REFERENCES Date (ID),
            DataReceived INTEGER NOT NULL DEFAULT 0,
            DataSent INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (ProcessID, AdapterID, DateID));
        """;

    public static string ResolveDatabasePath() => Path.Combine(Global.GetFilePath(), FileName);

    /// <summary>
    /// Returns the connection unopened; the caller opens and disposes it.
    /// </summary>
    public static SqliteConnection OpenReadOnlyConnection(string path)
        => new(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());

    /// <summary>
    /// Packs a date as yyyymmdd, for example 2026-03-10 → 20260310. Month and day are below 100, so
    /// numeric order matches date order. DeleteBefore's SQL builds the same number from the Date
    /// columns.
    /// </summary>
    public static int ToDateInt(DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;

    public static void EnsureCreated(string path)
    {
        using var connection = OpenReadWrite(path);
        Execute(connection, null, SchemaSql);
    }

    /// <summary>
    /// Adds each process's bytes to its row for the day and adapter, creating the rows it lacks,
    /// all in one transaction.
    /// </summary>
    public static void AddUsage(string path, DateTime date, string adapter, IEnumerable<ProcessTraffic> usage)
    {
        using var connection = OpenReadWrite(path);
        // The schema is applied before the transaction starts, so it does not depend on the upsert
        // batch committing.
        Execute(connection, null, SchemaSql);
        // All the id lookups and byte updates share one transaction. If any step throws, the
        // transaction is disposed without Commit and nothing from this batch is kept.
        using var transaction = connection.BeginTransaction();
        var adapterId = GetOrAddId(connection, transaction, "Adapter", adapter);
        // The insert is ignored when the day already exists, so the select that follows always
        // finds exactly one id.
        Execute(connection, transaction, "INSERT OR IGNORE INTO Date (Year, Month, Day) VALUES (@Year, @Month, @Day)",
            ("@Year", date.Year), ("@Month", date.Month), ("@Day", date.Day));
        var dateId = Scalar(connection, transaction, "SELECT ID FROM Date WHERE Year = @Year AND Month = @Month AND Day = @Day",
            ("@Year", date.Year), ("@Month", date.Month), ("@Day", date.Day));

        foreach (var traffic in usage)
        {
            var processId = GetOrAddId(connection, transaction, "Process", traffic.Name);
            // When the row for this process, adapter and day already exists, the new bytes are
            // added to it. "excluded" is the row that was proposed, so a stored 100 plus an
            // incoming 50 becomes 150.
            Execute(connection, transaction, """
                INSERT INTO ProcessDate (ProcessID, AdapterID, DateID, DataReceived, DataSent)
                VALUES (@ProcessID, @AdapterID, @DateID, @Received, @Sent)
                ON CONFLICT (ProcessID, AdapterID, DateID) DO UPDATE SET
                    DataReceived = DataReceived + excluded.DataReceived,
                    DataSent = DataSent + excluded.DataSent
                """,
                ("@ProcessID", processId), ("@AdapterID", adapterId), ("@DateID", dateId),
                ("@Received", traffic.Received), ("@Sent", traffic.Sent));
        }

        transaction.Commit();
    }

    /// <summary>
    /// Drops every day before the cutoff day; the cutoff day itself stays.
    /// </summary>
    public static void DeleteBefore(string path, DateTime cutoff)
    {
        // A missing file has nothing to delete, and returning here keeps it from being created.
        if (!File.Exists(path))
            return;

        using var connection = OpenReadWrite(path);
        using var transaction = connection.BeginTransaction();
        // Builds the same yyyymmdd number as ToDateInt and uses a strict <, so the cutoff day is
        // kept.
        const string olderDays = "SELECT ID FROM Date WHERE (Year * 10000 + Month * 100 + Day) < @Cutoff";
        // Usage rows go first, while the old Date rows still exist for the subquery to find.
        // Deleting the Date rows first would leave that subquery empty and the usage rows behind.
        Execute(connection, transaction, $"DELETE FROM ProcessDate WHERE DateID IN ({olderDays})", ("@Cutoff", ToDateInt(cutoff)));
        Execute(connection, transaction, $"DELETE FROM Date WHERE ID IN ({olderDays})", ("@Cutoff", ToDateInt(cutoff)));
        transaction.Commit();
    }

    public static List<string> ReadAdapterNames(string path)
    {
        var names = new List<string>();
        if (!File.Exists(path))
            return names;

        using var connection = OpenReadOnlyConnection(path);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Only adapters with at least one usage row are listed, so an adapter whose days were all
        // deleted drops out. Names are sorted.
        cmd.CommandText = "SELECT Name FROM Adapter WHERE ID IN (SELECT AdapterID FROM ProcessDate) ORDER BY Name";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            names.Add(reader.GetString(0));
        return names;
    }

    private static SqliteConnection OpenReadWrite(string path)
    {
        // ReadWriteCreate creates the file when it is missing; the caller disposes the open
        // connection.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The table name is placed into the SQL text. Both Adapter and Process have a unique Name
    /// column, which makes the select return a single id.
    /// </summary>
    private static long GetOrAddId(SqliteConnection connection, SqliteTransaction transaction, string table, string name)
    {
        Execute(connection, transaction, $"INSERT OR IGNORE INTO {table} (Name) VALUES (@Name)", ("@Name", name));
        return Scalar(connection, transaction, $"SELECT ID FROM {table} WHERE Name = @Name", ("@Name", name));
    }

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, (string Name, object Value)[] parameters)
    {
        var cmd = connection.CreateCommand();
        // A null transaction is used for the schema statements, which run outside any transaction.
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = Command(connection, transaction, sql, parameters);
        cmd.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = Command(connection, transaction, sql, parameters);
        // SQLite returns integer ids as 64-bit values, and the lookups run right after an
        // insert-or-ignore of the same key, so a row is there to read.
        return (long)cmd.ExecuteScalar()!;
    }
}
