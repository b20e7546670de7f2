/*
 * Drives the admin panel only through host commands: hotkeys open it, controls are clicked, typed
 * into or slid by their drawn text, and checks read the drawn controls, the static settings and
 * the written config file. Panel edits stay in a draft until the apply button, so several tests
 * prove settings are unchanged before applying. `PanelDraftTests` calls the draft directly: `Load`
 * copies the current settings, and `Apply` validates, clamps, cascades and saves them, returning
 * an error message or null.
 */
using System.Linq;
using HoverLoot;
using UnityEngine;
using Xunit;

public class PanelTests : HostTest
{
    /// <summary>
    /// Opens the panel with F6 before clicking the tab, because tab buttons only exist while the
    /// panel is drawn.
    /// </summary>
    void Tab(string name) { Run("key F6"); Click(name); }
    string Shown(string kind, string text) => Find(kind, text)?.text;
    /// <summary>
    /// Draws a single label each GUI pass, so that label's position in `GUI.drawn` shows draw order
    /// against the panel window.
    /// </summary>
    class Overlay : MonoBehaviour { void OnGUI() => GUI.Label(new Rect(0, 0, 10, 10), "overlay", null); }

    [Fact]
    public void HotkeysOpenAndEveryCloserClosesWithCursorRestored()
    {
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // Another script's overlay, though it draws after the panel's script, goes beneath the panel.
        new GameObject("overlay").AddComponent<Overlay>();
        Run("key F6");
        Assert.Equal(new[] { "Label", "Window" }, GUI.drawn.Take(2).Select(c => c.kind));
        // Closes the panel and runs a frame so that the cursor is locked again before the loop
        // starts its own checks.
        Run("key F6", "frames 1");
        // Covers both hotkeys and the two buttons, the window's × and the cancel button; each must
        // close the panel and its menu.
        foreach (string closer in new[] { "key F6", "key Escape", "×", "Отменить" })
        {
            Run("key Alt+H");
            Assert.True(AdminPanel.Open && Cursor.lockState == CursorLockMode.None && Cursor.visible);
            if (closer.StartsWith("key")) Run(closer); else Click(closer);
            Assert.False(AdminPanel.Open);
            Assert.False(Menu.IsVisible());
            // The cursor lock is restored a frame after closing, which is why the check follows
            // "frames 1".
            Run("frames 1");
            Assert.True(Cursor.lockState == CursorLockMode.Locked && !Cursor.visible);
        }
    }

    [Fact]
    public void GameInputIsBlockedWhileOpenAndOneFrameAfter()
    {
        Run("key F6");
        // Camera z is expected to stay at -4 for as long as input is blocked and to reach 1 only
        // once input is free again.
        host.player.transform.position = new Vector3(0, 0, 5);
        Run("frames 1");
        Assert.False(host.player.TakeInput());
        Assert.Contains("ZInput.GetKey(W) False", host.Run("world"));
        Assert.Equal(-4f, host.camera.transform.position.z);
        // Closed in one frame, still blocked in the next, free in the one after.
        Run("key F6", "frames 1");
        Assert.Equal(-4f, host.camera.transform.position.z);
        Run("frames 1");
        Assert.False(AdminPanel.BlockInput);
        Assert.True(host.player.TakeInput());
        Assert.Equal(1f, host.camera.transform.position.z);
    }

    [Fact]
    public void PanelRefusesToOpenOverGameUiOrWithoutPlayer()
    {
        // With the inventory shown, F6 is ignored; once the inventory is hidden, the same key
        // opens the panel.
        Run("inventory on", "key F6");
        Assert.False(AdminPanel.Open);
        Run("inventory off", "key F6");
        Assert.True(AdminPanel.Open);
        // With the panel open and no local player left, after one frame and another F6 the panel
        // must be closed.
        Player.m_localPlayer = null;
        Run("frames 1", "key F6");
        Assert.False(AdminPanel.Open);
    }

    [Fact]
    public void AppearanceTabTogglesSnapsSlidersAndPicksModes()
    {
        Run("key F6");
        Click("Парение");
        // The height slider shows the default 0.675; sliding to 0.61 snaps down to 0.60, shown as
        // "0.60 м" and saved as "Height = 0.6".
        Act("slide", "Slider", "0.675", "0.61");
        Click("При наведении");
        Click("Один цвет");
        Act("type", "TextField", "#E1C24C", "#00FF00");
        Assert.Equal("[ ] Парение", Shown("Toggle", "Парение"));
        Assert.Equal("0.60 м", Shown("Label", " м"));
        // The colour swatch at x 365 already shows the typed colour before anything is applied.
        Assert.Equal("Texture (365,520 30x25) UnityWhite #00FF00FF", GUI.drawn.Last(c => c.kind == "Texture" && c.rect.x == 365).ToString());
        Click("Применить");
        Assert.Contains("Visibility = 2", Config);
        Assert.Contains("ColorMode = 1", Config);
        Assert.Contains("Height = 0.6\n", Config);
    }

