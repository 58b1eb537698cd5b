namespace Garvora.UiPersonalization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>A server's in-conversation data entry request (garvora-standards.md
///  §6.5), normalised for the view: each property carries its input convention
///  (field kind + readonly/required/default + constraints, §6.4).</summary>
public sealed record InputForm(
    string RequestId,
    string OperationId,
    string OperationVersion,
    string SchemaHash,
    string ContextRevision,
    string ExpiresAt,
    int StepIndex,
    int StepTotal,
    IReadOnlyList<InputField> Fields,
    IReadOnlyList<InputIssue> Issues,
    IReadOnlyDictionary<string, string> Keep)
{
    /// <summary>complex fields that are not readonly</summary>
    public IReadOnlyList<InputField> ComplexFields =>
        Fields.Where(f => !f.Readonly && f.Complex).ToList();

    /// <summary>no complex field is required, so the form can be submitted.</summary>
    public bool CanSubmit => ComplexFields.All(f => !f.Required);

    /// <summary>no native form - hand the user straight to the editor</summary>
    public string ManualTarget => InputForms.ManualTarget(OperationId);

    /// <summary>any submission will answer requestRequired - re-render first</summary>
    public bool Stale => Issues.Any(i => InputForms.RefreshCodes.Contains(i.Code));

    /// <summary>Step 0 only promises data "until ExpiresAt" - never submit a
    ///  reply the convention has already declared stale. An unreadable
    ///  ExpiresAt counts as expired.</summary>
    public bool Expired(DateTimeOffset now) =>
        InputForms.IsoTime(ExpiresAt) is not { } expires || now >= expires;
}

/// <summary>garvora-standards.md §6.5 reply - built from the form's values.</summary>
public sealed record InputReply(
    string RequestId,
    string SchemaHash,
    string ContextRevision,
    Dictionary<string, object?> Values)
{
    /// <summary>shell "input_reply" envelope shape</summary>
    public Dictionary<string, object?> ToJson() => new()
    {
        ["requestId"] = RequestId,
        ["schemaHash"] = SchemaHash,
        ["contextRevision"] = ContextRevision,
        ["values"] = Values,
    };
}
