/*
 * Integration tests that drive DBMA's static and instance calls, DBMA_RO and the bulk providers
 * against live MySQL and PostgreSQL servers, whose connection strings come from environment
 * variables through Servers. xUnit builds a new DatabaseTests for each test, and its constructor
 * creates the schema once per process, then empties both Person tables, so every test starts from
 * empty tables. Calls return ErrorOr values: Servers.Ok unwraps them or turns the first error into
 * a test failure. Bulk tests build BulkPerson rows, write them through the bulk APIs and compare
 * the stored rows with ReadBack and AssertSame. A test that changes DBMA's default connection
 * string puts MySQL back in a finally block.
 */
using System.Data;
using ErrorOr;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using RALDAZA.Core;
using RALDAZA.DBM;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace RALDAZA.Tests;

/// <summary>
/// Row type for the bulk tests whose property names match the Person columns created in the
/// constructor on both servers, so one list can be written to either server and read back into the
/// same type; Ratio is nullable to carry NULLs and Photo carries binary data.
/// </summary>
public class BulkPerson
{
    public int Id { get; set; }
    public string Name { get; set; }
    public decimal Score { get; set; }
    public bool Active { get; set; }
    public DateTime Born { get; set; }
    public Guid Code { get; set; }
    public double? Ratio { get; set; }
    public byte[] Photo { get; set; }
}

/// <summary>Connection strings that run.sh exports for the servers it starts.</summary>
public static class Servers
{
    /// <summary>
    /// Throws on first read when the variable is unset, so a test that reaches a server stops with
    /// this message instead of connecting with an empty string.
    /// </summary>
    public static string MySql => Environment.GetEnvironmentVariable("RALDAZA_MYSQL") ?? throw new InvalidOperationException("RALDAZA_MYSQL is not set: run the tests with bash run.sh test");
    public static string PostgreSql => Environment.GetEnvironmentVariable("RALDAZA_POSTGRESQL") ?? throw new InvalidOperationException("RALDAZA_POSTGRESQL is not set: run the tests with bash run.sh test");
    /// <summary>
    /// On success returns the value; on error throws an xUnit failure whose message is the first
    /// error's Code and Description, so only the first of several errors shows in the test output.
    /// </summary>
    public static T Ok<T>(this ErrorOr<T> result) => result.IsError ? throw new Xunit.Sdk.XunitException(result.FirstError.Code + ": " + result.FirstError.Description) : result.Value;
}

/// <summary>
/// Serilog sink that keeps each event's rendered message, with its properties filled in, in an
/// in-memory list for later assertions.
/// </summary>
public class ListSink : ILogEventSink
{
    public readonly List<string> Messages = new();
    public void Emit(LogEvent logEvent) => Messages.Add(logEvent.RenderMessage());
}

public class DatabaseTests
{
    /// <summary>
    /// Static, so it outlives the per-test instances and the DROP/CREATE batch runs once per
    /// process instead of before every test.
    /// </summary>
    static bool created;
    /// <summary>
    /// Run in order on the default MySQL connection: the drops come first so a rerun replaces old
    /// tables and procedures. The procedures name their parameters with a leading p, while the
    /// tests pass Id, Name, MinId and Total, and sp_Person_AddOut's output is NewCount with no
    /// prefix. Born is DATETIME(6) so microseconds survive a round trip, and sp_Person_Pages
    /// returns two result sets before setting its output.
    /// </summary>
    static readonly string[] Schema =
    {
        "DROP TABLE IF EXISTS Person, Tagged",
        "DROP PROCEDURE IF EXISTS sp_Person_Add", "DROP PROCEDURE IF EXISTS sp_Person_AddOut", "DROP PROCEDURE IF EXISTS sp_Person_Get",
        "DROP PROCEDURE IF EXISTS sp_Person_List", "DROP PROCEDURE IF EXISTS sp_Person_Find", "DROP PROCEDURE IF EXISTS sp_Person_Count", "DROP PROCEDURE IF EXISTS sp_Person_Pages",
        "CREATE TABLE Person (Id INT PRIMARY KEY, Name VARCHAR(100), Score DECIMAL(10,2), Active BOOLEAN, Born DATETIME(6), Code CHAR(36), Ratio DOUBLE, Photo BLOB)",
        "CREATE TABLE Tagged (Id INT PRIMARY KEY, GuidText VARCHAR(40), Code CHAR(36))",
        "CREATE PROCEDURE sp_Person_Add(IN pId INT, IN pName VARCHAR(100)) INSERT INTO Person (Id, Name) VALUES (pId, pName)",
        "CREATE PROCEDURE sp_Person_AddOut(IN pId INT, IN pName VARCHAR(100), OUT NewCount INT) BEGIN INSERT INTO Person (Id, Name) VALUES (pId, pName); SET NewCount = (SELECT COUNT(*) FROM Person); END",
        "CREATE PROCEDURE sp_Person_Get(IN pId INT) SELECT Id, Name FROM Person WHERE Id = pId",
        "CREATE PROCEDURE sp_Person_List(IN pMinId INT, OUT pTotal INT) BEGIN SELECT Id, Name FROM Person WHERE Id >= pMinId ORDER BY Id; SET pTotal = (SELECT COUNT(*) FROM Person); END",
        "CREATE PROCEDURE sp_Person_Find(IN pMinId INT) SELECT Id, Name FROM Person WHERE Id >= pMinId ORDER BY Id",
        "CREATE PROCEDURE sp_Person_Count() SELECT COUNT(*) FROM Person",
        "CREATE PROCEDURE sp_Person_Pages(IN pMinId INT, OUT pTotal INT) BEGIN SELECT Id, Name FROM Person WHERE Id >= pMinId; SELECT 1; SET pTotal = (SELECT COUNT(*) FROM Person); END",
    };

