/*
 * Wires the voice consultant page. A router over two recognizers and two voices, sharing one
 * microphone loop, feeds a ConsultantSession. A ConsultantHost wraps that session with the
 * collection list and saved preferences. The top bar picks a collection and starts, stops or
 * resets voice asking, and the second bar sends typed questions. Session and host events redraw
 * the state text, turn list and collection picker on the UI thread. Collections load when the page
 * is shown, and Unloaded closes the session.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Talk.Api;
using Garvora.Talk.Session;
using Garvora.Talk.Speech;
using Garvora.UI.Localization;
using Garvora.Voice;
using Garvora.Voice.Windows.Audio;
using Garvora.Voice.Windows.Speech;
using Garvora.Voice.Windows.Tts;

namespace Garvora.App.Business;

/// <summary>
/// The consultant route: the knowledge-base consultant (<see cref="ConsultantHost"/> over <see cref="ConsultantSession"/>)
/// asked by voice or in words, its answers shown with their sources and read out. It hears through Windows dictation
/// or the server's recognizer on the clips of this PC's microphone (<see cref="WindowsAudioLoop"/>) and speaks with the
/// Windows voice or the server's; the microphone closes with the page.
/// </summary>
internal sealed class ConsultantPage : DockPanel
{
    public ConsultantPage(AuthServices auth, HttpClient http, string root)
    {
        Margin = new Thickness(16);
        // One loop instance feeds both the server-clip recognizer and the session, and serverMp3
        // is both a router voice and a session argument, so each is shared rather than duplicated.
        var loop = new WindowsAudioLoop();
        var serverMp3 = new ServerMp3TtsEngine();
        var router = new DefaultEngineRouter(new WindowsTalkRecognizer(), new ServerClipSpeechEngine(loop), new WindowsTts(), serverMp3);
        var repo = new KbAskRepository(new SessionVoiceAuth(auth.Sessions), http);
        var session = new ConsultantSession(router, repo, loop, serverMp3, null, null);
        var host = new ConsultantHost(session, repo.CollectionsAsync, new ConsultantPrefs(Path.Combine(root, ConsultantPrefs.FileName)));
        host.SetLocale(GarvoraLanguage.Current);

        var collections = new ComboBox { DisplayMemberPath = nameof(KbCollectionRef.Name), MinWidth = 160, Margin = new Thickness(0, 0, 8, 0) };
        // The id check keeps Scope's own SelectedItem assignment from calling Select again for the
        // collection already chosen.
        collections.SelectionChanged += (_, _) => { if (collections.SelectedItem is KbCollectionRef c && c.Id != host.Selected) host.Select(c.Id); };
        var state = RoutePage.Label();
        RoutePage.Bar(this, collections, RoutePage.Act("Ask by voice", () => host.Start(Garvora.Talk.Session.Trigger.Button)),
            RoutePage.Act("Stop", session.Cancel), RoutePage.Act("New chat", session.NewChat), state);
        var question = RoutePage.Field(420);
        // The box is cleared right after the text is handed to AskText.
        RoutePage.Bar(this, question, RoutePage.Act("Ask", () => { session.AskText(question.Text); question.Text = ""; }));
        var turns = new ListBox();
        Children.Add(turns);

        void Scope()
        {
            // A collection with an empty name is shown under its id.
            collections.ItemsSource = host.Collections.Select(c => c.Name.Length > 0 ? c : c with { Name = c.Id }).ToList();
            collections.SelectedItem = ((IEnumerable<KbCollectionRef>)collections.ItemsSource).FirstOrDefault(c => c.Id == host.Selected);
        }
        host.ScopeChanged += () => this.OnUi(Scope);
        session.StateChanged += s => this.OnUi(() => state.Text = s switch
        {
            TalkState.Listening l => "Listening… " + l.Partial,
            TalkState.ThinkingState => "Thinking…",
            TalkState.Speaking => "Speaking",
            TalkState.FollowUp => "Listening for a follow-up",
            TalkState.Failed f => $"Failed: {session.FailMessage ?? f.Code}",
            _ => "",
        });
        session.TurnsChanged += list => this.OnUi(() => turns.ItemsSource = list.Select(t =>
            $"Q: {t.Question}\n{t.Full}" + (t.Sources.Count > 0 ? "\nSources: " + string.Join(", ", t.Sources.Select(s => s.FileName).Distinct()) : "")).ToList());
        Loaded += async (_, _) =>
        {
            // Scope first fills the picker from what the host already holds; the load is then told
            // whether a user is signed in.
            Scope();
            await host.LoadCollectionsAsync(await auth.Sessions.IsSignedInAsync());
        };
        Unloaded += (_, _) => session.Close();
    }
}
