using Garvora.Core.Storage;

namespace Garvora.Tests.Core;

public sealed class S3RequestSignerTests
{
    private const string AccessKey = "AKIAIOSFODNN7EXAMPLE";
    private const string Secret = "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY";

    [Fact]
    public void The_signature_matches_the_sigv4_reference_example()
    {
        // AWS's documented example: GET /test.txt on examplebucket with a Range header.
        var headers = new Dictionary<string, string>
        {
            ["Host"] = "examplebucket.s3.amazonaws.com",
            ["Range"] = "bytes=0-9",
            ["x-amz-content-sha256"] = S3RequestSigner.EmptySha256,
            ["x-amz-date"] = "20130524T000000Z",
        };
        var auth = S3RequestSigner.Authorization("GET", "/test.txt", headers, S3RequestSigner.EmptySha256,
            "us-east-1", AccessKey, Secret, "20130524T000000Z");
        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request, " +
                     "SignedHeaders=host;range;x-amz-content-sha256;x-amz-date, " +
                     "Signature=f0e8bdb87c964420e857bd35b5d6ed310bd44f0170aba48dd91039c6036bdb41", auth);
    }

    [Fact]
    public void A_signed_put_escapes_the_key_signs_the_session_token_and_leaves_host_to_the_client()
    {
        var request = S3RequestSigner.Put("data.garvora", "users/u1/a b.json", "{}"u8.ToArray(), "application/json",
            new S3SigningCredentials(AccessKey, Secret, "session-token"), "eu-central-1",
            DateTimeOffset.Parse("2025-03-01T10:00:00Z"));

        Assert.Equal("https://s3.eu-central-1.amazonaws.com/data.garvora/users/u1/a%20b.json", request.Url);
        Assert.Equal("session-token", request.Headers["x-amz-security-token"]);
        Assert.False(request.Headers.ContainsKey("host"));
        Assert.Contains("SignedHeaders=content-type;host;x-amz-content-sha256;x-amz-date;x-amz-security-token,",
            request.Headers["Authorization"]);
    }
}
