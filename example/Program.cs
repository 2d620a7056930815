// The host example: what BepInEx's loader, the game and the player do around the plugin.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Starts the game in the current folder (the game folder) and plays the player's commands
    /// from standard input, one frame after each.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Holds only capital letters and the space, so HasCharacter on it is false for lowercase
        /// letters, digits and punctuation, while the default font set in Start covers all
        /// printable ASCII.
        /// </summary>
        private static TMP_FontAsset _menuFont;
        private static Material _menuMaterial;

        public static void Main()
        {
            // Plugins and the main menu exist before the first command is read. The loop ends when
            // standard input reaches end of file and ReadLine gives null.
            Start();
            string line;
            while ((line = Console.ReadLine()) != null) Run(line, Console.Out);
        }

        /// <summary>
        /// The loader creates the plugins, then the game opens its main menu and runs a frame.
        /// </summary>
        public static void Start()
        {
            // Range(32, 95) yields the codes 32 to 126, space through tilde, so the default font
            // holds every printable ASCII character.
            var basicLatin = new string(Enumerable.Range(32, 95).Select(c => (char)c).ToArray());
            TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF", characters = basicLatin, material = new Material { name = "LiberationSans SDF Material" } };
            _menuFont = new TMP_FontAsset { name = "zyzol SDF", characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ ", material = new Material { name = "zyzol SDF Material" } };
            _menuMaterial = new Material { name = "zyzol SDF Menu" };
            // The plugins exist before the menu is built, and the frame at the end runs with both
            // in place.
            LoadPlugins();
            LoadScene("MainMenu");
            PlayerLoop.Frame();
        }

        /// <summary>
        /// As BepInEx does: one manager object kept across scenes, each plugin a component on it and
        /// registered in Chainloader.PluginInfos; one more plugin comes in by other means.
        /// </summary>
        private static void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            // Kept out of the scene so the plugins on it outlive later LoadScene calls made by the
            // scene command.
            Object.DontDestroyOnLoad(manager);
            foreach (var type in new[] { typeof(ModConfigManager.ModConfigManager), typeof(CombatTweaks), typeof(ChatHelper), typeof(EmptyPlugin) })
            {
                // Every type listed carries BepInPlugin; a type without it would give null here
                // and fail on the next line.
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                // The entry must be in PluginInfos before AddComponent. The BaseUnityPlugin
                // constructor looks its GUID up there and sets Instance on that entry; a missing
                // entry makes it build a separate PluginInfo outside the table.
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                manager.AddComponent(type);
            }
            // The side-loaded plugin skips PluginInfos and lives on its own object, so its
            // constructor builds its own PluginInfo.
            var other = new GameObject("SideLoader");
            Object.DontDestroyOnLoad(other);
            other.AddComponent<SideLoadedPlugin>();
        }

        public static void LoadScene(string name)
        {
            SceneManager.LoadScene(name);
            // Only the main menu is built here; any other name just goes to SceneManager.
            if (name == "MainMenu") BuildMainMenu();
        }

        /// <summary>
        /// The game's main menu: PLAY calls ActivateGame, SETTINGS carries the game's feedback script
        /// and is the controller's settingsButton, "MenuButton (4)" is PLAY TUTORIAL.
        /// </summary>
        public static MenuController BuildMainMenu()
        {
            // The EventSystem's Awake makes it EventSystem.current, and its Update turns pointer
            // state into enter, exit, select and click events for the buttons.
            new GameObject("EventSystem", typeof(EventSystem));
            var canvas = new GameObject("MenuCanvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var labels = new[] { "PLAY", "SETTINGS", "MULTIPLAYER", "QUIT", "PLAY TUTORIAL" };
            var buttons = labels.Select((label, i) => MenuButton(canvas.transform, i, label)).ToArray();
            var controller = new GameObject("MenuController").AddComponent<MenuController>();
            // settingsButton is private, so it is set by reflection. If the field were renamed,
            // GetField would return null and SetValue would throw.
            typeof(MenuController).GetField("settingsButton", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, buttons[1].gameObject);
            buttons[0].onClick.AddListener(controller.ActivateGame);
            buttons[1].gameObject.AddComponent<MenuButtonFeedback>();
            buttons[1].onClick.AddListener(() => Console.WriteLine("[Game] settings opened"));
            buttons[3].onClick.AddListener(() => Console.WriteLine("[Game] quit"));
            return controller;
        }

        private static Button MenuButton(Transform parent, int index, string label)
        {
            var go = new GameObject($"MenuButton ({index})", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            // Buttons stack downward 100 units apart: index 0 sits at y 200, index 2 at y 0 and
            // index 4 at y -200.
            go.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 200 - 100 * index);
            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(go.transform, false);
            var tmp = text.GetComponent<TextMeshProUGUI>();
            tmp.text = label;
            // The label uses the menu font and material, not the default font, so only capital
            // letters and spaces are in its font.
            tmp.font = _menuFont;
            tmp.fontSharedMaterial = _menuMaterial;
            return go.GetComponent<Button>();
        }

        /// <summary>
        /// Plays one command of the player, then runs one frame.
        /// </summary>
        public static void Run(string line, TextWriter output)
        {
            // Only the first space splits, so names with spaces survive: "click MenuButton (3)"
            // gives verb "click" and rest "MenuButton (3)".
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var verb = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (verb)
            {
                case "":
                    return;
                case "click":
                case "hover":
                    var words = rest.Split(' ');
                    // Coordinates count only for hover, when there are at least three words and
                    // the last two parse. "hover MenuButton (1) 40 -10" puts the pointer at (40,
                    // -10) over "MenuButton (1)"; for click, trailing numbers stay part of the
                    // name.
                    var at = verb == "hover" && words.Length > 2 && float.TryParse(words[words.Length - 2], out var x) && float.TryParse(words[words.Length - 1], out var y)
                        ? new Vector3(x, y, 0) : (Vector3?)null;
                    var name = at.HasValue ? string.Join(" ", words.Take(words.Length - 2)) : rest;
                    var target = Find(name, output);
                    // Find has already reported the missing object; break rather than return, so
                    // the frame still runs.
                    if (target == null) break;
                    Input.objectUnderPointer = target;
                    if (at.HasValue) Input.mousePosition = at.Value;
                    // Mouse0 goes into Input.keys for the frame that ends Run; hover only moves
                    // the pointer.
                    if (verb == "click") Input.keys.Add(KeyCode.Mouse0);
                    break;
                case "type":
                    // The field name is one word and the rest is the text: "type NameField Alice
                    // Smith" types "Alice Smith" into NameField.
                    var nameAndText = rest.Split(new[] { ' ' }, 2);
                    var fieldObject = Find(nameAndText[0], output);
                    var field = fieldObject?.GetComponent<TMP_InputField>();
                    if (field == null)
                    {
                        if (fieldObject != null) output.WriteLine($"{nameAndText[0]} is not a text field");
                        break;
                    }
                    // Clicking the field and running a frame lets the event system select it,
                    // which opens an edit. DeactivateInputField raises onEndEdit only while an
                    // edit is open, so without this frame the text would change but no edit would
                    // end.
                    Input.objectUnderPointer = field.gameObject;
                    Input.keys.Add(KeyCode.Mouse0);
                    PlayerLoop.Frame();
                    // Setting the same text as before raises no onValueChanged, but onEndEdit
                    // still fires below.
                    field.text = nameAndText.Length > 1 ? nameAndText[1] : "";
                    field.DeactivateInputField();
                    break;
                case "key":
                    foreach (var key in rest.Split(' '))
                    {
                        // Names match case-sensitively, and numeric text such as 32 also parses,
                        // since Enum.TryParse accepts it.
                        if (Enum.TryParse<KeyCode>(key, out var code)) Input.keys.Add(code);
                        else output.WriteLine($"no key {key}");
                    }
                    break;
                case "scene":
                    LoadScene(rest);
                    break;
                case "lobby":
                    if (Enum.TryParse<LobbyManager.ConnectingState>(rest, out var state)) LobbyManager.SetConnectingState(state);
                    else output.WriteLine($"no lobby state {rest}");
                    break;
                case "show":
                    foreach (var root in PlayerLoop.Roots()) Show(root, 0, output);
                    break;
                default:
                    output.WriteLine($"unknown command {verb}");
                    break;
            }
            // Every command but a blank line ends with one frame, so its input and effects are
            // processed before the next line is read.
            PlayerLoop.Frame();
        }

        /// <summary>
        /// The first active object, in creation order, whose name or path ends with the given name.
        /// </summary>
        private static GameObject Find(string name, TextWriter output)
        {
            // The leading slash keeps matches to whole path segments: "/MenuCanvas/MenuButton (0)"
            // ends with "/MenuButton (0)" but not with "/Button (0)". FindObjectsOfTypeAll also
            // yields inactive objects, hence the activeInHierarchy check.
            var found = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.activeInHierarchy && ("/" + PathOf(g.transform)).EndsWith("/" + name));
            if (found == null) output.WriteLine($"no active object {name}");
            return found;
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static void Show(GameObject go, int depth, TextWriter output)
        {
            // An inactive object is skipped together with all its children, since the recursion
            // never reaches them.
            if (!go.activeSelf) return;
            var line = new StringBuilder(new string(' ', depth * 2) + go.name);
            var text = go.GetComponent<TMP_Text>();
            if (text != null) line.Append($" \"{text.text}\" [{(text.font != null ? text.font.name : "no font")}]");
            var field = go.GetComponent<TMP_InputField>();
            if (field != null) line.Append($" field \"{field.text}\"");
            var rect = go.GetComponent<RectTransform>();
            // Position is shown only when non-zero, so "MenuButton (2)", at y 0, prints none.
            if (rect != null && (rect.anchoredPosition.x != 0 || rect.anchoredPosition.y != 0)) line.Append($" at {rect.anchoredPosition}");
            output.WriteLine(line);
            foreach (Transform child in go.transform) Show(child.gameObject, depth + 1, output);
        }
    }

    /// <summary>
    /// The game's click feedback and localisation script on its menu buttons.
    /// </summary>
    public class MenuButtonFeedback : MonoBehaviour
    {
    }
}
