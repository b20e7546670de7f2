/*
 * Holds an editable copy of the mod's settings so a panel can change values without touching the
 * live configuration until they are committed. Load copies the current settings in, and Preset
 * builds one of several fixed starting points. Apply checks the colours, clamps each value and
 * writes everything back, then calls ModSettings.Refresh. The six-slot arrays line up by index
 * with ModSettings.Categories and ModSettings.Names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HoverLoot;

internal sealed class PanelDraft
{
    internal bool enabled, hover, spin, glow, particles;
    internal float height, speed, radius, strength, range, distance, nearby;
    internal int visibility, colorMode, limit;
    /// <summary>
    /// Slot i here and in the parallel arrays below refers to ModSettings.Categories[i]. Each array
    /// has six slots.
    /// </summary>
    internal readonly bool[] categories = new bool[6];
    internal readonly bool[] floats = new bool[6];
    internal readonly bool[] spins = new bool[6];
    internal readonly bool[] glows = new bool[6];
    internal readonly string[] colors = new string[6];
    internal string single;
    /// <summary>
    /// Case-insensitive, so entries that differ only in letter case collapse into one.
    /// </summary>
    internal readonly HashSet<string> excluded =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static PanelDraft Load()
    {
        var d = new PanelDraft
        {
            enabled = Plugin.Enabled.Value, hover = ModSettings.Hover.Value,
            spin = ModSettings.Spin.Value, glow = Plugin.OutlineEnabled.Value,
            particles = ModSettings.Particles.Value, height = Plugin.Height.Value,
            speed = Plugin.Rotation.Value, radius = Plugin.GlowRadius.Value,
            strength = Plugin.GlowStrength.Value, range = Plugin.OutlineDistance.Value,
            distance = ModSettings.EffectDistance.Value, nearby = ModSettings.NearDistance.Value,
            visibility = ModSettings.Visibility.Value, colorMode = ModSettings.ColorMode.Value,
            single = ModSettings.SingleColor.Value, limit = ModSettings.GlowLimit.Value
        };
        for (int i = 0; i < 6; i++)
        {
            var s = ModSettings.Categories[i];
            d.categories[i] = s.Enabled.Value; d.floats[i] = s.Hover.Value;
            d.spins[i] = s.Spin.Value; d.glows[i] = s.Glow.Value; d.colors[i] = s.Color.Value;
        }
        // The stored exclusion list is one semicolon-separated string. Blank pieces are dropped
        // and the rest are trimmed, so "a; ;B" yields the two entries "a" and "B".
        foreach (string p in ModSettings.Excluded.Value.Split(';'))
            if (!string.IsNullOrWhiteSpace(p)) d.excluded.Add(p.Trim());
        return d;
    }

    /// <summary>
    /// Every preset starts from the same base. Visibility and colorMode stay at 0 unless a preset
    /// changes them, and an unknown preset number returns the base unchanged.
    /// </summary>
    internal static PanelDraft Preset(int preset)
    {
        var d = new PanelDraft
        {
            enabled = true, hover = true, spin = true, glow = true, particles = false,
            height = 0.675f, speed = 45f, radius = 2.2f, strength = 0.65f,
            range = 30f, distance = 60f, nearby = 8f, limit = 48, single = "#E1C24C"
        };
        string[] colors = { "#E9BE65", "#91B7E8", "#E68B87", "#A3CF99", "#C29BE8", "#D7D9DE" };
        for (int i = 0; i < 6; i++)
        {
            d.categories[i] = d.floats[i] = d.spins[i] = d.glows[i] = true;
            d.colors[i] = colors[i];
        }
        // Preset 1 turns off hover and spin, sets visibility to 2, and uses a smaller, weaker,
        // shorter-range glow.
        if (preset == 1) { d.hover = d.spin = false; d.visibility = 2; d.radius = 1.5f; d.strength = .35f; d.range = 15f; }
        if (preset == 2) d.glow = false;
        // Preset 3 switches off the categories at indexes 2, 3 and 5, but their per-category
        // float, spin and glow flags stay on.
        if (preset == 3) { d.categories[2] = d.categories[3] = d.categories[5] = false; }
        return d;
    }

    /// <summary>
    /// Every colour is checked before anything is written, so a bad colour leaves all settings
    /// untouched and returns a message. On success it returns null, so callers treat null as
    /// success.
    /// </summary>
    internal string Apply()
    {
        if (!ColorUtility.TryParseHtmlString(single, out _))
            return "Общий цвет: нужен формат #RRGGBB.";
        for (int i = 0; i < 6; i++)
            if (!ColorUtility.TryParseHtmlString(colors[i], out _))
                return $"Проверь цвет категории «{ModSettings.Names[i]}».";
        Plugin.Enabled.Value = enabled; ModSettings.Hover.Value = hover;
        ModSettings.Spin.Value = spin; Plugin.OutlineEnabled.Value = glow;
        ModSettings.Particles.Value = particles; Plugin.Height.Value = Mathf.Clamp(height, 0f, 2f);
        Plugin.Rotation.Value = Mathf.Clamp(speed, -180f, 180f);
        Plugin.GlowRadius.Value = Mathf.Clamp(radius, 1f, 6f);
        Plugin.GlowStrength.Value = Mathf.Clamp01(strength);
        // Order matters because each distance caps the next one. With distance 50, range 80 and
        // nearby 60, the effect distance stays 50, the outline range is clamped to 50, and the
        // nearby distance is clamped to 50 too.
        ModSettings.EffectDistance.Value = Mathf.Clamp(distance, 5f, 100f);
        Plugin.OutlineDistance.Value = Mathf.Clamp(range, 3f, ModSettings.EffectDistance.Value);
        ModSettings.NearDistance.Value = Mathf.Clamp(nearby, 1f, Plugin.OutlineDistance.Value);
        ModSettings.GlowLimit.Value = Mathf.Clamp(limit, 1, 200);
        ModSettings.Visibility.Value = Mathf.Clamp(visibility, 0, 2);
        ModSettings.ColorMode.Value = Mathf.Clamp(colorMode, 0, 2);
        ModSettings.SingleColor.Value = single;
        for (int i = 0; i < 6; i++)
        {
            var s = ModSettings.Categories[i];
            s.Enabled.Value = categories[i]; s.Hover.Value = floats[i];
            s.Spin.Value = spins[i]; s.Glow.Value = glows[i]; s.Color.Value = colors[i];
        }
        // Sorting case-insensitively gives a stable saved string whatever order the set returns.
        ModSettings.Excluded.Value = string.Join(";", excluded.OrderBy(x => x,
            StringComparer.OrdinalIgnoreCase));
        ModSettings.Refresh();
        return null;
    }
}
