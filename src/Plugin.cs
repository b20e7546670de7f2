using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HoverLoot;

[BepInPlugin("local.hoverloot", "HoverLoot", "1.6")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static ConfigEntry<bool> Enabled, OutlineEnabled;
    internal static ConfigEntry<float> Height, Rotation, GlowRadius, GlowStrength, OutlineDistance;
    // F7 or Option+J. Not saved, so a restart shows the effects again.
    internal static bool EffectsHidden;
    private Harmony harmony;

    private void Awake()
    {
        // Defaults come from the base preset, so a first start and «Базовый» agree.
        PanelDraft d = PanelDraft.Preset(0);
        Enabled = Config.Bind("General", "Enabled", d.enabled, "Turns every effect of the mod on or off.");
        Height = Config.Bind("Effects", "Height", d.height, "Hover height in metres.");
        Rotation = Config.Bind("Effects", "Rotation", d.speed, "Spin speed in degrees per second.");
        OutlineEnabled = Config.Bind("Glow", "Enabled", d.glow, "Soft halo around items.");
        GlowRadius = Config.Bind("Glow", "Radius", d.radius, "Halo width in pixels.");
        GlowStrength = Config.Bind("Glow", "Strength", d.strength, "Halo opacity.");
        OutlineDistance = Config.Bind("Glow", "Distance", d.range, "Halo range from the camera, in metres.");
        ModSettings.Bind(Config, d);
        SoftGlow.Initialize();
        // Drops get their effects as they wake; those already in the world are caught here.
        harmony = new Harmony("local.hoverloot");
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(Attach)));
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>()) Attach(drop);
        gameObject.AddComponent<AdminPanel>();
    }

    // Prefabs sit outside any scene and never get effects.
    private static void Attach(ItemDrop __instance)
    {
        if (__instance.gameObject.scene.IsValid() && __instance.GetComponent<LootEffects>() == null)
            __instance.gameObject.AddComponent<LootEffects>();
    }

    // The game camera appears after the plug-in starts, so it is looked for every frame.
    private void Update()
    {
        if (GameCamera.instance != null && GameCamera.instance.GetComponent<SoftGlowCamera>() == null)
            GameCamera.instance.gameObject.AddComponent<SoftGlowCamera>();
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        foreach (LootEffects effects in FindObjectsOfType<LootEffects>()) Destroy(effects);
        SoftGlow.Dispose();
    }
}