    [Fact]
    public void FiltersTabSetsCategoriesAndChainsDistances()
    {
        Tab("Фильтры");
        // Unchecks the first enabled category toggle, which the config check below shows is
        // Weapons.
        Act("click", "Toggle", "[x] ");
        Act("type", "TextField", "#E9BE65", "#123456");
        // The first distance (60 in 5..100) set to 20 becomes the upper bound of the next slider,
        // which still shows 30 until apply clamps it to 20.
        Act("slide", "Slider", "60 in 5..100", "20");
        Assert.NotNull(Find("Slider", "30 in 3..20"));
        // The "48 in 1..150" slider is the glow limit, whose default of 48 is written at start.
        Act("slide", "Slider", "48 in 1..150", "10");
        Click("Применить");
        Assert.Contains("[Category.Weapons]\n## Effects on this category.\nEnabled = false", Config);
        Assert.Contains("Color = #123456", Config);
        Assert.Equal(20f, Plugin.OutlineDistance.Value);
        Assert.Equal(10, ModSettings.GlowLimit.Value);
    }

    [Fact]
    public void ItemsTabSearchesExcludesSelectsAndScrolls()
    {
        Tab("Предметы");
        // The upper-case query still finds the lower-case item name, and only one result row (a
        // button containing "  ·  ") is left.
        Act("type", "TextField", "", "МЕЧ");
        Assert.Single(GUI.drawn, c => c.kind == "Button" && c.text.Contains("  ·  "));
        Act("type", "TextField", "МЕЧ", "sword");
        Click("Железный меч");
        Assert.Equal("Железный меч", GUI.drawn.Single(c => c.rect.y == 385).text);
        // After exclusion the same button reads "Исключён"; clicking it again undoes the
        // exclusion, so the counter returns to 0.
        Click("Исключить");
        Assert.NotNull(Find("Label", "Исключено: 1"));
        Click("Исключён");
        Assert.NotNull(Find("Label", "Исключено: 0"));
        Act("type", "TextField", "sword", "");
        // A wheel of 500 leaves the scroll position at 163, and the row checked next must start
        // above 238 + 344.
        Act("wheel", "ScrollView", "scroll", "500");
        Assert.NotNull(Find("ScrollView", "scroll 163"));
        Assert.True(Find("Button", "TrophyBoar").rect.y < 238 + 344);
    }

    [Fact]
    public void RoadmapTabShowsItsText()
    {
        Tab("План мода");
        Assert.NotNull(Find("Label", "Сохранено для следующих итераций"));
    }

    [Fact]
    public void PreviewFollowsDraftColourHeightAndExclusion()
    {
        Run("hover 4", "key F6");
        Rect halo = GUI.drawn.Single(c => c.kind == "Texture" && c.rect.x > 700 && c.text.StartsWith(" #")).rect;
        // The preview halo's centre follows height: 302 − 0.675 × 25 ≈ 285.13, compared to two
        // decimal places.
        Assert.Equal(302f - 0.675f * 25f, halo.y + halo.height / 2f, 2);
        Assert.Contains("#E02030", Find("Texture", " #E").text);
        Assert.Contains("icons (0.75,0.25 0.25x0.25)", Find("Texture", "icons").text);
        // Switching to category colours changes the preview to the category colour #E68B87 without
        // applying.
        Click("По категориям");
        Assert.Contains("#E68B87", Find("Texture", " #E").text);
        // Excluding the previewed item removes its halo, and the button turns into the one that
        // restores effects.
        Click("Исключить этот предмет");
        Assert.NotNull(Find("Button", "Вернуть эффекты предмету"));
        Assert.Null(Find("Texture", " #E"));
    }

    [Fact]
    public void PresetsLoadIntoDraftOnly()
    {
        Run("key F6");
        // A preset changes only the draft: the toggle shows unchecked while `ModSettings.Hover` is
        // still true.
        Click("Минимум");
        Assert.Equal("[ ] Парение", Shown("Toggle", "Парение"));
        Assert.True(ModSettings.Hover.Value);
        Click("Снаряжение");
        Click("Фильтры");
        // After the second preset, three category toggles are shown unchecked on the filters tab.
        Assert.Equal(3, GUI.drawn.Count(c => c.text == "[ ] "));
    }

