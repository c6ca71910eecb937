/*
 * Exercises the HTTP helpers against a real loopback server and the SeaweedFS calls against a
 * running store. Listener binds a free local port and answers each request on a background task.
 * It keeps the method, headers and body of the latest request in public fields, so each test calls
 * a helper and then checks both the returned value and what the server saw. The request path
 * chooses the reply: /missing gives 404, /slow waits 1.5 seconds, /cookie sets a cookie and /file
 * returns fixed text. SeaweedTests needs SEAWEEDFS_URL and runs assign, upload, copy, move, list
 * and delete in order, each step using files made by earlier ones.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ErrorOr;
using RALDAZA.Core;
using Xunit;

namespace RALDAZA.Tests;

/// <summary>A loopback HTTP listener that records each request and answers by path.</summary>
public sealed class Listener : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Url;
    /// <summary>
    /// These fields are overwritten by each request on the Serve task, so they describe only the
    /// most recent request.
    /// </summary>
    public string Method, Body, ContentType;
    public byte[] BodyBytes;
    public Dictionary<string, string> Headers;

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read and then released; tests also use
    /// it to get an address where nothing listens, so the connection is refused.
    /// </summary>
    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public Listener()
    {
        // HttpListener prefixes must end with '/', so Url keeps the trailing slash and tests
        // append paths such as "ok" directly.
        Url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        // Serve runs unawaited for the listener's lifetime, and Dispose ends it.
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, which is the only way this loop
            // ends.
            try { context = await listener.GetContextAsync(); } catch { return; }
            var request = context.Request;
            // The request is recorded before any reply is written, so when the client's call
            // returns, these fields already hold that request.
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                BodyBytes = body.ToArray();
            }
            Method = request.HttpMethod;
            Body = Encoding.UTF8.GetString(BodyBytes);
            ContentType = request.ContentType;
            // Case-insensitive keys let tests look up "Authorization" or "Cookie" whatever casing
            // the client sent.
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in request.Headers.AllKeys) Headers[key] = request.Headers[key];

            var response = context.Response;
            var path = request.Url.AbsolutePath;
            var answer = "got " + Method;
            if (path == "/missing") { response.StatusCode = 404; answer = "nope"; }
            // 1500 ms is longer than the 200 ms timeouts the tests pass, so those calls give up
            // first.
            if (path == "/slow") await Task.Delay(1500);
            if (path == "/cookie") response.AppendHeader("Set-Cookie", "sid=abc; Path=/");
            if (path == "/file") answer = "file-bytes";
            // The write can fail when the client has already timed out on /slow; the error is
            // dropped so the loop keeps serving.
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch { }
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own Listener on a fresh port,
/// closed by Dispose afterwards.
/// </summary>
public class HttpTests : IDisposable
{
    readonly Listener server = new();
    public void Dispose() => server.Dispose();

    [Fact]
    public async Task CallApiRawAsync_SendsTokenAndBody()
    {
        Assert.Equal("got POST", (await API.CallApiRawAsync(server.Url + "ok", "POST", "Bearer t1", "{\"a\":1}")).Ok());
        Assert.Equal("Bearer t1", server.Headers["Authorization"]);
        Assert.Equal("{\"a\":1}", server.Body);
        // With no content type given, JSON with a UTF-8 charset is expected.
        Assert.Equal("application/json; charset=utf-8", server.ContentType);

        (await API.CallApiRawAsync(server.Url + "ok", "patch", "", "x", contentType: "text/plain")).Ok();
        // The lower-case method is expected upper-cased on the wire, and an empty token must send
        // no Authorization header.
        Assert.Equal(("PATCH", "x", "text/plain; charset=utf-8"), (server.Method, server.Body, server.ContentType));
        Assert.False(server.Headers.ContainsKey("Authorization"));

        // A GET is expected to send no body, so the "ignored" body arrives empty while the custom
        // header still goes through.
        Assert.Equal("got GET", (await API.CallApiRawHeadersAsync(server.Url + "ok", "GET", new Dictionary<string, string> { ["X-Api-Key"] = "k1" }, "ignored")).Ok());
        Assert.Equal("k1", server.Headers["X-Api-Key"]);
        Assert.Equal("", server.Body);
    }

    [Fact]
    public async Task CallApiRawAsync_FailuresCarryApiErrorMetadata()
    {
        var missing = (await API.CallApiRawAsync(server.Url + "missing", "DELETE", "", "")).FirstError;
        Assert.Equal("HTTP_404", missing.Code);
        var meta = missing.GetApiMetadata();
        Assert.Equal((404, "nope", "DELETE", server.Url + "missing"), (meta.StatusCode, meta.ResponseBody, meta.RequestMethod, meta.RequestUrl));
        Assert.True(missing.IsHttpResponseError());

        // 200 ms against the 1.5 s delay on /slow forces the timeout error, which carries the
        // limit in its metadata.
        var slow = (await API.CallApiRawAsync(server.Url + "slow", "GET", "", "", 200)).FirstError;
        Assert.Equal("HTTP_Timeout", slow.Code);
        Assert.Equal(200, slow.GetApiMetadata().TimeoutMs);

        // The port was just released with nothing listening on it, so the request is refused; null
        // headers are accepted.
        var refused = (await API.CallApiRawHeadersAsync($"http://127.0.0.1:{Listener.FreePort()}/", "GET", null, "")).FirstError;
        Assert.Equal("HTTP_RequestException", refused.Code);
        Assert.True(refused.IsExceptionError());
    }

    [Fact]
    public void CallApiRaw_EachForm()
    {
        // These synchronous forms return "" on success and pass the response through out. The
        // token is sent as given with no Bearer prefix, and the JSON content type has no charset.
        Assert.Equal("", Ultility.CallApiRaw(true, server.Url + "ok", "POST", "tok", "{\"b\":2}", out var response));
        Assert.Equal(("got POST", "tok", "{\"b\":2}", "application/json"), (response, server.Headers["Authorization"], server.Body, server.ContentType));

        Assert.Equal("", Ultility.CallApiRaw(server.Url + "ok", "PUT", new Dictionary<string, string> { ["X-Trace"] = "t9" }, "body", out response));
        Assert.Equal(("got PUT", "t9", "body"), (response, server.Headers["X-Trace"], server.Body));

        // The dictionary form without a body sends form fields as multipart. The regex accepts the
        // field name with or without quotes, and "Huế" checks that non-ASCII text keeps its UTF-8
        // bytes.
        Assert.Equal("", Ultility.CallApiRaw(server.Url + "ok", "POST", new Dictionary<string, string> { ["user"] = "an", ["city"] = "Huế" }, out response));
        Assert.StartsWith("multipart/form-data", server.ContentType);
        Assert.Matches("name=\"?user\"?\r\n\r\nan\r\n", server.Body);
        Assert.Matches("name=\"?city\"?\r\n\r\nHuế\r\n", server.Body);

        // Byte 255 is not valid UTF-8 on its own and would not survive a text round trip, so
        // getting it back unchanged shows the bytes are sent raw.
        Assert.Equal("", Ultility.CallApiRaw(true, server.Url + "ok", "PUT", "tok", new byte[] { 1, 2, 255 }, out response));
        Assert.Equal("application/octet-stream", server.ContentType);
        Assert.Equal(new byte[] { 1, 2, 255 }, server.BodyBytes);

        Assert.Equal("", Ultility.CallApiRawUrlEncoded(server.Url + "ok", "POST", "a=1&b=x%20y", out response));
        Assert.Equal(("application/x-www-form-urlencoded", "a=1&b=x%20y"), (server.ContentType, server.Body));

        Assert.Equal("", Ultility.CallApiRawWithTimeOut(true, server.Url + "ok", "GET", "", "", out response, 5000));
        Assert.Equal("got GET", response);
        Assert.NotEqual("", Ultility.CallApiRawWithTimeOut(true, server.Url + "slow", "GET", "", "", out _, 200));

        // A 404 is expected as the status name, a colon and the response body.
        Assert.Equal("NotFound: nope", Ultility.CallApiRaw(true, server.Url + "missing", "GET", "", "", out _));
        // With false as the first argument the call still succeeds, but the response text comes
        // back empty.
        Assert.Equal("", Ultility.CallApiRaw(false, server.Url + "ok", "GET", "", "", out response));
        Assert.Equal("", response);
    }

    [Fact]
    public void CallApiRaw_CookiesAndDownload()
    {
        var cookies = new List<Cookie> { new Cookie("c1", "v1", "/", "127.0.0.1") };
        Assert.Equal("", Ultility.CallApiRaw(true, server.Url + "ok", "GET", "", "", out _, cookies));
        Assert.Equal("c1=v1", server.Headers["Cookie"]);

        // The Set-Cookie header from /cookie is expected to come back parsed and keyed by cookie
        // name; the overload with a list both sends and receives cookies.
        Assert.Equal("", Ultility.CallApiRawGetCookies(true, server.Url + "cookie", "GET", "", "", out _, out var received));
        Assert.Equal("abc", received["sid"].Value);
        Assert.Equal("", Ultility.CallApiRawGetCookies(true, server.Url + "cookie", "GET", "", "", cookies, out _, out received));
        Assert.Equal(("abc", "c1=v1"), (received["sid"].Value, server.Headers["Cookie"]));

        var request = (HttpWebRequest)WebRequest.Create(server.Url);
        // A new HttpWebRequest has no CookieContainer, so finding a single cookie afterwards shows
        // TryAddCookie created one; a null request returns false instead of throwing.
        Assert.True(request.TryAddCookie(new Cookie("c2", "v2", "/", "127.0.0.1")));
        Assert.Single(request.CookieContainer.GetCookies(new Uri(server.Url)));
        Assert.False(((HttpWebRequest)null).TryAddCookie(new Cookie("c", "v")));

        Assert.Equal("", Ultility.DownloadFile(server.Url + "file", "tok", out var stream));
        using (stream)
            Assert.Equal("file-bytes", new StreamReader(stream).ReadToEnd());
        Assert.Equal("tok", server.Headers["Authorization"]);
        // On a 404 the returned message names the URL and the stream stays null.
        Assert.Contains("Url: " + server.Url + "missing", Ultility.DownloadFile(server.Url + "missing", "", out var none));
        Assert.Null(none);
    }
}

// SeaweedFS volume and filer calls, against the SeaweedFS stand-in (stubs/seaweedfs.py) that run.sh starts.
public class SeaweedTests
{
    /// <summary>
    /// The variable is read on each use, and the exception says how to supply the store address
    /// when it is missing.
    /// </summary>
    static string Store => Environment.GetEnvironmentVariable("SEAWEEDFS_URL") ?? throw new InvalidOperationException("SEAWEEDFS_URL is not set: run the tests with bash run.sh test");
    static readonly HttpClient Http = new();

    [Fact]
    public async Task AssignThenUploadToTheVolume()
    {
        // The returned url is expected to equal the store address and count to echo the requested
        // 2; a second assign must hand out a different fid.
        Assert.Equal("", Ultility.NewSeaweedAssign(Store + "/dir/assign", out var sea, "photos", 2, 5));
        Assert.Matches(@"^\d+,[0-9a-f]+$", sea.fid);
        Assert.Equal(Store, sea.url);
        Assert.Equal(2, sea.count);
        Assert.Equal("", Ultility.NewSeaweedAssign(Store + "/dir/assign", out var second));
        Assert.NotEqual(sea.fid, second.fid);

        var bytes = Encoding.UTF8.GetBytes("ảnh đại diện");
        Assert.Equal("", Ultility.UploadFileSeaweed(new MemoryStream(bytes), "avatar.txt", sea.url.Replace("http://", "") + "/" + sea.fid, out dynamic answer));
        Assert.Equal(bytes.Length, (int)answer.size);
        Assert.Equal(bytes, await Http.GetByteArrayAsync(sea.url + "/" + sea.fid));

        // An empty link, a refused port and a path that is not a fid each return their own error
        // prefix instead of throwing.
        Assert.Equal("Chưa có cấu hình SeaweedLink", Ultility.NewSeaweedAssign("", out _));
        Assert.StartsWith("CallApiRaw GetSeaweedAssign: ", Ultility.NewSeaweedAssign($"http://127.0.0.1:{Listener.FreePort()}/dir/assign", out _));
        Assert.StartsWith("[UploadFileSeaweed] error", Ultility.UploadFileSeaweed(new MemoryStream(bytes), "", Store + "/not-a-fid", out _));
    }

    [Fact]
    public async Task Filer_EveryCall()
    {
        // ReloadConfig sets the shared static settings that every SeaweedFs call below reads; the
        // reset at the end empties them again.
        SeaweedFs.ReloadConfig(Store, "docs", "http://public.local/");
        // A fresh folder per run keeps the listing below limited to the files this test creates.
        var folder = "/t-" + Guid.NewGuid().ToString("N");
        // "/t-…/" plus "/img" plus "a.png" joins to "/t-…/img/a.png" with single slashes, and the
        // public URL drops the base's trailing slash; an empty name becomes "file" and "x" gains a
        // leading slash.
        Assert.Equal(folder + "/img/a.png", SeaweedFs.BuildSeaweedPath("a.png", out var publicUrl, folder + "/", "/img"));
        Assert.Equal("http://public.local" + folder + "/img/a.png", publicUrl);
        Assert.Equal("/x/file", SeaweedFs.BuildSeaweedPath("", out _, "x"));

        var small = folder + "/small.txt";
        (await SeaweedFs.UploadFileAsync(small, new MemoryStream(Encoding.UTF8.GetBytes("xin chào")),
            new Dictionary<string, string> { ["Seaweed-Author"] = "Nguyễn" }, "text/plain")).Ok();
        var meta = (await SeaweedFs.GetMetadataAsync(small)).Ok();
        // The non-ASCII header value comes back percent-escaped, so it is unescaped before
        // comparing.
        Assert.Equal("Nguyễn", Uri.UnescapeDataString(meta["Seaweed-Author"]));

        // With i % 251 the bytes do not repeat on 4096-byte boundaries, so chunks joined in the
        // wrong order would fail the comparison; 10,000 bytes make chunks of 4096, 4096 and 1808.
        var large = Enumerable.Range(0, 10_000).Select(i => (byte)(i % 251)).ToArray();
        var big = folder + "/sub/big.bin";
        (await SeaweedFs.UploadLargeFileAsync(big, new MemoryStream(large), 4096)).Ok();
        Assert.Equal(large, (await SeaweedFs.DownloadFileAsync(big)).Ok().ToArray());
        // The range end is inclusive: 100 to 149 is 50 bytes.
        Assert.Equal(large.Skip(100).Take(50).ToArray(), (await SeaweedFs.DownloadRangeAsync(big, 100, 149)).Ok().ToArray());

        (await SeaweedFs.CopyFileAsync(big, folder + "/copy.bin")).Ok();
        (await SeaweedFs.MoveFileAsync(folder + "/copy.bin", folder + "/moved.bin")).Ok();
        // A full URL starting with the store address works as well as a bare path, and the source
        // of a move must be gone afterwards.
        Assert.Equal(large, (await SeaweedFs.DownloadFileAsync(Store + folder + "/moved.bin")).Ok().ToArray());
        Assert.True((await SeaweedFs.DownloadFileAsync(folder + "/copy.bin")).IsError);
        // The listing is expected sorted and recursive, giving full file paths including the one
        // under sub/.
        Assert.Equal(new[] { folder + "/moved.bin", folder + "/small.txt", folder + "/sub/big.bin" }, (await SeaweedFs.ListDirectoryAsync(folder + "/")).Ok());

        (await SeaweedFs.DeleteFileAsync(small)).Ok();
        Assert.True((await SeaweedFs.DownloadFileAsync(small)).IsError);
        // Deleting or moving a file that is already gone is expected to return an error.
        Assert.True((await SeaweedFs.DeleteFileAsync(small)).IsError);
        Assert.True((await SeaweedFs.MoveFileAsync(small, folder + "/x")).IsError);

        // With empty settings, calls return a General.Failure error instead of throwing.
        SeaweedFs.ReloadConfig("", "", "");
        var unset = await SeaweedFs.UploadFileAsync("a.txt", new MemoryStream(new byte[1]));
        Assert.Equal("General.Failure", unset.FirstError.Code);
        Assert.Contains("metadata: null", unset.FirstError.Description);
        Assert.True((await SeaweedFs.ListDirectoryAsync("/")).IsError);
    }
}
