/*
 * Checks how the volume and mute settings reach the music and the preferences file: within a frame
 * for the music, one delayed write after changes stop, an immediate write when leaving the menu,
 * and reading them back on the next start.
 */
using WeihnachtsHauptmenue.Example;
using Xunit;

namespace WeihnachtsHauptmenue.Tests;

public sealed class SettingsTests : GameFolder
{
    private string Saved => File.ReadAllText(UserData("MelonPreferences.cfg"));

    [Fact]
    public void SliderReachesTheMusicInTheSameFrame()
    {
        using Game game = EnterMenu();
        game.MoveVolume(0.6f);
        game.Wait(Game.Frame);
        Assert.Equal(0.6f, Music.volume);
    }

    [Fact]
    public void FileIsWrittenOnce055SecondsAfterTheLastChange()
    {
        using Game game = EnterMenu();
        game.MoveVolume(0.5f);
        game.Wait(0.3f);
        game.ClickMute();
        // Mute was clicked 0.3 s after the volume change; 0.5 s later the 0.55 s wait since that
        // last change is not over, so no file exists.
        game.Wait(0.5f);
        Assert.False(File.Exists(UserData("MelonPreferences.cfg")));
        // At 0.6 s after the last change the write has happened, with both changes in one file.
        game.Wait(0.1f);
        Assert.Contains("Volume = 0.5\nMuted = true\nUseLocalMp3 = true", Saved);
        File.Delete(UserData("MelonPreferences.cfg"));
        // Without a new change, no second write follows.
        game.Wait(1);
        Assert.False(File.Exists(UserData("MelonPreferences.cfg")));
    }

    [Fact]
    public void LeavingTheMenuWritesAPendingChangeAtOnce()
    {
        using Game game = EnterMenu();
        game.MoveVolume(0.25f);
        game.Wait(Game.Frame);
        // Leaving the menu before 0.55 s have passed still writes the pending volume.
        game.LoadScene("Titel");
        Assert.Contains("Volume = 0.25", Saved);
    }

    [Fact]
    public void NextStartReadsTheSavedValuesBack()
    {
        using (Game first = EnterMenu())
        {
            first.MoveVolume(0.75f);
            first.ClickMute();
            // One second passes the save delay, and the using block ends the first game before the
            // second starts.
            first.Wait(1);
        }
        using Game game = EnterMenu();
        Assert.Equal((0.75f, true), (Music.volume, Music.mute));
        Assert.Equal(new[] { "Frohe Weihnachten", "Weihnachtsmusik", "75 %", "Ton an" }, Texts());
    }

    [Fact]
    public void UseLocalMp3OffPlaysTheLoopWithoutLookingForTheFile()
    {
        Directory.CreateDirectory(UserData("WeihnachtsMusik"));
        File.WriteAllText(UserData("WeihnachtsMusik/weihnachtsmusik.mp3"), "kein MP3");
        // The table name must match the mod's category for UseLocalMp3 to be read from it.
        File.WriteAllText(UserData("MelonPreferences.cfg"), "[WeihnachtsHauptmenue]\nUseLocalMp3 = false\n");
        using Game game = EnterMenu();
        Assert.Equal("Winterlichter", Music.clip!.name);
        Assert.DoesNotContain("[Warning]", Log.ToString());
    }
}
