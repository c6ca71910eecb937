/*
 * Converts ErrorOr outcomes into the application's Result type. Every failure path goes through
 * ToResultError, which looks only at the first error. It either sends that error to
 * Log.ProcessError with the original caller's location or turns it into a message for the user.
 * The overloads differ in what a success carries: the value itself, an empty string, or a supplied
 * success message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ErrorOr;


namespace RALDAZA.Core;

public static class ResultExtensions
{
    /// <summary>
    /// The class constraint keeps this overload away from ErrorOr&lt;Success&gt;, because Success
    /// is a struct and uses the dedicated overload below.
    /// </summary>
    public static Result ToResult<T>(this ErrorOr<T> result,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0) where T : class
    {
        return result.Match(
            value => ResultStatic.ToResultOk(value, false),
            errors => ToResultError(errors, memberName, sourceFilePath, sourceLineNumber)
        );
    }
    public static Result ToResultError(this List<Error> errors,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        // For an empty list this is the default Error value, not null.
        var firstError = errors.FirstOrDefault();
        string errorMessage = firstError.ObjToString();

        // Log.ProcessError receives any message that Log.IsMessageForUser rejects, together with
        // the caller info. Other messages are shown as "Code - Description", for example
        // "Order.NotFound - Order does not exist".
        if (!Log.IsMessageForUser(errorMessage))
        {
            return ResultStatic.ToResultError(Log.ProcessError(errorMessage, "", 0, memberName, sourceFilePath, sourceLineNumber));
        }
        return ResultStatic.ToResultError(Log.GetMessageForUser(firstError.Code + " - " + firstError.Description));
    }

    public static Result ToResult(this ErrorOr<Success> result,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        return result.Match(
            _ => ResultStatic.ToResultOk<string>("", false),
            errors =>
            {
                // The caller info captured at the ToResult call site is forwarded, so the logged
                // location is the caller's and not this extension's.
                return ToResultError(errors, memberName, sourceFilePath, sourceLineNumber);
            }
        );
    }

    public static Result ToResult<T>(this ErrorOr<T> result,
       string successMessage,
       [CallerMemberName] string memberName = "",
       [CallerFilePath] string sourceFilePath = "",
       [CallerLineNumber] int sourceLineNumber = 0)
    {
        return result.Match(
            value =>
            {
                // A Success marker or a null value is replaced by successMessage, so only real
                // data reaches GetResultOk.
                if (value is not Success && value is not null)
                {
                    return Result.GetResultOk(value, false);
                }
                return ResultStatic.ToResultOk<string>(successMessage, false);
            },
            errors =>
            {
                return ToResultError(errors, memberName, sourceFilePath, sourceLineNumber);
            }
        );
    }
}
