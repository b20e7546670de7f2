/*
 * Binds the mod's effect, glow, filter and per-category config entries, taking their defaults from
 * a PanelDraft, and decides for each item drop whether effects and a halo apply. Bind must run
 * before any other member is used, because the static entries and the Categories slots stay null
 * until then. A drop's item type picks one of six category slots, index-aligned across Names,
 * Sections and Categories. Affects checks Plugin's switches, then the category, then an exclusion
 * set parsed lazily from the ';'-joined Excluded string. Refresh pushes the current settings to
 * every live LootEffects component.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace HoverLoot;

/// <summary>
/// The settings beside Plugin's own entries, and the rules that decide what each drop shows.
/// </summary>
internal static class ModSettings
{
    /// <summary>
    /// One category's switches and colour, all bound under that category's own
    /// "Category.&lt;section&gt;" config section.
    /// </summary>
    internal sealed class Category
    {
        internal ConfigEntry<bool> Enabled, Hover, Spin, Glow;
        internal ConfigEntry<string> Color;
    }

    internal static ConfigEntry<bool> Hover, Spin, Particles;
    internal static ConfigEntry<float> EffectDistance, NearDistance;
    internal static ConfigEntry<int> Visibility, ColorMode, GlowLimit;
    internal static ConfigEntry<string> SingleColor, Excluded;
    internal static readonly Category[] Categories = new Category[6];
    /// <summary>
    /// Display names of the six categories, in the same order as the indexes CategoryOf returns.
    /// </summary>
    internal static readonly string[] Names =
        { "Оружие", "Броня и щиты", "Еда и расходники", "Материалы", "Инструменты", "Прочее" };
    // Config sections of the categories, in the same order.
    private static readonly string[] Sections = { "Weapons", "Armour", "Consumables", "Materials", "Tools", "Other" };
    // The parsed exclusion list, rebuilt only when the stored string changes.
    private static string excludedText;
    /// <summary>
    /// Case-insensitive, so an exclusion entry matches a prefab ID whatever its capitalisation.
    /// </summary>
    private static readonly HashSet<string> ExcludedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A value already stored in the config file wins over the draft's default. d.categories,
    /// floats, spins, glows and colors must each hold at least six entries, in Sections order.
    /// </summary>
    internal static void Bind(ConfigFile config, PanelDraft d)
    {
        Hover = config.Bind("Effects", "Hover", d.hover, "Items float above the ground.");
        Spin = config.Bind("Effects", "Spin", d.spin, "Items turn about the vertical axis.");
        Particles = config.Bind("Effects", "Particles", d.particles, "Show the item's own particles.");
        EffectDistance = config.Bind("Effects", "Distance", d.distance, "Effects reach this far from the player, in metres.");
        NearDistance = config.Bind("Glow", "NearDistance", d.nearby, "Radius of visibility 1, in metres.");
        Visibility = config.Bind("Glow", "Visibility", d.visibility, "0 always, 1 near the player, 2 the hovered item only.");
        ColorMode = config.Bind("Glow", "ColorMode", d.colorMode, "0 particle palette, 1 single colour, 2 category colours.");
        GlowLimit = config.Bind("Glow", "Limit", d.limit, "Most drops with a halo, nearest first.");
        SingleColor = config.Bind("Glow", "SingleColor", d.single, "#RRGGBB for colour mode 1.");
        Excluded = config.Bind("Filters", "Excluded", string.Join(";", d.excluded), "Prefab IDs without effects, joined by ';'.");
        for (int i = 0; i < 6; i++)
        {
            // The keys repeat in every category, so only the section name tells them apart; for
            // example, i = 0 gives "Category.Weapons".
            string section = "Category." + Sections[i];
            Categories[i] = new Category
            {
                Enabled = config.Bind(section, "Enabled", d.categories[i], "Effects on this category."),
                Hover = config.Bind(section, "Hover", d.floats[i], "Hover in this category."),
                Spin = config.Bind(section, "Spin", d.spins[i], "Spin in this category."),
                Glow = config.Bind(section, "Glow", d.glows[i], "Halo in this category."),
                Color = config.Bind(section, "Color", d.colors[i], "#RRGGBB for colour mode 2.")
            };
        }
    }

    /// <summary>
    /// Uses the name of the prefab the item data points to when there is one. Otherwise it strips
    /// the "(Clone)" suffix that Unity adds to instantiated copies, so "Wood(Clone)" gives "Wood".
    /// </summary>
    internal static string Prefab(ItemDrop drop) =>
        drop.m_itemData != null && drop.m_itemData.m_dropPrefab != null
            ? drop.m_itemData.m_dropPrefab.name : drop.name.Replace("(Clone)", "").Trim();

    /// <summary>
    /// Torches and ammo count as weapons (0). Any type not listed, such as Trophy, Misc or None,
    /// falls into Other (5). m_itemData and m_shared must not be null.
    /// </summary>
    internal static int CategoryOf(ItemDrop drop) => drop.m_itemData.m_shared.m_itemType switch
    {
        ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Ammo or ItemType.Torch => 0,
        ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder => 1,
        ItemType.Consumable => 2,
        ItemType.Material => 3,
        ItemType.Tool => 4,
        _ => 5
    };

    /// <summary>
    /// An empty or malformed string gives fallback.
    /// </summary>
    internal static Color ReadColor(string text, Color fallback) =>
        ColorUtility.TryParseHtmlString(text, out Color color) ? color : fallback;

    /// <summary>
    /// Mod on, effects not hidden, the drop's category on and its prefab not excluded.
    /// </summary>
    internal static bool Affects(ItemDrop drop)
    {
        // The cheap switches come first, so the exclusion set is neither rebuilt nor consulted
        // while the mod is off or the category is disabled.
        if (!Plugin.Enabled.Value || Plugin.EffectsHidden || !Categories[CategoryOf(drop)].Enabled.Value) return false;
        // excludedText starts null, so the first call always parses the list.
        if (excludedText != Excluded.Value)
        {
            // Parsed as PanelDraft.Load does.
            excludedText = Excluded.Value;
            ExcludedSet.Clear();
            // Blank pieces are skipped and the rest trimmed; for example, "Stone; ;Coins" yields
            // {Stone, Coins}.
            foreach (string p in excludedText.Split(';'))
                if (!string.IsNullOrWhiteSpace(p)) ExcludedSet.Add(p.Trim());
        }
        // The check uses the prefab ID from Prefab, so every clone of an excluded prefab is
        // excluded too.
        return !ExcludedSet.Contains(Prefab(drop));
    }

    /// <summary>
    /// A halo needs both Affects and the category's Glow switch. The global Hover and Spin switches
    /// play no part here.
    /// </summary>
    internal static bool Glows(ItemDrop drop) => Affects(drop) && Categories[CategoryOf(drop)].Glow.Value;

    /// <summary>
    /// Every drop in the world follows the saved settings at once, colours included.
    /// </summary>
    internal static void Refresh()
    {
        // Only components on active objects in a scene are found, so drops on inactive objects are
        // skipped by this refresh.
        foreach (LootEffects effects in UnityEngine.Object.FindObjectsOfType<LootEffects>()) effects.Refresh();
    }
}
