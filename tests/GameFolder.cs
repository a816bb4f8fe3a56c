/*
 * Gives every test object a fresh temporary folder as working directory and collects console
 * output in Log; Dispose puts the console back, steps out of the folder and deletes it with its
 * contents. The helpers start a game on the menu scene and walk the active scene's tree, each root
 * followed by its subtree, to reach objects and their texts.
 */
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using WeihnachtsHauptmenue.Example;
using Xunit;

// The stand-ins keep static state, the working directory among it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeihnachtsHauptmenue.Tests;

// Each test runs the mod in an empty game folder of its own and reads what it logs.
public abstract class GameFolder : IDisposable
{
    protected const string Menu = "Main_Menu_Scene";
    protected readonly string Folder = Directory.CreateTempSubdirectory("spiel").FullName;
    protected readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;

    protected GameFolder()
    {
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(Log);
    }

    protected string UserData(string file) => Path.Combine(Folder, "UserData", file);

    protected static Game EnterMenu()
    {
        var game = new Game();
        game.LoadScene(Menu);
        // One frame is needed, as the overlay appears only in the frame after the menu loads.
        game.Wait(Game.Frame);
        return game;
    }

    protected static AudioSource Music => GameObject.Find("WeihnachtsHauptmenue.Audio")!.GetComponent<AudioSource>()!;

    protected static IEnumerable<GameObject> Live() =>
        SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(root => Below(root.transform));

    protected static string[] Texts() =>
        Live().Select(o => o.GetComponent<TMP_Text>()?.text).OfType<string>().ToArray();

    private static IEnumerable<GameObject> Below(Transform node) =>
        Enumerable.Range(0, node.childCount).SelectMany(i => Below(node.GetChild(i))).Prepend(node.gameObject);

    public void Dispose()
    {
        Console.SetOut(console);
        // Leaves the folder first, since a directory in use as the working directory may fail to
        // delete.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(Folder, true);
    }
}
