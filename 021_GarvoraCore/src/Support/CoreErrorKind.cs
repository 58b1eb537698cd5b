/*
 * Core failure categories: invalid URL, HTTP status, authentication, token, or not found.
 */
namespace Garvora.Core.Support;

public enum CoreErrorKind
{
    InvalidUrl,
    HttpStatus,
    NotAuthenticated,
    InvalidToken,
    NotFound
}
