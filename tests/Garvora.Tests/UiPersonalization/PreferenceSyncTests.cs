/*
 * Tests the preference-sync layer. PersonalizationStore keeps a device id, opt-in flags, synced
 * document metadata and a queue of pending patches in one file inside a per-test temporary
 * directory. SyncGate.Evaluate turns the sign-in, opt-in, confirmation, connectivity and app
 * signals into LocalOnly, Blocked or Ready. DeviceQueue picks the queued patches a Ready identity
 * may send and classifies status codes for Settle, and ControlContracts.ViewPanel renders the
 * panel from the gate state. Persistence is checked by opening a second store on the same path.
 */
using Garvora.UiPersonalization;

namespace Garvora.Tests.UiPersonalization;

public sealed class PreferenceSyncTests : IDisposable
{
    /// <summary>
    /// Gives each test its own directory, so stores never share a file; xUnit makes a new instance
    /// per test, and Dispose deletes the directory.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "uip-" + Guid.NewGuid().ToString("N"));
    string StorePath => Path.Combine(_dir, PersonalizationStore.FileName);

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// The first positional flag is fixed to true and every other signal defaults to ready, so each
    /// case changes only the signal it tests.
    /// </summary>
    static SyncGate.Input Signals(PrefIdentity? id, bool optedIn = true, bool confirmed = true, bool online = true, string app = "crm")
        => new(true, optedIn, id, confirmed, online, app);

    [Fact]
    public void A_queued_patch_survives_a_reopen_is_picked_to_send_once_the_gate_is_ready_and_leaves_only_when_accepted()
    {
        var store = new PersonalizationStore(StorePath);
        // The device id comes from the store, so the reopened store must return the same one.
        var id = new PrefIdentity("garvora.app", "t1", "u42", "crm", store.DeviceId());
        var key = PrefKeys.IdentityKey(id);
        store.SetOptIn(key, true);
        Assert.True(store.Enqueue(new PendingPatch(key, "windows/crm.deals", "mut-0001", """{"density":"compact"}""", "2025-03-01T10:00:00Z")));
        store.SetSynced(key, new SyncedDoc("\"e1\"", 3, "simple"));

        var reopened = new PersonalizationStore(StorePath);
        Assert.Equal(id.DeviceId, reopened.DeviceId());
        Assert.Equal(new SyncedDoc("\"e1\"", 3, "simple"), reopened.Synced(key));
        // The opt-in flag read back from the reopened store feeds the gate, so reaching Ready
        // proves the flag was persisted.
        var gate = Assert.IsType<SyncGate.State.Ready>(SyncGate.Evaluate(Signals(id, reopened.OptedIn(key))));
        // Exactly one patch is picked for the gate's identity.
        var toSend = Assert.Single(DeviceQueue.PendingToSend(reopened.Pending(), gate.Identity));
        Assert.Equal("""{"density":"compact"}""", toSend.PatchJson);

        // After a 412 the patch stays queued. After a 200 it is removed, and a fresh store on the
        // same path confirms the removal was written to disk.
        reopened.Settle(toSend.MutationId, DeviceQueue.Classify(412));
        Assert.Single(reopened.Pending());
        reopened.Settle(toSend.MutationId, DeviceQueue.Classify(200));
        Assert.Empty(new PersonalizationStore(StorePath).Pending());
    }

    [Fact]
    public void Gate_keeps_local_mode_and_names_why_it_blocks_in_fixed_precedence()
    {
        var id = new PrefIdentity("garvora.app", "t1", "u42", "crm", "dev-0001");
        // With no identity and no opt-in, the gate stays local instead of blocking.
        Assert.IsType<SyncGate.State.LocalOnly>(SyncGate.Evaluate(Signals(null, optedIn: false)));
        // Blocking reasons follow a fixed order. Identity problems (none, an anonymous actor,
        // unconfirmed) win over being offline. An app that is not served wins over offline, unless
        // NativeSync is set, which makes the same app Ready. Offline is reported only when
        // everything else passes.
        Assert.Equal(ProblemCode.IdentityRequired, Blocked(Signals(null, online: false)));
        Assert.Equal(ProblemCode.IdentityRequired, Blocked(Signals(id with { ActorId = PrefIdentity.Anon })));
        Assert.Equal(ProblemCode.IdentityRequired, Blocked(Signals(id, confirmed: false)));
        Assert.Equal(ProblemCode.AppNotServed, Blocked(Signals(id, online: false, app: "native-sip-phone")));
        Assert.IsType<SyncGate.State.Ready>(SyncGate.Evaluate(Signals(id, app: "native-sip-phone") with { NativeSync = true }));
        Assert.Equal(ProblemCode.Offline, Blocked(Signals(id, online: false)));

        // Fails unless the state is Blocked, then returns its problem code.
        static ProblemCode Blocked(SyncGate.Input i) => Assert.IsType<SyncGate.State.Blocked>(SyncGate.Evaluate(i)).Problem.Code;
    }

