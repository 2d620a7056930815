/*
 * Harmony patches on MenuController that add a "MOD CONFIG" button to the main menu to open
 * ModConfigUI. After MenuController.Start runs, the config UI is created and the game's settings
 * button is cloned next to itself. If cloning is not possible, a standalone overlay canvas with a
 * bottom-centre button is built instead, and whichever object results is kept in one static field.
 * The active scene name and two static flags decide, through UpdateInjectedCanvasVisibility,
 * whether that object is shown and clickable. Lobby state events, the ActivateGame prefix and the
 * public setters update those flags.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using UnityEngine.Events;

namespace ModConfigManager
{
    [HarmonyPatch(typeof(MenuController))]
    public static class MenuControllerPatches
    {
        /// <summary>
        /// Holds either the cloned menu button or the fallback overlay canvas. While it exists,
        /// both injection paths return early, so only one button is created.
        /// </summary>
        private static GameObject injectedCanvas;
        /// <summary>
        /// Set to true just before ActivateGame and cleared on the next menu Start; while true, the
        /// button stays hidden.
        /// </summary>
        private static bool isTransitioningToGame = false;
        /// <summary>
        /// Set to true on entering a lobby and cleared by a lobby error or the next menu Start;
        /// while true, the button stays hidden.
        /// </summary>
        private static bool isInMultiplayerLobby = false;

        /// <summary>
        /// 外部调用：设置进入游戏的过渡状态并刷新模组按钮的可见性。
        /// </summary>
        public static void SetTransitionState(bool transitioning)
        {
            isTransitioningToGame = transitioning;
            UpdateInjectedCanvasVisibility();
        }

        /// <summary>
        /// 进出多人房间/匹配大厅时调用，保证模组按钮不遮挡原生按钮且保持可点击。
        /// </summary>
        public static void SetMultiplayerLobbyState(bool inLobby)
        {
            isInMultiplayerLobby = inLobby;
            UpdateInjectedCanvasVisibility();
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void PostfixStart(MenuController __instance)
        {
            try
            {
                // The config UI is created first. The button's click handler reaches it through
                // ModConfigUI.Instance and does nothing if that is null.
                ModConfigUI.Create();
                InjectNativeButton(__instance);

                // Only the first tutorial label found under an object named "MenuButton (4)" is
                // shrunk to 92% of its font size; a menu without it is left unchanged.
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
                {
                    if (t.text == "PLAY TUTORIAL" && t.transform.parent?.name == "MenuButton (4)")
                    {
                        t.fontSize *= 0.92f;
                        break;
                    }
                }

                // 每次菜单启动时显式回到「已在菜单」状态，否则从游戏返回菜单后模组按钮会一直藏着。
                isTransitioningToGame = false;
                isInMultiplayerLobby = false;
                // Runs after injection, so a newly built button gets its correct state at once.
                UpdateInjectedCanvasVisibility();

                // 监听联机大厅状态变更
                LobbyManager.connectingStateUpdated -= OnConnectingStateUpdated;
                // Removing the handler before adding it keeps exactly one subscription however
                // many times the menu starts.
                LobbyManager.connectingStateUpdated += OnConnectingStateUpdated;
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed so it does not escape into the game's Start
                // call.
                UnityEngine.Debug.LogError($"[ModConfigManager] Inject failed: {e}");
            }
        }

        private static void OnConnectingStateUpdated(LobbyManager.ConnectingState state)
        {
            // InLobby and JoinedLobby hide the button and Error shows it again; any other state
            // leaves the flag unchanged.
            if (state == LobbyManager.ConnectingState.InLobby || state == LobbyManager.ConnectingState.JoinedLobby)
                SetMultiplayerLobbyState(true);
            else if (state == LobbyManager.ConnectingState.Error)
                SetMultiplayerLobbyState(false);
        }

        [HarmonyPatch("ActivateGame")]
        [HarmonyPrefix]
        public static void PrefixActivateGame()
        {
            // As a prefix, this hides the button before the game's ActivateGame runs.
            isTransitioningToGame = true;
            UpdateInjectedCanvasVisibility();
        }

        public static void UpdateInjectedCanvasVisibility()
        {
            // Does nothing until a button has been injected.
            if (injectedCanvas == null) return;

            string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // Only scenes named exactly "MainMenu" or "Menu" count. For example, in "MainMenu"
            // with both flags false the button shows, but joining a lobby hides it.
            bool isMenu = sceneName == "MainMenu" || sceneName == "Menu";
            bool visible = isMenu && !isTransitioningToGame && !isInMultiplayerLobby;

            injectedCanvas.SetActive(visible);
            var cg = injectedCanvas.GetComponent<CanvasGroup>() ?? injectedCanvas.AddComponent<CanvasGroup>();
            // Turning off interactable and blocksRaycasts alongside SetActive keeps a hidden
            // button from catching clicks meant for the game's own buttons.
            cg.interactable = visible;
            cg.blocksRaycasts = visible;
        }

        private static void InjectNativeButton(MenuController instance)
        {
            if (injectedCanvas != null) return;

            // Reads MenuController's private settingsButton field by reflection. A missing field,
            // a null value or a value that is not a GameObject all give null and fall through to
            // the text search.
            var field = typeof(MenuController).GetField("settingsButton", BindingFlags.NonPublic | BindingFlags.Instance);
            var refBtn = field?.GetValue(instance) as GameObject;

            if (refBtn != null)
            {
                TryInjectAsNativeButton(refBtn);
            }
            else
            {
                // The fallback is the first Button whose child text contains "SETTING" in upper
                // case, so "Settings" matches. If nothing matches, the overlay button is built
                // instead.
                var btns = UnityEngine.Object.FindObjectsOfType<Button>();
                foreach (var b in btns)
                {
                    var tmp = b.GetComponentInChildren<TextMeshProUGUI>();
                    if (tmp != null && tmp.text.ToUpper().Contains("SETTING"))
                    {
                        TryInjectAsNativeButton(b.gameObject);
                        return;
                    }
                }
                InjectCornerButton();
            }
        }

        private static void TryInjectAsNativeButton(GameObject referenceButton)
        {
            try
            {
                // The clone shares the original's parent and is placed directly after it in
                // sibling order, which a layout group uses to arrange its children.
                var newBtnObj = UnityEngine.Object.Instantiate(referenceButton, referenceButton.transform.parent, false);
                newBtnObj.name = "ModConfigButton";
                newBtnObj.transform.SetSiblingIndex(referenceButton.transform.GetSiblingIndex() + 1);

                // ❗ 移除复制来的事件、反馈和本地化脚本，防止原生的悬浮样式、声音和翻译与自定义文字冲突
                StripInheritedButtonLogic(newBtnObj);
                SetButtonLabel(newBtnObj, "MOD CONFIG");

                var btn = newBtnObj.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    // The only listener added here opens the config window through
                    // ModConfigUI.Instance.
                    btn.onClick.AddListener(() =>
                    {
                        ModConfigUI.Instance?.Show();
                    });
                }

                // Only the clone is stored, so visibility changes hide just this button and not
                // the menu around it.
                injectedCanvas = newBtnObj;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ModConfigManager] Native button inject failed: {e}");
                // The field is assigned only after every earlier step succeeds, so it is still
                // null here and the overlay button will be built.
                InjectCornerButton();
            }
        }

        private static void StripInheritedButtonLogic(GameObject root)
        {
            // Inactive children are included, so scripts on currently hidden parts of the clone
            // are removed as well.
            var scripts = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var s in scripts)
            {
                if (s == null) continue;

                // Core button and visual components are always kept, whatever their type name.
                if (s is Button || s is Image || s is TextMeshProUGUI || s is Text || s is Outline || s is Shadow) continue;

                string typeName = s.GetType().Name;
                // Any other script is removed only if its type name contains one of these
                // fragments. The match is broad: any name containing "Local" qualifies.
                bool isFeedback = typeName.Contains("EventListener") || typeName.Contains("UiEvent") ||
                                  typeName.Contains("Feedback") || typeName.Contains("Local") ||
                                  typeName.Contains("Translate") || typeName.Contains("Language");
                if (!isFeedback) continue;

                // Disabling first stops the script from acting for the rest of this frame, because
                // Destroy takes effect only at the end of the frame.
                s.enabled = false;
                UnityEngine.Object.Destroy(s);
            }
        }

        private static void SetButtonLabel(GameObject root, string label)
        {
            // Each TextMeshPro child gets the label through both the property and SetText,
            // followed by a forced mesh rebuild; legacy Text children are covered separately.
            foreach (var tmp in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                tmp.text = label;
                tmp.SetText(label);
                tmp.ForceMeshUpdate(true, false);
            }
            foreach (var t in root.GetComponentsInChildren<Text>(true))
                t.text = label;
        }

        private static void InjectCornerButton()
        {
            if (injectedCanvas != null) return;
            injectedCanvas = new GameObject("ModConfigCornerCanvas");
            var canvas = injectedCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest sortingOrder Unity accepts, so this canvas draws above the
            // game's own canvases.
            canvas.sortingOrder = 32767;
            var scaler = injectedCanvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scaling against a 1920x1080 reference keeps the 280x75 button in proportion at any
            // resolution.
            scaler.referenceResolution = new Vector2(1920, 1080);
            injectedCanvas.AddComponent<GraphicRaycaster>();
            // The canvas survives scene loads, so the scene-name check in
            // UpdateInjectedCanvasVisibility is what hides it outside the menu.
            UnityEngine.Object.DontDestroyOnLoad(injectedCanvas);
            // The canvas starts hidden and non-interactive until the visibility update in
            // PostfixStart decides its state.
            injectedCanvas.SetActive(false);
            var cg = injectedCanvas.AddComponent<CanvasGroup>();
            cg.interactable = false;
            cg.blocksRaycasts = false;

            GameObject bObj = new GameObject("ModConfigButton", typeof(RectTransform), typeof(Image), typeof(Button));
            bObj.transform.SetParent(injectedCanvas.transform, false);
            RectTransform rt = bObj.GetComponent<RectTransform>();
            // With anchor and pivot both at the bottom centre, the button sits 40 units above the
            // bottom edge.
            rt.anchorMin = new Vector2(0.5f, 0f); rt.anchorMax = new Vector2(0.5f, 0f); rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 40f); rt.sizeDelta = new Vector2(280f, 75f);
            Image bImg = bObj.GetComponent<Image>();
            bImg.color = ModConfigUI.MenuBtnBg;
            bImg.raycastTarget = true;
            var outlineC = bObj.AddComponent<Outline>();
            outlineC.effectColor = ModConfigUI.MenuBtnOutline;
            outlineC.effectDistance = new Vector2(3f, -3f);

            GameObject hlObj = new GameObject("Highlight", typeof(RectTransform), typeof(Image));
            hlObj.transform.SetParent(bObj.transform, false);
            RectTransform hlRT = hlObj.GetComponent<RectTransform>();
            // The highlight covers the upper half of the button, inset 3 units on each side and
            // 1.5 at top and bottom. Its raycasts are off so clicks reach the button.
            hlRT.anchorMin = new Vector2(0, 0.5f); hlRT.anchorMax = new Vector2(1, 1);
            hlRT.sizeDelta = new Vector2(-6f, -3f);
            hlRT.anchoredPosition = Vector2.zero;
            Image hlImg = hlObj.GetComponent<Image>();
            hlImg.color = ModConfigUI.MenuBtnHL;
            hlImg.raycastTarget = false;

            GameObject tObj = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            tObj.transform.SetParent(bObj.transform, false);
            RectTransform tRt = tObj.GetComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero; tRt.anchorMax = Vector2.one; tRt.sizeDelta = Vector2.zero;

            TextMeshProUGUI tmp = tObj.GetComponent<TextMeshProUGUI>();
            tmp.text = "MOD CONFIG"; tmp.fontSize = 28f; tmp.fontStyle = FontStyles.Bold;
            tmp.alignment = TextAlignmentOptions.Center; tmp.color = Color.white;
            tmp.outlineColor = new Color32(0, 0, 0, 200); tmp.outlineWidth = 0.25f;

            // FontAutoFixer later swaps in the game font held by ModConfigUI, since this new text
            // starts with TextMeshPro's default font.
            tObj.AddComponent<FontAutoFixer>();

            Button b = bObj.GetComponent<Button>();
            ColorBlock cb = b.colors;
            // Button tints multiply bImg's colour, so white leaves MenuBtnBg as it is, while hover
            // and press darken it.
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(0.75f, 0.75f, 0.8f, 1f);
            cb.pressedColor = new Color(0.5f, 0.5f, 0.55f, 1f);
            cb.selectedColor = Color.white;
            b.colors = cb;
            b.targetGraphic = bImg;

            // The click handler does nothing if ModConfigUI.Instance is null at click time.
            b.onClick.AddListener(() => { 
                ModConfigUI.Instance?.Show(); 
            });
        }
    }
}
