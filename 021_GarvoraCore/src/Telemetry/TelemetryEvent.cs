/*
 * Describes one telemetry report as an immutable record holding the app, brand, session, runtime,
 * optional release, page, user, HTTP and breadcrumb details, and the error itself. Id, App, Brand,
 * Session and Runtime are required, so every object initializer must set them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Core.Telemetry
{
    public sealed record TelemetryEvent
    {
        /// <summary>
        /// Stays 1 unless the creator sets another value.
        /// </summary>
        public int V { get; init; } = 1;
        public required string Id { get; init; }
        public long Ts { get; init; }
        public required string App { get; init; }
        public required string Brand { get; init; }
        public string Env { get; init; } = "production";
        public TelemetryRelease? Release { get; init; }
        /// <summary>
        /// With no explicit values, an event is an unhandled, manually reported "exception" at
        /// "error" level in "production".
        /// </summary>
        public string Kind { get; init; } = "exception";
        public string Level { get; init; } = "error";
        public bool Handled { get; init; }
        public string Mechanism { get; init; } = "manual";
        public TelemetryError? Error { get; init; }
        public TelemetryPage? Page { get; init; }
        public required TelemetrySession Session { get; init; }
        public string? Location { get; init; }
        public TelemetryUser? User { get; init; }
        public required TelemetryRuntime Runtime { get; init; }
        public List<TelemetryCrumb>? Breadcrumbs { get; init; }
        public TelemetryHttp? Http { get; init; }
        public Dictionary<string, string>? Tags { get; init; }
        public string? Fp { get; init; }
    }
}
