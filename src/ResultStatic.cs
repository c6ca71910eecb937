/*
 * Extension methods that wrap a value or message in a Result by calling its constructor with Ok,
 * Error or a given status, so the constructor's status-to-code mapping applies.
 */
namespace RALDAZA
{
    public static class ResultStatic
    {
                                
        #region "ResultOk"
        
        /// <summary>
        /// Separate int, float and double overloads are needed because the generic overload's class
        /// constraint excludes value types.
        /// </summary>
        public static Result ToResultOk(this int obj, bool ConvertToBase64 = false)
        {
            return new Result(Result.Ok, obj, ConvertToBase64);
        }

        public static Result ToResultOk(this float obj, bool ConvertToBase64 = false)
        {
            return new Result(Result.Ok, obj, ConvertToBase64);
        }

        public static Result ToResultOk(this double obj, bool ConvertToBase64 = false)
        {
            return new Result(Result.Ok, obj, ConvertToBase64);
        }

        public static Result ToResultOk<T>(this T obj, bool ConvertToBase64 = false) where T: class
        {
            return new Result(Result.Ok, obj, ConvertToBase64);
        }

        #endregion

        #region "ResultError"

        public static Result ToResultError<T>(this T obj, string msgError) where T: class
        {
            return new Result(Result.Error, msgError);
        }

        public static Result ToResultError(this string msgError)
        {
            return new Result(Result.Error, msgError);
        }

        public static Result ToResultError_User(this string msgError)
        {
            
            // The message passes through Log.ToMessageForUser before it is stored as the error
            // payload.
            string msgErrorForUser = Log.ToMessageForUser(msgError);

            return new Result(Result.Error, msgErrorForUser);
        }

        public static Result ToResultError_System(this string msgError)
        {
            // Unlike ToResultError_User, this uses Log.ToGeneralSystemErrorMessage to produce the
            // stored text.
            string msgErrorForUser = Log.ToGeneralSystemErrorMessage(msgError);

            return new Result(Result.Error, msgErrorForUser);
        }

        #endregion

        #region "Result Generic"
        /// <summary>
        /// Status goes straight to the constructor; a value other than Ok, Error or Unauthorized
        /// yields StatusCode 202.
        /// </summary>
        public static Result ToResult<T>(this T obj, int Status, bool ConvertToBase64 = false) where T : class
        {
            return new Result(Status, obj, ConvertToBase64);
        }
        #endregion

    }
}
