/*
 * Records for a lead taken at a location through a channel, with claim, field and target records
 * beside it; Lead derives a row key and, for some channels, a pattern-checked claim key.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Leads;

public sealed record LeadClaim(string Key, string Sub, string Name, string At, string? Note);

public sealed record LeadField(string Label, string Value);

public sealed record Lead
{
    public required LeadChannel Channel { get; init; }

    public required string Id { get; init; }

    public required string LocationId { get; init; }

    public string? Name { get; init; }

    public string? Phone { get; init; }

    public string? Email { get; init; }

    public string? At { get; init; }

    public string? Summary { get; init; }

    /// <summary>
    /// Defaults to an empty array when no fields are set.
    /// </summary>
    public IReadOnlyList<LeadField> Fields { get; init; } = Array.Empty<LeadField>();

    public string? PageUrl { get; init; }

    public string? Group { get; init; }

    public bool Captured { get; init; }

    public string? Timing { get; init; }

    public string? PreferredTime { get; init; }

    public bool Unsubscribed { get; init; }

    public bool LocalId { get; init; }

    /// <summary>
    /// Joins the channel's wire form from Leads.Wire and Id with a colon.
    /// </summary>
    public string RowKey => Leads.Wire(Channel) + ":" + Id;

    /// <summary>
    /// Only Callback, Form, Popup, and Message leads without LocalId get a prefixed key, such as
    /// "form:42" for a Form lead with Id "42". That key is kept only if Leads.ClaimKeyRe matches
    /// it, so the result is otherwise null.
    /// </summary>
    public string? ClaimKey => Channel switch
    {
        LeadChannel.Callback => "lead:" + Id,
        LeadChannel.Form => "form:" + Id,
        LeadChannel.Popup => "popup:" + Id,
        LeadChannel.Message when !LocalId => "message:" + Id,
        _ => null,
    } is { } key && Leads.ClaimKeyRe.IsMatch(key) ? key : null;
}

public sealed record LeadTarget(string LocationId, LeadChannel? Channel, string? Id);
