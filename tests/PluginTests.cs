/*
 * Checks what the running plug-in does to the simulated world: the base config written at start,
 * drops lifted and spun, particles hidden, the glow command buffer and its masks, colour modes,
 * the hide key, settings applied from a draft and full teardown. Drops are addressed by index in
 * `host.drops`, and most checks run frames first. `ParticlePaletteTests` covers how a drop's
 * colour is read from its particle systems and its fallback.
 */
using System.Linq;
using HarmonyLib;
using HoverLoot;
using UnityEngine;
using Xunit;

public class PluginTests : HostTest
{
    [Fact]
    public void LoaderStartWritesBasePresetHooksPanelAndCamera()
    {
        // These values come from the base preset written into the fresh folder at first start.
        Assert.Contains("Height = 0.675", Config);
        Assert.Contains("SingleColor = #E1C24C", Config);
        Assert.Contains("Limit = 48", Config);
        Assert.Contains("input hooks ready", log.ToString());
        Assert.NotNull(host.manager.GetComponent<AdminPanel>());
        Assert.NotNull(host.camera.GetComponent<SoftGlowCamera>());
    }

    [Fact]
    public void DropsInRangeHoverAndSpinOthersStayAsTheGameLeftThem()
    {
        ModSettings.Excluded.Value = "raspberry";
        ModSettings.Categories[5].Enabled.Value = false;
        ModSettings.Refresh();
        float turn = host.Turn(0);
        Run("frames 60");
        Assert.Equal(0.675f, host.Lift(0), 3);
        // 60 frames turn a drop 45°; with rotation −90 the same frames add 270 mod 360, which is
        // the same as −90.
        Assert.Equal((turn + 45f) % 360f, host.Turn(0), 1);
        Assert.Equal("hidden", host.Particles(1));
        foreach (int still in new[] { 4, 5, 10 })
            Assert.True(host.Lift(still) == 0 && host.Turn(still) == 0 && host.Particles(still) != "hidden");
        Plugin.Rotation.Value = -90f;
        ModSettings.Particles.Value = true;
        ModSettings.Refresh();
        turn = host.Turn(0);
        Run("frames 60");
        Assert.Equal((turn + 270f) % 360f, host.Turn(0), 1);
        Assert.Equal("shown", host.Particles(1));
        Run("spawn Wood 1 1", "frames 2");
        // A drop spawned after start is lifted too, two frames later, as index 11.
        Assert.Equal(0.675f, host.Lift(11), 3);
    }

    [Fact]
    public void GlowBufferFollowsVisibilityRangeAndLimit()
    {
        var commands = host.Commands();
        // The buffer is framed by mask clears at index 1 and second from last; each of the 9 drawn
        // drops adds one silhouette and 24 halo passes, 216 in all.
        Assert.Equal("HoverLoot_ClearMask", commands[1].material.name);
        Assert.Equal(9, commands.Count(c => c.material?.name == "HoverLoot_Silhouette"));
        Assert.Equal(9 * 24, commands.Count(c => c.material?.name == "HoverLoot_SoftHalo"));
        Assert.Equal("HoverLoot_ClearMask", commands[commands.Count - 2].material.name);
        Assert.Equal(24, host.Halo(4).Count);
        Assert.Empty(host.Halo(9));
        int Drawn() => Enumerable.Range(0, host.drops.Count).Count(i => host.Halo(i).Count > 0);
        // Visibility 1 leaves 3 drops glowing; visibility 2 leaves only the hovered drop.
        ModSettings.Visibility.Value = 1;
        Run("frames 1");
        Assert.Equal(3, Drawn());
        ModSettings.Visibility.Value = 2;
        Run("hover 3");
        Assert.Equal(24, host.Halo(3).Count);
        Assert.Equal(1, Drawn());
        ModSettings.Visibility.Value = 0;
        Plugin.OutlineDistance.Value = 15f;
        Run("frames 1");
        Assert.Equal(3, Drawn());
        // With a limit of 2, drops 0 and 1 are the two that keep their halos.
        ModSettings.GlowLimit.Value = 2;
        Run("frames 1");
        Assert.True(host.Halo(0).Count > 0 && host.Halo(1).Count > 0 && Drawn() == 2);
        // Behind the camera: no silhouette at all.
        Run("spawn Stone 0 -10", "frames 1");
        Assert.Empty(host.Halo(11));
    }

