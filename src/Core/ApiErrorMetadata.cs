/*
 * Holds the request, response, timeout and exception details of a failed API call. It converts
 * them to and from the string-keyed dictionary that an ErrorOr Error carries as metadata.
 * ToDictionary writes only the groups that are set, and FromDictionary reads back whichever keys
 * are present, so a round trip keeps the values of every group that was set. The three Is
 * properties classify the failure by which group is filled, and more than one of them can be true
 * at once.
 */
using System.Collections.Generic;


namespace RALDAZA.Core;

public class ApiErrorMetadata
{
    public string RequestUrl { get; set; } = string.Empty;
    public string RequestMethod { get; set; } = string.Empty;

    // Optional
    public int? StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = string.Empty;
    public string ResponseBody { get; set; } = string.Empty;

    public int? TimeoutMs { get; set; }

    public string ExceptionType { get; set; } = string.Empty;
    public string ExceptionMessage { get; set; } = string.Empty;
    public string InnerException { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;

    /// <summary>
    /// True only when a status code was recorded; ToDictionary writes the response fields under
    /// this same test.
    /// </summary>
    public bool IsHttpResponseError => StatusCode != null;
    public bool IsTimeoutError => TimeoutMs != null;
    public bool IsExceptionError => !string.IsNullOrEmpty(ExceptionType);

    /// <summary>
    /// Keys come from nameof, so they match what FromDictionary looks up. A 404 failure with no
    /// timeout or exception gives five keys: RequestUrl, RequestMethod, StatusCode, ReasonPhrase
    /// and ResponseBody.
    /// </summary>
    public Dictionary<string, object> ToDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            [nameof(RequestUrl)] = RequestUrl,
            [nameof(RequestMethod)] = RequestMethod
        };

        if (StatusCode is not null)
        {
            dict[nameof(StatusCode)] = StatusCode.Value;
            dict[nameof(ReasonPhrase)] = ReasonPhrase;
            dict[nameof(ResponseBody)] = ResponseBody;
        }

        if (TimeoutMs != null)
        {
            dict[nameof(TimeoutMs)] = TimeoutMs.Value;
        }

        // The exception group depends on ExceptionType alone; when the type is empty, the message,
        // inner exception and stack trace are left out even if they are set.
        if (!string.IsNullOrEmpty(ExceptionType))
        {
            dict[nameof(ExceptionType)] = ExceptionType;
            dict[nameof(ExceptionMessage)] = ExceptionMessage;
            dict[nameof(InnerException)] = InnerException;
            dict[nameof(StackTrace)] = StackTrace;
        }

        return dict;
    }

    /// <summary>
    /// Returns null only for a null dictionary; any other dictionary, even one with none of these
    /// keys, yields an instance holding the defaults.
    /// </summary>
    public static ApiErrorMetadata? FromDictionary(Dictionary<string, object?>? metadata)
    {
        if (metadata is null)
        {
            return null;
        }

        var result = new ApiErrorMetadata();
        // A missing key keeps the empty-string default, and a null value also becomes an empty
        // string.
        if (metadata.TryGetValue(nameof(RequestUrl), out var requestUrl)) result.RequestUrl = requestUrl?.ToString() ?? string.Empty;
        if (metadata.TryGetValue(nameof(RequestMethod), out var requestMethod)) result.RequestMethod = requestMethod?.ToString() ?? string.Empty;

        // The value is unboxed with a direct cast, so it has to be stored as a boxed int, as
        // ToDictionary stores it; a long or a string under this key throws InvalidCastException.
        if (metadata.TryGetValue(nameof(StatusCode), out var statusCode)) result.StatusCode = (int)statusCode;
        if (metadata.TryGetValue(nameof(ReasonPhrase), out var reasonPhrase)) result.ReasonPhrase = reasonPhrase?.ToString() ?? string.Empty;
        if (metadata.TryGetValue(nameof(ResponseBody), out var responseBody)) result.ResponseBody = responseBody?.ToString() ?? string.Empty;

        if (metadata.TryGetValue(nameof(TimeoutMs), out var timeoutMs)) result.TimeoutMs = (int)timeoutMs;

        if (metadata.TryGetValue(nameof(ExceptionType), out var exceptionType)) result.ExceptionType = exceptionType?.ToString() ?? string.Empty;
        if (metadata.TryGetValue(nameof(ExceptionMessage), out var exceptionMessage)) result.ExceptionMessage = exceptionMessage?.ToString() ?? string.Empty;
        if (metadata.TryGetValue(nameof(InnerException), out var innerException)) result.InnerException = innerException?.ToString() ?? string.Empty;
        if (metadata.TryGetValue(nameof(StackTrace), out var stackTrace)) result.StackTrace = stackTrace?.ToString() ?? string.Empty;

        return result;
    }
}
