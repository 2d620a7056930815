// The rules, branches and error paths that the jobs rest on, grouped by part.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Example;
using ModConfigManager;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class RuleTests : GameTest
    {
        /// <summary>
        /// Rebuilds the main menu. It can clear the controller's private settingsButton field so
        /// the plugin must look for the settings button another way, and it relabels MenuButton
        /// (1). One frame then lets Start and its postfix run.
        /// </summary>
        private static void OpenMenu(bool withSettingsField, string settingsLabel)
        {
            SceneManager.LoadScene("MainMenu");
            var controller = Host.BuildMainMenu();
            if (!withSettingsField) typeof(MenuController).GetField("settingsButton", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, null);
            Label("MenuButton (1)").text = settingsLabel;
            PlayerLoop.Frame();
        }

        [Fact]
        public void MenuButton_FallsBackToASettingLabelThenToTheCornerCanvas()
        {
            // With no field but a "SETTINGS" label, the button is found by that label and the new
            // button lands at index 2.
            OpenMenu(false, "SETTINGS");
            Assert.Equal(2, GameObject.Find("ModConfigButton").transform.GetSiblingIndex());
            // With no field and no matching label, the button goes on its own corner canvas, which
            // holds only that button.
            OpenMenu(false, "OPTIONS");
            var corner = GameObject.Find("ModConfigCornerCanvas");
            Assert.Equal(new[] { "ModConfigButton" }, Children("ModConfigCornerCanvas"));
            Assert.Equal("MOD CONFIG", Text("ModConfigButton"));
            // After one more frame the button has the menu font and no FontAutoFixer left on it.
            PlayerLoop.Frame();
            Assert.Equal("zyzol SDF", Label("ModConfigButton").font.name);
            Assert.Null(Label("ModConfigButton").GetComponent<FontAutoFixer>());
            // The corner canvas stays active in the "Menu" scene and is hidden in Level1.
            SceneManager.LoadScene("Menu");
            Assert.True(corner.activeSelf);
            SceneManager.LoadScene("Level1");
            Assert.False(corner.activeSelf);
            Run("scene MainMenu", "click ModConfigButton");
            Assert.True(OverlayShown);
        }

        [Fact]
        public void Visibility_OnlyLobbyAndErrorStatesAndThePublicSettersChangeIt()
        {
            bool Shown() => GameObject.Find("ModConfigButton") != null;
            // InLobby, Connecting and JoinedLobby hide the button. Error shows it.
            Run("lobby InLobby");
            Assert.False(Shown());
            Run("lobby Connecting");
            Assert.False(Shown());
            Run("lobby Error");
            Assert.True(Shown());
            Run("lobby JoinedLobby");
            Assert.False(Shown());
            // The public setters drive the same visibility. A transition hides the button until it
            // is set back to false.
            MenuControllerPatches.SetMultiplayerLobbyState(false);
            Assert.True(Shown());
            MenuControllerPatches.SetTransitionState(true);
            Assert.False(Shown());
            MenuControllerPatches.SetTransitionState(false);
            Assert.True(Shown());
        }

        [Fact]
        public void ModList_SaysNoModsWhenNoOtherPluginHasALiveConfig()
        {
            // FindObjectsOfTypeAll also returns inactive plugins, so every plugin other than the
            // manager is destroyed.
            foreach (var plugin in Resources.FindObjectsOfTypeAll<BaseUnityPlugin>().Where(p => !(p is ModConfigManager.ModConfigManager)))
                Object.Destroy(plugin);
            Run("click ModConfigButton");
            Assert.Equal("No MODs found", Text("Hint"));
        }

        /// <summary>
        /// Joins the names of a row's Ctrl children with spaces, for example "Btn_ON Btn_OFF" for a
        /// bool row.
        /// </summary>
        private static string Controls(string row) => string.Join(" ", GameObject.Find(row).transform.Find("Ctrl").Cast<Transform>().Select(t => t.name));

        [Fact]
        public void Controls_FollowTheEntryType()
        {
            Run("click ModConfigButton", "click ModBtn_Chat Helper");
            // Strings get a text field, and Channel and Mode get cycle buttons.
            Assert.Equal(new[] { "StrIF", "Btn_< >", "Btn_< >" }, new[] { "E_PlayerName", "E_Channel", "E_Mode" }.Select(Controls));
            Run("click ModBtn_Side Loaded");
            Assert.Equal("IF", Controls("E_Volume"));
            Run("click ModBtn_Combat Tweaks");
            // A bool gets ON and OFF buttons, numbers get a field, the key row gets a button named
            // after its current key, and Brightness gets a cycle button.
            Assert.Equal(new[] { "Btn_ON Btn_OFF", "IF", "IF", "Btn_Space", "Btn_< >" }, new[] { "E_Enabled", "E_maxHP_Value", "E_SpeedFactor", "E_DodgeKey", "E_Brightness" }.Select(Controls));
            Assert.NotNull(GameObject.Find("E_MenuShortcut").GetComponentInChildren<KeybindListener>());
        }

        [Fact]
        public void NumberField_RoundsClampsAndKeepsTheOldValueOnTextThatDoesNotParse()
        {
            // 12.3 ends up as 10 and 2.6 rounds to 3.
            Run("click ModConfigButton", "click ModBtn_Combat Tweaks", "type E_maxHP_Value/Ctrl/IF 12.3");
            Assert.Equal("10", Text("E_maxHP_Value/Val"));
            Run("type E_maxHP_Value/Ctrl/IF 2.6");
            Assert.Equal("3", Text("E_maxHP_Value/Val"));
            // "lots" does not parse, so the value stays 3 and the field text is put back to 3.
            Run("type E_maxHP_Value/Ctrl/IF lots", "type E_SpeedFactor/Ctrl/IF 2.5");
            Assert.Equal("3", Text("E_maxHP_Value/Val"));
            Assert.Equal("3", GameObject.Find("E_maxHP_Value").GetComponentInChildren<TMP_InputField>().text);
            // The row shows 2.50 while the file gets 2.5.
            Assert.Equal("2.50", Text("E_SpeedFactor/Val"));
            Run("click ModBtn_Side Loaded", "type E_Channels/Ctrl/IF 4.4");
            // An integer field rounds 4.4 to 4.
            Assert.Equal("4", Text("E_Channels/Val"));
            Run("click Btn_Apply + Exit");
            Assert.Contains("maxHP_Value = 3", ConfigText("example.combat"));
            Assert.Contains("SpeedFactor = 2.5", ConfigText("example.combat"));
            Assert.Contains("Channels = 4", ConfigText("example.side"));
        }

        [Fact]
        public void CycleButton_WrapsStartsFromTheFirstOptionForAnUnlistedValueAndStaysPending()
        {
            // The first press shows 1.00. The second wraps to 0.25.
            Run("click ModConfigButton", "click ModBtn_Combat Tweaks", "click E_Brightness/Ctrl/Btn_< >");
            Assert.Equal("1.00", Text("E_Brightness/Val"));
            Run("click E_Brightness/Ctrl/Btn_< >");
            Assert.Equal("0.25", Text("E_Brightness/Val"));
            // Switching pages keeps both pending values.
            Run("click E_Enabled/Ctrl/Btn_OFF", "click ModBtn_Chat Helper", "click ModBtn_Combat Tweaks");
            Assert.Equal(new[] { "0.25", "False" }, new[] { "E_Brightness", "E_Enabled" }.Select(r => Text(r + "/Val")));
            Run("click Btn_Apply + Exit");
            Assert.Contains("Brightness = 0.25", ConfigText("example.combat"));
            // Overwrites the file with 0.3, which is not among the options, and restarts. The
            // cycle then starts from the first option, 0.25.
            File.WriteAllText(Path.Combine("BepInEx", "config", "example.combat.cfg"), "[Light]\nBrightness = 0.3\n");
            Restart();
            Run("click ModConfigButton", "click ModBtn_Combat Tweaks", "click E_Brightness/Ctrl/Btn_< >");
            Assert.Equal("0.25", Text("E_Brightness/Val"));
        }

        [Fact]
        public void ConfigExtensions_SortSectionsAndKeepEntryOrder()
        {
            var config = new ConfigFile("sample.cfg");
            // A fresh file has no sections.
            Assert.Empty(config.GetConfigSections());
            config.Bind("Zeta", "b", 1, "");
            config.Bind("Alpha", "z", 1, "");
            config.Bind("Zeta", "a", 1, "");
            // Sections come back in alphabetical order, although Zeta was bound first. Entries
            // keep their bind order, b before a.
            Assert.Equal(new[] { "Alpha", "Zeta" }, config.GetConfigSections());
            Assert.Equal(new[] { "b", "a" }, config.GetConfigEntriesInSection("Zeta").Select(e => e.Definition.Key));
            // An unknown section yields an empty result rather than throwing.
            Assert.Empty(config.GetConfigEntriesInSection("Missing"));
        }

        [Fact]
        public void InputBlocking_LetsUnityUiAndEventSystemCallersThrough()
        {
            // The overlay is open, so game reads would be blocked; a read made from UI code still
            // sees Mouse0 held.
            Run("click ModConfigButton");
            Input.keys.Add(KeyCode.Mouse0);
            Assert.True(UnityEngine.UI.Probe.UiCode.MouseHeld());
            Input.keys.Clear();
        }

        [Fact]
        public void Fonts_FallBackInOrderAndTheFixerWaitsForOne()
        {
            DestroyWorld();
            // No TMP default font and no font asset exist yet, so the fixer has nothing to pick on
            // the first frame and the font stays null.
            TMP_Settings.defaultFontAsset = null;
            ModConfigUI.Create();
            var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.AddComponent<FontAutoFixer>();
            PlayerLoop.Frame();
            Assert.Null(label.GetComponent<TextMeshProUGUI>().font);
            // Once an asset named "zyzol SDF" exists, two frames let the fixer assign it and then
            // remove itself.
            var zyzol = new TMP_FontAsset { name = "zyzol SDF", characters = "ABC" };
            PlayerLoop.Frame();
            PlayerLoop.Frame();
            Assert.Same(zyzol, label.GetComponent<TextMeshProUGUI>().font);
            Assert.Null(label.GetComponent<FontAutoFixer>());
            // With no other font, the readable font falls back to the same asset, and no menu
            // material is found.
            Assert.Same(zyzol, ModConfigUI.Instance.ReadableFont);
            Assert.Null(ModConfigUI.Instance.FontMaterial);

            DestroyWorld();
            zyzol = new TMP_FontAsset { name = "zyzol SDF", characters = "ABC" };
            // Arial covers every printable ASCII character, codes 32 to 126, while the
            // LiberationSans asset has only "ABC". The readable font chosen is Arial, not the
            // partial asset.
            var arial = new TMP_FontAsset { name = "Arial SDF", characters = new string(Enumerable.Range(32, 95).Select(c => (char)c).ToArray()) };
            var partial = new TMP_FontAsset { name = "LiberationSans SDF", characters = "ABC" };
            ModConfigUI.Create();
            Assert.Same(zyzol, ModConfigUI.Instance.Font);
            Assert.Same(arial, ModConfigUI.Instance.ReadableFont);
        }
    }
}

namespace UnityEngine.UI.Probe
{
    /// <summary>
    /// Code in Unity's UI namespace, as the UI module's own input polling is.
    /// </summary>
    public static class UiCode
    {
        /// <summary>
        /// NoInlining keeps this method as a stack frame inside the UI namespace when Input is
        /// polled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool MouseHeld() => Input.GetMouseButton(0);
    }
}
