/*
 * Runs the menu with no preferences file and checks what the mod builds: default control values,
 * the overlay canvas with its decoration counts and texts, animation and controls after half a
 * second, the synthesized loop's samples, and that leaving and returning to the menu tears
 * everything down and builds it afresh.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using WeihnachtsHauptmenue.Example;
using Xunit;

namespace WeihnachtsHauptmenue.Tests;

public sealed class MenuTests : GameFolder
{
    [Fact]
    public void DefaultsApplyWithoutSavedPreferences()
    {
        using Game game = EnterMenu();
        Assert.Equal(0.32f, GameObject.Find("Lautstärke")!.GetComponent<Slider>()!.value);
        Assert.False(GameObject.Find("Stummschaltung")!.GetComponent<Toggle>()!.isOn);
        Assert.Equal((0.32f, false), (Music.volume, Music.mute));
        // UseLocalMp3 is on, so the missing file is looked for and missed.
        Assert.Contains("[WeihnachtsHauptmenue] [Warning] UserData/WeihnachtsMusik/weihnachtsmusik.mp3 fehlt.", Log.ToString());
    }

    [Fact]
    public void OverlayIsBuiltTheFrameAfterTheMenuLoads()
    {
        using var game = new Game();
        game.LoadScene(Menu);
        // Right after loading the scene no frame has run, so the overlay is not there yet.
        Assert.Null(GameObject.Find("WeihnachtsHauptmenue.Canvas"));
        game.Wait(Game.Frame);
        GameObject canvas = GameObject.Find("WeihnachtsHauptmenue.Canvas")!;
        Assert.Equal(28000, canvas.GetComponent<Canvas>()!.sortingOrder);
        Assert.Equal(new Vector2(1920, 1080), canvas.GetComponent<CanvasScaler>()!.referenceResolution);
        var names = Live().GroupBy(o => o.name).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal((95, 108, 28, 2, 3), (names["Schneeflocke"], names["Tannenzweig"], names["Baumlicht"],
                                          names["Goldstern"], names["Goldkante"]));
        // Texts come in tree order, and "32 %" is the 0.32 default volume as a percentage.
        Assert.Equal(new[] { "Frohe Weihnachten", "Weihnachtsmusik", "32 %", "Stumm" }, Texts());
        Assert.Contains("Weihnachtsmenü aktiv (Main_Menu_Scene).", Log.ToString());
    }

    [Fact]
    public void AnimationMovesFlakesAndLightsAndFollowsTheControls()
    {
        using Game game = EnterMenu();
        RectTransform flake = GameObject.Find("Schneeflocke")!.GetComponent<RectTransform>()!;
        Image light = GameObject.Find("Baumlicht")!.GetComponent<Image>()!;
        (Vector2 anchor, Color color) = (flake.anchorMin, light.color);
        game.MoveVolume(0.5f);
        game.ClickMute();
        // Half a second is 30 frames, enough for flakes and lights to change after the two inputs.
        game.Wait(0.5f);
        Assert.NotEqual(anchor, flake.anchorMin);
        Assert.NotEqual(color.a, light.color.a);
        // With mute on, the toggle's label reads "Ton an" and the volume label shows 50 %.
        Assert.Equal(new[] { "Frohe Weihnachten", "Weihnachtsmusik", "50 %", "Ton an" }, Texts());
    }

    [Fact]
    public void SynthesizedLoopPlaysWithoutLocalMp3()
    {
        using Game game = EnterMenu();
        Assert.Contains("Menümusik: Winterlichter | 20.8 s | aktiv=True | Loop=True", Log.ToString());
        AudioClip clip = Music.clip!;
        // 499200 mono samples at 24000 Hz last 20.8 s, the length in the log line above.
        Assert.Equal((499200, 1, 24000), (clip.samples, clip.channels, clip.frequency));
        Assert.True(Music.isPlaying && Music.loop);
        // A buffer of exactly the clip's sample count from offset 0 fits, so GetData copies the
        // whole mono clip.
        var samples = new Il2CppStructArray<float>(new float[clip.samples]);
        Assert.True(clip.GetData(samples, 0));
        float peak = Enumerable.Range(0, samples.Length).Max(i => Math.Abs(samples[i]));
        Assert.InRange(peak, 0.2f, 1f);
        // The first note starts from silence, so what sounds at 0 is the last notes' tails wrapped round.
        Assert.NotEqual(0f, samples[0]);
    }

    [Fact]
    public void LeavingTheMenuEndsEverythingAndComingBackBuildsItAnew()
    {
        using Game game = EnterMenu();
        GameObject canvas = GameObject.Find("WeihnachtsHauptmenue.Canvas")!;
        AudioSource music = Music;
        game.LoadScene("Titel");
        Assert.False(canvas.activeSelf);
        Assert.False(music.isPlaying);
        // After loading another scene, no object is left in the active scene, the mod's own
        // included.
        Assert.Empty(Live());
        Assert.Contains("Weihnachtsmenü und Menümusik beendet.", Log.ToString());
        game.LoadScene(Menu);
        game.Wait(Game.Frame);
        Assert.NotSame(music, Music);
        Assert.True(Music.isPlaying);
        Assert.NotNull(GameObject.Find("WeihnachtsHauptmenue.Canvas"));
        // Disposing here logs the second ending; the using then calls Dispose again, which does
        // nothing as running is already false.
        game.Dispose();
        Assert.Empty(Live());
        // Splitting on the message gives one more part than occurrences, so 2 means it was logged
        // twice: on leaving the menu and on Dispose.
        Assert.Equal(2, Log.ToString().Split("Weihnachtsmenü und Menümusik beendet.").Length - 1);
    }
}
