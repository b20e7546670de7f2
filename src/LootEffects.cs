using System.Collections.Generic;
using UnityEngine;

namespace HoverLoot;

/// <summary>
/// Hover, spin, hidden particles and glow for one drop in the world. Only the drop's children move,
/// so its physics root stays where the game put it.
/// </summary>
public sealed class LootEffects : MonoBehaviour
{
    private readonly List<SoftGlow.Source> sources = new List<SoftGlow.Source>();
    private ItemDrop drop;
    private Transform[] parts;
    private Vector3[] positions;
    private Quaternion[] rotations;
    private ParticleSystemRenderer[] particles;
    private bool[] shown;
    private float angle;
    private bool moved, hidden;

    // Set up here rather than in Awake: the game fills in the drop's data after it wakes.
    private void Start()
    {
        drop = GetComponent<ItemDrop>();
        parts = new Transform[transform.childCount];
        positions = new Vector3[parts.Length];
        rotations = new Quaternion[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = transform.GetChild(i);
            positions[i] = parts[i].localPosition;
            rotations[i] = parts[i].localRotation;
        }
        particles = GetComponentsInChildren<ParticleSystemRenderer>(true);
        shown = new bool[particles.Length];
        Refresh();
    }

    private void Update() => Apply(Time.deltaTime, Active());

    internal void Refresh()
    {
        // Not started yet: Start does this.
        if (drop == null) return;
        foreach (SoftGlow.Source source in sources) SoftGlow.Remove(source);
        sources.Clear();
        // The same choice as the panel's preview: a colour code that does not parse gives the palette.
        Color natural = ParticlePalette.Read(drop, out _);
        Color color = ModSettings.ColorMode.Value == 1 ? ModSettings.ReadColor(ModSettings.SingleColor.Value, natural)
            : ModSettings.ColorMode.Value == 2 ? ModSettings.ReadColor(ModSettings.Categories[ModSettings.CategoryOf(drop)].Color.Value, natural)
            : natural;
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            SoftGlow.Source source = filter != null && filter.sharedMesh != null ? SoftGlow.Add(renderer, filter.sharedMesh, color, drop) : null;
            if (source != null) sources.Add(source);
        }
        Apply(0f, Active());
    }

    private bool Active()
    {
        Player player = Player.m_localPlayer;
        return player != null && ModSettings.Affects(drop) &&
            Vector3.Distance(player.transform.position, transform.position) <= ModSettings.EffectDistance.Value;
    }

    private void Apply(float deltaTime, bool on)
    {
        ModSettings.Category category = ModSettings.Categories[ModSettings.CategoryOf(drop)];
        bool hover = on && ModSettings.Hover.Value && category.Hover.Value;
        bool spin = on && ModSettings.Spin.Value && category.Spin.Value;
        angle = spin ? (angle + Plugin.Rotation.Value * deltaTime) % 360f : 0f;
        // Once off, the parts are put back once and then left to the game.
        if (hover || spin || moved)
        {
            // World up in the drop's own frame, so a tilted drop still rises straight up.
            Vector3 up = Quaternion.Inverse(transform.rotation) * Vector3.up;
            Quaternion turn = Quaternion.AngleAxis(angle, up);
            Vector3 lift = up * (hover ? Plugin.Height.Value : 0f);
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != null)
                {
                    parts[i].localPosition = turn * positions[i] + lift;
                    parts[i].localRotation = turn * rotations[i];
                }
            moved = hover || spin;
        }
        // The renderers are switched off rather than the objects, so ParticlePalette still reads them.
        bool hide = on && !ModSettings.Particles.Value;
        if (hide == hidden) return;
        for (int i = 0; i < particles.Length; i++)
            if (particles[i] != null)
            {
                if (hide) shown[i] = particles[i].enabled;
                particles[i].enabled = !hide && shown[i];
            }
        hidden = hide;
    }

    // Leaves the drop as the game made it.
    private void OnDestroy()
    {
        foreach (SoftGlow.Source source in sources) SoftGlow.Remove(source);
        if (drop != null) Apply(0f, false);
    }
}
