using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace JalroRix.Engine;

/// <summary>
/// Opens the game's SQLite 3 databases, including password-protected ones
/// written with the legacy RC4 cipher.
/// </summary>
public sealed class DatabaseConnection : SqliteConnection
{
    /// <summary>
    /// Set on the first encrypted open; it keeps the connection string as the caller gave it so the
    /// per-attempt URI can be undone.
    /// </summary>
    private string? _plainConnectionString;

    public DatabaseConnection(string connectionString) : base(Normalize(connectionString)) { }

    /// <summary>
    /// Opens the connection. A file without a password opens directly; a
    /// password-protected file is tried with the legacy RC4 cipher at each
    /// page size in turn. A wrong key moves on to the next page size, any
    /// other failure is rethrown. A rejected attempt is closed before the
    /// next is tried.
    /// </summary>
    public override void Open()
    {
        // A second Open after Close starts from the saved string, not a candidate left over from
        // an earlier attempt.
        var builder = new SqliteConnectionStringBuilder(_plainConnectionString ?? ConnectionString);
        if (string.IsNullOrEmpty(builder.Password))
        {
            base.Open();
            return;
        }

        _plainConnectionString = builder.ConnectionString;
        SqliteException? lastFailure = null;
        // Page sizes are tried in this order; with eight candidates a wrong password costs eight
        // opens before it fails.
        var pageSizes = new[] { 1024, 4096, 512, 2048, 8192, 16384, 32768, 65536 };
        foreach (var pageSize in pageSizes)
        {
            var candidate = new SqliteConnectionStringBuilder(builder.ConnectionString)
            {
                DataSource = $"{new Uri(Path.GetFullPath(builder.DataSource)).AbsoluteUri}" +
                             $"?cipher=rc4&legacy_page_size={pageSize}",
            };
            ConnectionString = candidate.ConnectionString;
            try
            {
                base.Open();
                // SQLite opens lazily: a wrong session key only fails on first
                // use. Probe it here, while this candidate can still be
                // abandoned for the next page size.
                using var probe = CreateCommand();
                probe.CommandText = "PRAGMA schema_version";
                probe.ExecuteScalar();
                return;
            }
            catch (SqliteException failure) when (failure.SqliteErrorCode == 26)
            {
                // The first rejection is kept and rethrown if every page size fails.
                lastFailure ??= failure;
                Close();
            }
            catch (Exception)
            {
                Close();
                // On any other error the caller's string is restored before rethrowing, so later
                // use never sees a candidate URI.
                ConnectionString = builder.ConnectionString;
                throw;
            }
        }

        ConnectionString = builder.ConnectionString;
        if (lastFailure is not null)
            throw lastFailure;
        throw new InvalidDataException("The encrypted game database could not be opened.");
    }

    public override void Close()
    {
        base.Close();
        // A closed connection always reports the plain string, not the last candidate.
        if (_plainConnectionString is not null)
            ConnectionString = _plainConnectionString;
    }

    private static string Normalize(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // A Version key other than 3 is refused; the key is removed either way because
        // SqliteConnectionStringBuilder does not accept it.
        if (builder.TryGetValue("Version", out var version) && Convert.ToInt32(version) != 3)
            throw new ArgumentException("Only SQLite version 3 database files are supported.");
        builder.Remove("Version");

        var sqliteBuilder = new SqliteConnectionStringBuilder(builder.ConnectionString);

        // Pooling is off unless the caller asks for it; an explicit caller
        // choice is preserved.
        if (!builder.ContainsKey("Pooling"))
            sqliteBuilder.Pooling = false;

        return sqliteBuilder.ConnectionString;
    }
}
