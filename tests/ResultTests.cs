/*
 * Checks the helpers that need no server: Result status codes and payload shaping, ErrorOr
 * conversions, exception reports, API error metadata, log message markers, hashing and tokens,
 * JSON and step timing. Each test builds a value and compares it with exact expected text, so any
 * change to markers, separators or default messages fails here.
 */
using System.Text;
using ErrorOr;
using Newtonsoft.Json.Linq;
using RALDAZA.Core;
using RALDAZA.Utils;
using Xunit;

namespace RALDAZA.Tests;

public class ResultTests
{
    [Fact]
    public void Result_MapsStatusAndShapesThePayload()
    {
        Assert.Equal(200, new Result(Result.Ok, "x").StatusCode);
        Assert.Equal(400, new Result(Result.Error, "x").StatusCode);
        Assert.Equal(401, new Result(Result.Unauthorized, "x").StatusCode);
        var other = new Result(5, "x");
        // Any status other than the named ones is expected to map to 202 and count as an error.
        Assert.Equal(202, other.StatusCode);
        Assert.True(other.isError);

        // Setting the third argument to true turns the payload into Base64 of its UTF-8 JSON.
        var encoded = new Result(Result.Ok, new { A = 1 }, true, true);
        Assert.Equal("{\"A\":1}", Encoding.UTF8.GetString(Convert.FromBase64String((string)encoded.Object)));

        // Setting only the fourth argument gives a JObject with camel-cased keys at every depth,
        // and no original-case key remains.
        var camel = new Result(Result.Ok, new { UserName = "an", Items = new[] { new { ItemId = 1 } } }, false, true);
        var json = (JObject)camel.Object;
        Assert.Equal("an", (string)json["userName"]);
        Assert.Equal(1, (int)json["items"][0]["itemId"]);
        Assert.Null(json["UserName"]);

        // Each read of ResultOk is expected to give a new instance, so changing one cannot affect
        // another.
        Assert.NotSame(Result.ResultOk, Result.ResultOk);
        Assert.Equal(5, (int)5.ToResultOk().Object);
        Assert.Equal(2.5, (double)2.5.ToResultOk().Object);
        Assert.Equal("x", "x".ToResultOk().Object);
        Assert.Equal("Inh4Ig==", Result.GetResultOk("xx", true).Object);
        Assert.Equal("msg", new Sample().ToResultError("msg").Object);
        Assert.Equal(Result.Error, "bad".ToResultError().Status);
        Assert.Equal("[MessageForUser] bad", "bad".ToResultError_User().Object);
        // The string is treated as a log ID and wrapped in the general system message.
        Assert.Equal(Log.MessageGeneralErrorEn + " [#12]", "12".ToResultError_System().Object);
        Assert.Equal(202, new Sample().ToResult(5).StatusCode);
    }

    [Fact]
    public void ErrorOr_ToResult()
    {
        var sample = new Sample();
        ErrorOr<Sample> value = sample;
        Assert.Same(sample, value.ToResult().Object);
        Assert.Equal("", ((ErrorOr<Success>)Result.Success).ToResult().Object);
        // For a value, the Object holds the value itself and not the message argument.
        Assert.Equal(5, ((ErrorOr<int>)5).ToResult("done").Object);

        // The text between the user marker and the detail marker is kept, prefixed by the code and
        // " - ", and the detail is dropped.
        ErrorOr<Sample> forUser = Error.Validation("Input", "[MessageForUser] Nhập sai[MoreDetailLog] id=5");
        var result = forUser.ToResult();
        Assert.Equal(Result.Error, result.Status);
        Assert.Equal("Input - Nhập sai", result.Object);
    }

    /// <summary>
    /// Throwing and catching gives the exception a stack trace, which a newly constructed Exception
    /// lacks.
    /// </summary>
    static Exception Thrown()
    {
        try { throw new InvalidOperationException("boom", new Exception("inner")); }
        catch (Exception ex) { return ex; }
    }

