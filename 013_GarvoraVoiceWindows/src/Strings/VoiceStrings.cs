/*
 * Serves the voice feature's localized strings as static properties backed by one string table,
 * and registers that table with GarvoraStrings through a module initializer when the assembly
 * loads. Each property looks up its key in the table through a constant in Keys. AllKeys, Keys and
 * the properties each list the same twenty names by hand, so adding or renaming a string means
 * changing all three.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Voice.Windows.Strings
{
    /// <summary>Static access to the voice locales, for UI with no provider in scope (cards, menus, the mini panel).</summary>
    public static class VoiceStrings
    {
        /// <summary>
        /// RegisterTable reads this field, and that read runs the static initializer first, so the
        /// table is always built before it is registered.
        /// </summary>
        public static readonly GarvoraStringTable Table = new(
            typeof(VoiceStrings).Assembly,
            "Garvora.Voice.Windows.Strings.VoiceStrings",
            "voice");

        /// <summary>Every voice key.</summary>
        public static readonly string[] AllKeys =
        [
            "Title", "MicHint", "Listening", "Processing", "Speaking", "Confirm", "Cancel", "Send", "TypeInstead",
            "SpeakerOn", "SpeakerOff", "ChooseDish", "ChooseLocation", "Done", "NotSupportedHere",
            "ErrorGeneric", "ErrorNetwork", "ErrorNoSpeech", "NeedMicPermission", "WakeWordHint",
        ];

        /// <summary>
        /// None of these properties caches its text: each read calls Table.Get again, so callers
        /// always get whatever the table returns at that moment.
        /// </summary>
        public static string Title => Table.Get(Keys.Title);
        public static string MicHint => Table.Get(Keys.MicHint);
        public static string Listening => Table.Get(Keys.Listening);
        public static string Processing => Table.Get(Keys.Processing);
        public static string Speaking => Table.Get(Keys.Speaking);
        public static string Confirm => Table.Get(Keys.Confirm);
        public static string Cancel => Table.Get(Keys.Cancel);
        public static string Send => Table.Get(Keys.Send);
        public static string TypeInstead => Table.Get(Keys.TypeInstead);
        public static string SpeakerOn => Table.Get(Keys.SpeakerOn);
        public static string SpeakerOff => Table.Get(Keys.SpeakerOff);
        public static string ChooseDish => Table.Get(Keys.ChooseDish);
        public static string ChooseLocation => Table.Get(Keys.ChooseLocation);
        public static string Done => Table.Get(Keys.Done);
        public static string NotSupportedHere => Table.Get(Keys.NotSupportedHere);
        public static string ErrorGeneric => Table.Get(Keys.ErrorGeneric);
        public static string ErrorNetwork => Table.Get(Keys.ErrorNetwork);
        public static string ErrorNoSpeech => Table.Get(Keys.ErrorNoSpeech);
        public static string NeedMicPermission => Table.Get(Keys.NeedMicPermission);
        /// <summary>
        /// A new property needs a matching constant in Keys and an entry in AllKeys; nothing in
        /// this class checks that the three lists agree.
        /// </summary>
        public static string WakeWordHint => Table.Get(Keys.WakeWordHint);

        /// <summary>
        /// Runs once when the assembly loads, so the table is registered before any code can ask
        /// GarvoraStrings for a voice key.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterTable() => GarvoraStrings.Register(Table);

        /// <summary>Key names for the constants above — `Keys.Confirm` not `"Confirm"`.</summary>
        public static class Keys
        {
            /// <summary>
            /// Each value is spelled exactly like its constant's name, and it must match the same
            /// entry in AllKeys, because the property above looks up this value, not the constant's
            /// name.
            /// </summary>
            public const string Title = "Title";
            public const string MicHint = "MicHint";
            public const string Listening = "Listening";
            public const string Processing = "Processing";
            public const string Speaking = "Speaking";
            public const string Confirm = "Confirm";
            public const string Cancel = "Cancel";
            public const string Send = "Send";
            public const string TypeInstead = "TypeInstead";
            public const string SpeakerOn = "SpeakerOn";
            public const string SpeakerOff = "SpeakerOff";
            public const string ChooseDish = "ChooseDish";
            public const string ChooseLocation = "ChooseLocation";
            public const string Done = "Done";
            public const string NotSupportedHere = "NotSupportedHere";
            public const string ErrorGeneric = "ErrorGeneric";
            public const string ErrorNetwork = "ErrorNetwork";
            public const string ErrorNoSpeech = "ErrorNoSpeech";
            public const string NeedMicPermission = "NeedMicPermission";
            public const string WakeWordHint = "WakeWordHint";
        }
    }
}
