// A back-end service's use of the library: settings, a stored procedure, and an error log with its ID.
using System.Data;
using RALDAZA;
using RALDAZA.DBM;

var connectionString = Common.GetSettingWithDefault("ConnectionString", "");
if (connectionString.IsEmpty())
{
    Console.WriteLine("No ConnectionString in App.config");
    return 1;
}
// Assigned once, before the first Log or DBMA call below.
DBMA._connectionString = connectionString;

var orderGuid = Guid.NewGuid();
var res = Log.WriteHistoryLog("Order created", orderGuid, 42L, "127.0.0.1", 1);
if (res.HasError())
{
    Console.WriteLine("WriteHistoryLog: " + res);
    return 1;
}
Log.WriteHistoryLog("Order paid", orderGuid, 42L, "127.0.0.1", 2);

// Reads the entries back by the same orderGuid, which the anonymous object carries as ObjectGUID
// to the stored procedure named by Log.LogStoreNameReadHistory.
var history = await DBMA.ExecStoreDataTableAsync(Log.LogStoreNameReadHistory, new { ObjectGUID = orderGuid });
if (history.IsError)
{
    Console.WriteLine(history.FirstError.Description);
    return 1;
}
Console.WriteLine($"History of order {orderGuid}:");
// Value is read only after the IsError check above, and each row prints the columns the procedure
// returns.
foreach (DataRow row in history.Value.Rows)
{
    Console.WriteLine($"  #{row["STT"]} [{row["CreateDate"]:yyyy-MM-dd HH:mm:ss}] user {row["UserID"]}, step {row["FuncId"]}: {row["LogContent"]}");
}

// The user sees the text ProcessError returns, not the raw error text.
var message = Log.ProcessError("Payment service did not answer".ToMNFMessage("Checkout", new { OrderGUID = orderGuid }));
Console.WriteLine("Message for the user: " + message);
return 0;
