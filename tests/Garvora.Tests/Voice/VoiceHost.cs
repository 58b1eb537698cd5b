using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Business.Voice;
using Garvora.Platform.Stub;
using Garvora.Tests.Business;
using Garvora.Voice;

namespace Garvora.Tests.Voice;

/// <summary>The assistant as the start composes it (AppShell's StartAssistantAsync): the back office's menu and
/// venues (<see cref="RepositoryVoiceHost"/> over the business rig's env, its owner signed in on moto's Cognito),
/// <see cref="AdminVoiceContext"/> and <see cref="AdminVoiceHandler"/> over them, and <see cref="VoiceRepository"/>
/// through <see cref="SessionVoiceAuth"/> to the backend stand-in, with the speech recognizer's stand-in (typed input
/// only).</summary>
internal sealed class VoiceHost(BusinessRig rig)
{
    public RepositoryVoiceHost Admin { get; } = new(new MenuRepository(rig.Env), new LocationsRepository(rig.Env), "en");

    /// <summary>Stores <paramref name="menu"/> as the owner's menu and waits until the host has loaded it.</summary>
    public async Task MenuAsync(string menu)
    {
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, MenuRepository.ProfileKey(await rig.OwnerIdAsync()), menu);
        Admin.RefreshMenu();
        for (var i = 0; Admin.Categories.Count == 0 && i < 250; i++) await Task.Delay(20);
    }

    public VoiceSession Session(out VoiceRepository repo, IVoiceSpeaker? speaker = null) =>
        new(new AdminVoiceContext(Admin), new AdminVoiceHandler(Admin, _ => Task.CompletedTask),
            repo = new VoiceRepository(new SessionVoiceAuth(rig.Owner.Sessions), rig.Auth.Http()), new SpeechEngineStub(), speaker ?? new NoOpVoiceSpeaker());
}
