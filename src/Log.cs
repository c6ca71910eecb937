/*
 * Records activity, history and error entries by calling named stored procedures through DBM.DBMA,
 * and builds the text of those entries. Caller member name, file and line arrive through
 * caller-info attributes and are added to the content by BuildLog. Any parameter object is
 * flattened by BuildParametersToString. Error writes return the value the store reports as "ID",
 * which DoProcessError turns into a client message. The MessageForUser and MoreDetailLog markers
 * split a message into a part shown to the user and a part kept only in the log. When an activity
 * or error insert fails, the content goes to Serilog instead, and settings read once in the static
 * constructor control the location suffix and the error length limit.
 */
using ErrorOr;
using Serilog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RALDAZA
{
    public static class Log
    {
        
        public static string MessageGeneralError = "Có lỗi xảy ra. Xin vui lòng thử lại sau (lỗi đã được thông báo cho quản trị)";
        /// <summary>
        /// MessageGeneralErrorEn is the fallback text that ToGeneralSystemErrorMessage and
        /// ToMessage put in front of a log reference.
        /// </summary>
        public static string MessageGeneralErrorEn = "An error occurred. Please try again later (error has been reported to admin)";

       /// <summary>
       /// Reads both settings once, before the class is first used. LogFilename is true only when
       /// the setting, upper-cased, equals TRUE, and an absent setting defaults to TRUE.
       /// LogContentMaxLength comes from Convertor.ToNumber, with 4000 as its second argument.
       /// </summary>
       static Log()
        {    
            LogFilename = Common.GetSettingWithDefault("LogFilename", "TRUE", false).ToUpper() == "TRUE";
            LogContentMaxLength = Convertor.ToNumber(Common.GetSettingWithDefault("LogContentMaxLength", "", false), 4000);
        }

        /// <summary>
        /// Names of the stored procedures the writers call. Each writer returns an error string
        /// instead of calling when its name is blank, and because these fields are public and
        /// writable, callers can change them at run time.
        /// </summary>
        public static string LogStoreNameWriteHistory = "sp_LogHistory_Insert";
        public static string LogStoreNameReadHistory = "sp_LogHistory_ReadByObjectGUID";
        public static string LogStoreNameActivity = "sp_LogActivity_Insert";
        public static string LogStoreNameError = "sp_LogError_Insert";


        public static bool LogFilename { get; set; }
        public static int LogContentMaxLength { get; set; }

        /// <summary>
        /// Writes a history row synchronously and returns the string ExecStore gives back. Only an
        /// exactly empty store name is caught here, whereas the activity and error writers test
        /// with IsNullOrWhiteSpace.
        /// </summary>
        public static string WriteHistoryLog(string LogContent, Guid ObjectGUID, Guid UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
            {
                return "Error: No LogStoreNameHistory @WriteHistoryLog";
            }

            return DBM.DBMA.ExecStore(LogStoreNameWriteHistory, new
            {
                LogContent = LogContent,
                ObjectGUID = ObjectGUID,
                FuncId = FuncId,
                UserID = UserID,
                IP = IP,
            });
        }

        public static string WriteHistoryLog(string LogContent, Guid ObjectGUID, long UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
            {
                return "Error: No LogStoreNameHistory @WriteHistoryLog";
            }

            return DBM.DBMA.ExecStore(LogStoreNameWriteHistory, new
            {
                LogContent = LogContent,
                ObjectGUID = ObjectGUID,
                FuncId = FuncId,
                UserID = UserID,
                IP = IP,
            });
        }

        /// <summary>
        /// The string ObjectGUID and UserID are passed to the store as given, without parsing.
        /// </summary>
        public static string WriteHistoryLog(string LogContent, string ObjectGUID, string UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
            {
                return "Error: No LogStoreNameHistory @WriteHistoryLog";
            }

            return DBM.DBMA.ExecStore(LogStoreNameWriteHistory, new
            {
                LogContent = LogContent,
                ObjectGUID = ObjectGUID,
                FuncId = FuncId,
                UserID = UserID,
                IP = IP,
            });
        }



        /// <summary>
        /// Appends the flattened parameters to the content, so "Saved" with new { Id = 5 } becomes
        /// "Saved. {Id: 5}". The suffix is skipped when the flattened text is only whitespace.
        /// Unlike the activity writers, this overload adds no caller location.
        /// </summary>
        public static string WriteHistoryLog<T>(string LogContent, T parameters, Guid ObjectGUID, long UserID = 0, string IP = "", int FuncId = 0) where T : class
        {
            if (LogStoreNameWriteHistory == "")
            {
                return "Error: No LogStoreNameHistory @WriteHistoryLog";
            }

            var paramsString = BuildParametersToString(parameters);
            if (!string.IsNullOrWhiteSpace(paramsString)) 
            { 
                LogContent = LogContent + ". {" + paramsString + "}";
            }

            return DBM.DBMA.ExecStore(LogStoreNameWriteHistory, new
            {
                LogContent = LogContent,
                ObjectGUID = ObjectGUID,
                FuncId = FuncId,
                UserID = UserID,
                IP = IP,
            });
        }

        /// <summary>
        /// Forwards an empty anonymous object typed as object, so BuildParametersToString finds no
        /// properties and adds no parameter text; ObjectGUID becomes Guid.Empty.
        /// </summary>
        public static string WriteActivityLog(string LogContent
            , int UserID
            , string IP = ""
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteActivityLog<object>(LogContent, new { }, Guid.Empty, UserID, IP, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Logs with UserID 0 and no IP, keeping the caller location.
        /// </summary>
        public static string WriteActivityLog(string LogContent
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteActivityLog<object>(LogContent, new { }, Guid.Empty, 0, "", memberName, sourceFilePath, sourceLineNumber);
        }
        /// <summary>
        /// Unlike the other activity overloads, this one calls the synchronous ExecStore, sends an
        /// empty string as ObjectGUID and ignores the caller-info arguments, so the content is
        /// stored without a location suffix. Any non-empty return from ExecStore counts as failure,
        /// and the raw content is then written to Serilog.
        /// </summary>
        public static string WriteActivityLog(string LogContent
            , string UserID
            , string IP = ""
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameActivity))
            {
                return "Error: No LogStoreNameActivity @WriteActivityLog";
            }

            var errorMessage = DBM.DBMA.ExecStore(LogStoreNameActivity, new
            {
                LogContent = LogContent,
                ObjectGUID = "",
                UserID = UserID,
                IP = IP,
            });
            if (errorMessage.Length > 0)
            {
                Serilog.Log.Information(LogContent);
            }

            return errorMessage;
        }


        public static string WriteActivityLog(string LogContent
            , Guid ObjectGUID
            , int UserID
            , string IP = ""
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteActivityLog<object>(LogContent, new { }, ObjectGUID, UserID, IP, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Builds the content with the parameters and caller location through BuildLog, then writes
        /// it. Returns "" on success or the first error's description, and in the failure case the
        /// content also goes to Serilog at Information level.
        /// </summary>
        public static string WriteActivityLog<T>(string LogContent, T parameters
             , Guid ObjectGUID
             , int UserID = 0
             , string IP = ""
             , [CallerMemberName] string memberName = ""
             , [CallerFilePath] string sourceFilePath = ""
             , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameActivity))
            {
                return "Error: No LogStoreNameActivity @WriteActivityLog";
            }

            LogContent = BuildLog(LogContent, parameters, memberName, sourceFilePath, sourceLineNumber);

            // Blocks on the async call via Result; it runs on the thread pool, so a caller's
            // synchronization context cannot deadlock it. Any exception arrives wrapped in
            // AggregateException.
            var result = Task.Run(() => DBM.DBMA.ExecStoreAsync(LogStoreNameActivity, new
            {
                LogContent = LogContent ,
                ObjectGUID = ObjectGUID,
                UserID = UserID,
                IP = IP,
            })).Result;

            // "" on success, the error's description when the insert fails.
            var errorMessage = result.IsError ? result.FirstError.Description : "";
            if (errorMessage.Length > 0)
            {
                Serilog.Log.Information(LogContent);
            }

            return errorMessage;
        }

    
        /// <summary>
        /// Returns "" without writing when Common.IsEmpty reports the message empty. A zero line
        /// number means caller info was not supplied, so the line, and the file if missing, are
        /// taken from the stack frame of this method's caller. Without debug symbols these can
        /// still come back as 0 and null. A failure while reading the frame is logged to Serilog,
        /// and the write goes on with what it has.
        /// </summary>
        public static string WriteErrorLog(string message
            , int typeLog = 0
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (Common.IsEmpty(message))
            {
                return "";
            }

            if (sourceLineNumber == 0)
            {
                try
                {
                    var st = new StackTrace();
                    var sf = st.GetFrame(1);
                    sourceLineNumber = sf.GetFileLineNumber();

                    if (string.IsNullOrEmpty(sourceFilePath))
                    {
                        sourceFilePath = sf.GetFileName();
                    }
                }
                catch(Exception ex)
                {
                    Serilog.Log.Error($"[WriteErrorLog] Exception Message: {ex.Message} - StackTrace: {ex.StackTrace} . Original Message: {message}"
                        );
                }
            }

            return WriteErrorLog<object>(message, new { }, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Writes a parameters-only entry by passing an empty message to the main overload.
        /// </summary>
        public static string WriteErrorLog<T>(T parameters
            , int typeLog = 0
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return WriteErrorLog("", parameters, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Main error writer, which every other error overload reaches. Returns the long the store
        /// reports as "ID" as a string, or "0" when the insert fails; the content then goes to
        /// Serilog at Error level. A blank store name returns an error text instead.
        /// </summary>
        public static string WriteErrorLog<T>(string message, T parameters
            , int typeLog = 0
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameError))
            {
                return "Error: No LogStoreNameError @WriteErrorLog";
            }

            var LogContent = "";
            // An Exception is folded into the message as text. Setting parameters to null then
            // makes BuildParametersToString return "", so only the message, exception text and
            // stack trace are stored.
            if(parameters is Exception ex)
            {
                message = message + ". Exception: "  + ex.Message + " - StackTrace: " + ex.StackTrace;
                parameters = default(T);
            }

            LogContent = BuildLog(message, parameters, memberName, sourceFilePath, sourceLineNumber);

            // A 5000-character entry with the limit at 4000 keeps its first 4000 characters, which
            // can cut off the location suffix that BuildLog put at the end.
            if (LogContent.Length > LogContentMaxLength)
            {
                LogContent = LogContent.Substring(0, LogContentMaxLength);
            }

            // Blocks on the async insert, which runs as a thread-pool task.
            // GetAwaiter().GetResult() rethrows a failure as its own exception rather than as an
            // AggregateException.
            ErrorOr<long> execute = Task.Run(() => DBM.DBMA.ExecStoreAsync<long>(LogStoreNameError, "ID",new
            {
                LogContent = LogContent,
                TypeLog = typeLog

            })).GetAwaiter().GetResult();

            if(execute.IsError)
            {
                Serilog.Log.Error(LogContent);
                return  ("0");
            }

            return execute.Value.ObjToString();
        }


        /// <summary>
        /// Logs the error and passes the returned string (the ID, "0" or the blank-store text) to
        /// ResultStatic.ToResultError_User.
        /// </summary>
        public static Result WriteErrorLog_ToResult_User(string message, int typeLog = 0
           , [CallerMemberName] string memberName = ""
           , [CallerFilePath] string sourceFilePath = ""
           , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteErrorLog_ToResult_User<object>(message, new { }, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        public static Result WriteErrorLog_ToResult_User<T>(string message, T parameters, int typeLog = 0
         , [CallerMemberName] string memberName = ""
         , [CallerFilePath] string sourceFilePath = ""
         , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return ResultStatic.ToResultError_User(WriteErrorLog(message, parameters, typeLog, memberName, sourceFilePath, sourceLineNumber));
        }

        /// <summary>
        /// Same flow as the User variant, but the string goes to ResultStatic.ToResultError_System.
        /// </summary>
        public static Result WriteErrorLog_ToResult_System(string message, int typeLog = 0
           , [CallerMemberName] string memberName = ""
           , [CallerFilePath] string sourceFilePath = ""
           , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteErrorLog_ToResult_System<object>(message, new { }, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        public static Result WriteErrorLog_ToResult_System<T>(string message, T parameters, int typeLog = 0
         , [CallerMemberName] string memberName = ""
         , [CallerFilePath] string sourceFilePath = ""
         , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return ResultStatic.ToResultError_System(WriteErrorLog(message, parameters, typeLog, memberName, sourceFilePath, sourceLineNumber));
        }


        /// <summary>
        /// The reference "123" gives "An error occurred. Please try again later (error has been
        /// reported to admin) [#123]".
        /// </summary>
        public static string ToGeneralSystemErrorMessage(this string content)
        {
            return MessageGeneralErrorEn + " [#" + content + "]";
        }

        /// <summary>
        /// Uses message as the visible text and falls back to MessageGeneralErrorEn only when
        /// message is exactly empty; the reference suffix is added in both cases.
        /// </summary>
        public static string ToMessage(this string content, string message)
        {
            if(message.Length == 0)
            {
                return MessageGeneralErrorEn + " [#" + content + "]";
            }

            return message + " [#" + content + "]";
        }

        /// <summary>
        /// The builder receives the log reference itself and can embed it. An empty result from the
        /// builder falls back to the general message.
        /// </summary>
        public static string ToMessage(this string content, Func<string, string> BuildMessage)
        {
            var message = BuildMessage(content);
            return ToMessage(content, message);
        }

        #region New Log format

        /// <summary>
        /// Type code given to errors whose message carries the MessageForUser marker when the
        /// caller left typeLog at 0.
        /// </summary>
        const int TypeLog_UserError = 1;
        const string FirstQuotes = " [!|";
        const string LastQuotes = "|!]";
        /// <summary>
        /// Markers embedded in a message string. Text after MessageForUser is meant for the client,
        /// and text after MoreDetailLog is kept for the log only. The trailing spaces belong to
        /// each marker, so searches and replacements must use the exact strings.
        /// </summary>
        public static string MessageForUser = "[MessageForUser] ";
        public static string MoreDetailLog = "[MoreDetailLog] ";

        public static string ToMessageForUser(this string msg)
        {
            return MessageForUser + msg;
        }

        public static string ToUMMessage(this string msg, string prefixLog)
        {
            return ToUMMessage<object>(msg, prefixLog, new { });
        }

        /// <summary>
        /// Marks msg for the user, then adds the log-only detail. For example, "Not
        /// found".ToUMMessage("GetOrder", new { Id = 5 }) gives "[MessageForUser] Not
        /// found[MoreDetailLog] GetOrder: Id: 5".
        /// </summary>
        public static string ToUMMessage<T>(this string msg, string prefixLog, T parameters) where T : class
        {
            return ToMNFMessage<T>(MessageForUser + msg, prefixLog, parameters);
        }

        public static string ToMNFMessage(this string msg, string prefixLog)
        {
            return ToMNFMessage<object>(msg, prefixLog, new { });
        }

        /// <summary>
        /// Parameters follow a ": " only when there are any. With none, the result ends at
        /// prefixLog, as in "Failed[MoreDetailLog] SaveOrder".
        /// </summary>
        public static string ToMNFMessage<T>(this string msg, string prefixLog, T parameters) where T : class
        {
            var logParameters = BuildParametersToString(parameters);
            if (!string.IsNullOrEmpty(logParameters))
            {
                logParameters = ": " + logParameters;
            }

            return msg + MoreDetailLog + prefixLog + logParameters;
        }


        /// <summary>
        /// These extension wrappers call ProcessAndToResultError without forwarding caller info.
        /// The stored location therefore names the wrapper, such as ToMNFResultError, rather than
        /// the original caller.
        /// </summary>
        public static Result ToMNFResultError(this string msg, string prefixLog)
        {
            return ProcessAndToResultError(msg.ToMNFMessage(prefixLog));
        }

        public static Result ToUMNFResultError(this string msg, string prefixLog)
        {
            return ProcessAndToResultError(msg.ToUMMessage(prefixLog));
        }

        public static Result ToMNFResultError<T>(this string msg, string prefixLog, T parameters) where T : class
        {
            return ProcessAndToResultError(msg.ToMNFMessage(prefixLog, parameters));
        }

        /// <summary>
        /// Returns null for a message without the user marker. Otherwise it cuts the text at the
        /// first MoreDetailLog and removes the marker, so the ToUMMessage example above yields "Not
        /// found".
        /// </summary>
        public static string GetMessageForUser(this string msg)
        {
            if (!IsMessageForUser(msg))
            {
                return null;
            }

            if (msg.Contains(MoreDetailLog))
            {
                msg = msg.Substring(0, msg.IndexOf(MoreDetailLog));
            }

            return msg.Replace(MessageForUser, "");
        }

        /// <summary>
        /// Matches the marker anywhere in the string, not only at the start.
        /// </summary>
        public static bool IsMessageForUser (this string msg)
        {
            return msg.Contains(MessageForUser);
        }


        /// <summary>
        /// Logs a prepared message and returns the text meant for the client.
        /// </summary>
        public static string ProcessError(string msg
            , string IP = null
            , int typeLog = 0
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ProcessError(msg, new { }, IP, false, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Same as ProcessError, but wraps the client text with ResultStatic.ToResultError.
        /// </summary>
        public static Result ProcessAndToResultError(string msg
            , string IP = null
            , int typeLog = 0
            , bool IsPartner = false
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ResultStatic.ToResultError(ProcessError(msg, new { }, IP, IsPartner, typeLog, memberName, sourceFilePath, sourceLineNumber));
        }

        /// <summary>
        /// A null or empty message returns "" without logging, which HasError reads as no error.
        /// </summary>
        public static string ProcessError<T>(string msg, T parameters
            , string IP = null
            , bool IsPartner = false
            , int typeLog = 0
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (msg == null || msg.Length == 0)
            {
                return "";
            }

            return DoProcessError(msg, parameters, IP, typeLog, false, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Logs the message with both markers taken out, MoreDetailLog becoming ", ". The
        /// ToUMMessage example is therefore stored as "Not found, GetOrder: Id: 5", followed by the
        /// parameters and location. The client gets the user part when there is one, and otherwise
        /// the general message with the log reference, as in "... [#123]".
        /// </summary>
        public static string DoProcessError<T>(string msg, T parameters
            , string IP = null
            , int typeLog = 0
            , bool IsPartner = false
            , [CallerMemberName] string memberName = ""
            , [CallerFilePath] string sourceFilePath = ""
            , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (IsMessageForUser(msg))
            {
                if(typeLog == 0)
                {
                    typeLog = TypeLog_UserError;
                }
            }

            string logId;
            logId = Log.WriteErrorLog(msg.Replace(MessageForUser, "").Replace(MoreDetailLog, ", "), parameters, typeLog, memberName, sourceFilePath, sourceLineNumber);

            var messageForClient = GetMessageForUser(msg);
            // User text that is only whitespace counts as absent and also falls back to the
            // reference message.
            if (string.IsNullOrWhiteSpace(messageForClient))
            {
                messageForClient = logId.ToGeneralSystemErrorMessage();
            }
            return messageForClient;
        }

        /// <summary>
        /// Follows the convention of the methods above, where "" means success and any other text
        /// is an error message.
        /// </summary>
        public static bool HasError(this string msg)
        {
            return !string.IsNullOrWhiteSpace(msg);
        }

        #endregion

        /// <summary>
        /// Always adds ": ", even when the parameters produce no text. For example,
        /// "Saved".AddLog(new { Id = 5 }) gives "Saved: Id: 5".
        /// </summary>
        public static string AddLog<T>(this string msg, T parameters) where T:class
        {
            return msg + ": " + BuildParametersToString(parameters);
        }


        /// <summary>
        /// With an empty message the entry starts with the parameters, as in ". {Id: 5}.
        /// AtSaveOrder: Orders.cs,Line: 42".
        /// </summary>
        public static string BuildLog<T>(T parameters
           , [CallerMemberName] string memberName = ""
           , [CallerFilePath] string sourceFilePath = ""
           , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return BuildLog("", parameters, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Keeps only the text after the last backslash of the path, so "C:\src\Orders.cs" becomes
        /// "Orders.cs", while a path with forward slashes stays whole. The final call resolves to
        /// the non-generic string overload, which C# prefers over an equal generic match.
        /// </summary>
        public static string BuildLog<T>(string message,T parameters
          , [CallerMemberName] string memberName = ""
          , [CallerFilePath] string sourceFilePath = ""
          , [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {

            var paramsString = BuildParametersToString(parameters);
            if (paramsString != "")
            {
                paramsString = ". {" + paramsString + "}";
            }

            var index = sourceFilePath.LastIndexOf('\\') + 1;
            return BuildLog(message + paramsString, memberName, sourceFilePath.Substring(index), sourceLineNumber);
        }

        /// <summary>
        /// Puts the member name right after ". At" with no space, plus file and line when
        /// LogFilename is on. For example, "Save failed", SaveOrder, Orders.cs and 42 give "Save
        /// failed. AtSaveOrder: Orders.cs,Line: 42", or "Save failed. AtSaveOrder" when LogFilename
        /// is off.
        /// </summary>
        public static string BuildLog( string message
            ,[CallerMemberName] string memberName = ""
           , [CallerFilePath] string sourceFilePath = ""
           , [CallerLineNumber] int sourceLineNumber = 0)
        {

            string sourceFileName = "";
            if (LogFilename)
            {
                sourceFileName = ": " + sourceFilePath + ",Line: " + sourceLineNumber;
            }

            return message + ". At" + memberName  + sourceFileName ;
        }

        /// <summary>
        /// Flattens the public properties of the static type T, not of the runtime type, so an
        /// argument passed as object yields "". Each property becomes "Name: value; " with null
        /// values left empty, and then trailing spaces and semicolons are trimmed. For example, new
        /// { Id = 5, Name = (string)null } gives "Id: 5; Name:".
        /// </summary>
        public static string BuildParametersToString<T>(T parameters) where T : class
        {
            if(parameters == null)
            {
                return "";
            }
            var json = "";
            foreach (var property in (typeof(T).GetProperties()))
            {
                json = json + property.Name + ": " + property.GetValue(parameters, null)?.ToString() + "; ";
            }

            return json.TrimEnd(' ', ';');
        }
    }

    /// <summary>
    /// Property-only shape of a history entry, extending the activity fields with FuncId, STT and
    /// UserName.
    /// </summary>
    public class HistoryLog : ActivityLog
    {
        public int FuncId { get; set; }
       
        public int STT { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// Property-only shape of an activity entry: the fields the activity writers send, plus ID and
    /// CreateDate.
    /// </summary>
    public class ActivityLog
    {
        public long ID { get; set; }

        public DateTime CreateDate { get; set; }

        public string IP { get; set; }

        public int UserID { get; set; }

        public Guid ObjectGUID { get; set; }

        public string LogContent { get; set; }
    }

    /// <summary>
    /// Property-only shape of an error entry: its ID, creation date and content, with StatusId,
    /// ProcessContent and IsProcessed as further fields.
    /// </summary>
    public class ErrorLog
    {
        public long ID { get; set; }

        public DateTime CreateDate { get; set; }

        public string LogContent { get; set; }

        public int StatusId { get; set; }

        public string ProcessContent { get; set; }

        public bool IsProcessed { get; set; }
         

    }
}
