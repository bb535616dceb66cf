// Stand-in for UnityEngine.SceneManagement. The scenes themselves are the game stand-in's
// (GameScenes.Build); loading one happens at once.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

public struct Scene
{
    public string name { get; internal set; }
}

public static class SceneManager
{
    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    /// <summary>Destroys the root objects not kept with DontDestroyOnLoad, builds the scene and raises sceneLoaded.</summary>
    public static void LoadScene(string sceneName)
    {
        foreach (var go in GameObject.All.Where(g => g.transform.parent == null && !g.keep).ToArray())
            Object.Destroy(go);
        GameScenes.Build(sceneName);
        sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
