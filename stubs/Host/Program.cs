// The host program: plays the mod loader's and the game's part on the engine stand-in. It builds a
// small world, loads the plug-in as the loader does, and runs a frame after each typed command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using ItemType = ItemDrop.ItemData.ItemType;

public sealed class Host : IDisposable
{
    // Prefab ID, name key, Russian name, type, material, particle systems as "child:#colour[|#colour]".
    static readonly (string id, string key, string name, ItemType type, string shader, string particles)[] Items =
    {
        ("Stone", "$item_stone", "Камень", ItemType.Material, "Standard", ""),
        ("Wood", "$item_wood", "Дерево", ItemType.Material, "Standard", "LootSparkles:#C08040"),
        ("Thistle", "$item_thistle", "Чертополох", ItemType.Material, "Legacy Shaders/Transparent/Cutout/Diffuse", "loot_glow:#A060E0"),
        ("SwordIron", "$item_sword_iron", "Железный меч", ItemType.OneHandedWeapon, "Standard", "LootSparkles:#3070FF|#30E0FF"),
        ("ArrowWood", "$item_arrow_wood", "Деревянная стрела", ItemType.Ammo, "Standard", ""),
        ("ShieldWood", "$item_shield_wood", "Деревянный щит", ItemType.Shield, "Standard", "Smoke:#FF0000,pickup_highlight:#FF8020"),
        ("HelmetLeather", "$item_helmet_leather", "Кожаный шлем", ItemType.Helmet, "Standard", ""),
        ("Raspberry", "$item_raspberries", "Малина", ItemType.Consumable, "Standard", "loot:#E02030"),
        ("MeadHealth", "$item_mead_health", "Медовуха здоровья", ItemType.Consumable, "Standard", ""),
        ("PickaxeAntler", "$item_pickaxe_antler", "Кирка из рога", ItemType.Tool, "Standard", "LootSparkles:#20C060"),
        ("Hammer", "$item_hammer", "Молот", ItemType.Tool, "Standard", ""),
        ("TrophyBoar", "$item_trophy_boar", "Трофей кабана", ItemType.Trophy, "Standard", "Embers:#E0E040"),
        ("Coins", "", "", ItemType.Misc, "Standard", "")
    };
    // Near the player, mid-range, beyond the glow range (30 m from the camera), beyond the effect distance (60 m).
    static readonly (string id, float x, float z)[] Drops =
    {
        ("Stone", 0, 3), ("SwordIron", -2, 5), ("Thistle", 1.5f, 7), ("ShieldWood", 3, 12), ("Raspberry", -4, 16),
        ("TrophyBoar", 2, 20), ("PickaxeAntler", -3, 24), ("Coins", 1, 22), ("HelmetLeather", 4, 18), ("Wood", 0, 45), ("ArrowWood", 0, 80)
    };
    const float ModelY = .25f;

    public readonly List<ItemDrop> drops = new List<ItemDrop>();
    public readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    public Player player;
    public Camera camera;
    public GameObject manager;
    static Mesh cube;
    static Texture2D icons;