    [Fact]
    public void View_panel_tree_follows_the_gate()
    {
        var s = PersonalizationStrings.En;
        // Ready with a customized view shows the reset controls, and the customized label quotes
        // the view name. The last element shows the Ready text.
        var ready = ControlContracts.ViewPanel(s, "Simple", customized: true, optedIn: true,
            new SyncGate.State.Ready(new PrefIdentity("garvora.app", "t1", "u42", "crm", "dev-0001")));
        Assert.Equal(["uip-view-panel", "uip-view-customized", "uip-view-reset", "uip-view-reset-hint", "uip-view-sync", "uip-view-sync-state"],
            ready.Select(e => e.Id));
        Assert.Contains("\"Simple\"", ready[1].Label);
        Assert.Equal(s.Ready, ready[^1].Label);

        // Blocked and not customized drops the reset controls and adds a problem element with its
        // fix button. The sync label ends with the sync hint.
        var blocked = ControlContracts.ViewPanel(s, "Simple", false, false, new SyncGate.State.Blocked(new UiProblem(ProblemCode.IdentityRequired)));
        Assert.Equal(["uip-view-panel", "uip-view-sync", "uip-problem", "uip-problem-fix"], blocked.Select(e => e.Id));
        Assert.EndsWith(s.SyncHint, blocked[1].Label);
        Assert.Equal(s.Fix[ProblemFix.SignIn], blocked[^1].Label);

        // LocalOnly with showSync set to false leaves only the panel element.
        Assert.Single(ControlContracts.ViewPanel(s, "Simple", false, true, new SyncGate.State.LocalOnly(), showSync: false));
    }

    [Fact]
    public void Queue_refuses_repeats_and_bad_ids_and_forget_reaches_only_that_actor()
    {
        var store = new PersonalizationStore(StorePath);
        // This overload builds the key from four identity parts, without a device id.
        var mine = PrefKeys.IdentityKey("garvora.app", "t1", "u42", "crm");
        var other = PrefKeys.IdentityKey("garvora.app", "t1", "u7", "crm");
        // A malformed mutation id makes Enqueue throw PrefKeyException. A repeated mutation id
        // returns false instead, even for a different window.
        Assert.Throws<PrefKeyException>(() => store.Enqueue(new PendingPatch(mine, "windows/a", "short", "{}", "")));
        Assert.True(store.Enqueue(new PendingPatch(mine, "windows/a", "mut-0001", "{}", "")));
        Assert.False(store.Enqueue(new PendingPatch(mine, "windows/b", "mut-0001", "{}", "")));
        Assert.True(store.Enqueue(new PendingPatch(other, "windows/a", "mut-0002", "{}", "")));
        store.SetOptIn(mine, true);
        store.SetOptIn(other, true);

        // ForgetActor matches on application, actor and app and returns 1 here, where that actor
        // has one queued patch. It also clears that actor's opt-in, while the other actor's opt-in
        // and patch remain.
        Assert.Equal(1, store.ForgetActor("garvora.app", "u42", "crm"));
        Assert.False(store.OptedIn(mine));
        Assert.True(store.OptedIn(other));
        Assert.Equal(["mut-0002"], store.Pending().Select(p => p.MutationId));
        // An anonymous identity gets nothing to send, even though a patch for this application is
        // still queued.
        Assert.Empty(DeviceQueue.PendingToSend(store.Pending(), new PrefIdentity("garvora.app", "t1", PrefIdentity.Anon, "crm", "dev-0001")));
    }

    [Fact]
    public void Corrupt_store_file_is_parked_and_reset()
    {
        Directory.CreateDirectory(_dir);
        // The store file is given content that is not JSON.
        File.WriteAllText(StorePath, "{ not json");
        // Opening does not throw. The store starts empty, and the unreadable content is moved
        // unchanged to a .corrupt file beside the store file.
        var store = new PersonalizationStore(StorePath);
        Assert.Empty(store.Pending());
        Assert.False(store.Flag("view"));
        Assert.Equal("{ not json", File.ReadAllText(StorePath + ".corrupt"));
        // Writes made after the reset persist to the original path.
        store.SetOptIn("garvora.app:t1:u42:crm", true);
        Assert.True(new PersonalizationStore(StorePath).OptedIn("garvora.app:t1:u42:crm"));
    }
}
