// Plays the part of the game and of MelonLoader: finds the mod through its assembly's MelonInfo,
// starts it and drives it frame by frame from commands read on standard input.
using System.Globalization;
using System.Reflection;
using System.Text;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WeihnachtsHauptmenue.Example;

/// <summary>
/// Owns the one mod instance of a run: the constructor creates and initializes it, Wait, MoveVolume
/// and ClickMute drive it like frames and input, and Dispose deinitializes it.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// Length of one frame in seconds at 60 frames per second; Wait advances the clock by exactly
    /// this step.
    /// </summary>
    public const float Frame = 1f / 60;
    private readonly MelonMod mod;
    /// <summary>
    /// Cleared by the first Dispose, so the mod is unhooked and deinitialized at most once, even
    /// when Dispose runs again at the end of a using block.
    /// </summary>
    private bool running = true;

    public Game()
    {
        // A new game starts with no objects left from an earlier one, at time 0.
        foreach (GameObject left in SceneManager.GetActiveScene().GetRootGameObjects())
            UnityEngine.Object.Destroy(left);
        Time.unscaledTime = 0;
        // The mod type comes from the assembly-level MelonInfo of the assembly loaded by this
        // name; an assembly without it stops the constructor with an exception before any mod
        // exists.
        Assembly melon = Assembly.Load("WeihnachtsHauptmenue");
        MelonInfoAttribute info = melon.GetCustomAttribute<MelonInfoAttribute>() ??
                                  throw new InvalidOperationException("Die Mod hat kein MelonInfo.");
        // Activator needs a public parameterless constructor on that type.
        mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
        // Hooked only after initialization, so every later unload, such as leaving the menu scene,
        // reaches the mod until Dispose unhooks it.
        SceneManager.sceneUnloaded += Unloaded;
    }

    // The stand-in has no build settings, so no scene has a build index.
    private void Unloaded(Scene scene) => mod.OnSceneWasUnloaded(-1, scene.name);

    public void LoadScene(string name) => SceneManager.LoadScene(name);

    public void Wait(float seconds)
    {
        // The frame count is the duration rounded to whole frames: 0.5 s gives 30 updates, 0.3 s
        // gives 18, Game.Frame gives 1, and anything under half a frame or negative gives none.
        for (int frame = 0; frame < Math.Round(seconds / Frame); ++frame)
        {
            // The clock moves before OnUpdate, so a web request sent during one update sees
            // unscaledTime past its send time in the next and reads as finished there.
            Time.unscaledDeltaTime = Frame;
            Time.unscaledTime += Frame;
            mod.OnUpdate();
        }
    }

    // Moves the slider as a drag would; false when there is none.
    public bool MoveVolume(float value)
    {
        // GameObject.Find only returns active objects, so a hidden slider counts as missing too.
        if (GameObject.Find("Lautstärke")?.GetComponent<Slider>() is not { } slider) return false;
        slider.value = value;
        return true;
    }

    /// <summary>
    /// Flips the toggle as a click would; false when no active object named Stummschaltung carries
    /// a Toggle.
    /// </summary>
    public bool ClickMute()
    {
        if (GameObject.Find("Stummschaltung")?.GetComponent<Toggle>() is not { } toggle) return false;
        toggle.isOn = !toggle.isOn;
        return true;
    }

    /// <summary>
    /// Prints the active scene's roots and everything below them, parents before children, indented
    /// two spaces per level.
    /// </summary>
    public void Show(TextWriter output)
    {
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            Show(output, root.transform, 0);
    }

    private static void Show(TextWriter output, Transform node, int depth)
    {
        GameObject shown = node.gameObject;
        var line = new StringBuilder(new string(' ', depth * 2)).Append(shown.name);
        if (!shown.activeSelf) line.Append(" (inaktiv)");
        if (shown.GetComponent<TMP_Text>() is { } text) line.Append($" \"{text.text}\"");
        // Two decimals, so a slider at 0.32 adds " Wert=0.32" to its line.
        if (shown.GetComponent<Slider>() is { } slider) line.Append($" Wert={slider.value:0.00}");
        if (shown.GetComponent<Toggle>() is { } toggle) line.Append($" an={toggle.isOn}");
        // With no clip the name and length print empty; the length is in seconds with one decimal.
        if (shown.GetComponent<AudioSource>() is { } audio)
            line.Append($" {audio.clip?.name} | {audio.clip?.length:F1} s | Lautstärke={audio.volume:0.00}" +
                        $" | stumm={audio.mute} | spielt={audio.isPlaying} | Loop={audio.loop}");
        output.WriteLine(line);
        for (int child = 0; child < node.childCount; ++child)
            Show(output, node.GetChild(child), depth + 1);
    }

    /// <summary>
    /// Skipped when already disposed; otherwise the scene hook goes first, so no unload after this
    /// point reaches the mod.
    /// </summary>
    public void Dispose()
    {
        if (!running) return;
        running = false;
        SceneManager.sceneUnloaded -= Unloaded;
        mod.OnDeinitializeMelon();
    }
}

public static class Program
{
    /// <summary>
    /// Reads one command per line until standard input ends or quit comes; the using disposes the
    /// game on both paths.
    /// </summary>
    public static void Main()
    {
        using var game = new Game();
        while (Console.ReadLine() is { } line)
        {
            // At most two parts, so "scene Main Menu" keeps "Main Menu" as one name; a blank line
            // gives an empty array, which falls to case null.
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            float number = 0;
            // Parsing is culture invariant and only finite values count, so "0.5" is a number
            // while "0,5", "NaN" and "Infinity" are not.
            bool numeric = words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                                                              out number) && float.IsFinite(number);
            // Cases are tried top to bottom, and the when clauses of mute and volume already click
            // or move, so each unguarded case below them only catches the success.
            switch (words.FirstOrDefault())
            {
                case null: break;
                case "quit": return;
                case "show": game.Show(Console.Out); break;
                case "mute" when !game.ClickMute(): Console.WriteLine("Kein Schalter Stummschaltung."); break;
                case "mute": break;
                // Checked before any case reads words[1], which a command with no value lacks.
                case "scene" or "wait" or "volume" when words.Length < 2: Console.WriteLine($"{words[0]}: Wert fehlt."); break;
                case "scene": game.LoadScene(words[1]); break;
                // Reached only when a value exists, since the case above took every command
                // without one.
                case "wait" or "volume" when !numeric: Console.WriteLine($"Keine Zahl: {words[1]}"); break;
                case "wait": game.Wait(number); break;
                case "volume" when !game.MoveVolume(number): Console.WriteLine("Kein Regler Lautstärke."); break;
                case "volume": break;
                default: Console.WriteLine($"Unbekannter Befehl: {line}"); break;
            }
        }
    }
}