    [Fact]
    public void ExceptionsBecomeErrors()
    {
        var failure = Thrown().ToFailureError();
        Assert.Equal(ErrorType.Failure, failure.Type);
        // The report goes into Code, while Description keeps ErrorOr's default failure text.
        Assert.Equal("A failure has occurred.", failure.Description);
        Assert.StartsWith("[LỖI HỆ THỐNG]", failure.Code);
        Assert.Contains("Vị trí   : ResultTests.ExceptionsBecomeErrors (Dòng ", failure.Code);
        Assert.Contains("Kiểu lỗi : System.InvalidOperationException", failure.Code);
        Assert.Contains("Lỗi con  : inner", failure.Code);
        Assert.Contains("Đầu StackTrace :", failure.Code);

        var unexpected = new Exception("not thrown").ToUnexpectedError();
        Assert.Equal(ErrorType.Unexpected, unexpected.Type);
        // Without an inner exception, the report ends with the line for no inner error.
        Assert.EndsWith("Lỗi con  : (không có)", unexpected.Code);

        var error = Thrown().ToError("Code1");
        Assert.Equal("Code1", error.Code);
        Assert.Equal("boom", error.Description);
        Assert.True(error.IsExceptionError());
        Assert.Equal("System.InvalidOperationException", error.GetApiMetadata().ExceptionType);
        // Without a code, the exception's short type name is used.
        Assert.Equal("InvalidOperationException", Thrown().ToError().Code);
    }

    [Fact]
    public void ApiErrorMetadata_RoundTripsThroughErrorMetadata()
    {
        var meta = new ApiErrorMetadata { RequestUrl = "u", RequestMethod = "GET", StatusCode = 404, ReasonPhrase = "Not Found", ResponseBody = "nope", TimeoutMs = 10 };
        var error = Error.Failure("HTTP_404", "d", meta.ToDictionary());
        Assert.True(error.TryGetApiMetadata(out var back));
        Assert.Equal("u", back.RequestUrl);
        Assert.Equal(404, error.GetHttpStatusCode());
        Assert.Equal("nope", error.GetResponseBody());
        Assert.True(error.IsHttpResponseError());
        // A set TimeoutMs alone makes IsTimeoutError true, next to the status-based checks.
        Assert.True(error.IsTimeoutError());
        Assert.False(error.IsExceptionError());

        var noStatus = new ApiErrorMetadata { ReasonPhrase = "dropped", ResponseBody = "dropped" }.ToDictionary();
        // Without a status code only the request fields are kept: reason and body are dropped, and
        // an unset TimeoutMs is absent.
        Assert.Equal(new[] { "RequestUrl", "RequestMethod" }, noStatus.Keys);

        var plain = Error.Failure("x", "y");
        Assert.False(plain.TryGetApiMetadata(out _));
        Assert.Equal("", plain.GetResponseBody());
        Assert.Null(plain.GetHttpStatusCode());
        // StatusCode must be stored as an int; a long is not converted, and the cast fails.
        Assert.Throws<InvalidCastException>(() => ApiErrorMetadata.FromDictionary(new Dictionary<string, object> { ["StatusCode"] = 404L }));
    }

    // Formatting only; ProcessError's log write is in DatabaseTests.
    [Fact]
    public void LogMessages_Format()
    {
        Assert.Equal("[MessageForUser] Sai", "Sai".ToMessageForUser());
        // Parameters are listed as name: value with "; " between them, and a null value leaves
        // nothing after its colon.
        Assert.Equal("Sai[MoreDetailLog] Save: a: 1; b:", "Sai".ToMNFMessage("Save", new { a = 1, b = (string)null }));
        Assert.Equal("Sai[MoreDetailLog] Save", "Sai".ToMNFMessage("Save"));
        var forUser = "Sai".ToUMMessage("Save", new { id = 5 });
        Assert.Equal("[MessageForUser] Sai[MoreDetailLog] Save: id: 5", forUser);
        Assert.True(forUser.IsMessageForUser());
        Assert.Equal("Sai", forUser.GetMessageForUser());
        // Text before the marker is kept and the marker is removed; with no marker the result is
        // null.
        Assert.Equal("Trước Sai", "Trước [MessageForUser] Sai".GetMessageForUser());
        Assert.Null("Sai".GetMessageForUser());

        Assert.Equal(Log.MessageGeneralErrorEn + " [#12]", "12".ToMessage(""));
        Assert.Equal("Lỗi [#12]", "12".ToMessage("Lỗi"));
        Assert.Equal("Mã 12 [#12]", "12".ToMessage(id => "Mã " + id));
        Assert.Equal(Log.MessageGeneralErrorEn + " [#7]", "7".ToGeneralSystemErrorMessage());

        // A backslash path is cut down to its file name, while a forward-slash path stays whole.
        Assert.Equal("Failed. {id: 5}. AtSave: Svc.cs,Line: 42", Log.BuildLog("Failed", new { id = 5 }, "Save", @"C:\src\Svc.cs", 42));
        Assert.Equal("Failed. AtSave: /src/Svc.cs,Line: 42", Log.BuildLog("Failed", "Save", "/src/Svc.cs", 42));
        Assert.Equal("msg: a: 1", "msg".AddLog(new { a = 1 }));
        // With T as object no members are listed, and a null argument also gives an empty string.
        Assert.Equal("", Log.BuildParametersToString<object>(new { a = 1 }));
        Assert.Equal("", Log.BuildParametersToString<Sample>(null));
        Assert.False("".HasError());
        // Any non-empty text, even text starting with a space, counts as an error.
        Assert.True(" x".HasError());

        // Blank input is expected to write nothing and return an empty string.
        Assert.Equal("", Log.ProcessError(""));
        Assert.Equal("", Log.WriteErrorLog(" "));
    }

