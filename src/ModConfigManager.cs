/*
 * Runs as a BepInEx plugin that applies this assembly's Harmony patches at startup and gathers the
 * configuration files of other loaded plugins. While the settings screen is visible (IsUIShown),
 * the nested patches stop raycasts that don't belong to that screen. They also make mouse and
 * button polls report false, except mouse polls that come from Unity's UI or event-system code.
 * Each scene load tells MenuControllerPatches whether the new scene is a menu. GetAllModConfigs
 * collects configs from the chainloader's plugin list, then from any live plugin objects, keyed by
 * display name.
 */
using BepInEx;
using HarmonyLib;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ModConfigManager
{
    [BepInPlugin("RalreRa.com.ModConfigManager", "Mod Config Manager", "1.1.3")]
    public class ModConfigManager : BaseUnityPlugin
    {
        internal static ModConfigManager Instance;
        private Harmony _harmony;
        /// <summary>
        /// Checks Instance for null first, so this reads false until the settings UI exists.
        /// </summary>
        public static bool IsUIShown => ModConfigUI.Instance != null && ModConfigUI.Instance.IsVisible;

        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony("RalreRa.com.ModConfigManager");
            // PatchAll scans the whole assembly, which is how the nested patch classes below get
            // applied.
            _harmony.PatchAll();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo($"Mod Config Manager {Info.Metadata.Version} loaded!");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only scenes named exactly "MainMenu" or "Menu" count as menus; any other scene, such
            // as a level, passes true to SetTransitionState.
            bool isMenu = (scene.name == "MainMenu" || scene.name == "Menu");
            MenuControllerPatches.SetTransitionState(!isMenu);
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the static sceneLoaded event from calling into this destroyed
            // plugin.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        public static void LogDebug(string msg)
        {
        }

        [HarmonyPatch(typeof(GraphicRaycaster), "Raycast", new System.Type[] { typeof(PointerEventData), typeof(System.Collections.Generic.List<RaycastResult>) })]
        public static class GraphicRaycasterBlockingPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(GraphicRaycaster __instance)
            {
                if (!IsUIShown) return true;
                GameObject uiRoot = ModConfigUI.Instance?.UIRoot;
                if (uiRoot == null) return true;
                // Returning false skips Unity's Raycast, so that canvas adds no hits to the result
                // list; while the screen is shown, only raycasters under UIRoot or on the object
                // named "ModConfigCornerCanvas" still run.
                if (!__instance.transform.IsChildOf(uiRoot.transform))
                {
                    return __instance.gameObject.name == "ModConfigCornerCanvas";
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(PhysicsRaycaster), "Raycast", new System.Type[] { typeof(PointerEventData), typeof(System.Collections.Generic.List<RaycastResult>) })]
        public static class PhysicsRaycasterBlockingPatch
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                // Every physics raycast is skipped while the settings screen is visible, so scene
                // objects get no pointer events through this raycaster.
                return !IsUIShown;
            }
        }

        [HarmonyPatch(typeof(UnityEngine.Input))]
        public static class InputBlockingPatch
        {
            // One target per patch method: stacked [HarmonyPatch] names merge into the last one.
            [HarmonyPrefix]
            [HarmonyPatch("GetMouseButton")]
            public static bool Prefix_Mouse(ref bool __result)
            {
                if (!IsUIShown) return true;
                var stackTrace = new System.Diagnostics.StackTrace();
                // Frames 0 and 1 are this prefix and the patch wrapper, so frames 2 to 4 are the
                // nearest real callers (one frame later for Down and Up, which call this prefix);
                // polls from Unity's UI or event system code pass through so the settings screen
                // still gets clicks.
                for (int i = 2; i < 5; i++)
                {
                    var declaringType = stackTrace.GetFrame(i)?.GetMethod()?.DeclaringType;
                    string ns = declaringType?.Namespace;
                    if (ns != null && (ns.StartsWith("UnityEngine.UI") || ns.StartsWith("UnityEngine.EventSystems"))) return true;
                }
                __result = false;
                return false;
            }

            [HarmonyPrefix, HarmonyPatch("GetMouseButtonDown")]
            public static bool Prefix_MouseDown(ref bool __result) => Prefix_Mouse(ref __result);

            [HarmonyPrefix, HarmonyPatch("GetMouseButtonUp")]
            public static bool Prefix_MouseUp(ref bool __result) => Prefix_Mouse(ref __result);

            /// <summary>
            /// Unlike the mouse prefixes, button polls are blocked whoever the caller is, so
            /// GetButton and GetButtonDown read false while the screen is shown.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch("GetButton")]
            public static bool Prefix_Button(ref bool __result) { if (!IsUIShown) return true; __result = false; return false; }

            [HarmonyPrefix, HarmonyPatch("GetButtonDown")]
            public static bool Prefix_ButtonDown(ref bool __result) => Prefix_Button(ref __result);
        }

        public static Dictionary<string, ConfigFile> GetAllModConfigs()
        {
            // Keys are display names, not GUIDs, so they can collide between plugins.
            Dictionary<string, ConfigFile> configs = new Dictionary<string, ConfigFile>();

            // Primary method: iterate BepInEx.Bootstrap.Chainloader.PluginInfos
            foreach (var kvp in Chainloader.PluginInfos)
            {
                try
                {
                    var metadata = kvp.Value.Metadata;
                    var instance = kvp.Value.Instance;
                    
                    // Exclude our own plugin
                    if (metadata.GUID == "RalreRa.com.ModConfigManager")
                    {
                        continue;
                    }

                    // Plugins with no instance, no config or no entries are left out, so only
                    // configs with something to edit are returned.
                    if (instance != null && instance.Config != null && instance.Config.Keys.Count > 0)
                    {
                        // An empty or null Name falls back to the GUID.
                        string name = !string.IsNullOrEmpty(metadata.Name) ? metadata.Name : metadata.GUID;
                        // Assigning through the indexer means that when two plugins share a
                        // display name, only the one enumerated last is kept.
                        configs[name] = instance.Config;
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure while reading one plugin is caught, so the rest of the list is
                    // still scanned.
                    LogDebug($"Plugin parse failed {kvp.Key}: {ex.Message}");
                }
            }

            // Fallback: scan loaded BaseUnityPlugin instances to find plugins not present in Chainloader.PluginInfos
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, which finds plugin
                // components that are missing from PluginInfos.
                var pluginObjs = Resources.FindObjectsOfTypeAll<BaseUnityPlugin>();
                foreach (var p in pluginObjs)
                {
                    if (p == null || p.Config == null)
                    {
                        continue;
                    }

                    // Skip empty configs
                    if (p.Config.Keys.Count == 0)
                    {
                        continue;
                    }

                    // Exclude our own plugin
                    var attr = p.GetType().GetCustomAttribute<BepInPlugin>();
                    if (attr != null && attr.GUID == "RalreRa.com.ModConfigManager")
                    {
                        continue;
                    }

                    // Without a BepInPlugin attribute or a name on it, the class name becomes the
                    // key.
                    string name = attr != null && !string.IsNullOrEmpty(attr.Name) ? attr.Name : p.GetType().Name;
                    // Names already taken by the first pass win. For example, a plugin found in
                    // both passes under "Foo" keeps its chainloader entry.
                    if (!configs.ContainsKey(name)) configs[name] = p.Config;
                }
            }
            catch (System.Exception ex)
            {
                LogDebug($"Fallback search failed: {ex.Message}");
            }

            return configs;
        }
    }
}
