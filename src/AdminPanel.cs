/*
 * Runs an in-game settings window for HoverLoot, opened with F6 or Alt+H and drawn with Unity
 * IMGUI, that edits a PanelDraft copy of the settings and writes it back only through
 * PanelDraft.Apply. Awake installs Harmony prefixes that send player, camera, menu and ZInput
 * polls through PanelInput, which reads the static Open and BlockInput state to cancel game input
 * while the window is up. Update handles the hotkeys. Show builds the item catalog and saves the
 * cursor state that Close restores. OnGUI draws one of four tabs plus a live preview of the
 * selected item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoverLoot
{
    public sealed class AdminPanel : MonoBehaviour
    {
        /// <summary>
        /// Static so the Harmony prefixes in PanelInput can read it without a reference to the
        /// component; set only by Show and Close.
        /// </summary>
        internal static bool Open;

        // Game input stays suppressed up to and including this frame after the panel closes,
        // so the closing key press is not picked up by the game.
        private static int suppressUntil = -1;
        /// <summary>
        /// Example: closing at frame 500 sets suppressUntil to 501, so input stays blocked on
        /// frames 500 and 501 and returns on frame 502.
        /// </summary>
        internal static bool BlockInput => Open || Time.frameCount <= suppressUntil;

        /// <summary>
        /// Cache from localization key to localized item name, filled lazily by Name and cleared on
        /// every Show, so a language change is picked up the next time the panel opens.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>
        /// Every ObjectDB item prefab that has an ItemDrop with item data, sorted by display name;
        /// rebuilt on each Show.
        /// </summary>
        private readonly List<ItemDrop> catalog = new List<ItemDrop>();
        /// <summary>
        /// Working copy of the settings; the controls change only this object until Apply succeeds
        /// or a reset reloads it.
        /// </summary>
        private PanelDraft draft;
        private Harmony harmony;
        private bool hooksReady;
        /// <summary>
        /// Position and size in unscaled GUI units; OnGUI multiplies by scale, so 960 by 690 is the
        /// layout size and not screen pixels.
        /// </summary>
        private Rect window = new Rect(30f, 30f, 960f, 690f);
        private int tab;
        private Vector2 scroll;
        private string status = "";
        private string search = "";
        private ItemDrop selected;
        private Texture2D background, section, accent, halo;
        private GUIStyle title, label, small, button, activeButton, box, toggle, field;
        private CursorLockMode oldLock;
        private bool oldCursor;
        /// <summary>
        /// GUI zoom factor, computed once per Show from the screen size.
        /// </summary>
        private float scale;

        private void Awake()
        {
            try
            {
                harmony = new Harmony("local.hoverloot.panel");

                // Player.TakeInput drives movement / dodge / attack. Prefix to false = blocked while panel open.
                harmony.Patch(
                    AccessTools.Method(typeof(Player), "TakeInput"),
                    prefix: new HarmonyMethod(typeof(PanelInput), nameof(PanelInput.PlayerInput)));

                // Camera yaw/pitch drag (mouse look). Prefix to false stops the camera from reading mouse.
                harmony.Patch(
                    AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
                    prefix: new HarmonyMethod(typeof(PanelInput), nameof(PanelInput.CameraInput)));

                // UpdateMouseCapture re-engages the hidden/locked cursor. We replace it with a
                // no-op prefix while open so the cursor stays visible and free.
                harmony.Patch(
                    AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"),
                    prefix: new HarmonyMethod(typeof(PanelInput), nameof(PanelInput.MouseCapture)));

                // ESC menu. Return false so the menu does not open/close/toggle while panel open.
                harmony.Patch(
                    AccessTools.Method(typeof(Menu), "Update"),
                    prefix: new HarmonyMethod(typeof(PanelInput), nameof(PanelInput.MenuInput)));

                // All ZInput button and key polls returning bool, every overload.
                // Without forcing false, gameplay buttons keep firing even while the panel is open.
                foreach (MethodInfo poll in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                {
                    // Only bool-returning polls are patched, because BlockGameButton writes its
                    // answer into a bool __result.
                    if (poll.ReturnType != typeof(bool)) continue;
                    if (poll.Name != "GetButton" && poll.Name != "GetButtonDown" && poll.Name != "GetButtonUp" &&
                        poll.Name != "GetKey" && poll.Name != "GetKeyDown" && poll.Name != "GetKeyUp")
                        continue;

                    harmony.Patch(poll, prefix: new HarmonyMethod(typeof(PanelInput), nameof(PanelInput.BlockGameButton)));
                }

                // Set only after every patch above has succeeded, so Show can refuse to open when
                // any hook is missing.
                hooksReady = true;
                Debug.Log("HoverLoot panel input hooks ready: F6 / Option+H.");
            }
            catch (Exception exception)
            {
                // Removes the patches that did succeed before the failure, so no partial set of
                // input blocks stays installed.
                harmony?.UnpatchSelf();
                Debug.LogError("HoverLoot settings input hooks unavailable: " + exception);
            }
        }

        private void Update()
        {
            // Without a local player there is no game to block, so an open panel is closed and
            // hotkeys are ignored, for example on the main menu.
            if (Player.m_localPlayer == null)
            {
                if (Open) Close();
                return;
            }

            // Alt stands in for the Option key mentioned in the log text and the window header.
            bool option = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            // Open: F6 or Option+H
            if (Input.GetKeyDown(KeyCode.F6) || (option && Input.GetKeyDown(KeyCode.H)))
            {
                // The same key toggles, so pressing F6 again closes the panel without going
                // through Escape.
                if (Open) Close(); else Show();
            }

            // The Escape press does not also open the game menu: Menu.Update is skipped by
            // MenuInput while BlockInput holds, which still covers the frame after closing.
            if (Open && Input.GetKeyDown(KeyCode.Escape)) Close();

            // Toggle effects visibility while the panel is closed: F7 or Option+J
            if (!Open)
            {
                // This runs in the same frame after a close as well, because Open has already been
                // cleared by then.
                if (Input.GetKeyDown(KeyCode.F7) || (option && Input.GetKeyDown(KeyCode.J)))
                {
                    Plugin.EffectsHidden = !Plugin.EffectsHidden;
                    // Immediately re-evaluate effects so every item follows the new state.
                    ModSettings.Refresh();
                }
            }
        }

        // Runs after the game's own updates to keep the cursor visible and free
        // while the game tries to re-lock it, and keeps mouse input away from the game.
        private void LateUpdate()
        {
            if (!Open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Re-armed every frame while open, so the game's mouse reads stay ignored the whole
            // time.
            ZInput.IgnoreMouseInputForFrames(2);
        }

        private void Show()
        {
            // Refuse to open if the blocking hooks failed, a half-working panel where PanelInput
            // cannot cancel input would corrupt the game.
            if (!hooksReady)
            {
                status = "Панель не открыта: ошибка блокировки игрового ввода, см. журнал.";
                return;
            }
            // The panel does not open over the console, menu, inventory, store or text input
            // dialogs, so it never competes with them for the cursor.
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible()) return;
            // A fresh draft is loaded on every open, so edits left unapplied last time are
            // dropped.
            draft = PanelDraft.Load();
            status = "Изменения применяются кнопкой внизу.";
            GameObject hover = Player.m_localPlayer.GetHoverObject();
            // The item under the crosshair becomes the preview target; GetComponentInParent also
            // finds it when a child collider is hovered.
            selected = hover != null ? hover.GetComponentInParent<ItemDrop>() : null;
            catalog.Clear();
            Names.Clear();
            if (ObjectDB.instance != null)
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                    if (prefab != null)
                    {
                        ItemDrop drop = prefab.GetComponent<ItemDrop>();
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) catalog.Add(drop);
                    }
            catalog.Sort((a, b) => string.Compare(Name(a), Name(b), StringComparison.CurrentCultureIgnoreCase));
            // Falls back to the prefab named Stone, then to the first catalog entry; selected
            // stays null only when the catalog is empty.
            if (selected == null) selected = catalog.FirstOrDefault(x => x.name == "Stone") ?? catalog.FirstOrDefault();
            // Saved here and restored in Close, so the game gets back whatever lock state it had
            // before the panel opened.
            oldLock = Cursor.lockState;
            oldCursor = Cursor.visible;
            // Example: 1920x1080 gives min(1.745, 1.35) = 1.35; 1280x720 gives min(1.16, 0.9) =
            // 0.9. The result is kept within 0.55 to 1.35.
            scale = Mathf.Clamp(Mathf.Min(Screen.width / 1100f, Screen.height / 800f), .55f, 1.35f);
            // Centres the window in scaled units. At 1280x720 and scale 0.9 the GUI space is about
            // 1422 by 800, so x is (1422 − 960) / 2 ≈ 231 and y is (800 − 690) / 2 = 55; the 10
            // unit floor keeps it on screen when the window is larger than the screen.
            window = new Rect(Mathf.Max(10f, (Screen.width / scale - 960f) / 2f), Mathf.Max(10f, (Screen.height / scale - 690f) / 2f), 960f, 690f);
            Open = true;
            // Free cursor; LateUpdate keeps it that way while the panel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Close()
        {
            Open = false;
            // Keep input blocked for one extra frame so the closing key press
            // is not read by the game.
            suppressUntil = Time.frameCount + 1;
            // Clears focus from any text field, so a later keystroke is not typed into the hidden
            // panel.
            GUIUtility.keyboardControl = 0;
            Cursor.lockState = oldLock;
            Cursor.visible = oldCursor;
            // Ignore mouse input for a couple of frames so a click on the panel
            // is not passed on to the game.
            ZInput.IgnoreMouseInputForFrames(2);
        }

        /// <summary>
        /// Returns a fallback label for a null drop, the prefab ID when the item has no
        /// localization key, and otherwise the localized name, cached in Names. When no
        /// Localization instance exists, the raw key is cached as the name until the next Show
        /// clears the cache.
        /// </summary>
        private static string Name(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData == null) return "Предмет";
            string key = drop.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(key)) return ModSettings.Prefab(drop);
            if (!Names.TryGetValue(key, out string name))
            {
                name = Localization.instance != null ? Localization.instance.Localize(key) : key;
                Names[key] = name;
            }
            return name;
        }

        /// <summary>
        /// Builds a 1x1 texture of one colour for use as a background. HideAndDontSave keeps Unity
        /// from unloading it with a scene, so it must be destroyed by hand, which OnDestroy does.
        /// </summary>
        private Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Builds every style and texture once, on the first OnGUI call, because GUI.skin can only
        /// be read inside OnGUI; title works as the "already built" flag.
        /// </summary>
        private void Styles()
        {
            if (title != null) return;
            background = Solid(new Color(.055f, .070f, .086f, .98f));
            section = Solid(new Color(.090f, .115f, .140f, .98f));
            accent = Solid(new Color(.29f, .39f, .35f, 1f));
            title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            title.normal.textColor = new Color(.94f, .91f, .80f);
            label = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
            label.normal.textColor = new Color(.86f, .89f, .90f);
            small = new GUIStyle(label) { fontSize = 12 };
            small.normal.textColor = new Color(.6f, .69f, .72f);
            button = new GUIStyle(GUI.skin.button) { fontSize = 13, padding = new RectOffset(9, 9, 7, 7) };
            button.normal.background = section;
            activeButton = new GUIStyle(button);
            activeButton.normal.background = accent;
            box = new GUIStyle(GUI.skin.box);
            box.normal.background = background;
            box.padding = new RectOffset(0, 0, 0, 0);
            toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 14 };
            toggle.normal.textColor = label.normal.textColor;
            field = new GUIStyle(GUI.skin.textField) { fontSize = 14, padding = new RectOffset(6, 6, 4, 4) };
            halo = new Texture2D(96, 96, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[96 * 96];
            for (int line = 0; line < 96; line++)
                for (int column = 0; column < 96; column++)
                {
                    // Distance from the texture centre, scaled so the middle of each edge is 1.0;
                    // 47.5 is the midpoint of pixel indices 0 to 95.
                    float distance = new Vector2((column - 47.5f) / 47.5f, (line - 47.5f) / 47.5f).magnitude;
                    // Gaussian falloff cut to zero at the edge. At d = 0 alpha is 1; at d = 0.5 it
                    // is e^−1.25 ≈ 0.29; at d = 0.9 it is 0.017 × 0.4 ≈ 0.007; at d ≥ 1, including
                    // the corners, it is 0.
                    pixels[line * 96 + column] = new Color(1f, 1f, 1f, Mathf.Exp(-distance * distance * 5f) * Mathf.Clamp01((1f - distance) * 4f));
                }
            halo.SetPixels(pixels);
            halo.Apply();
        }

        private void OnGUI()
        {
            if (!Open || draft == null) return;
            Styles();
            // Draws above other OnGUI content. The engine reads the depth when OnGUI returns, so it
            // stays set; the matrix is restored afterwards so other IMGUI drawing is not scaled.
            GUI.depth = -1000;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // The fixed ID 160060 lets IMGUI track this window across frames; the returned rect
            // carries any drag made in DrawWindow.
            window = GUI.Window(160060, window, DrawWindow, "", box);
            // Clamped in scaled units, so a window dragged off screen snaps back fully visible, or
            // to the top-left corner when it is larger than the screen.
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width / scale - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height / scale - window.height));
            GUI.matrix = oldMatrix;
        }

        private void DrawWindow(int id)
        {
            GUI.Label(new Rect(24, 16, 600, 34), "HoverLoot  /  Настройки", title);
            GUI.Label(new Rect(25, 53, 650, 22), "1.6  ·  F6 или Option+H — панель  ·  F7 или Option+J — скрыть эффекты", small);
            if (GUI.Button(new Rect(896, 19, 40, 34), "×", button)) Close();
            string[] names = { "Внешний вид", "Фильтры", "Предметы", "План мода" };
            for (int index = 0; index < 4; index++)
                if (GUI.Button(new Rect(24 + index * 150, 87, 142, 34), names[index], tab == index ? activeButton : button)) { tab = index; scroll = Vector2.zero; }
            // Throws away unapplied edits by reloading the saved settings into the draft.
            if (GUI.Button(new Rect(745, 87, 191, 34), "Сбросить изменения", button)) { draft = PanelDraft.Load(); status = "Вернул сохранённые настройки."; }
            if (tab == 0) Appearance();
            else if (tab == 1) Filters();
            else if (tab == 2) Items();
            else Roadmap();
            Preview();
            GUI.Label(new Rect(24, 616, 630, 42), status, small);
            if (Plugin.EffectsHidden) GUI.Label(new Rect(684, 55, 250, 24), "Эффекты временно скрыты", small);
            if (GUI.Button(new Rect(670, 633, 125, 36), "Отменить", button)) Close();
            if (GUI.Button(new Rect(805, 633, 132, 36), "Применить", activeButton))
            {
                try
                {
                    // Apply returns null on success and an error message otherwise. Only on
                    // success is the draft reloaded from what was saved; on failure the edits stay
                    // so they can be fixed.
                    string result = draft.Apply();
                    status = result ?? "Сохранено. Изменения применены к предметам в мире.";
                    if (result == null) draft = PanelDraft.Load();
                }
                catch (Exception exception) { status = "Не удалось сохранить: " + exception.Message; Debug.LogError(exception); }
            }
            // Called last so the buttons drawn before it get the click first. The drag strip
            // covers the header up to x 880 and stops short of the close button at x 896.
            GUI.DragWindow(new Rect(0, 0, 880, 75));
        }

        private bool Check(float x, float y, float width, string text, bool value) { return GUI.Toggle(new Rect(x, y, width, 25), value, text, toggle); }
        /// <summary>
        /// With step &gt; 0 the slider value snaps to the nearest multiple of step. Example: step
        /// 0.025 and raw 0.613 give round(24.52) × 0.025 = 0.625. The shown value has no decimals
        /// when step is 1 or more, and two otherwise.
        /// </summary>
        private float Slider(float y, string text, float value, float min, float max, string unit = "", float step = 0f)
        {
            GUI.Label(new Rect(25, y, 285, 23), text, label);
            GUI.Label(new Rect(450, y, 165, 23), value.ToString(step >= 1 ? "0" : "0.00") + unit, small);
            float result = GUI.HorizontalSlider(new Rect(310, y + 7, 125, 18), value, min, max);
            return step > 0 ? Mathf.Round(result / step) * step : result;
        }
        /// <summary>
        /// Lays the options out as equal-width buttons across 580 units, with a 6-unit gap; three
        /// options are about 193 units each. The clicked index is returned, otherwise current.
        /// </summary>
        private int Choices(float y, string text, string[] values, int current)
        {
            GUI.Label(new Rect(25, y, 580, 22), text, label);
            float width = 580f / values.Length;
            for (int index = 0; index < values.Length; index++)
                if (GUI.Button(new Rect(25 + index * width, y + 27, width - 6, 28), values[index], current == index ? activeButton : button)) current = index;
            return current;
        }
        private void Appearance()
        {
            draft.enabled = Check(25, 140, 220, "Мод включён", draft.enabled);
            draft.hover = Check(25, 175, 150, "Парение", draft.hover);
            draft.spin = Check(205, 175, 160, "Вращение", draft.spin);
            draft.glow = Check(395, 175, 200, "Мягкое свечение", draft.glow);
            draft.particles = Check(25, 208, 420, "Показывать ванильные частицы", draft.particles);
            draft.height = Slider(249, "Высота", draft.height, 0f, 2f, " м", 0.025f);
            draft.speed = Slider(281, "Скорость вращения", draft.speed, -180f, 180f, " °/с", 5f);
            draft.radius = Slider(313, "Мягкость / радиус ореола", draft.radius, 1f, 6f, " px", 0.1f);
            draft.strength = Slider(345, "Яркость ореола", draft.strength, 0f, 1f, "", 0.025f);
            draft.visibility = Choices(385, "Когда показывать свечение", new[] { "Постоянно", "Только рядом", "При наведении" }, draft.visibility);
            draft.colorMode = Choices(453, "Цвет свечения", new[] { "Палитра частиц", "Один цвет", "По категориям" }, draft.colorMode);
            if (draft.colorMode == 1)
            {
                GUI.Label(new Rect(25, 520, 180, 25), "Общий цвет", label);
                // Limited to 9 characters, enough for a # followed by eight hex digits; the swatch
                // shows white when ReadColor cannot parse the text.
                draft.single = GUI.TextField(new Rect(205, 519, 145, 28), draft.single, 9, field);
                Swatch(new Rect(365, 520, 30, 25), draft.single);
            }
            GUI.Label(new Rect(25, 558, 585, 30), "Изменения в мире вступают в силу после «Применить».", small);
        }
        private void Filters()
        {
            GUI.Label(new Rect(25, 140, 590, 24), "Категории: отдельно включай каждый эффект", label);
            GUI.Label(new Rect(270, 174, 340, 22), "Вкл.    Парит    Крутится    Светится     Цвет", small);
            // Six rows, one per category index into ModSettings.Names and each per-category draft
            // array, so these arrays must hold at least six entries.
            for (int index = 0; index < 6; index++)
            {
                float y = 207 + index * 43;
                GUI.Label(new Rect(25, y, 240, 29), ModSettings.Names[index], label);
                draft.categories[index] = Check(278, y, 30, "", draft.categories[index]);
                draft.floats[index] = Check(332, y, 30, "", draft.floats[index]);
                draft.spins[index] = Check(396, y, 30, "", draft.spins[index]);
                draft.glows[index] = Check(473, y, 30, "", draft.glows[index]);
                draft.colors[index] = GUI.TextField(new Rect(520, y - 1, 92, 26), draft.colors[index], 9, field);
            }
            draft.distance = Slider(487, "Дальность эффектов", draft.distance, 5, 100, " м", 1);
            // The upper bound follows the effects distance, so glow range cannot be set beyond it;
            // Max keeps the bound at least equal to the minimum of 3.
            draft.range = Slider(519, "Дальность свечения", draft.range, 3, Mathf.Max(3, draft.distance), " м", 1);
            draft.limit = (int)Slider(551, "Лимит подсвеченных вещей", draft.limit, 1, 150, "", 1);
            // Bounded by the glow range in the same way, with a floor of 1.
            draft.nearby = Slider(583, "Радиус «Только рядом»", draft.nearby, 1, Mathf.Max(1, draft.range), " м", .5f);
        }
        private void Items()
        {
            GUI.Label(new Rect(25, 139, 590, 24), "Исключения для отдельных вещей", label);
            search = GUI.TextField(new Rect(25, 173, 585, 30), search, 80, field);
            GUI.Label(new Rect(25, 209, 590, 23), "Поиск по названию или prefab ID. Исключено: " + draft.excluded.Count, small);
            // Recomputed on every OnGUI event. An empty search matches every item, because IndexOf
            // with an empty string returns 0. Names are compared with the current culture and
            // prefab IDs ordinally.
            List<ItemDrop> visible = catalog.Where(x => Name(x).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0 || ModSettings.Prefab(x).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            scroll = GUI.BeginScrollView(new Rect(25, 238, 590, 344), scroll, new Rect(0, 0, 566, Mathf.Max(340, visible.Count * 39)));
            // Draws only the rows near the view, each 39 units tall, starting one row above the
            // first visible one. Example: scroll.y 400 gives first = 10 − 1 = 9 and last = 21,
            // about three more rows than the 344-unit view holds.
            int first = Mathf.Max(0, (int)(scroll.y / 39) - 1);
            int last = Mathf.Min(visible.Count, first + 12);
            for (int index = first; index < last; index++)
            {
                ItemDrop item = visible[index];
                string id = ModSettings.Prefab(item);
                float y = index * 39;
                if (GUI.Button(new Rect(0, y, 368, 34), Name(item) + "  ·  " + id, selected == item ? activeButton : button)) selected = item;
                bool excluded = draft.excluded.Contains(id);
                // Toggles the item's prefab ID in the draft's exclusion set; it takes effect only
                // after Apply.
                if (GUI.Button(new Rect(377, y, 173, 34), excluded ? "Исключён  ↩" : "Исключить", excluded ? activeButton : button))
                    if (excluded) draft.excluded.Remove(id); else draft.excluded.Add(id);
            }
            GUI.EndScrollView();
        }
        private void Roadmap()
        {
            string text =
@"Сохранено для следующих итераций

• Настройки источника дропа: игрок / враги.
• Название и количество над предметом.
• Плавное появление и исчезновение ореола.
• Кнопка исключения прямо в инвентаре.
• Настоящий 3D-предпросмотр.
• Импорт и экспорт пресетов.
• Библиотека выдачи вещей для тестирования.

В этой версии: переключатели эффектов, ползунки, цвета, категории, поиск исключений, пресеты и временное скрытие.";
            GUI.Label(new Rect(25, 144, 580, 420), text, label);
        }
        private void Swatch(Rect rect, string color)
        {
            Color old = GUI.color;
            GUI.color = ModSettings.ReadColor(color, Color.white);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }
        private void Preview()
        {
            GUI.DrawTexture(new Rect(641, 140, 294, 448), section);
            GUI.Label(new Rect(662, 155, 250, 27), "Предпросмотр · иконка", label);
            if (selected != null)
            {
                string id = ModSettings.Prefab(selected);
                int category = ModSettings.CategoryOf(selected);
                Color natural = ParticlePalette.Read(selected, out _);
                // Colour mode 1 uses the single colour, mode 2 the category colour, and any other
                // mode the item's own particle colour, which is also the fallback when the entered
                // text does not parse.
                Color glowColor = draft.colorMode == 1 ? ModSettings.ReadColor(draft.single, natural) : draft.colorMode == 2 ? ModSettings.ReadColor(draft.colors[category], natural) : natural;
                // Mirrors the rule for which items get effects: the mod is enabled, the item's
                // category is on, and the prefab is not excluded.
                bool itemActive = draft.enabled && draft.categories[category] && !draft.excluded.Contains(id);
                float lift = itemActive && draft.hover && draft.floats[category] ? draft.height * 25f : 0f;
                // The icon is centred at y=302 and raised by the hover height (25 px per metre).
                float center = 302f - lift;
                Color oldColor = GUI.color;
                if (itemActive && draft.glow && draft.glows[category])
                {
                    // The halo is drawn at half the configured strength, so strength 1 gives alpha
                    // 0.5.
                    glowColor.a = draft.strength * .5f;
                    GUI.color = glowColor;
                    // Radius 1 gives a 124-unit halo and radius 6 gives 184, centred on x 788, the
                    // middle of the preview panel (641 + 294 / 2).
                    float size = 112f + draft.radius * 12f;
                    GUI.DrawTexture(new Rect(788f - size / 2f, center - size / 2f, size, size), halo);
                    GUI.color = oldColor;
                }
                Sprite[] icons = selected.m_itemData.m_shared.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null)
                {
                    Sprite sprite = icons[0];
                    // Tightly packed sprites use rect; other sprites use textureRect, which
                    // includes any atlas offset. Both are then turned into 0–1 texture coordinates
                    // below.
                    Rect coords = sprite.packed && sprite.packingMode == SpritePackingMode.Tight ? sprite.rect : sprite.textureRect;
                    coords = new Rect(coords.x / sprite.texture.width, coords.y / sprite.texture.height, coords.width / sprite.texture.width, coords.height / sprite.texture.height);
                    GUI.DrawTextureWithTexCoords(new Rect(788f - 52, center - 52, 104, 104), sprite.texture, coords);
                }
                GUI.Label(new Rect(660, 385, 255, 42), Name(selected), label);
                GUI.Label(new Rect(660, 428, 255, 40), ModSettings.Names[category] + "\n" + id, small);
                if (GUI.Button(new Rect(660, 485, 255, 30), draft.excluded.Contains(id) ? "Вернуть эффекты предмету" : "Исключить этот предмет", button))
                    if (!draft.excluded.Remove(id)) draft.excluded.Add(id);
                GUI.Label(new Rect(660, 529, 255, 45), "Проверяй реальное вращение и ореол в мире после применения.", small);
            }
            GUI.Label(new Rect(660, 596, 270, 25), "Пресеты — загрузить в панель", small);
            string[] names = { "Базовый", "Минимум", "Minecraft", "Снаряжение" };
            for (int index = 0; index < 4; index++)
                if (GUI.Button(new Rect(25 + index * 147, 633, 139, 36), names[index], button))
                {
                    // A preset replaces only the draft; nothing changes in the world until Apply.
                    draft = PanelDraft.Preset(index);
                    status = "Пресет «" + names[index] + "» загружен. Нажми «Применить».";
                }
        }

        private void OnDestroy()
        {
            // Closing first restores the cursor lock state, before the patches and textures go
            // away.
            if (Open) Close();
            harmony?.UnpatchSelf();
            foreach (Texture2D texture in new[] { background, section, accent, halo }) if (texture != null) Destroy(texture);
        }
    }

    // Imperative input blockers. Return false to stop the original method from running,
    // so the game never even sees the mouse/button while the panel is open.
    internal static class PanelInput
    {
        /// <summary>
        /// Prefix on Player.TakeInput: returning false skips the original, and __result = false
        /// becomes its return value, so the player reads no input while the panel is open or on the
        /// frame after it closes.
        /// </summary>
        internal static bool PlayerInput(ref bool __result)
        {
            if (!AdminPanel.BlockInput) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Skipping UpdateCamera entirely keeps the camera still while blocked.
        /// </summary>
        internal static bool CameraInput()
        {
            return !AdminPanel.BlockInput;
        }

        /// <summary>
        /// Skipping Menu.Update keeps Escape from toggling the game menu, including on the frame
        /// after the panel closes.
        /// </summary>
        internal static bool MenuInput()
        {
            return !AdminPanel.BlockInput;
        }

        /// <summary>
        /// Shared by every patched ZInput button and key poll; each reports "not pressed" while
        /// blocked and otherwise runs normally.
        /// </summary>
        internal static bool BlockGameButton(ref bool __result)
        {
            if (!AdminPanel.BlockInput) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Checks Open rather than BlockInput, so the game may capture the mouse again on the frame
        /// after closing while other input is still suppressed.
        /// </summary>
        internal static bool MouseCapture()
        {
            if (!AdminPanel.Open) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }
}
