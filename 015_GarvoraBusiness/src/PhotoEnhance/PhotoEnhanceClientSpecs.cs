/*
 * Declares immutable records describing enhancement kinds, job states, errors, window states, down
 * reasons and endpoints, with every record except the endpoint one carrying a PhotoEnhanceLabel.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.PhotoEnhance;

public sealed record PhotoEnhanceKindSpec(
  string Id
 ,string Primary
 ,IReadOnlyList<string> Operations
 ,bool People
 ,bool Generative
 ,PhotoEnhanceLabel Label
);

public sealed record PhotoEnhanceJobStateSpec(
  string Id
 ,string Stage
 ,bool Terminal
 ,PhotoEnhanceLabel Label
);

public sealed record PhotoEnhanceErrorSpec(
  string Code
 ,int Http
 ,string Scope
 ,string? Action
 ,PhotoEnhanceLabel Message
);

public sealed record PhotoEnhanceWindowStateSpec(
  string Id
 ,string Primary
 ,PhotoEnhanceLabel Text
);

public sealed record PhotoEnhanceDownReasonSpec(
  string Id
 ,bool FreeRedo
 ,PhotoEnhanceLabel Label
);

/// <summary>
/// Query and IdempotencyKey are nullable, so an endpoint may declare neither.
/// </summary>
public sealed record PhotoEnhanceEndpointSpec(
  string Id
 ,string Method
 ,string Path
 ,IReadOnlyList<string>? Query
 ,string? IdempotencyKey
);
