// The installed plugins of the host example: the entries that the overlay lists and edits.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Example
{
    public enum ChatMode
    {
        Normal,
        Quiet,
        Loud
    }

    [BepInPlugin("example.combat", "Combat Tweaks", "1.0.0")]
    public class CombatTweaks : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "Turns the combat tweaks on or off.");
            // AcceptableValueRange here only records 0 and 10; nothing in the configuration code
            // shown checks a value against them.
            Config.Bind("General", "maxHP_Value", 5, new ConfigDescription("Extra hit points.", new AcceptableValueRange<int>(0, 10)));
            Config.Bind("General", "SpeedFactor", 1.5f, "Movement speed multiplier.");
            Config.Bind("Light", "Brightness", 0.5f, new ConfigDescription("Light level.", new AcceptableValueList<float>(0.25f, 0.5f, 1f)));
            Config.Bind("Keys", "DodgeKey", KeyCode.Space, "Key that dodges.");
            // Saved as "M + LeftControl", which KeyboardShortcut.Deserialize reads back.
            Config.Bind("Keys", "MenuShortcut", new KeyboardShortcut(KeyCode.M, KeyCode.LeftControl), "Opens the combat menu.");
        }
    }

    [BepInPlugin("example.chat", "Chat Helper", "1.0.0")]
    public class ChatHelper : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Chat", "PlayerName", "Player", "The name shown in chat.");
            // The empty description means Save writes no "##" line above Channel.
            Config.Bind("Chat", "Channel", "Global", new ConfigDescription("", new AcceptableValueList<string>("Global", "Team", "Party")));
            // An enum entry; its file text is parsed ignoring case, so "loud" reads as Loud.
            Config.Bind("Chat", "Mode", ChatMode.Normal, "How chat is shown.");
        }
    }

    [BepInPlugin("example.empty", "Empty Plugin", "1.0.0")]
    public class EmptyPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// Loaded by other means than the chainloader, so it is not in PluginInfos.
    /// </summary>
    [BepInPlugin("example.side", "Side Loaded", "1.0.0")]
    public class SideLoadedPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Audio", "Volume", 3, "Music volume.");
            // File text is converted by Convert.ChangeType to the entry's type. "-1" for the uint
            // Channels or "200" for the sbyte Pitch overflows, so the entry keeps its default and
            // a warning is logged.
            Config.Bind("Audio", "Channels", 2u, "Speaker channels.");
            Config.Bind("Audio", "Pitch", (sbyte)0, "Pitch shift in semitones.");
        }
    }
}