    [Fact]
    public void Crypto_HashesTokensPasswords()
    {
        // Digests are expected as lowercase hex.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", "abc".ToMd5().Value);
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "abc".ToSha256().Value);
        Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8",
            "The quick brown fox jumps over the lazy dog".ToHmacSha256("key").Value);
        // The expected value contains '_', a character only the URL-safe alphabet uses; the round
        // trip with Vietnamese text checks UTF-8 handling.
        Assert.Equal("Pz8_", "???".ToBase64Url().Value);
        Assert.Equal("???", "Pz8_".FromBase64Url().Value);
        Assert.Equal("Tiếng Việt", "Tiếng Việt".ToBase64Url().Value.FromBase64Url().Value);

        // Blank input, an empty HMAC key and non-Base64 text return errors instead of throwing;
        // "abcde" has 5 characters, a length no Base64 text can have.
        Assert.Equal("Chuỗi đầu vào không được để trống.", " ".ToMd5().FirstError.Description);
        Assert.True("abc".ToHmacSha256("").IsError);
        Assert.Equal("Chuỗi không đúng định dạng Base64.", "abcde".FromBase64Url().FirstError.Description);

        // Expects 43 characters from the URL-safe alphabet with no '=' padding, and two calls must
        // differ.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", CryptoExtensions.GenerateSecureToken());
        Assert.NotEqual(CryptoExtensions.GenerateSecureToken(), CryptoExtensions.GenerateSecureToken());
        // A requested length of 3 comes back as 8.
        Assert.Equal(8, CryptoExtensions.GenerateSecurePassword(3).Length);
        // The check repeats because the output is random: every password must contain each
        // character class and none of I, O, l, o, 0 or 1.
        for (int i = 0; i < 20; i++)
        {
            var password = CryptoExtensions.GenerateSecurePassword(12);
            Assert.Equal(12, password.Length);
            Assert.Matches("[A-Z]", password);
            Assert.Matches("[a-z]", password);
            Assert.Matches("[2-9]", password);
            Assert.Matches("[@#$%&*!]", password);
            Assert.DoesNotMatch("[IOlo01]", password);
        }
    }

    [Fact]
    public void Json_ToAndFromObjects()
    {
        var json = new Sample { Id = 3, Name = null }.ToJsonString().Value;
        // Null properties are left out of the JSON.
        Assert.DoesNotContain("Name", json);
        Assert.Equal(3, json.FromJson<Sample>().Value.Id);
        Assert.Equal("", ((Sample)null).ToJsonString().Value);
        Assert.Equal("JSON rỗng.", "".FromJson<Sample>().FirstError.Description);
        Assert.Equal("JSON deserialize ra null.", "null".FromJson<Sample>().FirstError.Description);
        // For malformed JSON, the error code is the exception type name.
        Assert.Equal("JsonReaderException", "{bad".FromJson<Sample>().FirstError.Code);
    }

    [Fact]
    public void StepDurations_TimesEachStep()
    {
        var steps = new StepDurations();
        steps.Start();
        Thread.Sleep(30);
        steps.AddStep("Load", "rows");
        steps.Stop();
        Thread.Sleep(40);
        steps.Start();
        steps.AddStep("Parse");

        // [.,] accepts either decimal separator, since the text follows the current culture.
        Assert.Matches(@"^Load: \d+[.,]\d\d ms\. \[rows\]; Parse: \d+[.,]\d\d ms\.$", steps.StepDurationsInfo);
        var ms = steps.StepDurationsInfo.Split(';').Select(s => double.Parse(s.Split(':')[1].Split(" ms")[0].Trim())).ToArray();
        // Load covers the 30 ms sleep and Parse only the time after the restart; the 40 ms pause
        // while stopped is not counted, so the total stays under 70.
        Assert.True(ms[0] >= 30);
        Assert.True(ms[1] < 30);
        Assert.True(steps.TotalElapsed < 30 + 40);
    }
}
