/*
 * Pairs a yc-auth user id with its email.
 */
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Yc;

public sealed record YcUser(string UserId, string Email);
