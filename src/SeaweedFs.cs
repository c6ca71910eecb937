/*
 * Wraps a SeaweedFS filer's HTTP interface to upload, download, inspect, move, copy, list and
 * delete files, returning ErrorOr results instead of throwing. The filer URL, collection and
 * public URL are static fields read from settings when the type is first used and replaced by
 * ReloadConfig, so every later call sees the change. Most operations build their URL through
 * BuildRequestUrl, which adds the collection as a query parameter. Move and copy post JSON
 * straight to the base URL instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RALDAZA;
using ErrorOr;
using Result = ErrorOr.Result;
using System.Net.Http.Headers;
using System.Text.Json;

public class SeaweedFs
{
    private static readonly HttpClient _httpClient = new HttpClient();
    private static string _baseUrl = Common.GetSettingWithDefault("SEAWEEDFS_FILER_URL", "", false);
    private static string _collection = Common.GetSettingWithDefault("SEAWEEDFS_COLLECTION", "", false);
    private static string _publicUrl = Common.GetSettingWithDefault("SEAWEEDFS_PUBLIC_URL", "", false);
    const int _defaultChunkSize = 4 * 1024 * 1024; // 4MB

    private static string BuildRequestUrl(string path, string query = "")
    {
        // With no filer URL configured, this marker is returned in place of a URL, so the request
        // built from it cannot reach a host and the call returns a failure.
        if (_baseUrl.IsEmpty())
            return "SEAWEEDFS_FILER_URL_NOT_CONFIGURED";

        // Example: base B, collection docs, path /a/b.txt and query op=append give
        // B/a/b.txt?collection=docs&op=append. Query text is inserted as given, without escaping.
        var url = $"{_baseUrl}/{path.TrimStart('/')}";
        var queryList = new List<string>();
        if (!_collection.IsEmpty())
            queryList.Add($"collection={_collection}");
        if (!string.IsNullOrEmpty(query))
            queryList.Add(query);

        if (queryList.Any())
            url += "?" + string.Join("&", queryList);

        return url;
    }

    /// <summary>
    /// Replaces all three settings without validation. An empty baseUrl makes BuildRequestUrl
    /// return its not-configured marker.
    /// </summary>
    public static void ReloadConfig(string baseUrl, string collection, string publicUrl)
    {
        _baseUrl = baseUrl;
        _collection = collection;
        _publicUrl = publicUrl;
    }

    public static string BuildSeaweedPath(string fileName, out string publicUrl, params string[] segments)
    {
        if (fileName.IsEmpty())
            fileName = "file";

        // Ensure all segments are joined correctly without leading/trailing slashes
        var path = "/" + string.Join("/", segments.Select(s => s.ObjToString().Trim('/'))).Replace("//", "/") + "/" + fileName.ObjToString().Trim('/');
        publicUrl = _publicUrl.Trim('/') + path;

        return path;
    }

    public async static Task<ErrorOr<Success>> UploadFileAsync(string path, Stream fileStream, Dictionary<string, string> metadata = null, string contentType = "application/octet-stream")
    {
        try
        {
            // A path starting with http is used unchanged as the full URL, so no collection
            // parameter is added to it.
            var url = path.StartsWith("http") ? path : BuildRequestUrl(path);
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            // Disposing the StreamContent also disposes fileStream, so the caller cannot reuse
            // that stream afterwards.
            using var content = new StreamContent(fileStream);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType.IsEmpty() ? "application/octet-stream" : contentType);

            if (metadata != null)
            {
                // Each pair becomes a content header with its value URL-escaped. An invalid header
                // name makes Add throw, and the catch turns that into a failure.
                foreach (var kv in metadata)
                    content.Headers.Add(kv.Key, Uri.EscapeDataString(kv.Value));
            }

            request.Content = content;

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            return Result.Success;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + ". InnerException: " + ex.InnerException?.Message + ". path: " + path + ". metadata: " + Convertor.ToJson(metadata) + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<Success>> UploadChunkAsync(string path, Stream stream, long offset)
    {
        try
        {
            // Only whether the offset is zero matters. The first chunk is a plain PUT that creates
            // or replaces the file, and any later chunk adds op=append so its bytes go onto the
            // end. The numeric offset itself is never sent.
            var query = offset == 0 ? "" : "op=append";
            var url = BuildRequestUrl(path, query);
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            using var content = new StreamContent(stream);
            request.Content = content;

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return Result.Success;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<Success>> UploadLargeFileAsync(string path, Stream stream, int chunkSize = _defaultChunkSize)
    {
        try
        {
            // One buffer is reused for every chunk. This works because each chunk is fully sent
            // and awaited before the next read overwrites the buffer.
            var buffer = new byte[chunkSize];
            long offset = 0;
            int bytesRead;

            // Example: a 10 MB stream with 4 MB chunks reads 4194304, 4194304 and 2097152 bytes at
            // offsets 0, 4194304 and 8388608, so it sends one PUT and then two appends. An empty
            // stream sends nothing and still returns success.
            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                using var chunkStream = new MemoryStream(buffer, 0, bytesRead);
                var result = await UploadChunkAsync(path, chunkStream, offset);
                // When a chunk fails, the earlier chunks stay on the filer and that chunk's error
                // is returned.
                if (result.IsError)
                    return result;
                offset += bytesRead;
            }

            return Result.Success;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<MemoryStream>> DownloadFileAsync(string path)
    {
        try
        {
            var url = path.StartsWith("http") ? path : BuildRequestUrl(path);
            using var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            // The whole body is buffered in memory and rewound to position 0. The caller owns the
            // returned stream.
            var mem = new MemoryStream();
            await response.Content.CopyToAsync(mem);
            mem.Position = 0;

            return mem;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<MemoryStream>> DownloadRangeAsync(string path, long start, long end)
    {
        try
        {
            var url = BuildRequestUrl(path);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Both bounds are inclusive, so start 0 and end 99 ask for 100 bytes. A server that
            // ignores the range answers 200 with the full body, which EnsureSuccessStatusCode also
            // accepts.
            request.Headers.Range = new RangeHeaderValue(start, end);

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var mem = new MemoryStream();
            await response.Content.CopyToAsync(mem);
            mem.Position = 0;

            return mem;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<Dictionary<string, string>>> GetMetadataAsync(string path)
    {
        try
        {
            var url = BuildRequestUrl(path, "metadata=true");
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var metaDict = new Dictionary<string, string>();
            // Only response.Headers are copied, so content headers such as Content-Length are left
            // out. A header with several values has them joined with semicolons.
            foreach (var header in response.Headers)
            {
                metaDict[header.Key] = string.Join(";", header.Value);
            }
            return metaDict;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<Success>> DeleteFileAsync(string path)
    {
        try
        {
            var url = BuildRequestUrl(path);
            using var response = await _httpClient.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
            return Result.Success;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<Success>> MoveFileAsync(string oldPath, string newPath)
    {
        try
        {
            // Each path gets exactly one leading slash. The request bypasses BuildRequestUrl, so
            // it carries no collection parameter and skips the not-configured check.
            var payload = new
            {
                from = "/" + oldPath.TrimStart('/'),
                to = "/" + newPath.TrimStart('/')
            };
            var content = new StringContent(JsonSerializer.Serialize(payload));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await _httpClient.PostAsync($"{_baseUrl}/move", content);
            response.EnsureSuccessStatusCode();
            return Result.Success;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<Success>> CopyFileAsync(string oldPath, string newPath)
    {
        try
        {
            var payload = new
            {
                from = "/" + oldPath.TrimStart('/'),
                to = "/" + newPath.TrimStart('/')
            };
            var content = new StringContent(JsonSerializer.Serialize(payload));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await _httpClient.PostAsync($"{_baseUrl}/copy", content);
            response.EnsureSuccessStatusCode();
            return Result.Success;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }

    public async static Task<ErrorOr<List<string>>> ListDirectoryAsync(string path)
    {
        var files = new List<string>();
        try
        {
            // Only this single response is read, with recursion on and a limit of 1000, so entries
            // beyond what it returns are not fetched.
            var url = BuildRequestUrl(path, "recursive=true&limit=1000");
            using var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync();
            var json = await JsonSerializer.DeserializeAsync<JsonElement>(stream);
            // A reply without Entries yields an empty list, and entries lacking FullPath are
            // skipped.
            if (json.TryGetProperty("Entries", out var entries))
            {
                foreach (var item in entries.EnumerateArray())
                {
                    if (item.TryGetProperty("FullPath", out var fp))
                        files.Add(fp.GetString());
                }
            }
            return files;
        }
        catch (System.Exception ex)
        {
            return Error.Failure("General.Failure", ex.Message + " .StackTrace: " + ex.StackTrace);
        }
    }
}
