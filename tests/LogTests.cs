/*
 * Checks that each Log write form inserts the expected row through the configured stored
 * procedures, reading the newest row of HistoryLog, ActivityLog or ErrorLog back after every call.
 * The constructor restores the store names and the 4000-character limit, which some tests change.
 * Several assertions predict the next ErrorLog ID as the last ID plus one, so rows must be written
 * in order with nothing else writing in between. The Serilog test swaps the global logger for a
 * capturing sink and closes it in finally.
 */
using System.Data;
using ErrorOr;
using RALDAZA.Core;
using RALDAZA.DBM;
using Serilog;
using Xunit;

namespace RALDAZA.Tests;

// Log writes through the stored procedures of src/Sql/log.mariadb.sql.
public class LogTests
{
    public LogTests()
    {
        // xUnit builds a new instance per test, so the static settings changed by other tests here
        // are reset before each one.
        DBMA._connectionString = Servers.MySql;
        Log.LogStoreNameWriteHistory = "sp_LogHistory_Insert";
        Log.LogStoreNameActivity = "sp_LogActivity_Insert";
        Log.LogStoreNameError = "sp_LogError_Insert";
        Log.LogContentMaxLength = 4000;
    }

    /// <summary>
    /// Fetches the newest row by ID synchronously; tests in one class run one after another in
    /// xUnit, so the newest row is the one just written.
    /// </summary>
    static DataRow Last(string table) => DBMA.ExecRawDataTableAsync($"SELECT * FROM {table} ORDER BY ID DESC LIMIT 1").GetAwaiter().GetResult().Ok().Rows[0];
    static string LastErrorId() => Last("ErrorLog")["ID"].ToString();

    [Fact]
    public void WriteHistoryLog_EachFormInsertsItsRow()
    {
        Guid obj = Guid.NewGuid(), user = Guid.NewGuid();
        Assert.Equal("", Log.WriteHistoryLog("h1", obj, user, "10.0.0.1", 7));
        var row = Last("HistoryLog");
        // This form stores the content exactly as given, with no caller location appended.
        Assert.Equal(("h1", obj.ToString(), user.ToString(), "10.0.0.1", 7), ((string)row["LogContent"], (string)row["ObjectGUID"], (string)row["UserID"], (string)row["IP"], (int)row["FuncId"]));

        // A long user id is stored as its decimal text.
        Assert.Equal("", Log.WriteHistoryLog("h2", obj, 42L));
        Assert.Equal("42", Last("HistoryLog")["UserID"]);
        Assert.Equal("", Log.WriteHistoryLog("h3", "", "admin"));
        Assert.Equal(("", "admin"), ((string)Last("HistoryLog")["ObjectGUID"], (string)Last("HistoryLog")["UserID"]));
        // A parameter object is appended after ". " as {name: value; name: value}.
        Assert.Equal("", Log.WriteHistoryLog("h4", new { a = 1, b = "x" }, obj, 5));
        Assert.Equal("h4. {a: 1; b: x}", Last("HistoryLog")["LogContent"]);
    }

    [Fact]
    public void WriteActivityLog_EachFormInsertsItsRow()
    {
        var obj = Guid.NewGuid();
        Assert.Equal("", Log.WriteActivityLog("a1", 5, "10.0.0.2"));
        var row = Last("ActivityLog");
        // Activity content gains ". At" plus the calling method, the source file and its line;
        // with no object id given, Guid.Empty is stored.
        Assert.Matches(@"^a1\. AtWriteActivityLog_EachFormInsertsItsRow: .*LogTests\.cs,Line: \d+$", (string)row["LogContent"]);
        Assert.Equal(("5", "10.0.0.2", Guid.Empty.ToString()), ((string)row["UserID"], (string)row["IP"], (string)row["ObjectGUID"]));

        Assert.Equal("", Log.WriteActivityLog("a2"));
        // With no user id given, "0" is stored.
        Assert.Equal("0", Last("ActivityLog")["UserID"]);
        // The string UserID form stores the content bare and leaves ObjectGUID empty.
        Assert.Equal("", Log.WriteActivityLog("a3", UserID: "user-x", IP: "10.0.0.3"));
        Assert.Equal(("a3", "user-x", ""), ((string)Last("ActivityLog")["LogContent"], (string)Last("ActivityLog")["UserID"], (string)Last("ActivityLog")["ObjectGUID"]));
        Assert.Equal("", Log.WriteActivityLog("a4", obj, 9));
        Assert.Equal(obj.ToString(), Last("ActivityLog")["ObjectGUID"]);
        Assert.Equal("", Log.WriteActivityLog("a5", new { k = "v" }, obj, 9));
        Assert.StartsWith("a5. {k: v}. AtWriteActivityLog_EachFormInsertsItsRow: ", (string)Last("ActivityLog")["LogContent"]);
    }

