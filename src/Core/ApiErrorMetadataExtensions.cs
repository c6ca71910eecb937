/*
 * Adds extension methods to ErrorOr's Error that rebuild ApiErrorMetadata from the error's
 * metadata dictionary on every call. Each method then reads one field or classification from it,
 * falling back to null, empty or false when the error has no metadata.
 */
using RALDAZA.Core;
using ErrorOr;


namespace RALDAZA.Core;

public static class ApiErrorMetadataExtensions
{
    public static ApiErrorMetadata? GetApiMetadata(this Error error)
    {
        return ApiErrorMetadata.FromDictionary(error.Metadata);
    }

    /// <summary>
    /// Returns true whenever the error has any metadata dictionary, not only one that
    /// ApiErrorMetadata wrote.
    /// </summary>
    public static bool TryGetApiMetadata(this Error error, out ApiErrorMetadata? metadata)
    {
        metadata = GetApiMetadata(error);
        return metadata != null;
    }

    public static int? GetHttpStatusCode(this Error error)
    {
        return GetApiMetadata(error)?.StatusCode;
    }

    public static string GetResponseBody(this Error error)
    {
        return GetApiMetadata(error)?.ResponseBody ?? string.Empty;
    }

    public static bool IsHttpResponseError(this Error error)
    {
        return GetApiMetadata(error)?.IsHttpResponseError ?? false;
    }

    public static bool IsTimeoutError(this Error error)
    {
        return GetApiMetadata(error)?.IsTimeoutError ?? false;
    }

    public static bool IsExceptionError(this Error error)
    {
        return GetApiMetadata(error)?.IsExceptionError ?? false;
    }
}
