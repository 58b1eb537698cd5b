/*
 * Checks how failed HTTP and S3 replies become GarvoraCoreException values and how those
 * exceptions are classified, both for storage reads and for messages shown to users. Failure wraps
 * a status and UTF-8 body in an HttpResult with no headers. It then returns the exception that
 * EnsureSuccess throws for a POST to a fixed URL.
 */
using System.Text;
using Garvora.Core.Net;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Tests.Core;

public sealed class CoreErrorTests
{
    private static GarvoraCoreException Failure(int status, string body)
    {
        var reply = new HttpResult(status, Encoding.UTF8.GetBytes(body), new Dictionary<string, string>());
        return Assert.Throws<GarvoraCoreException>(() =>
            GarvoraHttpClient.EnsureSuccess(reply, "https://api.example/x", HttpMethod.Post));
    }

    [Fact]
    public void A_failed_call_carries_the_servers_error_body_into_its_message()
    {
        // The JSON body's error field fills Api.Error, and both fields join the message as method,
        // URL, arrow, status, then error and message.
        var e = Failure(404, """{"error":"domain_not_found","message":"no such place"}""");
        Assert.Equal(CoreErrorKind.Http, e.Kind);
        Assert.Equal(404, e.StatusCode);
        Assert.Equal("domain_not_found", e.Api!.Error);
        Assert.Equal("POST https://api.example/x -> HTTP 404: domain_not_found — no such place", e.Message);
        // A body that isn't JSON leaves Api null.
        Assert.Null(Failure(502, "<html>bad gateway</html>").Api);
    }

    /// <summary>
    /// 401 and 403 are both Denied for reads, but only 401 means an expired Session to the user.
    /// 404 is NotFound, and 503 is a generic failure or Service.
    /// </summary>
    [Theory]
    [InlineData(404, StorageReadFailure.NotFound, UserFailure.NotFound)]
    [InlineData(403, StorageReadFailure.Denied, UserFailure.Denied)]
    [InlineData(401, StorageReadFailure.Denied, UserFailure.Session)]
    [InlineData(503, StorageReadFailure.Failed, UserFailure.Service)]
    public void An_http_failure_is_classified_by_its_status(int status, StorageReadFailure read, UserFailure user)
    {
        var e = Failure(status, "");
        Assert.Equal(read, StorageReadFailures.Classify(e));
        Assert.Equal(user, UserFailures.Classify(e));
    }

    [Fact]
    public void An_s3_refusal_is_read_from_its_xml_body()
    {
        // The S3 error code in the XML body decides the kind. ExpiredToken marks expired
        // credentials and maps to Session, and NoSuchKey reads as NotFound even on a 400 status.
        var e = S3WriteError.FromBody(403, "<Error><Code>ExpiredToken</Code><Message>expired</Message></Error>"u8.ToArray());
        Assert.True(e.IsExpiredCredentials);
        Assert.Equal(UserFailure.Session, UserFailures.Classify(e));
        Assert.Equal(StorageReadFailure.NotFound,
            StorageReadFailures.Classify(S3WriteError.FromBody(400, "<Error><Code>NoSuchKey</Code></Error>"u8.ToArray())));
    }
}