    [Fact]
    public void WriteErrorLog_ReturnsTheNewId()
    {
        // The new row's ID comes back as a string, and the second argument is stored in TypeLog.
        var id = Log.WriteErrorLog("e1", 3);
        var row = Last("ErrorLog");
        Assert.Equal(row["ID"].ToString(), id);
        Assert.Equal(3, row["TypeLog"]);
        Assert.Matches(@"^e1\. AtWriteErrorLog_ReturnsTheNewId: .*LogTests\.cs,Line: \d+$", (string)row["LogContent"]);

        // With only parameters the message part is empty, so the content starts with ". ".
        var id2 = Log.WriteErrorLog(new { p = 1 });
        Assert.Equal(LastErrorId(), id2);
        Assert.StartsWith(". {p: 1}. AtWriteErrorLog_ReturnsTheNewId", (string)Last("ErrorLog")["LogContent"]);
        // An exception that was never thrown has no stack trace, so nothing follows "StackTrace:
        // ".
        Log.WriteErrorLog("e3", new InvalidOperationException("boom"));
        Assert.StartsWith("e3. Exception: boom - StackTrace: . AtWriteErrorLog", (string)Last("ErrorLog")["LogContent"]);

        // Content is cut after the caller info is added: the first 12 characters are "a long
        // messa", so the location is dropped too.
        Log.LogContentMaxLength = 12;
        Log.WriteErrorLog("a long message that is cut");
        Assert.Equal("a long messa", Last("ErrorLog")["LogContent"]);

        // C# evaluates left to right, so the expected text is built from the last ID before the
        // call writes its row, and + 1 predicts the ID that row will get.
        Assert.Equal(Log.MessageGeneralErrorEn + " [#" + (long.Parse(LastErrorId()) + 1) + "]", Log.WriteErrorLog_ToResult_System("e4").Object);
        Assert.Equal("[MessageForUser] " + (long.Parse(LastErrorId()) + 1), Log.WriteErrorLog_ToResult_User("e5", new { q = 2 }).Object);
        Assert.StartsWith("e5. {q: 2}", (string)Last("ErrorLog")["LogContent"]);
    }

