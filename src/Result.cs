/*
 * Wraps an operation outcome as a numeric Status, a derived HTTP-style StatusCode and a payload in
 * Object. The constructor maps the status to a code and can turn the payload into a Base64 string
 * or a camel-cased JObject. Static helpers build Ok, Error or any-status instances, and isOk and
 * isError read the status back.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RALDAZA
{
    [Serializable]
    public class Result
    {

        #region "Status"

        public const int Ok = 0;
        public const int Error = 1;
        public const int Unauthorized = 401;
        /// <summary>ErrorOr's success value, so Result.Success reads the same inside this namespace.</summary>
        public static ErrorOr.Success Success => ErrorOr.Result.Success;

        public int Status { get; set; }
        public int StatusCode { get; set; }
        public dynamic Object { get; set; }
        
        #endregion

        #region "Constructors"

        public Result() { }
        public Result(int Status, dynamic obj, bool ConvertToBase64 = false, bool PascalCase = false)
        {
            this.Status = Status;
            // Maps Status to StatusCode: Ok (0) gives 200, Error (1) gives 400, 401 stays 401, and
            // any other value, for example 5, gives 202.
            switch (this.Status)
            {
                case Result.Ok:
                    this.StatusCode = 200;
                    break;
                case Result.Error:
                    this.StatusCode = 400;
                    break;
                case Result.Unauthorized:
                    this.StatusCode = 401;
                    break;
                default:
                    this.StatusCode = 202;
                    break;
            }

            // Base64 conversion takes precedence over PascalCase; with both set, only the Base64
            // string is stored.
            if (ConvertToBase64 == true)
            {
                string value = null;
                Convertor.ObjectToBase64String(obj, out value);
                this.Object = value;
            }
            else
            {
                if (PascalCase == true)
                {
                    // JObject.FromObject needs obj to serialize to a JSON object; what gets stored
                    // is the result of ToCamelCase.
                    JObject jsonResult = JObject.FromObject(obj);
                    var camelCase = jsonResult.ToCamelCase();
                    this.Object = camelCase;
                }
                else
                {
                    this.Object = obj;
                }
            }
            
        }

        #endregion


        #region "ResultOk"

        /// <summary>
        /// Builds a new instance on every read, so callers never share one cached result.
        /// </summary>
        public static Result ResultOk { get { return GetResultOk(); } }
        public static Result GetResultOk(dynamic obj = null, bool ConvertToBase64 = false)
        {
            return new Result(Ok, obj, ConvertToBase64);
        }
        #endregion

        #region "ResultError"
        public static Result GetResultError(dynamic obj)
        {
            return new Result(Error, obj);
        }
        #endregion

        #region "Result Generic"
        public static Result GetResult(int Status, dynamic obj, bool ConvertToBase64 = false)
        {
            return new Result(Status, obj, ConvertToBase64);

        }
        #endregion

        #region "Check Status"
        public bool isOk { get { return (this.Status == Result.Ok); } }
        /// <summary>
        /// True for every status other than Ok, including Unauthorized and custom codes.
        /// </summary>
        public bool isError { get { return (this.Status != Result.Ok); } }
        #endregion

    }
}
