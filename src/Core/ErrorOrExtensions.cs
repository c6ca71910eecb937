/*
 * Turns caught exceptions into ErrorOr errors and writes errors to the log. ToFailureError and
 * ToUnexpectedError capture the caller's member, file and line through caller-info attributes and
 * pass them to ToLogCode, whose multi-line report becomes the error code. ToError instead keeps
 * the exception details in metadata, under keys that ApiErrorMetadata.FromDictionary reads. The
 * LogError overloads format a single line for Log.WriteErrorLog.
 */
using System;
using System.Runtime.CompilerServices;
using ErrorOr;

namespace RALDAZA.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.IO;

public static class ErrorOrExtensions
{
    /// <summary>
    /// Tạo log code chứa vị trí phát sinh chính xác 100% do biên dịch cung cấp
    /// </summary>
    private static string ToLogCode(
        this Exception ex,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0,
        int maxStackLines = 20)
    {
        string fileName = Path.GetFileNameWithoutExtension(sourceFilePath);

        // Ghi rõ nguồn gốc biên dịch
        string location = $"{fileName}.{memberName} (Dòng {sourceLineNumber})";

        var sb = new StringBuilder();
        sb.AppendLine("[LỖI HỆ THỐNG]");
        sb.AppendLine("------------------------------");
        sb.AppendLine($"Vị trí   : {location}");
        sb.AppendLine($"Kiểu lỗi : {ex.GetType().FullName}");
        sb.AppendLine($"Thông báo: {ex.Message}");
        sb.AppendLine($"Lỗi con  : {ex.InnerException?.Message ?? "(không có)"}");

        string? stackTrace = ex.StackTrace;
        // With no stack trace, the report ends after the header and the five detail lines and has
        // no stack heading.
        if (Common.IsEmpty(stackTrace))
        {
            return sb.ToString().TrimEnd();
        }

        sb.AppendLine($"Đầu StackTrace :");

        // Empty lines are dropped before counting. With the default of 20, a 35-line trace keeps
        // its first 20 non-empty lines, each trimmed and indented by two spaces.
        var stackLines = stackTrace?
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .Take(maxStackLines);

        foreach (var line in stackLines!)
        {
            sb.AppendLine("  " + line.Trim());
        }

        // TrimEnd removes the final newline that AppendLine leaves.
        return sb.ToString().TrimEnd();
    }

    public static Error ToFailureError(
         this Exception ex,
         [CallerMemberName] string memberName = "",
         [CallerFilePath] string sourceFilePath = "",
         [CallerLineNumber] int sourceLineNumber = 0,
         int maxStackLines = 20)
    {
        // The caller info is passed on explicitly; if these parameters took their defaults here,
        // the location would name ToFailureError itself.
        string code = ex.ToLogCode(memberName, sourceFilePath, sourceLineNumber, maxStackLines);
        // Trả về lỗi Failure
        return Error.Failure(code, description: "A failure has occurred.");
    }

    /// <summary>
    /// Chuyển đổi một System.Exception (bắt từ try-catch) thành một ErrorOr.Error mang tính Unexpected.
    /// </summary>
    public static Error ToUnexpectedError(
        this Exception ex,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0,
        int maxStackLines = 20)
    {
        string code = ex.ToLogCode(memberName, sourceFilePath, sourceLineNumber, maxStackLines);
        return Error.Unexpected(
           code,
           description: "An unexpected error has occurred."
       );
    }

    public static void LogError(this ErrorOr.Error error, string message)
    {
        Log.WriteErrorLog($"{message}: {error.Code} -- {error.Description}");
    }

    public static void LogError(this Exception ex, string message)
    {
        Log.WriteErrorLog($"{message}: {ex.Message}");
    }
    public static void LogError<T>(this ErrorOr.ErrorOr<T> result, string message)
    {
        // Only the first error of the result is logged.
        LogError(result.FirstError, message);
    }

    public static ErrorOr.Error ToError(
       this Exception ex,
       string? code = null)
    {

        // The code defaults to the short type name, such as "InvalidOperationException".
        // ApiErrorMetadata reads back ExceptionType, StackTrace and InnerException, so
        // IsExceptionError is true for such an error whenever FullName is non-null. It ignores
        // Source and TargetSite.
        return ErrorOr.Error.Failure(
            code: code ?? ex.GetType().Name,
            description: ex.Message,
            metadata: new Dictionary<string, object?>
            {
                ["ExceptionType"] = ex.GetType().FullName ?? "",
                ["StackTrace"] = ex.StackTrace ?? "",
                ["InnerException"] = ex.InnerException?.Message ?? "",
                ["Source"] = ex.Source ?? "",
                ["TargetSite"] = ex.TargetSite?.Name ?? ""
            }
        );
    }
}
