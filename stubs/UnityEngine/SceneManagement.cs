// Stand-in for UnityEngine.SceneManagement: named scenes, an active scene, LoadScene raising sceneLoaded, and the
// DontDestroyOnLoad scene. Loading a scene (Single) destroys the root objects of the scene it replaces.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single = 0, Additive = 1 }

public struct Scene : IEquatable<Scene>
{
    internal Scene(int handle, string name)
    {
        this.handle = handle;
        this.name = name;
    }

    public int handle { get; }
    public string name { get; }

    public Il2CppReferenceArray<GameObject> GetRootGameObjects()
    {
        int h = handle;
        return new(Object.Snapshot().OfType<GameObject>().Where(g => g.SceneHandle == h && g.transform.parent == null).ToArray());
    }

    public bool Equals(Scene other) => handle == other.handle;
    public override bool Equals(object obj) => obj is Scene s && Equals(s);
    public override int GetHashCode() => handle;
}

public static class SceneManager
{
    private static readonly List<Scene> Loaded = new();
    private static int _nextHandle;
    private static Scene _active;
    private static Scene _dontDestroy;

    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

    static SceneManager() => Reset();

    internal static void Reset()
    {
        Loaded.Clear();
        _nextHandle = 0;
        _dontDestroy = new Scene(++_nextHandle, "DontDestroyOnLoad");
        _active = new Scene(++_nextHandle, "SampleScene");
        Loaded.Add(_active);
    }

    internal static Scene DontDestroyOnLoadScene => _dontDestroy;
    internal static Scene SceneByHandle(int handle) =>
        handle == _dontDestroy.handle ? _dontDestroy : Loaded.FirstOrDefault(s => s.handle == handle);

    public static Scene GetActiveScene() => _active;

    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

    public static void LoadScene(string sceneName, LoadSceneMode mode)
    {
        // The new scene starts empty, is swapped in and raises sceneLoaded inside this call,
        // whereas Unity finishes a LoadScene on the next frame.
        var scene = new Scene(++_nextHandle, sceneName);
        if (mode == LoadSceneMode.Single)
        {
            foreach (Scene old in Loaded.ToList()) Unload(old);
            _active = scene;
        }
        Loaded.Add(scene);
        sceneLoaded?.Invoke(scene, mode);
    }

    private static void Unload(Scene scene)
    {
        foreach (GameObject root in Object.Snapshot().OfType<GameObject>().Where(g => g.SceneHandle == scene.handle && g.transform.parent == null))
        {
            Object.DestroyNow(root);
        }
        Loaded.Remove(scene);
    }
}
