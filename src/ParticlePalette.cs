/*
 * Picks one colour for a dropped item from its own particle effects, to be used as a glow tint.
 * Read scans the item's particle systems and their materials, samples each start colour through
 * its colour-over-lifetime gradient and material tint, scores every sample and keeps the best one.
 * PrefabMix gives each prefab name a fixed value in 0..1 that decides which part of a random or
 * gradient colour is sampled, so the same name always gets the same colour. IsLoot narrows the
 * search to effects under loot-like objects when any exist.
 */
using System.Globalization;
using UnityEngine;

namespace HoverLoot;

internal static class ParticlePalette
{
    static readonly string[] TintProperties = { "_TintColor", "_BaseColor", "_Color" };

    internal static Color Read(ItemDrop drop, out string source)
    {
        // The drop prefab's name is preferred, so every instance of an item gets the same mix
        // value. Otherwise the instance name with "(Clone)" removed is used.
        float mix = PrefabMix(drop.m_itemData != null && drop.m_itemData.m_dropPrefab != null
            ? drop.m_itemData.m_dropPrefab.name : drop.name.Replace("(Clone)", "").Trim());
        // A drop outside a valid scene, such as a prefab asset, has no meaningful active state, so
        // inactive systems are considered as well.
        bool outsideScene = !drop.gameObject.scene.IsValid();
        var all = drop.GetComponentsInChildren<ParticleSystem>(true);
        bool lootSourcePresent = false;
        // This first pass only checks whether any loot-like system exists. If one does, the second
        // pass skips every other system.
        foreach (ParticleSystem candidate in all)
            if ((outsideScene || candidate.gameObject.activeInHierarchy) && IsLoot(candidate))
            {
                lootSourcePresent = true;
                break;
            }
        // This colour and the fallback label are returned when no sample passes the filters below.
        Color selected = new Color(0.88f, 0.76f, 0.30f);
        source = "fallback (no usable item particles)";
        float best = -1f;
        foreach (ParticleSystem system in all)
        {
            if (!outsideScene && !system.gameObject.activeInHierarchy) continue;
            if (lootSourcePresent && !IsLoot(system)) continue;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) continue;
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            var overLifetime = system.colorOverLifetime;
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                Color tint = Color.white;
                foreach (string name in TintProperties)
                {
                    int id = Shader.PropertyToID(name);
                    if (block.HasColor(id)) { tint = block.GetColor(id); break; }
                    if (material.HasProperty(id)) { tint = material.GetColor(id); break; }
                }
                // mix is passed as both the time and the random lerp factor, so
                // random-between-colours modes give a repeatable pick for each prefab.
                Color start = system.main.startColor.Evaluate(mix, mix);
                // Five samples are taken, at lifetimes 0.15, 0.30, 0.45, 0.60 and 0.75.
                for (int sample = 0; sample < 5; sample++)
                {
                    Color paletteColor = start;
                    float life = 0.15f + 0.15f * sample;
                    if (overLifetime.enabled) paletteColor *= overLifetime.color.Evaluate(life, mix);
                    paletteColor *= tint;
                    float colorMax = Mathf.Max(paletteColor.r, Mathf.Max(paletteColor.g, paletteColor.b));
                    if (colorMax < 0.025f || paletteColor.a < 0.025f) continue;
                    float colorMin = Mathf.Min(paletteColor.r, Mathf.Min(paletteColor.g, paletteColor.b));
                    float chroma = (colorMax - colorMin) / colorMax;
                    // Opaque, bright and saturated colours score highest. For (0.8, 0.4, 0.2, 1):
                    // max 0.8, min 0.2, chroma 0.75, so the score is 1 × 1.05 × 1.375 ≈ 1.44.
                    float score = Mathf.Clamp01(paletteColor.a) *
                        (0.25f + Mathf.Min(colorMax, 1f)) * (1f + chroma * 0.5f);
                    if (score <= best) continue;
                    best = score;
                    // Caps the brightest channel at 0.88 and keeps the hue. A max of 1.1 gives a
                    // scale of 0.8. Alpha is forced to 1.
                    float scale = colorMax > 0.88f ? 0.88f / colorMax : 1f;
                    selected = new Color(Mathf.Max(0f, paletteColor.r * scale),
                        Mathf.Max(0f, paletteColor.g * scale), Mathf.Max(0f, paletteColor.b * scale), 1f);
                    source = system.name + " / " + material.name + " (native palette mix=" +
                        mix.ToString("F3", CultureInfo.InvariantCulture) + ")";
                }
            }
        }
        return selected;
    }

    /// <summary>
    /// Hashes the name one character at a time, mixes the bits with shifts and multiplies, then
    /// maps the low 16 bits to 0..1. Low bits of 32768 give about 0.5. unchecked lets the
    /// multiplications wrap around instead of throwing.
    /// </summary>
    internal static float PrefabMix(string name)
    {
        unchecked
        {
            uint hash = 2166136261;
            for (int i = 0; i < name.Length; i++) { hash ^= name[i]; hash *= 16777619; }
            hash ^= hash >> 16;
            hash *= 0x7feb352dU;
            hash ^= hash >> 15;
            hash *= 0x846ca68bU;
            hash ^= hash >> 16;
            return (hash & 65535) / 65535f;
        }
    }

    private static bool IsLoot(ParticleSystem system)
    {
        // Walks from the system up through its parents, stopping before the object that carries
        // the ItemDrop. Each name is lower-cased, so the keyword match ignores case.
        for (Transform t = system.transform; t != null && t.GetComponent<ItemDrop>() == null; t = t.parent)
        {
            string name = t.name.ToLowerInvariant();
            if (name.Contains("loot") || name.Contains("sparkle") || name.Contains("highlight") || name.Contains("pickup"))
                return true;
        }
        return false;
    }
}
