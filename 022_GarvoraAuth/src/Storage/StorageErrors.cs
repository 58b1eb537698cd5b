/*
 * Defines IOException subtypes for storage outcomes, plus a classifier that callers use in
 * exception filters to detect a missing object.
 */
using System;
using System.IO;
using Garvora.Core.Storage;

namespace Garvora.Auth.Storage;

public sealed class StorageNotFoundException : IOException
{
    public StorageNotFoundException(string bucket, string key) : base($"not found: {bucket}/{key}")
        => (Bucket, Key) = (bucket, key);

    public string Bucket { get; }
    public string Key { get; }
}

public sealed class StorageUnsupportedException : IOException
{
    public StorageUnsupportedException(string message) : base(message) { }
}

public sealed class CourierPositionRejectedException : IOException
{
    public CourierPositionRejectedException(string code, int httpStatus, string message)
        : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }

    public string Code { get; }
    public int HttpStatus { get; }

    /// <summary>
    /// True for every code except the three listed, including a null code; for example "stale_fix"
    /// gives false, and any other code gives true.
    /// </summary>
    public bool StopsPublication => Code is not ("stale_fix" or "bad_request" or "too_large");
}

public static class StorageErrors
{
    /// <summary>
    /// Matches either the local not-found type or an S3WriteError with status 404 or code
    /// NoSuchKey.
    /// </summary>
    public static bool IsNotFound(Exception e) => e switch
    {
        StorageNotFoundException => true,
        S3WriteError s3 => s3.Status == 404 || s3.Code == "NoSuchKey",
        _ => false,
    };
}
