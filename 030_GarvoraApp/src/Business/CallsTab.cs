using System.Diagnostics;
using Garvora.Business.Data;
using Garvora.Business.Phone;
using Garvora.Business.Voice;
using Microsoft.Win32;

namespace Garvora.App.Business;

/// <summary>
/// The calls tab: a number dialled as <see cref="PhoneHandoffPlan"/> routes it, to the Phone app with the venue's
/// context when its protocol is installed, else to the system dialer, an emergency number always to the dialer.
/// </summary>
internal sealed class CallsTab : TabPage
{
    private readonly BusinessEnv _env;
    private readonly RepositoryVoiceHost _voice;

    public CallsTab(BusinessEnv env, RepositoryVoiceHost voice)
    {
        _env = env;
        _voice = voice;
        var number = Field(180);
        var name = Field();
        Action("Call", async () =>
        {
            var plan = PhoneHandoffPlan.Plan(number.Text, name.Text, await _env.OwnerIdAsync(), _voice.Selected?.Id,
                PhoneHandoffPlan.SourceBusiness, null, PhoneInstalled);
            if (plan is null) return;
            var uri = plan.Route == PhoneHandoffPlan.Route.Phone ? PhoneHandoffPlan.PhoneUri(plan) : PhoneHandoffPlan.TelUri(plan.Number);
            if (uri is null) return;
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            Status.Text = $"{plan.Route}: {plan.Number}";
        });
        if (!PhoneInstalled)
            Action("Get the Phone app", () =>
            {
                Process.Start(new ProcessStartInfo(PhoneHandoffPlan.StoreUri) { UseShellExecute = true });
                return Task.CompletedTask;
            });
    }

    /// <summary>The Phone app is installed when its protocol is registered on this PC.</summary>
    private static bool PhoneInstalled
    {
        get
        {
            using var key = Registry.ClassesRoot.OpenSubKey(PhoneHandoffPlan.Protocol);
            return key is not null;
        }
    }

    protected override Task LoadAsync() => Task.CompletedTask;
}