    public DatabaseTests()
    {
        DBMA._connectionString = Servers.MySql;
        // Both statics are reset before every test because some tests change them; the default
        // string goes back to MySQL and the replica string is cleared.
        DBMA_RO.ConnectionString = null;
        if (!created)
        {
            // A constructor cannot await, so each statement blocks, and Ok throws on an error
            // result, so a broken schema stops the test at construction.
            foreach (var sql in Schema)
                DBMA.ExecRawAsync(sql).GetAwaiter().GetResult().Ok();
            // The PostgreSQL table has an unquoted lowercase name but quoted mixed-case columns,
            // so every query against it must quote column names, as Q and ReadBack do.
            DBMA.ExecRawAsync(Servers.PostgreSql, "DROP TABLE IF EXISTS person").GetAwaiter().GetResult().Ok();
            DBMA.ExecRawAsync(Servers.PostgreSql,
                "CREATE TABLE person (\"Id\" INT PRIMARY KEY, \"Name\" VARCHAR(100), \"Score\" NUMERIC(10,2), \"Active\" BOOLEAN, \"Born\" TIMESTAMP, \"Code\" UUID, \"Ratio\" DOUBLE PRECISION, \"Photo\" BYTEA)").GetAwaiter().GetResult().Ok();
            // Set only after every statement has succeeded, so an exception part way through
            // leaves it false and the next test builds the schema again.
            created = true;
        }
        // Clears Person on both servers before each test; Tagged is not cleared here, so its test
        // deletes its own rows.
        DBMA.ExecRawAsync("DELETE FROM Person").GetAwaiter().GetResult().Ok();
        DBMA.ExecRawAsync(Servers.PostgreSql, "DELETE FROM person").GetAwaiter().GetResult().Ok();
    }

    /// <summary>
    /// Any value other than "mysql" selects PostgreSQL, whose table name is lowercase.
    /// </summary>
    static (string Cs, string Table) On(string server) => server == "mysql" ? (Servers.MySql, "Person") : (Servers.PostgreSql, "person");

    /// <summary>
    /// Always uses the default connection string, outside any transaction, so it counts only
    /// committed rows; COUNT(*) comes back as long on MySQL and is narrowed to int. The where text
    /// is pasted into the SQL, so callers pass fixed literals only.
    /// </summary>
    static async Task<int> Count(string where = "1=1") => (int)(await DBMA.ExecRawScalarAsync<long>($"SELECT COUNT(*) FROM Person WHERE {where}")).Ok();

    [Fact]
    public void GetDbConnection_PicksTheProviderByTag()
    {
        // With no tag the string goes to SQL Server. Tags are matched without regard to case, as
        // "[mysql]" shows, and are stripped before the provider parses the rest, which is why the
        // PostgreSQL connection reports Database "y".
        Assert.IsType<SqlConnection>(DBMA.GetDbConnection("Server=x;Database=y"));
        Assert.IsType<SqlConnection>(DBMA.GetDbConnection("[SQL]Server=x;Database=y"));
        Assert.IsType<OracleConnection>(DBMA.GetDbConnection("[ORACLE]Data Source=x"));
        Assert.IsType<MySqlConnection>(DBMA.GetDbConnection("[mysql]Server=x"));
        var pg = DBMA.GetDbConnection("[POSTGRESQL]Host=x;Database=y");
        Assert.IsType<NpgsqlConnection>(pg);
        Assert.Equal("y", pg.Database);
        // A whitespace-only string throws instead of falling through to the untagged SQL Server
        // case.
        Assert.Throws<InvalidOperationException>(() => DBMA.GetDbConnection(" "));
    }

