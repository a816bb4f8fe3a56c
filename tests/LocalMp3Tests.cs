/*
 * Checks a weihnachtsmusik.mp3 under UserData/WeihnachtsMusik: a decodable file replaces the menu
 * music one frame after the menu is built and plays looped, and an undecodable one gives a warning
 * and leaves the Winterlichter clip.
 */
using WeihnachtsHauptmenue.Example;
using Xunit;

namespace WeihnachtsHauptmenue.Tests;

public sealed class LocalMp3Tests : GameFolder
{
    private void WriteMp3(byte[] content)
    {
        Directory.CreateDirectory(UserData("WeihnachtsMusik"));
        File.WriteAllBytes(UserData("WeihnachtsMusik/weihnachtsmusik.mp3"), content);
    }

    // Ten silent MPEG-1 Layer III frames, mono at 44.1 kHz: 11520 samples.
    private static byte[] SilentMp3() =>
        Enumerable.Repeat(new byte[] { 0xFF, 0xFB, 0x90, 0xC4 }.Concat(new byte[413]), 10).SelectMany(b => b).ToArray();

    [Fact]
    public void LocalMp3PlaysLoopedAFrameLater()
    {
        WriteMp3(SilentMp3());
        using Game game = EnterMenu();
        // The request sent while the menu was built reports nothing until the clock has moved past
        // its send time, so one more frame is needed.
        Assert.DoesNotContain("Menümusik:", Log.ToString());
        game.Wait(Game.Frame);
        Assert.Equal(("weihnachtsmusik.mp3", 11520, 44100), (Music.clip!.name, Music.clip.samples, Music.clip.frequency));
        Assert.True(Music.isPlaying && Music.loop);
        // The length prints as 0.3 s: 11520 samples at 44100 Hz are about 0.26 s, rounded to one
        // decimal.
        Assert.Contains("Menümusik: weihnachtsmusik.mp3 | 0.3 s | aktiv=True | Loop=True", Log.ToString());
    }

    [Fact]
    public void UnreadableMp3FallsBackToTheLoop()
    {
        WriteMp3("kein MP3"u8.ToArray());
        using Game game = EnterMenu();
        game.Wait(Game.Frame);
        Assert.Contains("[Warning] Lokale MP3: ", Log.ToString());
        Assert.Equal("Winterlichter", Music.clip!.name);
    }
}
