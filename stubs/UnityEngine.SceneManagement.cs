// Stand-in for Unity's SceneManager: one scene is active at a time, and loading another unloads it.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement;

public readonly record struct Scene(string name)
{
    public GameObject[] GetRootGameObjects() =>
        GameObject.Live.Where(o => o.transform.parent == null).ToArray();
}

public static class SceneManager
{
    private static Scene active = new("");

    public static event Action<Scene>? sceneUnloaded;

    public static Scene GetActiveScene() => active;

    public static void LoadScene(string sceneName)
    {
        if (active.name != "") sceneUnloaded?.Invoke(active);
        active = new(sceneName);
    }
}
