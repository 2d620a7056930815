/*
 * Builds and runs a full-screen overlay. The left side lists mods that have config files, and the
 * right side shows one editable row per config entry of the selected mod. Create makes a single
 * persistent instance. Show builds the canvas on first use through CreateUI, fills the list, turns
 * off the menu controller and other raycasters so clicks land only on this overlay, and Hide
 * undoes that. Controls write edits into pendingChanges instead of into the entries, rows read
 * pendingChanges before the stored value, and only Apply + Exit copies the edits into the entries
 * and saves each file it touched.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace ModConfigManager
{
    /// <summary>
    /// One component holds all overlay state. Show and Hide can run many times, but the hierarchy
    /// is built only once and then toggled active.
    /// </summary>
    public class ModConfigUI : MonoBehaviour
    {
        /// <summary>
        /// Root of the overlay canvas. It stays null until CreateUI runs. Its active state is what
        /// IsVisible reports and what Update checks before it handles any input.
        /// </summary>
        private GameObject uiRoot;
        private RectTransform panelRT;
        /// <summary>
        /// Content objects of the two scroll views. RefreshModList and ShowModConfig destroy and
        /// rebuild their children on each refresh.
        /// </summary>
        private GameObject leftListContent;
        private GameObject rightConfigContent;
        private ScrollRect leftScrollRect;
        private ScrollRect rightScrollRect;
        /// <summary>
        /// The selection is kept across Hide and Show, so Show can rebuild the same mod's pane.
        /// Reset All and the row Reset buttons act on currentConfigFile.
        /// </summary>
        private string currentSelectedMod;
        private ConfigFile currentConfigFile;
        private ConfigTooltip tooltip;
        /// <summary>
        /// Unscaled time of the last raycaster sweep. Update sweeps again once more than 0.1 s has
        /// passed, even while the game's time scale is zero.
        /// </summary>
        private float lastRaycasterCheck;
        /// <summary>
        /// Static, so the game button copied for list entries is looked up once and shared. It is
        /// searched for again only while it reads as null, for example after its source object has
        /// been destroyed.
        /// </summary>
        private static GameObject _menuButtonTemplate;

        public static ModConfigUI Instance { get; private set; }
        public TMP_FontAsset Font { get; private set; }
        public Material FontMaterial { get; private set; }
        /// <summary>
        /// Font for keys, values, section names and inputs, picked for covering plain Latin
        /// letters, digits and punctuation. Font is the menu-style font used for the title, the
        /// list header and the button labels.
        /// </summary>
        public TMP_FontAsset ReadableFont { get; private set; }
        public bool IsVisible { get => uiRoot != null && uiRoot.activeSelf; }
        public GameObject UIRoot { get => uiRoot; }

        /// <summary>
        /// Edits not yet written, keyed by entry. Bool, number and cycle controls store typed
        /// values, while the free text field stores raw strings. Every row reads this map before
        /// entry.BoxedValue, so rebuilding the pane keeps the unapplied edits. The same dictionary
        /// is also handed to each KeybindListener.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> pendingChanges = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Raycasters this overlay turned off, so Hide re-enables exactly those. A raycaster is
        /// added only if it is not already listed.
        /// </summary>
        private readonly List<Behaviour> disabledRaycasters = new List<Behaviour>();

        /// <summary>
        /// Parchment shades for panel surfaces, and ink shades for text drawn on them.
        /// </summary>
        private static readonly Color ParchmentDark = new Color(0.55f, 0.43f, 0.28f, 1f);
        private static readonly Color ParchmentMid = new Color(0.68f, 0.55f, 0.36f, 1f);
        private static readonly Color ParchmentLight = new Color(0.82f, 0.70f, 0.50f, 1f);
        private static readonly Color ParchmentBorder = new Color(0.35f, 0.24f, 0.12f, 1f);
        private static readonly Color ParchmentInner = new Color(0.78f, 0.65f, 0.44f, 0.95f);
        private static readonly Color InkDark = new Color(0.12f, 0.07f, 0.02f, 1f);
        private static readonly Color InkMid = new Color(0.22f, 0.14f, 0.06f, 1f);
        private static readonly Color InkMuted = new Color(0.35f, 0.25f, 0.12f, 1f);

        /// <summary>
        /// Colours of the mod list button built when no game button can be copied.
        /// </summary>
        internal static readonly Color MenuBtnBg = new Color(0.22f, 0.22f, 0.25f, 0.97f);
        internal static readonly Color MenuBtnOutline = new Color(0.55f, 0.55f, 0.6f, 1f);
        internal static readonly Color MenuBtnHL = new Color(1f, 1f, 1f, 0.06f);

        /// <summary>
        /// Button backgrounds: green for Apply + Exit and ON, red for Reset All, row Reset and OFF,
        /// gray for Exit, blue for cycle and keybind buttons.
        /// </summary>
        private static readonly Color BtnGreen = new Color(0.14f, 0.40f, 0.10f, 1f);
        private static readonly Color BtnRed = new Color(0.45f, 0.10f, 0.08f, 1f);
        private static readonly Color BtnGray = new Color(0.22f, 0.22f, 0.25f, 0.97f);
        private static readonly Color BtnBlue = new Color(0.12f, 0.22f, 0.40f, 1f);

        /// <summary>
        /// Input field fill and outline, and the two alternating entry row shades.
        /// </summary>
        private static readonly Color InputBg = new Color(0.62f, 0.50f, 0.32f, 1f);
        private static readonly Color InputBorder = new Color(0.30f, 0.20f, 0.08f, 0.9f);
        private static readonly Color RowOdd = new Color(0.72f, 0.59f, 0.40f, 0.6f);
        private static readonly Color RowEven = new Color(0.65f, 0.52f, 0.34f, 0.45f);
        private static readonly Color ModSelected = new Color(0.30f, 0.18f, 0.06f, 1f);

        /// <summary>
        /// Returns at once while Instance is set, so only one overlay object exists. That object
        /// survives scene loads, so the canvas and selection persist. Fonts are looked up now, and
        /// Show looks again for any that are still missing.
        /// </summary>
        public static void Create()
        {
            if (Instance != null) return;
            var go = new GameObject("ModConfigUI", typeof(ModConfigUI));
            DontDestroyOnLoad(go);
            Instance = go.GetComponent<ModConfigUI>();
            Instance.TryCacheFont();
        }

        /// <summary>
        /// Runs only while the overlay is active. Escape is handled in layers: it first leaves a
        /// focused text field, else it cancels a running key capture, else it closes the overlay.
        /// Each case returns, so one press does exactly one of these. Without Escape, the frame
        /// moves the tooltip and may re-sweep raycasters.
        /// </summary>
        private void Update()
        {
            if (uiRoot == null || !uiRoot.activeInHierarchy) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                var selected = EventSystem.current?.currentSelectedGameObject;
                var selectedInput = selected?.GetComponent<TMP_InputField>();
                // The field is deactivated and deselected, and the method returns, so the same
                // press does not also close the overlay.
                if (selectedInput != null)
                {
                    selectedInput.DeactivateInputField();
                    EventSystem.current.SetSelectedGameObject(null);
                    return;
                }
                var activeKeybind = FindActiveKeybindListener();
                if (activeKeybind != null)
                {
                    activeKeybind.CancelListening();
                    return;
                }
                Hide();
                return;
            }
            tooltip?.UpdatePosition();
            // Other UI can enable its raycasters after Show, so the sweep repeats about ten times
            // a second. For example, with lastRaycasterCheck at 3.00 and the current time at 3.12,
            // the gap of 0.12 exceeds 0.1 and a sweep runs.
            if (Time.unscaledTime - lastRaycasterCheck > 0.1f)
            {
                lastRaycasterCheck = Time.unscaledTime;
                DisableExternalRaycasters();
            }
        }

        /// <summary>
        /// Returns the first KeybindListener under the config pane that is listening. It returns
        /// null if the pane is not built yet or if no listener is capturing.
        /// </summary>
        private KeybindListener FindActiveKeybindListener()
        {
            if (rightConfigContent == null) return null;
            var listeners = rightConfigContent.GetComponentsInChildren<KeybindListener>();
            foreach (var l in listeners)
                if (l.IsListening) return l;
            return null;
        }

        /// <summary>
        /// Turns off each enabled raycaster on an active object, except the overlay's own, the one
        /// on ModConfigCornerCanvas and any under the overlay root, so clicks cannot reach the
        /// menus behind the overlay. FindObjectsOfTypeAll also returns inactive objects, and the
        /// activeInHierarchy check skips them. Each raycaster turned off is recorded for Hide.
        /// </summary>
        private void DisableExternalRaycasters()
        {
            var myRaycaster = uiRoot.GetComponent<GraphicRaycaster>();
            var cornerCanvas = GameObject.Find("ModConfigCornerCanvas");
            var cornerRaycaster = cornerCanvas?.GetComponent<GraphicRaycaster>();
            var allRaycasters = Resources.FindObjectsOfTypeAll<BaseRaycaster>();
            foreach (var r in allRaycasters)
            {
                if (r == myRaycaster || r == cornerRaycaster) continue;
                // Raycasters that are already disabled are skipped. A raycaster that something
                // else turned off is therefore never recorded, and Hide leaves it off.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.transform.IsChildOf(uiRoot.transform)) continue;
                r.enabled = false;
                if (!disabledRaycasters.Contains(r)) disabledRaycasters.Add(r);
            }
        }

        /// <summary>
        /// Fills Font and ReadableFont only while they are null, so calls after a success only
        /// repeat the font scan. Font first takes the font of a menu text whose font name contains
        /// zyzol. Failing that, it takes any loaded font with that name, then the TMP default, then
        /// any font. FontMaterial comes only from that menu text, so a font found another way uses
        /// its own material in MakeTMP.
        /// </summary>
        public void TryCacheFont()
        {
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f != null).ToList();
            if (Font == null)
            {
                var texts = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(t => t != null && t.font != null);
                // OrderByDescending on a bool puts true first, so a text that is active in the
                // hierarchy wins over an inactive one.
                var menuText = texts.Where(t => t.font.name.IndexOf("zyzol", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(t => t.gameObject.activeInHierarchy).FirstOrDefault();
                Font = menuText?.font
                    ?? fonts.FirstOrDefault(f => f.name.IndexOf("zyzol", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? TMP_Settings.defaultFontAsset
                    ?? fonts.FirstOrDefault();
                FontMaterial = menuText?.fontSharedMaterial;
            }
            // Tries, in order, a LiberationSans font, an Arial font, the TMP default, and any font
            // whose name lacks zyzol, each only if it covers the Latin sample. If none passes, the
            // test is dropped and it takes the default, then any non-zyzol font, then the first
            // font of all.
            if (ReadableFont == null)
            {
                ReadableFont = fonts.FirstOrDefault(f => f.name.IndexOf("LiberationSans", StringComparison.OrdinalIgnoreCase) >= 0 && FontHasBasicLatin(f))
                    ?? fonts.FirstOrDefault(f => f.name.IndexOf("Arial", StringComparison.OrdinalIgnoreCase) >= 0 && FontHasBasicLatin(f))
                    ?? (TMP_Settings.defaultFontAsset != null && FontHasBasicLatin(TMP_Settings.defaultFontAsset) ? TMP_Settings.defaultFontAsset : null)
                    ?? fonts.FirstOrDefault(f => !IsZyzolFont(f) && FontHasBasicLatin(f))
                    ?? TMP_Settings.defaultFontAsset
                    ?? fonts.FirstOrDefault(f => !IsZyzolFont(f))
                    ?? fonts.FirstOrDefault();
            }
        }

        private static bool IsZyzolFont(TMP_FontAsset font)
            => font != null && font.name.IndexOf("zyzol", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// True only if the font has every character of the sample: letters, digits, space and
        /// common punctuation. Both flags of HasCharacter are false, so fallback fonts are not
        /// searched and no glyphs are added on demand. A null font gives false.
        /// </summary>
        private static bool FontHasBasicLatin(TMP_FontAsset font)
        {
            if (font == null) return false;
            const string sample = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,;:/+-_=()[]{}!?%";
            foreach (char c in sample)
                if (!font.HasCharacter(c, false, false)) return false;
            return true;
        }

        private static bool FontHasRequiredCharacters(TMP_FontAsset font)
        {
            if (font == null) return false;
            const string sample = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,;:/+-_=()[]{}!?%";
            foreach (char c in sample)
                if (!font.HasCharacter(c, false, false)) return false;
            return true;
        }

        /// <summary>
        /// The order matters. Fonts and the canvas come first, and CreateUI leaves the root
        /// inactive, so the root is activated here before the list is filled and measured. The menu
        /// controller is then turned off so menu input stops while the overlay is open, and
        /// raycasters are swept starting from an empty record.
        /// </summary>
        public void Show()
        {
            TryCacheFont();
            if (uiRoot == null) CreateUI();
            if (uiRoot == null)
            {
                Debug.LogError("[ModConfigManager] UI creation failed");
                return;
            }
            uiRoot.SetActive(true);
            RefreshModList();
            // Edits dropped by Hide may still stand in the pane, so the selected mod is rebuilt
            // from its stored values.
            if (currentSelectedMod != null) ShowModConfig(currentSelectedMod, currentConfigFile);
            var menuController = UnityEngine.Object.FindAnyObjectByType<MenuController>();
            if (menuController != null) menuController.enabled = false;
            MenuControllerPatches.UpdateInjectedCanvasVisibility();
            disabledRaycasters.Clear();
            DisableExternalRaycasters();
        }

        /// <summary>
        /// Reverses Show: it hides the tooltip and the root, turns the menu controller back on, and
        /// re-enables each raycaster the overlay disabled. It also works before CreateUI has run,
        /// because uiRoot and tooltip are null-checked. Escape, Exit and Apply + Exit all end here.
        /// </summary>
        public void Hide()
        {
            tooltip?.Hide();
            if (uiRoot != null) uiRoot.SetActive(false);
            // Edits not applied are dropped, so a later Apply does not write them.
            pendingChanges.Clear();
            var menuController = UnityEngine.Object.FindAnyObjectByType<MenuController>();
            if (menuController != null) menuController.enabled = true;
            MenuControllerPatches.UpdateInjectedCanvasVisibility();
            // Raycasters destroyed while the overlay was open read as null through Unity's
            // equality check and are skipped.
            foreach (var raycaster in disabledRaycasters) if (raycaster != null) raycaster.enabled = true;
            disabledRaycasters.Clear();
        }

        /// <summary>
        /// Builds the hierarchy once. A screen-space canvas holds a dim full-screen blocker and a
        /// centred 1400 by 900 panel with a header, a footer of buttons, and a main area. The main
        /// area is split into the mod list (0 to 22% of its width) and the config pane (23.5% to
        /// the right edge), with a 3-unit divider at 22.5%. The two scroll contents and the tooltip
        /// are stored, and the root is left inactive.
        /// </summary>
        private void CreateUI()
        {
            if (uiRoot != null) return;
            TryCacheFont();

            uiRoot = new GameObject("ModConfigRoot", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(CanvasScaler));
            var canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest sorting order a Canvas accepts, so the overlay draws above
            // other overlay canvases.
            canvas.sortingOrder = 32767;
            DontDestroyOnLoad(uiRoot);

            var scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scaling from a 1920 by 1080 reference keeps the 1400 by 900 panel the same share of
            // the screen at any resolution. At 3840 by 2160 it draws at twice the pixel size.
            scaler.referenceResolution = new Vector2(1920, 1080);

            // The blocker covers the whole screen behind the panel. Its Image takes raycasts, so
            // clicks outside the panel stop here.
            var blocker = MakeGO("Blocker", uiRoot.transform, typeof(RectTransform), typeof(Image));
            StretchFull(blocker.GetComponent<RectTransform>());
            blocker.GetComponent<Image>().color = new Color(0.04f, 0.02f, 0.01f, 0.82f);
            var blockerCg = blocker.AddComponent<CanvasGroup>();
            blockerCg.blocksRaycasts = true;

            var panel = MakeGO("Panel", uiRoot.transform, typeof(RectTransform), typeof(Image));
            panelRT = panel.GetComponent<RectTransform>();
            panelRT.anchorMin = panelRT.anchorMax = panelRT.pivot = new Vector2(0.5f, 0.5f);
            panelRT.anchoredPosition = Vector2.zero;
            panelRT.sizeDelta = new Vector2(1400f, 900f);
            panel.GetComponent<Image>().color = ParchmentMid;
            var panelOutline = panel.AddComponent<Outline>();
            panelOutline.effectColor = ParchmentBorder;
            panelOutline.effectDistance = new Vector2(5f, -5f);

            var parchInner = MakeGO("ParchInner", panel.transform, typeof(RectTransform), typeof(Image));
            var parchInnerRT = parchInner.GetComponent<RectTransform>();
            parchInnerRT.anchorMin = Vector2.zero;
            parchInnerRT.anchorMax = Vector2.one;
            parchInnerRT.offsetMin = new Vector2(8f, 8f);
            parchInnerRT.offsetMax = new Vector2(-8f, -8f);
            parchInner.GetComponent<Image>().color = ParchmentInner;
            var parchInnerOutline = parchInner.AddComponent<Outline>();
            parchInnerOutline.effectColor = new Color(0.35f, 0.24f, 0.12f, 0.4f);
            parchInnerOutline.effectDistance = new Vector2(1f, -1f);

            var header = MakeGO("Header", panel.transform, typeof(RectTransform), typeof(Image));
            var headerRT = header.GetComponent<RectTransform>();
            headerRT.anchorMin = new Vector2(0, 1);
            headerRT.anchorMax = new Vector2(1, 1);
            headerRT.pivot = new Vector2(0.5f, 1);
            headerRT.anchoredPosition = Vector2.zero;
            headerRT.sizeDelta = new Vector2(0, 74f);
            header.GetComponent<Image>().color = ParchmentDark;

            // Under the header, a 3-unit border starts 74 below the panel top, where the header
            // ends, and a 1-unit light line starts 79 below it.
            MakeHLine(panel.transform, -74f, ParchmentBorder, 3f);
            MakeHLine(panel.transform, -79f, ParchmentLight, 1f);

            var title = MakeTMP("Title", header.transform, "~ MOD CONFIG MANAGER ~", 34f);
            StretchFull(title.GetComponent<RectTransform>());
            title.alignment = TextAlignmentOptions.Center;
            title.color = ParchmentLight;
            title.fontStyle = FontStyles.Bold;
            title.outlineColor = new Color32(20, 10, 0, 220);
            title.outlineWidth = 0.20f;

            var sub = MakeTMP("Sub", header.transform, "portal.example", 14f);
            var subRT = sub.GetComponent<RectTransform>();
            subRT.anchorMin = new Vector2(1, 0);
            subRT.anchorMax = new Vector2(1, 0);
            subRT.pivot = new Vector2(1, 0);
            subRT.anchoredPosition = new Vector2(-14f, 6f);
            subRT.sizeDelta = new Vector2(280f, 20f);
            sub.alignment = TextAlignmentOptions.Right;
            sub.color = ParchmentLight;

            var footer = MakeGO("Footer", panel.transform, typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup));
            var footerRT = footer.GetComponent<RectTransform>();
            footerRT.anchorMin = new Vector2(0, 0);
            footerRT.anchorMax = new Vector2(1, 0);
            footerRT.pivot = new Vector2(0.5f, 0);
            footerRT.anchoredPosition = new Vector2(0, 12f);
            // With stretched anchors, a width delta of -20 makes the footer 20 units narrower than
            // the panel, 10 on each side. It sits 12 up from the bottom and is 68 tall, so its top
            // is at 80, where the footer lines begin.
            footerRT.sizeDelta = new Vector2(-20f, 68f);
            footer.GetComponent<Image>().color = ParchmentDark;

            MakeHLine(panel.transform, 80f, ParchmentBorder, 3f, true);
            MakeHLine(panel.transform, 85f, ParchmentLight, 1f, true);

            var footerHL = footer.GetComponent<HorizontalLayoutGroup>();
            footerHL.padding = new RectOffset(20, 20, 6, 6);
            footerHL.spacing = 14f;
            footerHL.childAlignment = TextAnchor.MiddleRight;
            footerHL.childControlWidth = true;
            footerHL.childForceExpandWidth = false;
            BuildFooter(footer.transform);

            var main = MakeGO("Main", panel.transform, typeof(RectTransform));
            var mainRT = main.GetComponent<RectTransform>();
            mainRT.anchorMin = Vector2.zero;
            mainRT.anchorMax = Vector2.one;
            // These offsets keep the main area clear of the footer and header. At the bottom it
            // starts at 96, above the footer lines that end at 86. At the top it stops 84 down,
            // below the header lines that end 80 down.
            mainRT.offsetMin = new Vector2(14f, 96f);
            mainRT.offsetMax = new Vector2(-14f, -84f);

            var left = MakeGO("LeftList", main.transform, typeof(RectTransform), typeof(Image));
            var leftRT = left.GetComponent<RectTransform>();
            leftRT.anchorMin = Vector2.zero;
            leftRT.anchorMax = new Vector2(0.22f, 1f);
            leftRT.sizeDelta = Vector2.zero;
            left.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            var listHdr = MakeGO("ListHdr", left.transform, typeof(RectTransform), typeof(Image));
            var lhRT = listHdr.GetComponent<RectTransform>();
            lhRT.anchorMin = new Vector2(0, 1);
            lhRT.anchorMax = new Vector2(1, 1);
            lhRT.pivot = new Vector2(0.5f, 1);
            lhRT.anchoredPosition = Vector2.zero;
            lhRT.sizeDelta = new Vector2(0, 40f);
            listHdr.GetComponent<Image>().color = ParchmentDark;

            var listHdrText = MakeTMP("T", listHdr.transform, "INSTALLED MODS", 16f);
            StretchFull(listHdrText.GetComponent<RectTransform>());
            listHdrText.alignment = TextAlignmentOptions.Center;
            listHdrText.color = ParchmentLight;
            listHdrText.fontStyle = FontStyles.Bold;

            // The list's scroll view starts 40 below the top, leaving room for the 40-tall list
            // header. Its Content is found by the Viewport/Content path that CreateScrollView
            // builds.
            var leftScroll = CreateScrollView(left.transform, "ListScroll", out leftScrollRect, 40f);
            leftListContent = leftScroll.transform.Find("Viewport/Content").gameObject;

            var vDiv = MakeGO("VDiv", main.transform, typeof(RectTransform), typeof(Image));
            var vDivRT = vDiv.GetComponent<RectTransform>();
            vDivRT.anchorMin = new Vector2(0.225f, 0);
            vDivRT.anchorMax = new Vector2(0.225f, 1);
            vDivRT.pivot = new Vector2(0.5f, 0.5f);
            vDivRT.sizeDelta = new Vector2(3f, 0);
            vDiv.GetComponent<Image>().color = ParchmentBorder;

            var right = MakeGO("RightConfig", main.transform, typeof(RectTransform), typeof(Image));
            var rightRT = right.GetComponent<RectTransform>();
            rightRT.anchorMin = new Vector2(0.235f, 0);
            rightRT.anchorMax = Vector2.one;
            rightRT.sizeDelta = Vector2.zero;
            right.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            var rightScroll = CreateScrollView(right.transform, "ConfigScroll", out rightScrollRect);
            rightConfigContent = rightScroll.transform.Find("Viewport/Content").gameObject;

            // The tooltip gets the readable font when one was found, and the menu font otherwise.
            tooltip = new ConfigTooltip(uiRoot.transform, ReadableFont ?? Font);
            uiRoot.SetActive(false);
        }

        /// <summary>
        /// Draws a strip as wide as the parent minus 16, 8 on each side. Anchored to the top, a
        /// negative yOffset moves it down. With fromBottom it is anchored to the bottom and yOffset
        /// moves it up, so 80 puts its lower edge 80 above the parent's bottom.
        /// </summary>
        private void MakeHLine(Transform parent, float yOffset, Color color, float height, bool fromBottom = false)
        {
            var go = MakeGO("Line", parent, typeof(RectTransform), typeof(Image));
            var rt = go.GetComponent<RectTransform>();
            if (fromBottom)
            {
                rt.anchorMin = new Vector2(0, 0);
                rt.anchorMax = new Vector2(1, 0);
                rt.pivot = new Vector2(0.5f, 0);
            }
            else
            {
                rt.anchorMin = new Vector2(0, 1);
                rt.anchorMax = new Vector2(1, 1);
                rt.pivot = new Vector2(0.5f, 1);
            }
            rt.anchoredPosition = new Vector2(0, yOffset);
            rt.sizeDelta = new Vector2(-16f, height);
            go.GetComponent<Image>().color = color;
        }

        /// <summary>
        /// The flexible spacer takes all spare width and pushes the three buttons to the right
        /// edge, in the order Apply + Exit, Reset All, Exit.
        /// </summary>
        private void BuildFooter(Transform footer)
        {
            var spacer = MakeGO("Spacer", footer, typeof(RectTransform), typeof(LayoutElement));
            spacer.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // Writes each pending value into its entry and collects the distinct files touched, so
            // each file is saved once even when many of its entries changed. It then clears the
            // edits and closes. Edits of several mods are written together, since switching mods
            // does not clear pendingChanges.
            var ok = MakeFooterBtn(footer, "Apply + Exit", BtnGreen, () =>
            {
                var changedFiles = new HashSet<ConfigFile>();
                foreach (var kvp in pendingChanges)
                {
                    // The free text field holds text for any type it edits, so text for a
                    // non-string entry is converted as the config file would read it.
                    if (kvp.Value is string text && kvp.Key.SettingType != typeof(string)) kvp.Key.SetSerializedValue(text);
                    else kvp.Key.BoxedValue = kvp.Value;
                    // An entry without a file is still set but not saved.
                    if (kvp.Key.ConfigFile != null)
                        changedFiles.Add(kvp.Key.ConfigFile);
                }
                foreach (var cf in changedFiles)
                {
                    cf.Save();
                }
                pendingChanges.Clear();
                Hide();
            });
            AddLE(ok.gameObject, 210f, 54f);

            // Unlike the row Reset, this acts at once. Every entry of the selected mod gets its
            // default and the file is saved. All pending edits, for every mod, are then dropped
            // and the pane is rebuilt. It does nothing before a mod is selected.
            var reset = MakeFooterBtn(footer, "Reset All", BtnRed, () =>
            {
                if (currentConfigFile == null) return;
                foreach (var key in currentConfigFile.Keys)
                {
                    currentConfigFile[key].BoxedValue = currentConfigFile[key].DefaultValue;
                }
                currentConfigFile.Save();
                pendingChanges.Clear();
                if (currentSelectedMod != null) ShowModConfig(currentSelectedMod, currentConfigFile);
            });
            AddLE(reset.gameObject, 180f, 54f);

            // Exit writes nothing, and Hide drops the pending edits.
            var cancel = MakeFooterBtn(footer, "Exit", BtnGray, Hide);
            AddLE(cancel.gameObject, 120f, 54f);
        }

        /// <summary>
        /// Builds a ScrollRect containing a masked Viewport with a Content inside, plus a scrollbar
        /// on the right. Content is pinned to the top and grows downward: the vertical layout sizes
        /// its children and the size fitter sets Content's height to their total.
        /// RefreshScrollState compares that height with the viewport. topOffset lowers the top
        /// edge, as for the list header.
        /// </summary>
        private GameObject CreateScrollView(Transform parent, string name, out ScrollRect scrollRect, float topOffset = 0f)
        {
            var scrollGO = MakeGO(name, parent, typeof(RectTransform), typeof(ScrollRect), typeof(Image));
            var scrollRT = scrollGO.GetComponent<RectTransform>();
            scrollRT.anchorMin = Vector2.zero;
            scrollRT.anchorMax = Vector2.one;
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = new Vector2(0, -topOffset);
            scrollGO.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

            var viewport = MakeGO("Viewport", scrollGO.transform, typeof(RectTransform), typeof(Image), typeof(Mask));
            var vpRT = viewport.GetComponent<RectTransform>();
            vpRT.anchorMin = Vector2.zero;
            vpRT.anchorMax = Vector2.one;
            // The viewport is 12 units narrower than the scroll view, matching the scrollbar
            // width.
            vpRT.sizeDelta = new Vector2(-12f, 0f);
            // A nearly invisible image still takes raycasts, so wheel and drag input over empty
            // space reaches the ScrollRect. The Mask hides the image itself.
            viewport.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            viewport.GetComponent<Image>().raycastTarget = true;

            var content = MakeGO("Content", viewport.transform, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter), typeof(Image));
            var contentRT = content.GetComponent<RectTransform>();
            contentRT.anchorMin = new Vector2(0f, 1f);
            contentRT.anchorMax = new Vector2(1f, 1f);
            contentRT.pivot = new Vector2(0.5f, 1f);
            contentRT.sizeDelta = Vector2.zero;
            content.GetComponent<Image>().color = Color.clear;

            var vlg = content.GetComponent<VerticalLayoutGroup>();
            vlg.childForceExpandHeight = false;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 3f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect = scrollGO.GetComponent<ScrollRect>();
            scrollRect.content = contentRT;
            scrollRect.viewport = vpRT;
            scrollRect.vertical = true;
            scrollRect.horizontal = false;
            scrollRect.scrollSensitivity = 60f;

            var sbGO = MakeGO("Scrollbar", scrollGO.transform, typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            var sbRT = sbGO.GetComponent<RectTransform>();
            sbRT.anchorMin = new Vector2(1f, 0f);
            sbRT.anchorMax = new Vector2(1f, 1f);
            sbRT.pivot = new Vector2(1f, 0.5f);
            sbRT.sizeDelta = new Vector2(12f, 0f);
            sbRT.anchoredPosition = Vector2.zero;
            sbGO.GetComponent<Image>().color = ParchmentDark;
            var sb = sbGO.GetComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;

            var sliding = MakeGO("Sliding", sbGO.transform, typeof(RectTransform));
            StretchFull(sliding.GetComponent<RectTransform>());
            var handle = MakeGO("Handle", sliding.transform, typeof(RectTransform), typeof(Image));
            handle.GetComponent<RectTransform>().sizeDelta = Vector2.zero;
            handle.GetComponent<Image>().color = ParchmentLight;
            sb.handleRect = handle.GetComponent<RectTransform>();

            scrollRect.verticalScrollbar = sb;
            // The bar hides, and the viewport widens, whenever the content fits.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;

            // While scrolling is on, each change clamps the position to the range 0 to 1, so the
            // content is not left past either end. When RefreshScrollState turns vertical off, the
            // listener does nothing.
            var srRef = scrollRect;
            srRef.onValueChanged.AddListener(_ =>
            {
                if (!srRef.vertical) return;
                srRef.verticalNormalizedPosition = Mathf.Clamp01(srRef.verticalNormalizedPosition);
            });

            return scrollGO;
        }

        /// <summary>
        /// Rebuilds the left list from ModConfigManager.GetAllModConfigs, with one button per mod
        /// name and currentSelectedMod highlighted. A click shows that mod's config and then
        /// rebuilds the list so the highlight moves. With no mods, it shows only a hint and skips
        /// the scroll check.
        /// </summary>
        private void RefreshModList()
        {
            if (leftListContent == null) return;
            foreach (Transform child in leftListContent.transform) Destroy(child.gameObject);

            var modConfigs = ModConfigManager.GetAllModConfigs();
            if (modConfigs.Count == 0)
            {
                var hint = MakeTMP("Hint", leftListContent.transform, "No MODs found", 15f);
                hint.color = InkMuted;
                return;
            }

            foreach (var kvp in modConfigs)
            {
                var modName = kvp.Key;
                bool isSelected = modName == currentSelectedMod;
                var btnGO = MakeMenuStyleBtn(leftListContent.transform, modName, isSelected, () =>
                {
                    // Each iteration of foreach has its own kvp, so every button's closure opens
                    // its own mod.
                    ShowModConfig(kvp.Key, kvp.Value);
                    RefreshModList();
                });
                // A width of 0 leaves the width to the list layout. Each entry asks for a height
                // of 80.
                AddLE(btnGO, 0f, 80f);
            }
            RefreshScrollState(leftScrollRect);
        }

        /// <summary>
        /// Copies an existing game button so list entries match the game's menu. The template is
        /// the first Button found outside the overlay that is not one of these copies (no ModBtn_
        /// prefix) and has a TMP label. The copy loses components whose type name contains
        /// EventListener, Feedback or UiEvent, gets the mod name, is recoloured when selected, and
        /// gets new click listeners. Without a template, a button is built from scratch.
        /// </summary>
        private GameObject MakeMenuStyleBtn(Transform parent, string label, bool selected, UnityAction action)
        {
            if (_menuButtonTemplate == null)
            {
                // FindObjectsOfType returns only active objects, so the template comes from
                // whatever is on screen the first time the list is built.
                var allButtons = UnityEngine.Object.FindObjectsOfType<Button>();
                foreach (var b in allButtons)
                {
                    if (b.transform.IsChildOf(uiRoot.transform)) continue;
                    if (b.name.StartsWith("ModBtn_")) continue;
                    if (b.GetComponentInChildren<TextMeshProUGUI>() == null) continue;
                    _menuButtonTemplate = b.gameObject;
                    break;
                }
            }

            if (_menuButtonTemplate != null)
            {
                var btn = UnityEngine.Object.Instantiate(_menuButtonTemplate, parent, false);
                btn.name = "ModBtn_" + label;
                // Type names are matched as substrings, so a component is removed only when its
                // name contains one of the three strings. Button and Image stay.
                foreach (var comp in btn.GetComponents<MonoBehaviour>())
                {
                    if (comp == null) continue;
                    string typeName = comp.GetType().Name;
                    if (!typeName.Contains("EventListener") && !typeName.Contains("Feedback") && !typeName.Contains("UiEvent")) continue;
                    UnityEngine.Object.Destroy(comp);
                }
                var rt = btn.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                // With the anchors stretched across, these give a 4-unit inset on each side.
                // Height comes from the list layout and the preferred 80.
                rt.offsetMin = new Vector2(4f, 0f);
                rt.offsetMax = new Vector2(-4f, 0f);
                rt.sizeDelta = new Vector2(-8f, 0f);
                var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null)
                {
                    txt.text = label;
                    txt.enableAutoSizing = true;
                    txt.fontSizeMin = 14f;
                    txt.fontSizeMax = 30f;
                    txt.overflowMode = TextOverflowModes.Ellipsis;
                    txt.textWrappingMode = TextWrappingModes.NoWrap;
                    txt.color = selected ? new Color(1f, 0.9f, 0.55f, 1f) : Color.white;
                }
                var bg = btn.GetComponent<Image>();
                if (bg != null && selected) bg.color = new Color(0.35f, 0.30f, 0.20f, 0.97f);
                var btnCmp = btn.GetComponent<Button>();
                if (btnCmp != null)
                {
                    // RemoveAllListeners removes only listeners added from script. Listeners saved
                    // on the template are kept.
                    btnCmp.onClick.RemoveAllListeners();
                    // The selected object is cleared before the action runs, so the clicked button
                    // does not stay selected.
                    btnCmp.onClick.AddListener(() => UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null));
                    btnCmp.onClick.AddListener(action);
                }
                return btn;
            }

            return MakeMenuStyleBtnFallback(parent, label, selected, action);
        }

        /// <summary>
        /// Builds a button shaped like the menu buttons: a dark fill with an outline offset by 3, a
        /// faint highlight over the top half, and a bold, auto-sized label inset 10 on each side. A
        /// selected button gets a warmer fill, a gold outline and yellow text.
        /// </summary>
        private GameObject MakeMenuStyleBtnFallback(Transform parent, string label, bool selected, UnityAction action)
        {
            var go = MakeGO("ModBtn_" + label, parent, typeof(RectTransform), typeof(Image), typeof(Button));
            var bg = go.GetComponent<Image>();
            bg.color = selected
                ? new Color(0.35f, 0.30f, 0.20f, 0.97f)
                : MenuBtnBg;
            bg.raycastTarget = true;
            var shadow = go.AddComponent<Outline>();
            shadow.effectColor = selected
                ? new Color(0.80f, 0.65f, 0.30f, 1f)
                : MenuBtnOutline;
            shadow.effectDistance = new Vector2(3f, -3f);
            var hl = MakeGO("HL", go.transform, typeof(RectTransform), typeof(Image));
            var hlRT = hl.GetComponent<RectTransform>();
            hlRT.anchorMin = new Vector2(0f, 0.5f);
            hlRT.anchorMax = new Vector2(1f, 1f);
            hlRT.sizeDelta = new Vector2(-6f, -3f);
            hlRT.anchoredPosition = Vector2.zero;
            hl.GetComponent<Image>().color = MenuBtnHL;
            hl.GetComponent<Image>().raycastTarget = false;
            var txt = MakeTMP("T", go.transform, label, 20f);
            txt.enableAutoSizing = true;
            txt.fontSizeMin = 12f;
            txt.fontSizeMax = 20f;
            txt.textWrappingMode = TextWrappingModes.Normal;
            txt.overflowMode = TextOverflowModes.Overflow;
            txt.alignment = TextAlignmentOptions.Center;
            txt.color = selected ? new Color(1f, 0.9f, 0.55f, 1f) : Color.white;
            txt.fontStyle = FontStyles.Bold;
            txt.outlineColor = new Color32(0, 0, 0, 200);
            txt.outlineWidth = 0.25f;
            txt.overflowMode = TextOverflowModes.Ellipsis;
            StretchFull(txt.GetComponent<RectTransform>());
            txt.GetComponent<RectTransform>().offsetMin = new Vector2(10f, 0f);
            txt.GetComponent<RectTransform>().offsetMax = new Vector2(-10f, 0f);
            go.AddComponent<FontAutoFixer>();
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            var colors = btn.colors;
            colors.normalColor = Color.white;
            // Tints multiply the fill colour. Channel values above 1 brighten it on hover.
            colors.highlightedColor = new Color(1.3f, 1.2f, 0.9f, 1f);
            colors.pressedColor = new Color(0.7f, 0.6f, 0.4f, 1f);
            colors.selectedColor = Color.white;
            btn.colors = colors;
            btn.onClick.AddListener(() => EventSystem.current.SetSelectedGameObject(null));
            btn.onClick.AddListener(action);
            return go;
        }

        /// <summary>
        /// Forces a canvas update so the heights are current, then allows vertical scrolling only
        /// when the content is more than 1 unit taller than the viewport. For example, content of
        /// 640 in a 700 viewport turns scrolling off, while 720 turns it on. A missing content or
        /// viewport counts as height 0.
        /// </summary>
        private static void RefreshScrollState(ScrollRect sr)
        {
            if (sr == null) return;
            Canvas.ForceUpdateCanvases();
            float contentH = sr.content != null ? sr.content.rect.height : 0f;
            float viewportH = sr.viewport != null ? sr.viewport.rect.height : 0f;
            sr.vertical = contentH > viewportH + 1f;
        }

        /// <summary>
        /// Records the selection, then rebuilds the right pane. It adds a title and a divider, then
        /// for each section a heading, the section's entries in alternating shades, and a closing
        /// divider. The shade keeps alternating across sections instead of restarting in each one.
        /// Each row reads pendingChanges first, so a rebuild after a Reset, or from Show, keeps the
        /// other unapplied edits.
        /// </summary>
        private void ShowModConfig(string modName, ConfigFile config)
        {
            tooltip?.Hide();
            currentSelectedMod = modName;
            currentConfigFile = config;
            if (rightConfigContent == null) return;
            foreach (Transform child in rightConfigContent.transform) Destroy(child.gameObject);
            // Destroy takes effect at the end of the frame, so the old rows are detached now and
            // the scroll check below measures only the new ones.
            rightConfigContent.transform.DetachChildren();

            var titleTMP = MakeTMP("ModTitle", rightConfigContent.transform, modName.ToUpper(), 28f);
            titleTMP.color = InkDark;
            titleTMP.fontStyle = FontStyles.Bold;
            titleTMP.alignment = TextAlignmentOptions.Center;
            titleTMP.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 52f);
            AddDivider(rightConfigContent.transform);

            var sections = config.GetConfigSections();
            // A mod with no sections gets a message, and its scroll state is not recomputed.
            if (sections.Count == 0)
            {
                var emptyTMP = MakeReadableTMP("Empty", rightConfigContent.transform, "No config entries", 18f);
                emptyTMP.color = InkMuted;
                return;
            }

            bool oddRow = false;
            foreach (var section in sections)
            {
                var secTMP = MakeReadableTMP("Sec_" + section, rightConfigContent.transform, "/ " + HumanizeConfigName(section) + " /", 20f);
                secTMP.color = InkDark;
                secTMP.fontStyle = FontStyles.Bold;
                secTMP.alignment = TextAlignmentOptions.Center;
                secTMP.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 44f);

                foreach (var entry in config.GetConfigEntriesInSection(section))
                {
                    CreateEntryRow(rightConfigContent.transform, entry, oddRow);
                    oddRow = !oddRow;
                }
                AddDivider(rightConfigContent.transform);
            }

            RefreshScrollState(rightScrollRect);
        }

        /// <summary>
        /// A 1-unit line. The vertical layout takes its height from preferredHeight.
        /// </summary>
        private void AddDivider(Transform parent)
        {
            var divider = MakeGO("Divider", parent, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            divider.GetComponent<Image>().color = new Color(0.35f, 0.24f, 0.12f, 0.35f);
            var dividerLE = divider.GetComponent<LayoutElement>();
            dividerLE.preferredHeight = 1f;
        }

        /// <summary>
        /// Turns config names into spaced labels. Underscores and hyphens become spaces. A space
        /// goes between a lowercase letter or digit and a capital, and before the last capital of a
        /// run that is followed by a lowercase letter. Runs of whitespace collapse to one. Null
        /// gives an empty string, and a blank name is returned as it is.
        /// </summary>
        private static string HumanizeConfigName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name ?? string.Empty;
            string v = name.Trim();
            v = v.Replace("_", " ");
            v = v.Replace("-", " ");
            // For example, maxHTTPRetries_count becomes maxHTTPRetries count, then max HTTPRetries
            // count here, then max HTTP Retries count on the next line.
            v = System.Text.RegularExpressions.Regex.Replace(v, "(?<=[a-z0-9])(?=[A-Z])", " ");
            v = System.Text.RegularExpressions.Regex.Replace(v, "(?<=[A-Z])(?=[A-Z][a-z])", " ");
            v = System.Text.RegularExpressions.Regex.Replace(v, "\\s+", " ");
            return v.Trim();
        }

        /// <summary>
        /// Builds one row 65 tall: the key label 320 wide, the current value 130 wide, a flexible
        /// control area that BuildControl fills, and an 80-wide Reset button. Pointer enter and
        /// exit on the row show and hide the entry's description in the tooltip.
        /// </summary>
        private void CreateEntryRow(Transform parent, ConfigEntryBase entry, bool odd)
        {
            var row = MakeGO("E_" + entry.Definition.Key, parent,
                typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(Image));
            AddLE(row, 0f, 65f);
            row.GetComponent<Image>().color = odd ? RowOdd : RowEven;
            row.GetComponent<Image>().raycastTarget = false;
            var hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.spacing = 15f;
            hlg.padding = new RectOffset(15, 15, 5, 5);
            var trigger = row.AddComponent<EventTrigger>();
            AddTrigger(trigger, EventTriggerType.PointerEnter, _ =>
            {
                tooltip?.Show(entry.Description.Description);
            });
            AddTrigger(trigger, EventTriggerType.PointerExit, _ =>
            {
                tooltip?.Hide();
            });

            var keyTMP = MakeReadableTMP("Key", row.transform, HumanizeConfigName(entry.Definition.Key), 21f);
            keyTMP.color = InkDark;
            keyTMP.alignment = TextAlignmentOptions.Left;
            keyTMP.overflowMode = TextOverflowModes.Ellipsis;
            AddLE(keyTMP.gameObject, 320f, 0f, true);

            // The value label shows the pending edit if there is one, so after a rebuild it agrees
            // with the control.
            var saved = pendingChanges.ContainsKey(entry) ? pendingChanges[entry] : entry.BoxedValue;
            var valTMP = MakeReadableTMP("Val", row.transform, saved?.ToString() ?? "", 20f);
            valTMP.color = InkMid;
            valTMP.fontStyle = FontStyles.Bold;
            valTMP.alignment = TextAlignmentOptions.Center;
            AddLE(valTMP.gameObject, 130f, 0f, true);

            var ctrlGo = MakeGO("Ctrl", row.transform, typeof(RectTransform), typeof(HorizontalLayoutGroup));
            var ctrlLE = ctrlGo.AddComponent<LayoutElement>();
            ctrlLE.minWidth = 200f;
            ctrlLE.preferredWidth = 400f;
            ctrlLE.flexibleWidth = 1f;
            var ctrlHLG = ctrlGo.GetComponent<HorizontalLayoutGroup>();
            ctrlHLG.childControlWidth = true;
            ctrlHLG.childControlHeight = true;
            ctrlHLG.childForceExpandWidth = false;
            ctrlHLG.spacing = 8f;

            BuildControl(ctrlGo.transform, entry, valTMP);

            // The row Reset only stages the default in pendingChanges, then rebuilds the pane so
            // each control shows it. Nothing is written until Apply + Exit.
            var resetBtn = MakeFooterBtn(row.transform, "Reset", BtnRed, () =>
            {
                pendingChanges[entry] = entry.DefaultValue;
                ShowModConfig(currentSelectedMod, currentConfigFile);
            });
            AddLE(resetBtn.gameObject, 80f, 50f);
        }

        /// <summary>
        /// Shows the pending or stored key on a blue button, or None when the value is null. A
        /// KeybindListener on that button gets the entry, the value label, the button's own label
        /// and pendingChanges. A click starts capture, and Update cancels a running capture on
        /// Escape.
        /// </summary>
        private void BuildKeybindField(Transform parent, ConfigEntryBase entry, TextMeshProUGUI valTmp)
        {
            var current = pendingChanges.ContainsKey(entry) ? pendingChanges[entry] : entry.BoxedValue;
            string displayStr = current?.ToString() ?? "None";
            var btn = MakeFooterBtn(parent, displayStr, BtnBlue, () => { });
            AddLE(btn.gameObject, 200f, 50f);
            var label = btn.GetComponentInChildren<TextMeshProUGUI>();
            var listener = btn.gameObject.AddComponent<KeybindListener>();
            listener.Initialize(entry, valTmp, label, pendingChanges);
            // The empty action given to MakeFooterBtn is removed, so a click only starts capture.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => listener.StartListening());
        }

        /// <summary>
        /// Picks a control by first match. KeyCode and KeyboardShortcut get a capture button. An
        /// acceptable-value list of string, int or float gets a cycle button over its values. Bool
        /// gets ON and OFF. Enums cycle over their names. Other numeric types get a number field,
        /// and anything else gets a free text field. Lists are checked before bool and enum, so an
        /// int with a list cycles instead of taking typed input.
        /// </summary>
        private void BuildControl(Transform parent, ConfigEntryBase entry, TextMeshProUGUI valTmp)
        {
            var strList = entry.Description.AcceptableValues as AcceptableValueList<string>;
            var intList = entry.Description.AcceptableValues as AcceptableValueList<int>;
            var fltList = entry.Description.AcceptableValues as AcceptableValueList<float>;

            if (entry.SettingType == typeof(KeyCode) || entry.SettingType == typeof(KeyboardShortcut))
                BuildKeybindField(parent, entry, valTmp);
            else if (strList != null)
                BuildCycleBtn(parent, entry, valTmp, strList.AcceptableValues.Select(v => v.ToString()).ToList());
            else if (intList != null)
                BuildCycleBtn(parent, entry, valTmp, intList.AcceptableValues.Select(v => v.ToString()).ToList());
            else if (fltList != null)
                BuildCycleBtn(parent, entry, valTmp, fltList.AcceptableValues.Select(v => v.ToString("0.00#####")).ToList());
            else if (entry.SettingType == typeof(bool))
                BuildBoolBtns(parent, entry, valTmp);
            else if (entry.SettingType.IsEnum)
                BuildCycleBtn(parent, entry, valTmp, Enum.GetNames(entry.SettingType).ToList());
            else if (IsNumeric(entry.SettingType))
                BuildNumCtrl(parent, entry, valTmp);
            else
                BuildStringInput(parent, entry, valTmp);
        }

        /// <summary>
        /// ON and OFF stage true or false and tint the value label green or red. The starting
        /// button colours highlight the side that matches the pending or stored value when the row
        /// is built.
        /// </summary>
        private void BuildBoolBtns(Transform parent, ConfigEntryBase entry, TextMeshProUGUI valTmp)
        {
            Action<bool> apply = (val) =>
            {
                pendingChanges[entry] = val;
                valTmp.text = val.ToString();
                valTmp.color = val ? new Color(0.1f, 0.4f, 0.1f, 1f) : new Color(0.4f, 0.1f, 0.1f, 1f);
            };
            var onBtn = MakeFooterBtn(parent, "ON", BtnGreen, () => apply(true));
            var offBtn = MakeFooterBtn(parent, "OFF", BtnRed, () => apply(false));
            foreach (var b in new[] { onBtn, offBtn }) AddLE(b.gameObject, 90f, 50f);

            // Both casts expect the pending value and the stored value of this entry to be bool.
            bool cur = pendingChanges.ContainsKey(entry) ? (bool)pendingChanges[entry] : (bool)entry.BoxedValue;
            onBtn.GetComponent<Image>().color = cur ? new Color(0.2f, 0.6f, 0.2f, 1f) : new Color(0.25f, 0.25f, 0.25f, 1f);
            offBtn.GetComponent<Image>().color = !cur ? new Color(0.6f, 0.2f, 0.2f, 1f) : new Color(0.25f, 0.25f, 0.25f, 1f);
            valTmp.color = cur ? new Color(0.1f, 0.4f, 0.1f, 1f) : new Color(0.4f, 0.1f, 0.1f, 1f);
        }

        /// <summary>
        /// Each press picks the option after the current pending or stored value and wraps at the
        /// end. With options A, B and C and a current value of C, idx 2 becomes (2+1)%3 = 0, which
        /// selects A. The option text is parsed back to the entry's type, and a failed parse leaves
        /// both the pending value and the label as they were.
        /// </summary>
        private void BuildCycleBtn(Transform parent, ConfigEntryBase entry, TextMeshProUGUI valTmp, List<string> options)
        {
            var cycleBtn = MakeFooterBtn(parent, "< >", BtnBlue, () =>
            {
                var value = pendingChanges.ContainsKey(entry)
                    ? pendingChanges[entry]
                    : entry.BoxedValue;
                // Float options are written with at least two decimals and as many more as they
                // need, so a float is compared in that form: a stored 0.5 matches "0.50".
                string cur = (value is float f ? f.ToString("0.00#####") : value?.ToString()) ?? "";
                // A current value that is not among the options gives index -1, so the next press
                // picks the first option.
                int idx = options.IndexOf(cur);
                idx = (idx + 1) % options.Count;
                string sel = options[idx];
                try
                {
                    if (entry.SettingType == typeof(string)) pendingChanges[entry] = sel;
                    else if (entry.SettingType.IsEnum) pendingChanges[entry] = Enum.Parse(entry.SettingType, sel);
                    else if (entry.SettingType == typeof(int)) pendingChanges[entry] = int.Parse(sel);
                    else if (entry.SettingType == typeof(float)) pendingChanges[entry] = float.Parse(sel);
                    valTmp.text = sel;
                }
                catch { }
            });
            cycleBtn.GetComponent<Image>().color = BtnBlue;
            AddLE(cycleBtn.gameObject, 100f, 50f);
        }

        /// <summary>
        /// A decimal-number field for numeric types that have no value list. Values are handled as
        /// float. getF reads the pending or stored value. setF clamps to a float or int acceptable
        /// range, converts with CastNum and stages the result. fmt shows integer types rounded and
        /// other types with two decimals. Text is committed when editing ends.
        /// </summary>
        private void BuildNumCtrl(Transform parent, ConfigEntryBase entry, TextMeshProUGUI valTmp)
        {
            // double and float are missing here, so they display with two decimals.
            bool isInt = entry.SettingType == typeof(int)
                || entry.SettingType == typeof(long)
                || entry.SettingType == typeof(byte)
                || entry.SettingType == typeof(short)
                || entry.SettingType == typeof(uint)
                || entry.SettingType == typeof(ulong)
                || entry.SettingType == typeof(ushort);
            var rangeF = entry.Description.AcceptableValues as AcceptableValueRange<float>;
            var rangeI = entry.Description.AcceptableValues as AcceptableValueRange<int>;

            Func<float> getF = () =>
                Convert.ToSingle(pendingChanges.ContainsKey(entry)
                    ? pendingChanges[entry]
                    : entry.BoxedValue);

            // For example, 3.456 on a float entry shows as 3.46, and 7.6 on an int entry shows as
            // 8.
            Func<float, string> fmt = (v) => isInt
                ? ((int)Mathf.Round(v)).ToString()
                : v.ToString("F2");

            Action<float> setF = (v) =>
            {
                if (rangeF != null) v = Mathf.Clamp(v, rangeF.MinValue, rangeF.MaxValue);
                // A description holds a single AcceptableValues object, so at most one of these
                // two clamps applies.
                if (rangeI != null) v = Mathf.Clamp(v, rangeI.MinValue, rangeI.MaxValue);
                pendingChanges[entry] = CastNum(v, entry.SettingType);
                valTmp.text = fmt(v);
            };

            var ifGo = MakeGO("IF", parent, typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            ifGo.GetComponent<Image>().color = InputBg;
            var ifOut = ifGo.AddComponent<Outline>();
            ifOut.effectColor = InputBorder;
            ifOut.effectDistance = new Vector2(2, -2);
            AddLE(ifGo, 180f, 50f);
            var ifField = ifGo.GetComponent<TMP_InputField>();
            ifField.contentType = TMP_InputField.ContentType.DecimalNumber;

            var taFld = MakeGO("TA", ifGo.transform, typeof(RectTransform), typeof(RectMask2D));
            var taRT = taFld.GetComponent<RectTransform>();
            taRT.anchorMin = Vector2.zero;
            taRT.anchorMax = Vector2.one;
            taRT.sizeDelta = new Vector2(-8f, -4f);

            var ph = MakeReadableTMP("PH", taFld.transform, "0", 14f);
            ph.color = InkMuted;
            ph.alignment = TextAlignmentOptions.Center;
            StretchFull(ph.GetComponent<RectTransform>());

            var txt = MakeReadableTMP("T", taFld.transform, fmt(getF()), 20f);
            txt.alignment = TextAlignmentOptions.Center;
            txt.color = InkDark;
            StretchFull(txt.GetComponent<RectTransform>());

            ifField.textViewport = taRT;
            ifField.textComponent = txt;
            ifField.placeholder = ph;
            // The field starts with the formatted current value. The placeholder shows only when
            // the text is cleared.
            ifField.text = fmt(getF());

            ifField.onSelect.AddListener(_ =>
            {
                ifGo.GetComponent<Image>().color = ParchmentLight;
                ifOut.effectColor = ParchmentBorder;
            });
            ifField.onDeselect.AddListener(_ =>
            {
                ifGo.GetComponent<Image>().color = InputBg;
                ifOut.effectColor = InputBorder;
                // On losing focus, the field is rewritten from the current value, so unsubmitted
                // typing is not left on screen.
                ifField.text = fmt(getF());
            });
            ifField.onEndEdit.AddListener(v =>
            {
                // Text that does not parse is ignored, and the field is reset. Valid text shows
                // the clamped, formatted value: typing 150 on a float entry with a range of 0 to
                // 100 stages 100 and shows 100.00.
                if (float.TryParse(v, out float pv)) setF(pv);
                ifField.text = fmt(getF());
            });
        }

        /// <summary>
        /// A free text field for every type not matched earlier. Each keystroke stages the raw
        /// string, even for entries that are not strings, and mirrors it in the value label.
        /// </summary>
        private void BuildStringInput(Transform parent, ConfigEntryBase entry, TextMeshProUGUI valTmp)
        {
            var ifGo = MakeGO("StrIF", parent, typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            ifGo.GetComponent<Image>().color = InputBg;
            var ifOut = ifGo.AddComponent<Outline>();
            ifOut.effectColor = InputBorder;
            ifOut.effectDistance = new Vector2(2, -2);
            AddLE(ifGo, 0f, 50f, flexW: true);
            var ifField = ifGo.GetComponent<TMP_InputField>();

            var taFld = MakeGO("TA", ifGo.transform, typeof(RectTransform), typeof(RectMask2D));
            var taRT = taFld.GetComponent<RectTransform>();
            taRT.anchorMin = Vector2.zero;
            taRT.anchorMax = Vector2.one;
            taRT.sizeDelta = new Vector2(-8f, -4f);

            var ph = MakeReadableTMP("PH", taFld.transform, "click to edit...", 14f);
            ph.color = InkMuted;
            ph.alignment = TextAlignmentOptions.Center;
            StretchFull(ph.GetComponent<RectTransform>());

            var saved = pendingChanges.ContainsKey(entry) ? pendingChanges[entry] : entry.BoxedValue;
            var txt = MakeReadableTMP("T", taFld.transform, saved?.ToString() ?? "", 18f);
            txt.color = InkDark;
            StretchFull(txt.GetComponent<RectTransform>());

            ifField.textViewport = taRT;
            ifField.textComponent = txt;
            ifField.placeholder = ph;
            // The text is set before the value-changed listener is added, so filling the field
            // does not stage a change.
            ifField.text = saved?.ToString() ?? "";

            ifField.onSelect.AddListener(_ =>
            {
                ifGo.GetComponent<Image>().color = ParchmentLight;
                ifOut.effectColor = ParchmentBorder;
            });
            ifField.onDeselect.AddListener(_ =>
            {
                ifGo.GetComponent<Image>().color = InputBg;
                ifOut.effectColor = InputBorder;
            });

            ifField.onValueChanged.AddListener(v =>
            {
                pendingChanges[entry] = v;
                valTmp.text = v;
            });
        }

        /// <summary>
        /// Creates a named object with the given components and parents it without keeping world
        /// position, so the local layout values apply. It is placed on layer 5, Unity's built-in UI
        /// layer.
        /// </summary>
        private GameObject MakeGO(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            go.layer = 5;
            return go;
        }

        /// <summary>
        /// Text in the menu font, with the material of the matched menu text when one was found and
        /// the font's own material otherwise. It is left aligned and unwrapped. Rich text is off,
        /// so names and values show literally. It does not take raycasts, so it never blocks clicks
        /// on what lies beneath it.
        /// </summary>
        private TextMeshProUGUI MakeTMP(string name, Transform parent, string text, float size)
        {
            var go = MakeGO(name, parent, typeof(RectTransform), typeof(TextMeshProUGUI));
            var tmp = go.GetComponent<TextMeshProUGUI>();
            if (Font != null)
            {
                tmp.font = Font;
                if (FontMaterial != null) tmp.fontSharedMaterial = FontMaterial;
                else if (Font.material != null) tmp.fontSharedMaterial = Font.material;
            }
            tmp.richText = false;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.color = InkDark;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Works like MakeTMP, but uses the readable font with that font's own material, bold, with
        /// no outline. It falls back to the TMP default, then to the menu font.
        /// </summary>
        private TextMeshProUGUI MakeReadableTMP(string name, Transform parent, string text, float size)
        {
            var go = MakeGO(name, parent, typeof(RectTransform), typeof(TextMeshProUGUI));
            var tmp = go.GetComponent<TextMeshProUGUI>();
            var readable = ReadableFont ?? TMP_Settings.defaultFontAsset ?? Font;
            if (readable != null)
            {
                tmp.font = readable;
                if (readable.material != null) tmp.fontSharedMaterial = readable.material;
            }
            tmp.richText = false;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.color = InkDark;
            tmp.fontStyle = FontStyles.Bold;
            tmp.outlineWidth = 0f;
            tmp.outlineColor = Color.clear;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Shared button for the footer, row Reset, ON and OFF, cycle and keybind controls. It has
        /// a coloured fill that is the tint target, a dark outline, a highlight over the top half
        /// and a bold centred label. It returns the Button, so callers can read its label or
        /// replace its listeners.
        /// </summary>
        private Button MakeFooterBtn(Transform parent, string label, Color bgColor, UnityAction action)
        {
            var go = MakeGO("Btn_" + label, parent, typeof(RectTransform), typeof(Button), typeof(Image));
            var bg = go.GetComponent<Image>();
            bg.color = bgColor;
            bg.raycastTarget = true;
            var shadow = go.AddComponent<Outline>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
            shadow.effectDistance = new Vector2(2f, -2f);
            var hl = MakeGO("HL", go.transform, typeof(RectTransform), typeof(Image));
            var hlRT = hl.GetComponent<RectTransform>();
            hlRT.anchorMin = new Vector2(0, 0.5f);
            hlRT.anchorMax = new Vector2(1, 1);
            hlRT.sizeDelta = new Vector2(-4f, -2f);
            hlRT.anchoredPosition = Vector2.zero;
            hl.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.08f);
            hl.GetComponent<Image>().raycastTarget = false;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            var colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.3f, 1.2f, 1.0f, 1f);
            colors.pressedColor = new Color(0.7f, 0.65f, 0.5f, 1f);
            colors.selectedColor = Color.white;
            btn.colors = colors;
            btn.onClick.AddListener(action);
            var txt = MakeTMP("T", go.transform, label, 19f);
            txt.alignment = TextAlignmentOptions.Center;
            txt.color = Color.white;
            txt.fontStyle = FontStyles.Bold;
            txt.outlineColor = new Color32(0, 0, 0, 180);
            txt.outlineWidth = 0.20f;
            StretchFull(txt.GetComponent<RectTransform>());
            go.AddComponent<FontAutoFixer>();
            return btn;
        }

        /// <summary>
        /// Adds a LayoutElement or reuses the existing one. A width or height of 0 or less leaves
        /// that preference unset. Flexible width is 1 only with flexW, and noFlex forces it to 0.
        /// For example, AddLE(go, 0, 80) sets only a preferred height of 80 and a flexible width of
        /// 0.
        /// </summary>
        private static void AddLE(GameObject go, float prefW, float prefH,
            bool noFlex = false, bool flexW = false)
        {
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            if (prefW > 0) le.preferredWidth = prefW;
            le.flexibleWidth = flexW ? 1f : 0f;
            if (prefH > 0) le.preferredHeight = prefH;
            if (noFlex) le.flexibleWidth = 0f;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, with zero offsets on all sides.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Adds a new entry to the trigger that runs cb for one event type.
        /// </summary>
        private static void AddTrigger(EventTrigger et, EventTriggerType type,
            UnityAction<BaseEventData> cb)
        {
            var e = new EventTrigger.Entry { eventID = type };
            e.callback.AddListener(cb.Invoke);
            et.triggers.Add(e);
        }

        /// <summary>
        /// Nine numeric types. Others, such as decimal or sbyte, fall through to the free text
        /// field.
        /// </summary>
        private static bool IsNumeric(Type t)
            => t == typeof(int) || t == typeof(float) || t == typeof(double)
            || t == typeof(long) || t == typeof(byte) || t == typeof(short)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort);

        /// <summary>
        /// Converts the float to the entry's numeric type. float passes through and double is
        /// widened. Integer types are rounded with RoundToInt, where halves go to the even number,
        /// and then narrowed: 7.6 becomes 8 and 2.5 becomes 2. An unlisted type gets the float
        /// back.
        /// </summary>
        private static object CastNum(float v, Type t)
        {
            if (t == typeof(int)) return Mathf.RoundToInt(v);
            if (t == typeof(float)) return v;
            if (t == typeof(double)) return (double)v;
            if (t == typeof(long)) return (long)Mathf.RoundToInt(v);
            if (t == typeof(byte)) return (byte)Mathf.RoundToInt(v);
            if (t == typeof(short)) return (short)Mathf.RoundToInt(v);
            if (t == typeof(uint)) return (uint)Mathf.RoundToInt(v);
            if (t == typeof(ulong)) return (ulong)Mathf.RoundToInt(v);
            if (t == typeof(ushort)) return (ushort)Mathf.RoundToInt(v);
            return v;
        }
    }
}