    [Fact]
    public async Task StoredProcedures_ThroughEachWayIn()
    {
        (await DBMA.ExecStoreAsync("sp_Person_Add", new { Id = 1, Name = "An" })).Ok();
        (await DBMA.ExecStoreAsync(Servers.MySql, "sp_Person_Add", new { Id = 2, Name = "Bình" })).Ok();
        // A connection supplied by the caller is opened by the call and left open afterwards, as
        // the state assertion below shows, and it is reused by the later calls.
        using var connection = DBMA.GetDbConnection(Servers.MySql);
        (await DBMA.ExecStoreAsync(connection, "sp_Person_Add", new { Id = 3, Name = "Chi" })).Ok();
        Assert.Equal(ConnectionState.Open, connection.State);

        // The output is the row count after the insert: rows 1 to 3 already exist, so the three
        // calls return 4, 5 and 6.
        Assert.Equal(4, (await DBMA.ExecStoreAsync<long>("sp_Person_AddOut", "NewCount", new { Id = 4, Name = "Dũng" })).Ok());
        Assert.Equal(5, (await DBMA.ExecStoreAsync<long>(Servers.MySql, "sp_Person_AddOut", "NewCount", new { Id = 5, Name = "E" })).Ok());
        Assert.Equal(6, (await DBMA.ExecStoreAsync<long>(connection, "sp_Person_AddOut", "NewCount", new { Id = 6, Name = "G" })).Ok());

        Assert.Equal(6L, (await DBMA.ExecStoreScalarAsync<long>("sp_Person_Count")).Ok());
        Assert.Equal(6L, (await DBMA.ExecStoreScalarAsync<long>(Servers.MySql, "sp_Person_Count")).Ok());
        Assert.Equal(6L, (await DBMA.ExecStoreScalarAsync<long>(connection, "sp_Person_Count")).Ok());

        // Reading back a non-ASCII name shows that Unicode text survives the parameter and the
        // DataTable.
        var table = (await DBMA.ExecStoreDataTableAsync("sp_Person_Get", new { Id = 2 })).Ok();
        Assert.Equal("Bình", table.Rows[0]["Name"]);
        Assert.Single((await DBMA.ExecStoreDataTableAsync(Servers.MySql, "sp_Person_Get", new { Id = 3 })).Ok().Rows);
        // The tuple holds the rows and the output value: MinId 5 selects Ids 5 and 6, so there are
        // 2 rows, while the total counts all 6.
        var (rows, total) = (await DBMA.ExecStoreDataTableAsync<long>(connection, "sp_Person_List", "Total", new { MinId = 5 })).Ok();
        Assert.Equal(2, rows.Rows.Count);
        Assert.Equal(6, total);
        Assert.Equal(6, (await DBMA.ExecStoreDataTableAsync<long>("sp_Person_List", "Total", new { MinId = 5 })).Ok().Out);
        // Two result sets on the caller's connection: the output is read and the connection stays usable.
        var (page, pageTotal) = (await DBMA.ExecStoreDataTableAsync<long>(connection, "sp_Person_Pages", "Total", new { MinId = 5 })).Ok();
        // The second result set (SELECT 1) is skipped, and the output is still read after both
        // result sets.
        Assert.Equal((2, 6L), (page.Rows.Count, pageTotal));

        var list = (await DBMA.GetListAsync<Sample>("sp_Person_Find", new { MinId = 4 })).Ok();
        Assert.Equal(new[] { 4, 5, 6 }, list.Select(p => p.Id));
        Assert.Equal(3, (await DBMA.GetListAsync<Sample>(connection, "sp_Person_Find", new { MinId = 4 })).Ok().Count);
        // MinId 6 leaves only the row with Id 6 in the list, while the output still counts all 6
        // rows.
        var (some, count) = (await DBMA.GetListAsync<Sample, long>(Servers.MySql, "sp_Person_List", "Total", new { MinId = 6 })).Ok();
        Assert.Equal("G", some.Single().Name);
        Assert.Equal(6, count);

        Assert.Equal("Chi", (await DBMA.GetOneAsync<Sample>("sp_Person_Get", new { Id = 3 })).Ok().Name);
        Assert.Equal("Chi", (await DBMA.GetOneAsync<Sample>(connection, "sp_Person_Get", new { Id = 3 })).Ok().Name);
        // A procedure that returns no row gives a successful null, not an error.
        Assert.Null((await DBMA.GetOneAsync<Sample>(Servers.MySql, "sp_Person_Get", new { Id = 99 })).Ok());
        // Only the first row is returned (Id 2, the lowest at MinId 2), together with the output
        // total of 6.
        var (first, all) = (await DBMA.GetOneAsync<Sample, long>("sp_Person_List", "Total", new { MinId = 2 })).Ok();
        Assert.Equal(2, first.Id);
        Assert.Equal(6, all);
    }

    [Fact]
    public async Task StoredProcedures_ErrorsComeBackAsValues_SyncWrappersAsText()
    {
        var missing = await DBMA.ExecStoreAsync("sp_NoSuchProcedure", new { Id = 1 });
        Assert.True(missing.IsError);
        // A store error's code is "ExecStoreAsync Failure:" followed directly by the procedure
        // name.
        Assert.Equal("ExecStoreAsync Failure:sp_NoSuchProcedure", missing.FirstError.Code);
        Assert.True((await DBMA.GetListAsync<Sample>("sp_NoSuchProcedure")).IsError);
        // An output name the procedure does not declare comes back as an error value.
        Assert.True((await DBMA.ExecStoreAsync<long>("sp_Person_AddOut", "WrongName", new { Id = 1, Name = "x" })).IsError);

        // The sync wrappers return "" on success and error text otherwise, which here contains the
        // procedure name.
        Assert.Equal("", DBMA.ExecStore("sp_Person_Add", new { Id = 7, Name = "Sync" }));
        Assert.Contains("sp_NoSuchProcedure", DBMA.ExecStore("sp_NoSuchProcedure", new { Id = 1 }));
        // The out string holds the first column of the first row: one row exists after the insert
        // of Id 7, so it is "1".
        Assert.Equal("", DBMA.ExecStore("sp_Person_Count", out string countText));
        Assert.Equal("1", countText);
        // sp_Person_Get returns Id before Name, so the out string is "7", not the name.
        Assert.Equal("", DBMA.ExecStore("sp_Person_Get", new { Id = 7 }, out string name));
        Assert.Equal("7", name);
        Assert.Equal("", DBMA.ExecStore("sp_Person_Get", new { Id = 7 }, out DataTable dt));
        Assert.Equal("Sync", dt.Rows[0]["Name"]);
        Assert.Equal("", DBMA.GetList("sp_Person_Find", new { MinId = 0 }, out List<Sample> list));
        Assert.Single(list);
        Assert.Equal("", DBMA.GetOne("sp_Person_Get", new { Id = 7 }, out Sample one));
        Assert.Equal("Sync", one.Name);
        // On error the out object stays null, while the DataTable overload below gives an empty
        // table instead.
        Assert.NotEqual("", DBMA.GetOne("sp_NoSuchProcedure", out Sample none));
        Assert.Null(none);
        Assert.NotEqual("", DBMA.ExecStore("sp_NoSuchProcedure", new { }, out DataTable empty));
        Assert.Equal(0, empty.Rows.Count);
    }

