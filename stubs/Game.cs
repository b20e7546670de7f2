// Stand-in for the game's own types (global namespace) that the plug-in calls: item drops and their
// data, the local player, the game camera, the menu, input polls, UI visibility, the item database
// and localisation. Methods that the plug-in patches are kept out of inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_itemData.m_shared ??= new ItemData.SharedData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Ammo, Torch, Shield, Helmet, Chest, Legs, Shoulder, Tool, Trophy, Misc }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType;
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>What the player looks at; set by the host.</summary>
    public GameObject hoverObject;
    public GameObject GetHoverObject() => hoverObject;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible();
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void LateUpdate() { UpdateCamera(Time.deltaTime); UpdateMouseCapture(); }

    // Follows the player from behind and above.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        // The camera here sits at a fixed offset from the player with no turning, unlike the
        // game's camera, which the player can orbit and zoom with the mouse.
        if (p != null) transform.position = p.transform.position + new Vector3(0f, 2f, -4f);
    }

    // Gameplay locks and hides the cursor; a game UI frees it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool ui = Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible();
        Cursor.lockState = ui ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = ui;
    }
}

public class Menu : MonoBehaviour
{
    public static bool visible;
    public static bool IsVisible() => visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) visible = !visible; }
}

public static class ZInput
{
    static int ignoreMouseUntil;
    /// <summary>
    /// Buttons map to a fixed set of five keys here, and any other name gives KeyCode.None, so it
    /// never reads as pressed; the game's own bindings can be changed by the player and also cover
    /// gamepad input.
    /// </summary>
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
        { ["Attack"] = KeyCode.Mouse0, ["Jump"] = KeyCode.Space, ["Use"] = KeyCode.E, ["Forward"] = KeyCode.W, ["Inventory"] = KeyCode.Tab };
    public static void IgnoreMouseInputForFrames(int frames) => ignoreMouseUntil = Time.frameCount + frames;
    static bool Poll(KeyCode key, System.Func<KeyCode, bool> read) => !(key == KeyCode.Mouse0 && Time.frameCount <= ignoreMouseUntil) && read(key);
    static KeyCode Button(string name) => Buttons.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string name) => Poll(Button(name), Input.GetKey);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string name) => Poll(Button(name), Input.GetKeyDown);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(string name) => Poll(Button(name), Input.GetKeyUp);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key, bool logWarning = true) => Poll(key, Input.GetKey);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Poll(key, Input.GetKeyDown);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Poll(key, Input.GetKeyUp);
}

public static class Console { public static bool visible; public static bool IsVisible() => visible; }
public static class InventoryGui { public static bool visible; public static bool IsVisible() => visible; }
public static class StoreGui { public static bool visible; public static bool IsVisible() => visible; }
public static class TextInput { public static bool visible; public static bool IsVisible() => visible; }

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> table = new Dictionary<string, string>();
    /// <summary>An unknown key comes back as it is.</summary>
    public string Localize(string text) => table.TryGetValue(text, out string s) ? s : text;
}