    [Fact]
    public void ApplyRejectsBadColoursClampsCascadesAndSurvivesRestart()
    {
        Run("key F6");
        Click("Один цвет");
        // "#12" is not #RRGGBB, so apply shows an error and leaves `ColorMode` at 0.
        Act("type", "TextField", "#E1C24C", "#12");
        Click("Применить");
        Assert.Contains("Общий цвет: нужен формат #RRGGBB.", host.Run("screen"));
        Assert.Equal(0, ModSettings.ColorMode.Value);
        Click("Сбросить изменения");
        Click("Фильтры");
        // Effect 100, outline 60, nearby 50, then effect lowered to 40; on apply both dependent
        // distances are pulled down to 40.
        Act("slide", "Slider", "60 in 5..100", "100");
        Act("slide", "Slider", "30 in 3..100", "60");
        Act("slide", "Slider", "8 in 1..60", "50");
        Act("slide", "Slider", "100 in 5..100", "40");
        Click("Применить");
        Assert.Equal(new[] { 40f, 40f, 40f }, new[] { ModSettings.EffectDistance.Value, Plugin.OutlineDistance.Value, ModSettings.NearDistance.Value });
        // Drop 9 is expected to show no lift once the distances are 40.
        Assert.Equal(0f, host.Lift(9));
        host.Dispose();
        // Restarting on the same folder reads the saved config back, proving the cascaded value
        // was written.
        host = Host.Start(folder);
        Assert.Equal(40f, ModSettings.NearDistance.Value);
    }

    [Fact]
    public void WindowMovesByItsHeaderAndStaysOnScreen()
    {
        // Dragging by the header moves the window to (281.11, 95); a huge drag stops at y 0 and x
        // 462.22, keeping it on screen.
        Run("key F6", "drag 100 30 50 40", "frames 1");
        Assert.Equal("(281.11,95 960x690)", GUI.drawn[0].rect.ToString());
        Run("drag 100 30 5000 -5000", "frames 1");
        Assert.Equal("(462.22,0 960x690)", GUI.drawn[0].rect.ToString());
    }
}

public class PanelDraftTests : HostTest
{
    [Fact]
    public void ApplyChecksEveryColourBeforeSaving()
    {
        PanelDraft draft = PanelDraft.Load();
        draft.enabled = false;
        // One bad category colour makes `Apply` return a message naming that category and save
        // nothing, so `Enabled` stays true despite the draft.
        draft.colors[3] = "#GG0000";
        Assert.Equal("Проверь цвет категории «Материалы».", draft.Apply());
        Assert.True(Plugin.Enabled.Value);
    }

    [Fact]
    public void ApplyClampsAndCascadesDistances()
    {
        PanelDraft draft = PanelDraft.Load();
        (draft.height, draft.speed, draft.radius, draft.strength, draft.limit, draft.visibility) = (5f, -500f, 0f, 2f, 999, 7);
        (draft.distance, draft.range, draft.nearby) = (2f, 60f, 0f);
        Assert.Null(draft.Apply());
        // Each value is clamped: height 5 → 2, speed −500 → −180, radius 0 → 1, strength 2 → 1,
        // limit 999 → 200, visibility 7 → 2.
        Assert.Equal((2f, -180f, 1f, 1f, 200, 2), (Plugin.Height.Value, Plugin.Rotation.Value, Plugin.GlowRadius.Value, Plugin.GlowStrength.Value, ModSettings.GlowLimit.Value, ModSettings.Visibility.Value));
        // Distance 2 is raised to its minimum 5, range 60 is capped at that 5, and nearby 0 is
        // raised to 1.
        Assert.Equal((5f, 5f, 1f), (ModSettings.EffectDistance.Value, Plugin.OutlineDistance.Value, ModSettings.NearDistance.Value));
    }

    [Fact]
    public void ExclusionListLoadsTrimmedWithoutCaseDuplicatesAndSavesSorted()
    {
        // Loading trims entries, drops empty ones and ignores "wood" as a case duplicate of
        // "Wood", leaving Wood, Stone and b.
        ModSettings.Excluded.Value = " Wood ; ;wood;Stone;b";
        PanelDraft draft = PanelDraft.Load();
        Assert.Equal(3, draft.excluded.Count);
        draft.excluded.Add("Axe");
        draft.Apply();
        // Saving sorts without regard to case, so "b" falls between "Axe" and "Stone".
        Assert.Equal("Axe;b;Stone;Wood", ModSettings.Excluded.Value);
    }
}