    /// <summary>A UI thread's context: what is posted to it waits for that thread, which is blocked in the call.</summary>
    class BlockedThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Drops every posted callback, so any continuation captured to this context never runs; a
        /// sync wrapper that resumed on the caller's context would hang here forever.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { }
    }

    [Fact]
    public void SyncCalls_DoNotDeadlockOnABlockedThreadsContext()
    {
        // The three results are written by the worker thread and read only after Join succeeds.
        string added = null, list = null, logId = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
            added = DBMA.ExecStore("sp_Person_Add", new { Id = 1, Name = "An" });
            list = DBMA.GetList("sp_Person_Find", new { MinId = 0 }, out List<Sample> _);
            logId = Log.WriteErrorLog("from a UI thread");
        }) { IsBackground = true };
        thread.Start();
        // The 30-second bound turns a deadlock into a failed assertion instead of a hung test run.
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "the sync calls deadlocked");
        Assert.Equal(("", ""), (added, list));
        // The only check on the log write is that its return value is not "0".
        Assert.NotEqual("0", logId);
    }

    [Theory]
    [InlineData("mysql")]
    [InlineData("postgresql")]
    public async Task RawSql_WithParameters(string server)
    {
        var (cs, table) = On(server);
        // Quotes identifiers only for PostgreSQL, whose columns were created quoted and
        // mixed-case; MySQL takes them bare.
        string Q(string c) => server == "mysql" ? c : "\"" + c + "\"";

        (await DBMA.ExecRawAsync(cs, $"INSERT INTO {table} ({Q("Id")}, {Q("Name")}) VALUES (@Id, @Name)", new { Id = 1, Name = "O'Neil" })).Ok();
        using var connection = DBMA.GetDbConnection(cs);
        (await DBMA.ExecRawAsync(connection, $"INSERT INTO {table} ({Q("Id")}, {Q("Name")}) VALUES (@Id, @Name)", new { Id = 2, Name = "Bình" })).Ok();

        // The parameters are named with @ on both providers, and ORDER BY Id keeps insert order
        // for the list assertions.
        var select = $"SELECT {Q("Id")}, {Q("Name")} FROM {table} WHERE {Q("Id")} >= @MinId ORDER BY {Q("Id")}";
        Assert.Equal(2, (await DBMA.ExecRawDataTableAsync(cs, select, new { MinId = 1 })).Ok().Rows.Count);
        Assert.Equal("Bình", (await DBMA.ExecRawDataTableAsync(connection, select, new { MinId = 2 })).Ok().Rows[0][1]);
        Assert.Equal(new[] { "O'Neil", "Bình" }, (await DBMA.ExecRawListAsync<Sample>(cs, select, new { MinId = 0 })).Ok().Select(p => p.Name));
        Assert.Equal(2, (await DBMA.ExecRawListAsync<Sample>(connection, select, new { MinId = 0 })).Ok().Count);
        Assert.Equal("Bình", (await DBMA.ExecRawOneAsync<Sample>(cs, select, new { MinId = 2 })).Ok().Name);
        // MinId 3 matches no row, so ExecRawOneAsync returns a successful null.
        Assert.Null((await DBMA.ExecRawOneAsync<Sample>(connection, select, new { MinId = 3 })).Ok());
        Assert.Equal("O'Neil", (await DBMA.ExecRawScalarAsync<string>(cs, $"SELECT {Q("Name")} FROM {table} WHERE {Q("Id")} = @Id", new { Id = 1 })).Ok());
        // COUNT(*) is read as long on both servers: two rows were inserted.
        Assert.Equal(2L, (await DBMA.ExecRawScalarAsync<long>(connection, $"SELECT COUNT(*) FROM {table}")).Ok());

        var bad = await DBMA.ExecRawAsync(cs, "SELECT * FROM NoSuchTable");
        // A raw error's code is "ExecRawAsync Failure: " followed by the SQL text, with a space
        // after the colon, unlike the store code.
        Assert.Equal("ExecRawAsync Failure: SELECT * FROM NoSuchTable", bad.FirstError.Code);
    }

    [Fact]
    public async Task RawSql_ByTheDefaultConnectionString()
    {
        (await DBMA.ExecRawAsync("INSERT INTO Person (Id, Name) VALUES (@Id, @Name)", new { Id = 1, Name = "An" })).Ok();
        Assert.Single((await DBMA.ExecRawDataTableAsync("SELECT * FROM Person WHERE Id = @Id", new { Id = 1 })).Ok().Rows);
        Assert.Single((await DBMA.ExecRawListAsync<Sample>("SELECT * FROM Person WHERE Name = @Name", new { Name = "An" })).Ok());
        Assert.Equal("An", (await DBMA.ExecRawOneAsync<Sample>("SELECT * FROM Person WHERE Id = @Id", new { Id = 1 })).Ok().Name);
        // With no row for Id 2 the count is 0, read here as int.
        Assert.Equal(0, (await DBMA.ExecRawScalarAsync<int>("SELECT COUNT(*) FROM Person WHERE Id = @Id", new { Id = 2 })).Ok());
    }

    [Fact]
    public async Task Transaction_RollBackLeavesNothing_CommitKeepsBoth()
    {
        // The parameterless constructor uses the default connection string.
        using (var dbma = new DBMA())
        {
            await dbma.BeginAsync();
            (await dbma.ExecStoreAsync("sp_Person_Add", new { Id = 1, Name = "An" })).Ok();
            (await dbma.ExecRawAsync("INSERT INTO Person (Id, Name) VALUES (@Id, @Name)", new { Id = 2, Name = "Bình" })).Ok();
            // Inside the transaction the instance sees both inserts, while Count, on its own
            // connection, still sees 0 uncommitted rows.
            Assert.Equal(2, (await dbma.ExecRawDataTableAsync("SELECT * FROM Person")).Ok().Rows.Count);
            Assert.Equal(0, await Count());
            await dbma.RollBackAsync();
            // Rolling back clears the stored transaction, so the instance can begin another one.
            Assert.Null(dbma._transaction);
        }
        Assert.Equal(0, await Count());

        using (var dbma = new DBMA(Servers.MySql))
        {
            await dbma.BeginAsync();
            // The table is empty after the rollback, so the output count after this insert is 1.
            Assert.Equal(1, (await dbma.ExecStoreAsync<long>("sp_Person_AddOut", "NewCount", new { Id = 1, Name = "An" })).Ok());
            (await dbma.ExecStoreAsync("sp_Person_Add", new { Id = 2, Name = "Bình" })).Ok();
            await dbma.CommitAsync();
        }
        Assert.Equal(2, await Count());

        // Built over a caller's connection and driven with the sync Begin, RollBack and Commit.
        var sync = new DBMA(DBMA.GetDbConnection(Servers.MySql));
        sync.Begin();
        (await sync.ExecRawAsync("DELETE FROM Person WHERE Id = 1")).Ok();
        // The rollback restores Id 1, and the commit below removes Id 2 for good.
        sync.RollBack();
        sync.Begin();
        (await sync.ExecRawAsync("DELETE FROM Person WHERE Id = 2")).Ok();
        sync.Commit();
        sync.Close();
        // Close keeps the connection object but closes it, while Dispose sets the field to null.
        Assert.Equal(ConnectionState.Closed, sync._connection.State);
        sync.Dispose();
        Assert.Null(sync._connection);
        // After Dispose has cleared the connection, OpenAsync still leaves an open connection in
        // the field.
        await sync.OpenAsync();
        Assert.Equal(ConnectionState.Open, sync._connection.State);
        await sync.CloseAsync();
        sync.Open();
        // Only Id 1 is left after the committed delete of Id 2.
        Assert.Equal(1, (await sync.ExecRawScalarAsync<int>("SELECT Id FROM Person")).Ok());
        sync.Dispose();
    }

    [Fact]
    public async Task Transaction_EveryInstanceExtensionRunsInIt()
    {
        // Every call below goes through the instance, so all of them share its transaction.
        using var dbma = new DBMA();
        await dbma.BeginAsync();
        (await dbma.ExecStoreAsync("sp_Person_Add", new { Id = 1, Name = "An" })).Ok();
        (await dbma.BulkInsertAsync(new[] { new Sample { Id = 2, Name = "Bình" } }, "Person")).Ok();
        var table = new[] { new Sample { Id = 3, Name = "Chi" } }.ToDataTable();
        (await dbma.BulkInsertAsync(table, "Person")).Ok();
        (await dbma.BulkMergeAsync(new[] { new Sample { Id = 3, Name = "Chí" } }, "Person")).Ok();
        // Changing the DataTable and merging it again makes the table's value the final name of Id
        // 3.
        table.Rows[0]["Name"] = "Chị";
        (await dbma.BulkMergeAsync(table, "Person")).Ok();

        Assert.Equal(3L, (await dbma.ExecStoreScalarAsync<long>("sp_Person_Count")).Ok());
        Assert.Equal("Chị", (await dbma.GetOneAsync<Sample>("sp_Person_Get", new { Id = 3 })).Ok().Name);
        Assert.Equal(3, (await dbma.GetListAsync<Sample>("sp_Person_Find", new { MinId = 0 })).Ok().Count);
        // MinId 3 selects one row, but the output counts all 3.
        Assert.Equal(3, (await dbma.GetListAsync<Sample, long>("sp_Person_List", "Total", new { MinId = 3 })).Ok().Out);
        Assert.Equal(2, (await dbma.GetOneAsync<Sample, long>("sp_Person_List", "Total", new { MinId = 2 })).Ok().Result.Id);
        Assert.Single((await dbma.ExecStoreDataTableAsync("sp_Person_Get", new { Id = 1 })).Ok().Rows);
        // MinId 9 selects no row, yet the output is still set to 3.
        Assert.Equal(3, (await dbma.ExecStoreDataTableAsync<long>("sp_Person_List", "Total", new { MinId = 9 })).Ok().Out);
        Assert.Equal(3, (await dbma.ExecRawListAsync<Sample>("SELECT * FROM Person")).Ok().Count);
        Assert.Equal("An", (await dbma.ExecRawOneAsync<Sample>("SELECT * FROM Person WHERE Id = @Id", new { Id = 1 })).Ok().Name);

        (await dbma.BulkDeleteAsync(new[] { new Sample { Id = 1 } }, "Person", new List<string> { "Id" })).Ok();
        (await dbma.BulkDeleteAsync(table, "Person", new List<string> { "Id" })).Ok();
        // After deleting Ids 1 and 3 only Id 2 remains inside the transaction, while Count outside
        // still sees 0 because nothing is committed.
        Assert.Equal(1, (await dbma.ExecRawScalarAsync<int>("SELECT COUNT(*) FROM Person")).Ok());
        Assert.Equal(0, await Count());
        await dbma.CommitAsync();
        // After the commit the surviving row is visible outside.
        Assert.Equal(1, await Count("Id = 2"));
    }

    [Fact]
    public async Task ReadOnlyReplica_FallsBackToTheMaster()
    {
        (await DBMA.ExecStoreAsync("sp_Person_Add", new { Id = 1, Name = "An" })).Ok();
        // With no replica string set, the read returns data from the default server.
        Assert.Equal("An", (await DBMA_RO.GetOneAsync<Sample>("sp_Person_Get", new { Id = 1 })).Ok().Name);

        // Port 1 on the local host refuses the connection, and the 2-second timeout keeps each
        // attempt short.
        DBMA_RO.ConnectionString = "[MYSQL]Server=127.0.0.1;Port=1;Database=none;User ID=none;Password=none;Connection Timeout=2";
        // Remembers the highest ErrorLog ID (0 for an empty log) so that only entries written by
        // the reads below are counted.
        var before = (await DBMA.ExecRawScalarAsync<long>("SELECT COALESCE(MAX(ID), 0) FROM ErrorLog")).Ok();

        // Each of the ten reads below cannot reach the replica and still returns the master's
        // data.
        Assert.Equal("An", (await DBMA_RO.GetListAsync<Sample>("sp_Person_Find", new { MinId = 0 })).Ok().Single().Name);
        Assert.Equal(1, (await DBMA_RO.GetListAsync<Sample, long>("sp_Person_List", "Total", new { MinId = 0 })).Ok().Out);
        Assert.Equal(1, (await DBMA_RO.GetOneAsync<Sample, long>("sp_Person_List", "Total", new { MinId = 0 })).Ok().Out);
        Assert.Equal(1L, (await DBMA_RO.ExecStoreScalarAsync<long>("sp_Person_Count")).Ok());
        Assert.Single((await DBMA_RO.ExecStoreDataTableAsync("sp_Person_Get", new { Id = 1 })).Ok().Rows);
        Assert.Equal(1, (await DBMA_RO.ExecStoreDataTableAsync<long>("sp_Person_List", "Total", new { MinId = 0 })).Ok().Out);
        Assert.Single((await DBMA_RO.ExecRawListAsync<Sample>("SELECT * FROM Person")).Ok());
        Assert.Equal("An", (await DBMA_RO.ExecRawOneAsync<Sample>("SELECT * FROM Person WHERE Id = @Id", new { Id = 1 })).Ok().Name);
        Assert.Single((await DBMA_RO.ExecRawDataTableAsync("SELECT * FROM Person")).Ok().Rows);
        Assert.Equal(1, (await DBMA_RO.ExecRawScalarAsync<int>("SELECT COUNT(*) FROM Person")).Ok());

        var logged = (await DBMA.ExecRawListAsync<string>("SELECT LogContent FROM ErrorLog WHERE ID > @before", new { before })).Ok();
        // One log entry is written per fallback, so the ten reads give exactly ten entries.
        Assert.Equal(10, logged.Count);
        Assert.All(logged, l => Assert.StartsWith("[DBMA_RO] Thao tác '", l));
        // After falling back, a missing procedure still comes back as an error value.
        Assert.True((await DBMA_RO.GetListAsync<Sample>("sp_NoSuchProcedure")).IsError);
    }

    // Bulk insert, merge, delete and update
    static List<BulkPerson> People(int from, int to, string name = "Người") => Enumerable.Range(from, to - from + 1).Select(i => new BulkPerson
    {
        Id = i, Name = $"{name} {i} O'Neil \\ x", Score = i + 0.25m, Active = i % 2 == 0,
        Born = new DateTime(2000, 1, 2, 3, 4, 5).AddDays(i).AddTicks(1230), Code = Guid.NewGuid(), Ratio = i % 3 == 0 ? null : i / 3.0,
        Photo = new byte[] { 0, (byte)i, 0x5C, 0x27, 0xFF }
    }).ToList();

    /// <summary>
    /// Picks the query by comparing the connection string, with quoted columns for PostgreSQL, and
    /// orders by Id so rows line up by position with the expected list.
    /// </summary>
    static async Task<List<BulkPerson>> ReadBack(string cs) => (await DBMA.ExecRawListAsync<BulkPerson>(cs,
        cs == Servers.PostgreSql ? "SELECT * FROM person ORDER BY \"Id\"" : "SELECT * FROM Person ORDER BY Id")).Ok();

    /// <summary>
    /// Compares by position. Born must match to the tick, so fractional seconds must survive the
    /// write; People adds 1230 ticks, which is 123 microseconds and fits both servers' microsecond
    /// precision. Ratio is null when i is a multiple of 3, and Score is i plus 0.25, so i = 4 gives
    /// 4.25.
    /// </summary>
    static void AssertSame(List<BulkPerson> expected, List<BulkPerson> actual)
    {
        Assert.Equal(expected.Count, actual.Count);
        foreach (var (e, a) in expected.Zip(actual))
        {
            Assert.Equal((e.Id, e.Name, e.Score, e.Active, e.Born, e.Code, e.Ratio), (a.Id, a.Name, a.Score, a.Active, a.Born, a.Code, a.Ratio));
            // The byte arrays are compared separately, element by element.
            Assert.Equal(e.Photo, a.Photo);
        }
    }

    [Theory]
    [InlineData("mysql")]
    [InlineData("postgresql")]
    public async Task Bulk_InsertMergeDelete(string server)
    {
        var (cs, table) = On(server);
        // Ids 1 to 5 are written in one call and must read back with every field intact.
        var people = People(1, 5);
        (await DBMA.BulkInsertAsync(cs, people.ToDataTable(), table, 2)).Ok();
        AssertSame(people, await ReadBack(cs));

        // Ids 4 and 5 already exist and are replaced, while 6 and 7 are added, so the expected
        // rows are the first three originals followed by all four merged rows.
        var merged = People(4, 7, "Mới");
        using (var connection = DBMA.GetDbConnection(cs))
            (await DBMA.BulkMergeAsync(connection, merged, table, 3)).Ok();
        AssertSame(people.Take(3).Concat(merged).ToList(), await ReadBack(cs));

        // Text keys hold a backslash and a quote; the last one matches no row and must not widen the WHERE.
        var byName = people.Take(2).Append(new BulkPerson { Name = "\\')) OR 1=1 -- " }).ToList();
        (await DBMA.BulkDeleteAsync(cs, byName, table, new List<string> { "Name" })).Ok();
        // The two matching names remove Ids 1 and 2, and the third key removes nothing.
        Assert.Equal(new[] { 3, 4, 5, 6, 7 }, (await ReadBack(cs)).Select(p => p.Id));
    }

    [Fact]
    public async Task Bulk_UpdateOnPostgreSql_AndEveryWayIn()
    {
        var cs = Servers.PostgreSql;
        // Makes PostgreSQL the default for the calls without a connection string; the finally
        // block restores MySQL for the other tests.
        DBMA._connectionString = cs;
        try
        {
            (await DBMA.BulkInsertAsync(People(1, 3), "person")).Ok();
            (await DBMA.BulkInsertAsync(People(4, 4).ToDataTable(), "person")).Ok();
            (await DBMA.BulkMergeAsync(People(4, 5).ToDataTable(), "person")).Ok();
            // The sync BulkMerge returns "" on success; at this point the table holds Ids 1 to 6.
            Assert.Equal("", DBMA.BulkMerge(People(6, 6).ToDataTable(), "person"));

            // Changes the names of Ids 2 and 3 and sets the score of Id 2 to 99.5; only Name and
            // Score are updated.
            var changed = People(2, 3, "Sửa");
            changed[0].Score = 99.5m;
            (await DBMA.BulkUpdateAsync(changed.ToDataTable(), "person", new List<string> { "Id" }, new List<string> { "Name", "Score" })).Ok();
            (await DBMA.BulkUpdateAsync(cs, People(4, 4, "Bốn"), "person", new List<string> { "Id" }, new List<string> { "Name" })).Ok();
            // A Guid set and a Guid key, typed uuid; a lone NULL typed as the decimal column.
            var recoded = People(1, 1, "Mã");
            (await DBMA.BulkUpdateAsync(cs, recoded, "person", new List<string> { "Id" }, new List<string> { "Code" })).Ok();
            (await DBMA.BulkUpdateAsync(cs, recoded, "person", new List<string> { "Code" }, new List<string> { "Name" })).Ok();
            // Clears Id 3's score, which Score IS NULL then finds.
            var noScore = People(3, 3).ToDataTable();
            noScore.Rows[0]["Score"] = DBNull.Value;
            (await DBMA.BulkUpdateAsync(noScore, "person", new List<string> { "Id" }, new List<string> { "Score" })).Ok();
            Assert.Equal(3, (await DBMA.ExecRawScalarAsync<int>(cs, "SELECT \"Id\" FROM person WHERE \"Score\" IS NULL")).Ok());
            // Row 1's name was set through its new Code, and rows 2 and 3 were updated by Id.
            var rows = await ReadBack(cs);
            Assert.Equal(recoded[0].Code, rows[0].Code);
            Assert.Equal(new[] { "Mã 1 O'Neil \\ x", "Sửa 2 O'Neil \\ x", "Sửa 3 O'Neil \\ x", "Bốn 4 O'Neil \\ x" }, rows.Take(4).Select(p => p.Name));
            Assert.Equal(99.5m, rows[1].Score);
            Assert.Equal(4.25m, rows[3].Score);

            (await DBMA.BulkDeleteAsync(People(5, 6).ToDataTable(), "person", new List<string> { "Id" })).Ok();
            Assert.Equal(4, (await ReadBack(cs)).Count);
        }
        finally { DBMA._connectionString = Servers.MySql; }
    }

    [Theory]
    [InlineData("mysql")]
    [InlineData("postgresql")]
    public async Task BulkProviders_OpenAClosedConnectionForTheirOwnTransaction(string server)
    {
        var (cs, table) = On(server);
        // The provider is chosen from a connection, and each call below gets a fresh connection it
        // has never opened.
        var provider = BulkProviderFactory.GetProvider(DBMA.GetDbConnection(cs));
        var keys = new List<string> { "Id" };
        (await provider.BulkInsertAsync(DBMA.GetDbConnection(cs), People(1, 2).ToDataTable(), table)).Ok();
        (await provider.BulkMergeAsync(DBMA.GetDbConnection(cs), People(2, 3).ToDataTable(), table)).Ok();
        // Kept as a value rather than unwrapped, since the assertions below expect it to be an
        // error on MySQL only.
        var update = await provider.BulkUpdateAsync(DBMA.GetDbConnection(cs), People(1, 1, "Sửa").ToDataTable(), table, keys, new List<string> { "Name" });
        (await provider.BulkDeleteAsync(DBMA.GetDbConnection(cs), People(3, 3).ToDataTable(), table, keys)).Ok();

        var rows = await ReadBack(cs);
        // Insert 1 and 2, merge 2 and 3, then delete 3, which leaves Ids 1 and 2.
        Assert.Equal(new[] { 1, 2 }, rows.Select(p => p.Id));
        // MariaDB has no VALUES ROW (MySQL 8), so there the update comes back as an error value.
        Assert.Equal(server == "mysql", update.IsError);
        // The first word of the name shows whether the update took effect.
        Assert.Equal(server == "mysql" ? "Người" : "Sửa", rows[0].Name.Split(' ')[0]);
    }

    [Fact]
    public async Task Bulk_FailuresLeaveNoRows()
    {
        var people = People(1, 4);
        // The fourth row repeats Id 1, so the insert breaks a primary key.
        people[3].Id = 1;
        var duplicate = await DBMA.BulkInsertAsync(people, "Person", 2);
        Assert.True(duplicate.IsError);
        // None of the rows remain, including those before the duplicate.
        Assert.Equal(0, await Count());
        Assert.True((await DBMA.BulkInsertAsync(Servers.PostgreSql, people, "person", 2)).IsError);
        Assert.Empty(await ReadBack(Servers.PostgreSql));

        // The rows given have no Code column, so the call stops with a validation error before
        // touching the server.
        var noKey = await DBMA.BulkDeleteAsync(Servers.PostgreSql, new[] { new Sample { Id = 1 } }, "person", new List<string> { "Code" });
        Assert.Equal(ErrorType.Validation, noKey.FirstError.Type);
        Assert.Equal("Some provided key columns do not exist in DataTable.", noKey.FirstError.Description);
        var noColumns = await DBMA.BulkUpdateAsync(Servers.PostgreSql, new[] { new Sample { Id = 1 } }, "person", new List<string> { "Id" }, new List<string>());
        // An empty list of update columns is refused with this message.
        Assert.Equal("Update columns must be provided.", noColumns.FirstError.Description);
        // An anonymous type with a property Person lacks gives a validation error naming the
        // property.
        var unknownColumn = await DBMA.BulkInsertAsync(new[] { new { Id = 1, Nickname = "x" } }, "Person");
        Assert.Equal(ErrorType.Validation, unknownColumn.FirstError.Type);
        Assert.Contains("Nickname", unknownColumn.FirstError.Description);
        Assert.Equal("Table NoSuchTable has no columns.", (await DBMA.BulkMergeAsync(new[] { new Sample() }, "NoSuchTable")).FirstError.Description);

        // MariaDB has no VALUES ROW (MySQL 8): the MySQL provider's update fails there and changes nothing.
        (await DBMA.BulkInsertAsync(People(1, 1), "Person")).Ok();
        // The update returns an error, and the name keeps its original first word, as the LIKE
        // count shows.
        Assert.True((await DBMA.BulkUpdateAsync(People(1, 1, "x"), "Person", new List<string> { "Id" }, new List<string> { "Name" })).IsError);
        Assert.Equal(1, await Count("Name LIKE 'Người%'"));

        var unsupported = await DBMA.BulkInsertAsync("[SQL]Server=127.0.0.1", new[] { new Sample() }, "Person");
        // An untagged or [SQL] string has no bulk provider, and the exception type is kept in the
        // error's metadata.
        Assert.Equal("System.NotSupportedException", unsupported.FirstError.GetApiMetadata().ExceptionType);
        // No Oracle server here: its provider is picked and the refused connection comes back as an error value.
        var oracle = await DBMA.BulkInsertAsync("[ORACLE]Data Source=127.0.0.1:1/none;User Id=x;Password=y;Connection Timeout=3", new[] { new Sample() }, "PERSON");
        // The Oracle provider is chosen, and the refused connection surfaces as an OracleException
        // in the error's metadata.
        Assert.Equal("Oracle.ManagedDataAccess.Client.OracleException", oracle.FirstError.GetApiMetadata().ExceptionType);
    }

    // Guid and string columns
    public class TaggedRow
    {
        public int Id { get; set; }
        /// <summary>
        /// Read from a VARCHAR column, so the text has to be converted into a Guid.
        /// </summary>
        public Guid GuidText { get; set; }
        public string Code { get; set; }
    }

    [Fact]
    public async Task TypeHandlers_MapGuidAndStringColumns()
    {
        var guid = Guid.NewGuid();
        (await DBMA.ExecRawAsync("DELETE FROM Tagged")).Ok();
        (await DBMA.ExecRawAsync("INSERT INTO Tagged VALUES (1, @text, @code), (2, NULL, NULL)", new { text = guid.ToString(), code = guid })).Ok();
        // Row 1 holds the Guid as text in both columns, and row 2 holds NULLs.
        var rows = (await DBMA.ExecRawListAsync<TaggedRow>("SELECT * FROM Tagged ORDER BY Id")).Ok();
        Assert.Equal(guid, rows[0].GuidText);
        Assert.Equal(guid.ToString(), rows[0].Code);
        // NULL in the text column becomes Guid.Empty, while a NULL string stays null.
        Assert.Equal(Guid.Empty, rows[1].GuidText);
        Assert.Null(rows[1].Code);
        // Text that is not a Guid makes the whole read an error value instead of a partial list.
        Assert.True((await DBMA.ExecRawListAsync<TaggedRow>("SELECT 1 AS Id, 'not a guid' AS GuidText")).IsError);
    }
}
