/*
 * Reads the owner's login codes and changes them only by writing signal payloads, never by editing
 * the codes object directly. Each write first passes the owner-only access check, then resolves
 * the owner id. New ids are generated against both the caller's known ids and the locally stored
 * codes. Reads fetch per-code detail objects in parallel and parse the codes a second time with
 * them merged in.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Business.Codes;
using Garvora.Business.Data;
using Garvora.Core.Models;

namespace Garvora.Business.Devices;

/// <summary>Единственный писатель <c>business/client/codes.json</c>: коды входа меняются через серверный сигнал.</summary>
public sealed class LoginCodesRepository
{
    private readonly BusinessEnv env;
    private readonly ClientCodesRepository clientCodes;
    /// <summary>
    /// Delegate that reports the current session's access level; it gates every write and is also
    /// exposed as is through AccessAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<LoginCodesAccess>> access;

    public LoginCodesRepository(BusinessEnv env, ClientCodesRepository clientCodes, Func<CancellationToken, Task<LoginCodesAccess>> access)
    {
        this.env = env;
        this.clientCodes = clientCodes;
        this.access = access;
    }

    public Task<LoginCodesAccess> AccessAsync(CancellationToken ct = default)
    {
        return this.access(ct);
    }

    public async Task<IReadOnlyList<LoginCodeItem>> LoadAsync(CancellationToken ct = default)
    {
        string b = await this.env.OwnerIdAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        string sub = b;
        b = await this.env.ReadOrNullAsync(ClientCodesCodec.CodesKey(sub), ct).ConfigureAwait(continueOnCapturedContext: false);
        JsonObject codes = BusinessEnv.ParseObject(b);
        bool seeAll = await this.SeeAllAdminAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        // This first parse has no details; it only lists the ids whose detail objects must be
        // fetched.
        IReadOnlyList<LoginCodeItem> j = LoginCodesCodec.Parse(codes, null, seeAll);
        Dictionary<string, JsonObject> details = new Dictionary<string, JsonObject>();
        // Detail reads run concurrently; a failed read leaves that code without details instead of
        // failing the whole load, but cancellation still propagates.
        await Task.WhenAll(j.Select(async delegate (LoginCodeItem c)
        {
            try
            {
                JsonObject jsonObject = BusinessEnv.ParseObject(await this.env.ReadOrNullAsync(LoginCodesCodec.DetailsKey(sub, c.Id), ct).ConfigureAwait(continueOnCapturedContext: false));
                if (jsonObject != null)
                {
                    // The async delegates can complete on different threads, so writes to the
                    // shared dictionary are serialized.
                    lock (details)
                    {
                        details[c.Id] = jsonObject;
                    }
                }
            }
            catch (Exception ex2) when (!(ex2 is OperationCanceledException))
            {
            }
        })).ConfigureAwait(continueOnCapturedContext: false);
        // The same codes object is parsed again, now with whatever details were found.
        return LoginCodesCodec.Parse(codes, details, seeAll);
    }

    /// <summary>Создаёт код входа для устройства и отправляет сигнал на изменение кодов.</summary>
    public async Task<(string Id, SignalResult Signal)> CreateDeviceAsync(NewDeviceCode c, IReadOnlySet<string> existing, CancellationToken ct = default)
    {
        await this.EnsureAllowedAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        SignalResult b;
        string f = await this.env.OwnerIdAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        string sub2 = f;
        // The new id must avoid every id in the Taken set, so a duplicate known to the caller or
        // already stored is not reused.
        f = await this.clientCodes.GenerateCodeIdAsync(sub2, this.Taken(sub2, existing), ct).ConfigureAwait(continueOnCapturedContext: false);
        string id = f;
        string sub = sub2;
        JsonObject jsonObject = new JsonObject();
        f = id;
        // The change object has a single key, the new id, mapped to the encoded code value with
        // the current ISO time.
        jsonObject[f] = LoginCodesCodec.DeviceValue(c, this.env.NowIso());
        // Creation is sent as a signal with an empty deletion list; the returned id is the
        // generated one, whatever the signal result.
        b = await this.WriteSignalAsync(sub, jsonObject, Array.Empty<string>(), ct).ConfigureAwait(continueOnCapturedContext: false);
        return (Id: id, Signal: b);
    }

    /// <summary>Создаёт admin-код входа (owner-only).</summary>
    public async Task<(string Id, SignalResult Signal)> CreateAdminAsync(string name, string pin, IReadOnlySet<string> existing, CancellationToken ct = default)
    {
        await this.EnsureAllowedAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        SignalResult b;
        string e = await this.env.OwnerIdAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        string sub2 = e;
        e = await this.clientCodes.GenerateCodeIdAsync(sub2, this.Taken(sub2, existing), ct).ConfigureAwait(continueOnCapturedContext: false);
        string id = e;
        string sub = sub2;
        JsonObject jsonObject = new JsonObject();
        e = id;
        jsonObject[e] = LoginCodesCodec.AdminValue(name, pin, this.env.NowIso());
        b = await this.WriteSignalAsync(sub, jsonObject, Array.Empty<string>(), ct).ConfigureAwait(continueOnCapturedContext: false);
        return (Id: id, Signal: b);
    }

    public async Task<SignalResult> DeleteAsync(string id, CancellationToken ct = default)
    {
        await this.EnsureAllowedAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        string b = await this.env.OwnerIdAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        // Deletion is the inverse shape: no changes, and a one-element deletion list.
        return await this.WriteSignalAsync(b, new JsonObject(), [id], ct).ConfigureAwait(continueOnCapturedContext: false);
    }

    private HashSet<string> Taken(string sub, IReadOnlySet<string> existing)
    {
        // Comparison ignores case, so ids differing only in letter case count as taken.
        HashSet<string> hashSet = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        // Ids come from a peek at the stored codes text for this owner, which is not re-read from
        // the server here.
        hashSet.UnionWith(ClientCodesCodec.AllIds(this.env.Storage.PeekText(this.env.DataBucket, ClientCodesCodec.CodesKey(sub))));
        return hashSet;
    }

    private async Task EnsureAllowedAsync(CancellationToken ct)
    {
        // Any level other than Owner throws, so no signal is written for such sessions.
        if (await this.access(ct).ConfigureAwait(continueOnCapturedContext: false) != LoginCodesAccess.Owner)
        {
            throw new InvalidOperationException("codes.json: коды входа ведёт только владелец сессией не по коду");
        }
    }

    private async Task<bool> SeeAllAdminAsync(CancellationToken ct)
    {
        try
        {
            // A missing email yields false; only addresses ending in this domain, in any letter
            // case, get the see-all view.
            return (await this.env.Sessions.CurrentEmailAsync(ct).ConfigureAwait(continueOnCapturedContext: false))?.EndsWith("@vendor-staff.example", StringComparison.OrdinalIgnoreCase) ?? false;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // Failing to read the session degrades to the restricted view instead of failing the
            // load.
            return false;
        }
    }

    private Task<SignalResult> WriteSignalAsync(string sub, JsonObject changes, IReadOnlyList<string> deletions, CancellationToken ct)
    {
        long num = this.env.NowMs();
        // For example, num 1700000000000 gives a request id such as "1700000000000-k3x9a0b": the
        // millisecond time plus seven random characters.
        string requestId = $"{num}-{RandomLower(7)}";
        JsonObject payload = ClientCodesCodec.BuildSignalPayload(changes, deletions, num, requestId, this.env.NowIso());
        // The signal path includes the request id, so each write goes to its own signal entry.
        return this.env.PutAsync(ClientCodesCodec.SignalPath(sub, requestId), payload, "codes.update", "codes", ct);
    }

    private static string RandomLower(int n)
    {
        return string.Create(n, 0, delegate(Span<char> s, int _)
        {
            for (int j = 0; j < s.Length; j++)
            {
                // GetInt32(36) picks an index from 0 to 35 uniformly, covering the whole
                // 36-character alphabet.
                s[j] = "0123456789abcdefghijklmnopqrstuvwxyz"[RandomNumberGenerator.GetInt32(36)];
            }
        });
    }
}