    [Fact]
    public void ProcessError_LogsAndTellsTheUser()
    {
        var message = Log.ProcessError("internal detail");
        Assert.Equal(Log.MessageGeneralErrorEn + " [#" + LastErrorId() + "]", message);
        // A plain message is logged with TypeLog 0, and the caller gets the general message with
        // the row ID.
        Assert.Equal(0, Last("ErrorLog")["TypeLog"]);

        // A message marked for the user is returned without its markers and logged with them
        // replaced by ", ", with TypeLog 1.
        Assert.Equal("Sai", Log.ProcessError("Sai".ToUMMessage("Save", new { id = 5 })));
        var row = Last("ErrorLog");
        Assert.StartsWith("Sai, Save: id: 5. AtProcessError_LogsAndTellsTheUser", (string)row["LogContent"]);
        Assert.Equal(1, row["TypeLog"]);

        Assert.Equal("Lỗi riêng", Log.DoProcessError("[MessageForUser] Lỗi riêng", new { }, typeLog: 4));
        Assert.Equal(4, Last("ErrorLog")["TypeLog"]);

        var result = Log.ProcessAndToResultError("x");
        Assert.Equal(Result.Error, result.Status);
        Assert.Equal(Log.MessageGeneralErrorEn + " [#" + LastErrorId() + "]", result.Object);
        Assert.Equal(Log.MessageGeneralErrorEn + " [#" + (long.Parse(LastErrorId()) + 1) + "]", "detail".ToMNFResultError("Save").Object);
        // The part of the content before ". At" holds the detail and the action name.
        Assert.Equal("detail, Save", ((string)Last("ErrorLog")["LogContent"]).Split(". At")[0]);
        Assert.Equal("Sai", "Sai".ToUMNFResultError("Save").Object);
        Assert.Equal(Log.MessageGeneralErrorEn + " [#" + (long.Parse(LastErrorId()) + 1) + "]", "d".ToMNFResultError("Save", new { a = 1 }).Object);

        ErrorOr<Sample> failed = Error.Failure("Db.Down", "no connection");
        // Converting a failed ErrorOr to a Result writes an ErrorLog row that contains the error
        // code.
        Assert.Equal(Log.MessageGeneralErrorEn + " [#" + (long.Parse(LastErrorId()) + 1) + "]", failed.ToResult().Object);
        Assert.Contains("Db.Down", (string)Last("ErrorLog")["LogContent"]);
        Error.Failure("C1", "D1").LogError("while saving");
        // LogError writes the prefix, then the code and the description joined by " -- ".
        Assert.StartsWith("while saving: C1 -- D1. At", (string)Last("ErrorLog")["LogContent"]);
    }

    [Fact]
    public void EmptyStoreName_ReturnsTheErrorText()
    {
        Log.LogStoreNameWriteHistory = "";
        Log.LogStoreNameActivity = "";
        Log.LogStoreNameError = "";
        // With empty names, each write returns an error text naming the missing setting; both
        // activity forms share the same text.
        Assert.Equal("Error: No LogStoreNameHistory @WriteHistoryLog", Log.WriteHistoryLog("x", Guid.Empty, 1L));
        Assert.Equal("Error: No LogStoreNameActivity @WriteActivityLog", Log.WriteActivityLog("x"));
        Assert.Equal("Error: No LogStoreNameActivity @WriteActivityLog", Log.WriteActivityLog("x", UserID: "u"));
        Assert.Equal("Error: No LogStoreNameError @WriteErrorLog", Log.WriteErrorLog("x"));
    }

    [Fact]
    public void FailedInsert_GoesToSerilog()
    {
        var sink = new ListSink();
        // Serilog.Log is written out in full because Log here refers to RALDAZA.Core.Log.
        Serilog.Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        try
        {
            Assert.Equal("", Log.WriteActivityLog("kept", 1));
            Assert.Equal("", Log.WriteActivityLog("kept", UserID: "u"));
            // Successful inserts send nothing to Serilog.
            Assert.Empty(sink.Messages);

            // A procedure that does not exist makes the insert fail, and the content goes to
            // Serilog instead.
            Log.LogStoreNameActivity = "sp_Missing";
            Assert.NotEqual("", Log.WriteActivityLog("lost1", 1));
            Assert.NotEqual("", Log.WriteActivityLog("lost2", UserID: "u"));
            Log.LogStoreNameError = "sp_Missing";
            // A failed error write returns "0" as its ID.
            Assert.Equal("0", Log.WriteErrorLog("lost3"));

            Assert.Equal(3, sink.Messages.Count);
            Assert.StartsWith("lost1. AtFailedInsert_GoesToSerilog: ", sink.Messages[0]);
            // The string UserID form logs its content with no caller location, matching what it
            // stores.
            Assert.Equal("lost2", sink.Messages[1]);
            Assert.StartsWith("lost3. AtFailedInsert_GoesToSerilog", sink.Messages[2]);
        }
        finally { Serilog.Log.CloseAndFlush(); }
    }
}