    [Fact]
    public void CutoutTextureGetsBinaryAlphaMask()
    {
        var thistle = SoftGlow.Sources.First(s => s.owner == host.drops[2]);
        var mask = (Texture2D)thistle.masks[0];
        Assert.Equal("HoverLoot_AlphaMask", mask.name);
        var pixels = mask.GetPixels32();
        // Every mask pixel is white with alpha exactly 0 or 255, and at least one is transparent.
        Assert.All(pixels, p => Assert.True(p.r == 255 && (p.a == 0 || p.a == 255)));
        Assert.Contains(pixels, p => p.a == 0);
        // A drop needing no cutout shares the engine's white texture instead of a mask of its own.
        Assert.Same(Texture2D.whiteTexture, SoftGlow.Sources.First(s => s.owner == host.drops[0]).masks[0]);
    }

    [Fact]
    public void ColourModesGivePaletteSingleAndCategoryColours()
    {
        Assert.Equal("#E02030", Rgb(4));
        ModSettings.ColorMode.Value = 1;
        ModSettings.SingleColor.Value = "#112233";
        ModSettings.Refresh();
        Run("frames 1");
        Assert.Equal("#112233", Rgb(4));
        ModSettings.ColorMode.Value = 2;
        // An invalid category colour still yields #E68B87 for drop 4 in category mode.
        ModSettings.Categories[0].Color.Value = "bad";
        ModSettings.Refresh();
        Run("frames 1");
        Assert.Equal("#E68B87", Rgb(4));
        // In category mode drop 1 gets the same colour as its particle palette.
        Assert.Equal(Host.Rgb(ParticlePalette.Read(host.drops[1], out _)), Rgb(1));
    }

    [Theory]
    [InlineData("F7")]
    [InlineData("Alt+J")]
    public void HideKeyHidesEveryEffectUntilPressedAgain(string key)
    {
        Run("key " + key);
        // While hidden there is no lift, particles are shown again and no commands are recorded; a
        // second press brings all three back.
        Assert.True(host.Lift(0) == 0 && host.Particles(1) == "shown" && host.Commands().Count == 0);
        Run("key " + key);
        Assert.True(host.Lift(0) > 0 && host.Particles(1) == "hidden" && host.Halo(0).Count == 24);
    }

    [Fact]
    public void AppliedSettingReachesTheWorldAtOnce()
    {
        PanelDraft draft = PanelDraft.Load();
        draft.height = 1.5f;
        draft.excluded.Add("Stone");
        Assert.Null(draft.Apply());
        // No frames run after `Apply`: drop 0 loses its lift at once when Stone is excluded, and
        // drop 1 takes the new height.
        Assert.Equal(0f, host.Lift(0));
        Assert.Equal(1.5f, host.Lift(1), 3);
    }

    [Fact]
    public void DestroyingThePluginRemovesPatchesAndGlow()
    {
        host.Dispose();
        // After the host is disposed, neither patch remains, no glow sources or camera component
        // are left, and drop 0 is back at zero lift.
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TakeInput"))?.Prefixes.FirstOrDefault());
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemDrop), "Awake"))?.Postfixes.FirstOrDefault());
        Assert.Empty(SoftGlow.Sources);
        Assert.Null(host.camera.GetComponent<SoftGlowCamera>());
        Assert.Equal(0f, host.Lift(0));
    }
}

public class ParticlePaletteTests : HostTest
{
    ItemDrop Prefab(string id) => host.prefabs[id].GetComponent<ItemDrop>();

    [Fact]
    public void LootNamedSystemsWinOverBrighterOthers()
    {
        // A system named like loot highlighting wins even when another system is brighter; the
        // shield's green is above 0.4.
        Color shield = ParticlePalette.Read(Prefab("ShieldWood"), out string source);
        Assert.StartsWith("pickup_highlight", source);
        Assert.True(shield.g > 0.4f);
        ParticlePalette.Read(Prefab("TrophyBoar"), out source);
        Assert.StartsWith("Embers", source);
    }

    [Fact]
    public void SamePrefabGivesSameColourAndBrightestChannelIsCapped()
    {
        Color prefab = ParticlePalette.Read(Prefab("SwordIron"), out _);
        // A prefab, an existing drop and a newly spawned drop of the same item all give the same
        // colour.
        Assert.Equal(prefab, ParticlePalette.Read(host.drops[1], out _));
        Assert.Equal(prefab, ParticlePalette.Read(host.Spawn("SwordIron", 0, 1), out _));
        // The brightest channel is capped at 0.88, as the shield's red shows.
        Assert.Equal(0.88f, ParticlePalette.Read(Prefab("ShieldWood"), out _).r, 4);
    }

    [Fact]
    public void NoUsableParticlesGiveTheFallback()
    {
        Color stone = ParticlePalette.Read(Prefab("Stone"), out string source);
        Assert.StartsWith("fallback", source);
        // Without usable particles the fallback colour is used, its brightest channel also at
        // 0.88.
        Assert.Equal(new Color(0.88f, 0.76f, 0.30f), stone);
    }
}
