// One test a job (J1-J13), each played through the host example as a player would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using ModConfigManager;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class JobTests : GameTest
    {
        /// <summary>
        /// Command that opens the Combat Tweaks page from the mod list; the tests that work on that
        /// page pass it to Run after "click ModConfigButton".
        /// </summary>
        private const string OpenCombat = "click ModBtn_Combat Tweaks";
        /// <summary>
        /// File names gathered by the CountSave postfix. The list is static because a Harmony
        /// postfix is a static method, so it outlives a test and J7 clears it before use.
        /// </summary>
        private static readonly List<string> saved = new List<string>();

        /// <summary>
        /// Looks up a loaded plugin by GUID in the Chainloader's PluginInfos and returns its live
        /// ConfigFile. An unknown GUID throws from the dictionary indexer.
        /// </summary>
        private static ConfigFile Config(string guid) => Chainloader.PluginInfos[guid].Instance.Config;

        [Fact]
        public void J1_TheLoaderCreatesThePluginWhichPatchesAndLogs()
        {
            Assert.Contains("[Info   :Mod Config Manager] Mod Config Manager 1.1.3 loaded!", Log.ToString());
            const string id = "RalreRa.com.ModConfigManager";
            // The Start postfix is what adds the menu button, so it must be owned by the manager's
            // Harmony id.
            Assert.Contains(id, Harmony.GetPatchInfo(AccessTools.Method(typeof(MenuController), "Start")).Postfixes.Select(p => p.owner));
            // Every method that must carry a manager prefix: the game's ActivateGame, both UI and
            // physics raycasts, and five mouse and button polls on Input.
            var prefixed = new[]
            {
                AccessTools.Method(typeof(MenuController), "ActivateGame"),
                AccessTools.Method(typeof(GraphicRaycaster), "Raycast"),
                AccessTools.Method(typeof(PhysicsRaycaster), "Raycast"),
            }.Concat(new[] { "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp", "GetButton", "GetButtonDown" }.Select(n => AccessTools.Method(typeof(Input), n)));
            // Each of those methods must list the manager's id among its prefix owners, not merely
            // have some prefix.
            foreach (var method in prefixed) Assert.Contains(id, Harmony.GetPatchInfo(method).Prefixes.Select(p => p.owner));
            // An event cannot be read from outside its class, so its private static backing field
            // is read by reflection. One handler in the invocation list must target the plugin
            // instance.
            var sceneLoaded = (Delegate)typeof(SceneManager).GetField("sceneLoaded", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Contains(sceneLoaded.GetInvocationList(), d => d.Target is ModConfigManager.ModConfigManager);
        }

        [Fact]
        public void J2_MenuStartClonesTheSettingsButtonAsModConfig()
        {
            // The settings button is the template the new button is cloned from and placed after.
            var settings = GameObject.Find("MenuButton (1)").transform;
            var button = GameObject.Find("ModConfigButton");
            Assert.Same(settings.parent, button.transform.parent);
            // The clone sits directly after the settings button under the same parent, for example
            // index 2 when settings is at index 1.
            Assert.Equal(settings.GetSiblingIndex() + 1, button.transform.GetSiblingIndex());
            Assert.All(button.GetComponentsInChildren<TextMeshProUGUI>(), t => Assert.Equal("MOD CONFIG", t.text));
            // The clone must not keep the menu's own feedback component from the settings button.
            Assert.Null(button.GetComponent<MenuButtonFeedback>());
            // Expects this label's font size to be 36 times 0.92, that is 33.12, compared to four
            // decimal places.
            Assert.Equal(36f * 0.92f, Label("MenuButton (4)").fontSize, 4);
            Run("click ModConfigButton");
            // The click must open the overlay and not reach the settings action the clone was
            // copied from.
            Assert.DoesNotContain("settings opened", Log.ToString());
            Assert.True(OverlayShown);
        }

        [Fact]
        public void J3_TheButtonHidesWhenTheGameStartsOrAnotherSceneLoads()
        {
            // Starting the game hides the button. Reloading MainMenu brings it back and any other
            // scene hides it again.
            Run("click MenuButton (0)");
            Assert.Contains("[Game] starting the game", Log.ToString());
            Assert.Null(GameObject.Find("ModConfigButton"));
            Run("scene MainMenu");
            Assert.NotNull(GameObject.Find("ModConfigButton"));
            Run("scene Level1");
            Assert.Null(GameObject.Find("ModConfigButton"));
            Run("scene MainMenu");
            Assert.NotNull(GameObject.Find("ModConfigButton"));
        }

        [Fact]
        public void J4_TheOverlayListsOtherPluginsWithEntriesAndTakesOverTheMenu()
        {
            // Fetched before opening, so the same components can be checked while the overlay is
            // open and again after it closes.
            var raycaster = GameObject.Find("MenuCanvas").GetComponent<GraphicRaycaster>();
            var controller = UnityEngine.Object.FindAnyObjectByType<MenuController>();
            Run("click ModConfigButton");
            Assert.Equal("INSTALLED MODS", Text("ListHdr"));
            // Only other plugins with entries are listed, in this order. The manager never lists
            // itself.
            Assert.Equal(new[] { "ModBtn_Combat Tweaks", "ModBtn_Chat Helper", "ModBtn_Side Loaded" }, Children("Content"));
            // While the overlay is open, both the menu controller and the menu canvas raycaster
            // are disabled, so the menu underneath cannot react. Exit turns both back on.
            Assert.False(controller.enabled);
            Assert.False(raycaster.enabled);
            Run("click Btn_Exit");
            Assert.False(OverlayShown);
            Assert.True(controller.enabled);
            Assert.True(raycaster.enabled);
        }

        [Fact]
        public void J5_ClickingAModShowsItsSectionsRowsAndControls()
        {
            Run("click ModConfigButton", OpenCombat);
            // A Divider comes before each section and another closes the list. Each section header
            // is followed by its rows, named "E_" plus the key, in bind order.
            Assert.Equal(new[] { "ModTitle", "Divider", "Sec_General", "E_Enabled", "E_maxHP_Value", "E_SpeedFactor", "Divider", "Sec_Keys", "E_DodgeKey", "E_MenuShortcut", "Divider", "Sec_Light", "E_Brightness", "Divider" },
                GameObject.Find("ConfigScroll").transform.Find("Viewport/Content").Cast<Transform>().Select(t => t.name));
            Assert.Equal("COMBAT TWEAKS", Text("ModTitle"));
            Assert.Equal("/ Light /", Text("Sec_Light"));
            // The key label is turned from maxHP_Value into spaced words, while the row name keeps
            // the raw key.
            Assert.Equal("max HP Value", Text("E_maxHP_Value/Key"));
            Assert.Equal("5", Text("E_maxHP_Value/Val"));
            // Each of these rows carries its own reset button.
            Assert.All(new[] { "E_Enabled", "E_maxHP_Value", "E_Brightness", "E_DodgeKey" }, row => Assert.Contains("Btn_Reset", Children(row)));
            // The selected mod's list label is tinted by lowering its green channel to 0.9.
            // Selecting another mod puts the old label back to 1.
            Assert.Equal(0.9f, Label("ModBtn_Combat Tweaks").color.g);
            Run("click ModBtn_Chat Helper");
            Assert.Equal("CHAT HELPER", Text("ModTitle"));
            Assert.Equal(1f, Label("ModBtn_Combat Tweaks").color.g);
            Assert.Equal(0.9f, Label("ModBtn_Chat Helper").color.g);
        }

        [Fact]
        public void J6_EditsAreShownAndQueuedButNotWritten()
        {
            // Sets a bool, types a number, cycles an option, and captures two keys. The dodge key
            // takes F, and the shortcut capture receives RightAlt then K.
            Run("click ModConfigButton", OpenCombat,
                "click E_Enabled/Ctrl/Btn_OFF", "type E_maxHP_Value/Ctrl/IF 7", "click E_Brightness/Ctrl/Btn_< >",
                "click E_DodgeKey/Ctrl/Btn_Space", "key F", "click E_MenuShortcut/Ctrl/Btn_M + LeftControl", "key RightAlt K");
            // The captured shortcut is shown as "K + LeftAlt", so the RightAlt pressed in the
            // capture comes out as LeftAlt.
            Assert.Equal(new[] { "False", "7", "1.00", "F", "K + LeftAlt" },
                new[] { "E_Enabled", "E_maxHP_Value", "E_Brightness", "E_DodgeKey", "E_MenuShortcut" }.Select(r => Text(r + "/Val")));
            // Reset restores the default both before and after a pending edit, leaving 1.5 and not
            // the typed 3.
            Run("click E_SpeedFactor/Btn_Reset", "type E_SpeedFactor/Ctrl/IF 3", "click E_SpeedFactor/Btn_Reset");
            Assert.Equal("1.5", Text("E_SpeedFactor/Val"));
            Run("click ModBtn_Chat Helper", "type E_PlayerName/Ctrl/StrIF Hero", "click E_Mode/Ctrl/Btn_< >", "click E_Channel/Ctrl/Btn_< >");
            Assert.Equal(new[] { "Hero", "Quiet", "Team" }, new[] { "E_PlayerName", "E_Mode", "E_Channel" }.Select(r => Text(r + "/Val")));
            // All of these edits stay pending. No config directory is created, and binding
            // maxHP_Value again returns the live value 5, unchanged.
            Assert.False(Directory.Exists("BepInEx"));
            Assert.Equal(5, Config("example.combat").Bind("General", "maxHP_Value", 0).Value);
        }

        /// <summary>
        /// Harmony postfix on ConfigFile.Save. Harmony fills __instance with the file being saved,
        /// so each call records one file name.
        /// </summary>
        private static void CountSave(ConfigFile __instance) => saved.Add(Path.GetFileName(__instance.ConfigFilePath));

        [Fact]
        public void J7_ApplyWritesEachChangedFileOnceAndCloses()
        {
            var harmony = new Harmony("tests.save");
            harmony.Patch(AccessTools.Method(typeof(ConfigFile), "Save"), postfix: new HarmonyMethod(typeof(JobTests), nameof(CountSave)));
            // Clearing is needed because the static list may still hold names from an earlier run.
            saved.Clear();
            try
            {
                // Makes two edits in Combat Tweaks and one each in Chat Helper and Side Loaded,
                // then applies.
                Run("click ModConfigButton", OpenCombat, "click E_Enabled/Ctrl/Btn_OFF", "type E_maxHP_Value/Ctrl/IF 8",
                    "click ModBtn_Chat Helper", "type E_PlayerName/Ctrl/StrIF Hero",
                    "click ModBtn_Side Loaded", "type E_Pitch/Ctrl/StrIF -3", "click Btn_Apply + Exit");
            }
            finally
            {
                // Unpatching in finally keeps later tests from counting saves, even when a Run
                // step throws.
                harmony.UnpatchAll("tests.save");
            }
            Assert.False(OverlayShown);
            // Three files are saved once each, and the Combat file, with two edits, is still saved
            // only once. The list is sorted because the order of saves is not checked.
            Assert.Equal(new[] { "example.chat.cfg", "example.combat.cfg", "example.side.cfg" }, saved.OrderBy(s => s));
            Assert.Contains("maxHP_Value = 8", ConfigText("example.combat"));
            Assert.Contains("Pitch = -3", ConfigText("example.side"));
            // After a restart, the saved values are read back from disk.
            Restart();
            Run("click ModConfigButton", OpenCombat);
            Assert.Equal(new[] { "False", "8" }, new[] { "E_Enabled", "E_maxHP_Value" }.Select(r => Text(r + "/Val")));
            Run("click ModBtn_Chat Helper");
            Assert.Equal("Hero", Text("E_PlayerName/Val"));
        }

        [Fact]
        public void J8_ResetAllSavesTheDefaultsAndDropsEveryPendingEdit()
        {
            // First saves maxHP_Value as 9, so the reset below has a value on disk to overwrite.
            Run("click ModConfigButton", OpenCombat, "type E_maxHP_Value/Ctrl/IF 9", "click Btn_Apply + Exit");
            // Leaves a pending edit in Chat Helper and one in Combat Tweaks before pressing Reset
            // All.
            Run("click ModConfigButton", "click ModBtn_Chat Helper", "type E_PlayerName/Ctrl/StrIF Hero",
                OpenCombat, "click E_Enabled/Ctrl/Btn_OFF", "click Btn_Reset All");
            Assert.Equal(new[] { "True", "5" }, new[] { "E_Enabled", "E_maxHP_Value" }.Select(r => Text(r + "/Val")));
            // The Combat file is rewritten with the default 5 in place of the saved 9.
            Assert.Contains("maxHP_Value = 5", ConfigText("example.combat"));
            Run("click ModBtn_Chat Helper");
            // The pending "Hero" is dropped and the Chat Helper file is never written.
            Assert.Equal("Player", Text("E_PlayerName/Val"));
            Assert.False(File.Exists(Path.Combine("BepInEx", "config", "example.chat.cfg")));
        }

        [Fact]
        public void J9_ExitAndEscapeCloseWithoutSavingAndEscapeLeavesAFieldOrCaptureFirst()
        {
            // Exit discards the typed 9: nothing is written to disk and the live entry keeps 5.
            Run("click ModConfigButton", OpenCombat, "type E_maxHP_Value/Ctrl/IF 9", "click Btn_Exit");
            Assert.False(OverlayShown);
            Assert.False(Directory.Exists("BepInEx"));
            Assert.Equal(5, Config("example.combat").Bind("General", "maxHP_Value", 0).Value);
            Run("click ModConfigButton");
            // On reopening, the field shows 5 again, so the pending edit was not kept.
            Assert.Equal("5", GameObject.Find("E_maxHP_Value").GetComponentInChildren<TMP_InputField>().text);
            // The first Escape only leaves the focused text field and clears the selection; the
            // overlay stays open.
            Run("click ModBtn_Chat Helper", "click E_PlayerName/Ctrl/StrIF", "key Escape");
            Assert.True(OverlayShown);
            Assert.Null(EventSystem.current.currentSelectedGameObject);
            // Escape during key capture cancels it and keeps Space. Only the next Escape closes
            // the overlay.
            Run(OpenCombat, "click E_DodgeKey/Ctrl/Btn_Space", "key Escape");
            Assert.True(OverlayShown);
            Assert.Equal("Space", Text("E_DodgeKey/Val"));
            Run("key Escape");
            Assert.False(OverlayShown);
            // Applying an unrelated edit writes 5, which shows the discarded 9 was not kept in the
            // queue.
            Run("click ModConfigButton", OpenCombat, "click E_Enabled/Ctrl/Btn_OFF", "click Btn_Apply + Exit");
            Assert.Contains("maxHP_Value = 5", ConfigText("example.combat"));
        }

        [Fact]
        public void J10_TheTooltipShowsTheDescriptionBesideThePointerAndFlipsAtTheEdges()
        {
            // The pointer is placed at (500, 500) over the row.
            Run("click ModConfigButton", OpenCombat, "hover E_maxHP_Value 500 500");
            var tooltip = (RectTransform)GameObject.Find("Tooltip").transform;
            Assert.Equal("Extra hit points.", Text("Tooltip/T"));
            // At (500, 500) the tooltip sits at (-440, -60). Near the right and top edges, at
            // (1800, 30), it moves to the other side, at (420, -430).
            Assert.Equal(new Vector2(-440, -60), tooltip.anchoredPosition);
            Run("hover E_maxHP_Value/Ctrl/IF 1800 30");
            Assert.Equal(new Vector2(420, -430), tooltip.anchoredPosition);
            // The title has no description. GameObject.Find sees only active objects, so the
            // tooltip is hidden.
            Run("hover ModTitle");
            Assert.Null(GameObject.Find("Tooltip"));
            // Hovers the PlayerName row, then the Channel row.
            Run("click ModBtn_Chat Helper", "hover E_PlayerName 500 500", "hover E_Channel 500 500");
            Assert.Null(GameObject.Find("Tooltip"));
            // The hidden tooltip still holds PlayerName's description, so the Channel hover hid it
            // without replacing its text. Passing true lets inactive children be searched.
            Assert.Equal("The name shown in chat.", tooltip.GetComponentsInChildren<TMP_Text>(true).Single().text);
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame outside Unity's UI namespace, so
        /// these reads count as game input.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool[] GameReadsInput()
            => new[] { Input.GetMouseButton(0), Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0), Input.GetButton("Fire1"), Input.GetButtonDown("Fire1") };

        /// <summary>
        /// Holds Mouse0 and Fire1 through the host's Input fake and reads all five polls. Clearing
        /// afterwards keeps the held input from leaking into later steps.
        /// </summary>
        private static bool[] HoldMouseAndFire()
        {
            Input.keys.Add(KeyCode.Mouse0);
            Input.buttons.Add("Fire1");
            var read = GameReadsInput();
            Input.keys.Clear();
            Input.buttons.Clear();
            return read;
        }

        [Fact]
        public void J11_GameInputAndRaycastsAreBlockedOnlyWhileTheOverlayIsOpen()
        {
            // An object under the pointer and a camera with a physics raycaster, used to test hit
            // blocking.
            var crate = new GameObject("Crate");
            var camera = new GameObject("Main Camera").AddComponent<PhysicsRaycaster>();
            var hits = new List<RaycastResult>();
            // The click goes to the settings button under the open overlay and must not reach it.
            Run("click ModConfigButton", "click MenuButton (1)");
            Assert.DoesNotContain("settings opened", Log.ToString());
            Assert.All(HoldMouseAndFire(), Assert.False);
            // The object under the pointer is set again before each raycast. The hits list is
            // reused, so the first, empty cast lets Single count only the second.
            Input.objectUnderPointer = crate;
            camera.Raycast(new PointerEventData(EventSystem.current), hits);
            Assert.Empty(hits);
            Run("click Btn_Exit");
            Assert.False(OverlayShown);
            Assert.All(HoldMouseAndFire(), Assert.True);
            Input.objectUnderPointer = crate;
            camera.Raycast(new PointerEventData(EventSystem.current), hits);
            Assert.Single(hits);
            // Escape closes the overlay on each frame of the raycaster scan's cycle, counted from
            // the scan that a reopening after seven closed frames runs.
            for (var wait = 0; wait < 7; wait++)
            {
                Run("click ModConfigButton");
                for (var i = 0; i < wait; i++) PlayerLoop.Frame();
                Run("key Escape");
                for (var i = 0; i < 7; i++) PlayerLoop.Frame();
            }
            // After every close timing, the settings button responds again, so none of the closes
            // leaves the menu blocked.
            Run("click MenuButton (1)");
            Assert.Contains("settings opened", Log.ToString());
        }

        [Fact]
        public void J12_TheOverlayUsesTheMenuFontWithItsMaterialAndAReadableFont()
        {
            // Opening a mod page builds the rows whose fonts are checked below.
            Run("click ModConfigButton", OpenCombat);
            var title = Label("Title");
            // The title uses the menu's font together with that font's menu material. Entry keys
            // use a separate readable font.
            Assert.Equal("zyzol SDF", title.font.name);
            Assert.Equal("zyzol SDF Menu", title.fontSharedMaterial.name);
            Assert.Equal("LiberationSans SDF", Label("E_maxHP_Value/Key").font.name);
        }

        [Fact]
        public void J13_HoverTintsTheButtonImageAndBack()
        {
            var quit = GameObject.Find("MenuButton (3)");
            // The hover effect is added by the test, so only the quit button has it.
            quit.AddComponent<ButtonHoverEffect>();
            Run("hover MenuButton (3)");
            // Hovering tints the image to (0.3, 0.3, 0.3, 0.9). Moving to another button sets (0,
            // 0, 0, 0.6).
            Assert.Equal(new Color(0.3f, 0.3f, 0.3f, 0.9f), quit.GetComponent<Image>().color);
            Run("hover MenuButton (0)");
            Assert.Equal(new Color(0f, 0f, 0f, 0.6f), quit.GetComponent<Image>().color);
        }
    }
}