    /// <summary>Loads the plug-in as the loader does, then builds the world around it.</summary>
    public static Host Start(string configFolder)
    {
        Frame.Reset();
        Menu.visible = Console.visible = InventoryGui.visible = StoreGui.visible = TextInput.visible = false;
        Screen.width = 1280; Screen.height = 720;
        Paths.ConfigPath = configFolder;
        var host = new Host { manager = new GameObject("BepInEx_Manager") };
        // Only the HoverLoot assembly is scanned, and plug-ins are added in type order. BepInEx
        // loads every plug-in assembly in its plugins folder and orders the plug-ins by their
        // declared dependencies.
        foreach (Type type in Assembly.Load("HoverLoot").GetTypes())
            if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null) host.manager.AddComponent(type);
        host.Build();
        Frame.Run();
        return host;
    }

    void Build()
    {
        cube = new Mesh { name = "cube", vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f) * .5f).ToArray() };
        icons = new Texture2D(64, 64) { name = "icons" };
        var localization = new Localization();
        var db = new ObjectDB();
        for (int i = 0; i < Items.Length; i++)
        {
            var item = Items[i];
            if (item.key != "") localization.table[item.key] = item.name;
            var sprite = new Sprite { texture = icons, rect = new Rect(i % 4 * 16, i / 4 * 16, 16, 16), textureRect = new Rect(i % 4 * 16, i / 4 * 16, 16, 16) };
            GameObject prefab = Make(item.id, true, null);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = item.key; shared.m_itemType = item.type; shared.m_icons = new[] { sprite };
            prefabs[item.id] = prefab;
            db.m_items.Add(prefab);
        }
        Localization.instance = localization;
        ObjectDB.instance = db;
        player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        var view = new GameObject("GameCamera");
        view.transform.position = new Vector3(0, 2, -4);
        camera = view.AddComponent<Camera>();
        view.AddComponent<GameCamera>();
        new GameObject("Menu").AddComponent<Menu>();
        foreach (var d in Drops) Spawn(d.id, d.x, d.z);
    }

    // Builds the item's object: the drop at the root, the model and its particle systems below.
    GameObject Make(string id, bool asset, GameObject prefab)
    {
        var item = Items.First(x => x.id == id);
        var root = new GameObject(asset ? id : id + "(Clone)") { isAsset = asset };
        var model = Child(root, "model", ModelY);
        model.AddComponent<MeshFilter>().sharedMesh = cube;
        var texture = new Texture2D(8, 8) { name = id };
        ColorUtility.TryParseHtmlString(item.particles == "" ? "#A0A0A0" : item.particles.Split(':', '|', ',')[1], out Color tint);
        // The cutout texture is clear in alternate columns.
        for (int p = 0; p < 64; p++) texture.SetPixel(p % 8, p / 8, item.shader.Contains("Cutout") && p % 2 == 1 ? Color.clear : tint);
        var material = new Material(Shader.Find(item.shader)) { name = id, mainTexture = texture };
        if (item.shader.Contains("Cutout")) { material.SetFloat("_Cutoff", .5f); material.SetOverrideTag("RenderType", "TransparentCutout"); }
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        foreach (string system in item.particles.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = system.Split(':', '|');
            var effect = Child(model, parts[0], 0);
            var particles = effect.AddComponent<ParticleSystem>();
            ColorUtility.TryParseHtmlString(parts[1], out Color a);
            ColorUtility.TryParseHtmlString(parts[parts.Length - 1], out Color b);
            particles.main.startColor = parts.Length > 2 ? new ParticleSystem.MinMaxGradient(a, b) : a;
            var glow = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended")) { name = "particle" };
            glow.SetColor("_TintColor", Color.white);
            effect.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { glow };
        }
        var drop = root.AddComponent<ItemDrop>();
        if (prefab != null) drop.m_itemData = new ItemDrop.ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab };
        return root;
    }

    static GameObject Child(GameObject parent, string name, float y)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = new Vector3(0, y, 0);
        return child;
    }

    public ItemDrop Spawn(string id, float x, float z)
    {
        // Each drop is built anew rather than copied from the prefab with Unity's Instantiate.
        // Only SharedData is shared with the prefab, and the copy's model gets its own material
        // and texture.
        GameObject root = Make(id, false, prefabs[id]);
        root.transform.position = new Vector3(x, 0, z);
        drops.Add(root.GetComponent<ItemDrop>());
        return drops[drops.Count - 1];
    }

    Transform Model(int i) => drops[i].transform.GetChild(0);
    public float Lift(int i) => Model(i).position.y - drops[i].transform.position.y - ModelY;
    public float Turn(int i)
    {
        Vector3 f = Model(i).localRotation * Vector3.forward;
        return (Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg + 360f) % 360f;
    }
    public string Particles(int i)
    {
        var all = drops[i].GetComponentsInChildren<ParticleSystemRenderer>(true);
        return all.Length == 0 ? "none" : all.All(r => r.enabled) ? "shown" : "hidden";
    }
    /// <summary>The halo copies drawn around drop i in the last frame's command buffer.</summary>
    public List<CommandBuffer.Command> Halo(int i) => Commands().Where(c => c.material?.name == "HoverLoot_SoftHalo" &&
        Enumerable.Range(0, drops.Count).OrderBy(j => Vector3.Distance(c.matrix.GetPosition(), Model(j).position)).First() == i).ToList();
    public List<CommandBuffer.Command> Commands() => camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque).SelectMany(b => b.commands).ToList();

    public static string Rgb(Color c) => c.ToString().Substring(0, 7);
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs one command and the frames after it; returns what it prints.</summary>
    public string Run(string line)
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string output = "", verb = w.Length > 0 ? w[0] : "";
        int frames = 1;
        switch (verb)
        {
            case "key": Input.Press(w[1].Split('+').Select(k => k == "Alt" ? KeyCode.LeftAlt : Enum.Parse<KeyCode>(k, true)).ToArray()); break;
            case "click": GUI.pending = new GUI.Pointer { kind = verb, x = F(w[1]), y = F(w[2]) }; break;
            case "type": GUI.pending = new GUI.Pointer { kind = verb, x = F(w[1]), y = F(w[2]), text = string.Join(" ", w.Skip(3)) }; break;
            case "slide": GUI.pending = new GUI.Pointer { kind = verb, x = F(w[1]), y = F(w[2]), value = F(w[3]) }; break;
            case "drag": GUI.pending = new GUI.Pointer { kind = verb, x = F(w[1]), y = F(w[2]), dx = F(w[3]), dy = F(w[4]) }; break;
            case "wheel": GUI.pending = new GUI.Pointer { kind = verb, x = F(w[1]), y = F(w[2]), dy = F(w[3]) }; break;
            case "hover": player.hoverObject = w.Length > 1 ? Model(int.Parse(w[1])).gameObject : null; break;
            case "inventory": InventoryGui.visible = w[1] == "on"; break;
            case "spawn": Spawn(w[1], F(w[2]), F(w[3])); output = "drop " + (drops.Count - 1); break;
            case "frames": frames = int.Parse(w[1]); break;
            case "screen":
                output = string.Join("\n", GUI.drawn) + "\nstatus: " +
                    typeof(HoverLoot.AdminPanel).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.GetComponent<HoverLoot.AdminPanel>());
                break;
            case "world": output = World(); break;
            case "quit": Dispose(); return "bye";
            default:
                output = "commands: key NAME (F6, F7, Escape, Alt+H, Alt+J), click X Y, type X Y TEXT, slide X Y VALUE, drag X Y DX DY, " +
                    "wheel X Y DY, hover [N], inventory on|off, spawn PREFAB X Z, frames N, screen, world, help, quit";
                break;
        }
        for (int i = 0; i < frames; i++) Frame.Run();
        return output;
    }

    string World()
    {
        var lines = drops.Select((d, i) =>
        {
            var halo = Halo(i);
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} at {2:0.#} m: category {3}, height {4:0.00}, turn {5:0}, particles {6}, halo {7}", i,
                d.m_itemData.m_dropPrefab.name, d.transform.position.magnitude, HoverLoot.ModSettings.CategoryOf(d), Lift(i), Turn(i), Particles(i),
                halo.Count == 0 ? "-" : halo.Count + " x " + Rgb(halo[0].color));
        }).ToList();
        Input.held.Add(KeyCode.W);
        bool poll = ZInput.GetKey(KeyCode.W);
        Input.held.Remove(KeyCode.W);
        lines.Add($"panel {(HoverLoot.AdminPanel.Open ? "open" : "closed")}, menu {(Menu.IsVisible() ? "visible" : "hidden")}, cursor {Cursor.lockState}, " +
            $"visible {Cursor.visible}; game input: TakeInput {player.TakeInput()}, ZInput.GetKey(W) {poll}");
        return string.Join("\n", lines);
    }

    /// <summary>Destroys the plug-in's object, as the game does on exit.</summary>
    public void Dispose() { if (manager != null) UnityEngine.Object.Destroy(manager); }

    static void Main(string[] args)
    {
        using Host host = Start(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "config"));
        System.Console.WriteLine("HoverLoot host: type help for commands.");
        for (string line; (line = System.Console.ReadLine()) != null;)
        {
            string output = host.Run(line);
            if (output != "") System.Console.WriteLine(output);
            if (output == "bye") break;
        }
    }
}
