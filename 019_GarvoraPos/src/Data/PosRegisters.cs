/*
 * Declares the register contracts: a per-location string cache, an async JsonObject store with a
 * mutate callback, and enums for device offers and register state.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Data;

public interface IPosRegisterCache
{
    string Doc(string locationId);
    void SetDoc(string locationId, string text);
    string Ack(string locationId);
    void SetAck(string locationId, string lockId);
}

public interface IPosRegistersStore
{
    Task<JsonObject> ReadAsync(string locationId, CancellationToken ct = default);
    /// <summary>
    /// The callback maps one JsonObject to another. Awaiting the call yields a JsonObject.
    /// </summary>
    Task<JsonObject> MutateAsync(string locationId, Func<JsonObject, JsonObject> fn, CancellationToken ct = default);
}

public enum PosDeviceOffer { First, Same, Pending, Changed }

public enum PosRegisterState { Active, Locked, Retired }
