// The start: does Unity's part and no more. It sets the data folders, calls the
// [RuntimeInitializeOnLoadMethod] methods in Unity's order, builds what the entry scene holds (the
// GameObject with GameEntry), and runs frames until Application.Quit or the given number of seconds.
// usage: dotnet run --project host -- [--seconds N] [--data FOLDER]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Program
{
    static int Main(string[] args)
    {
        double seconds = double.PositiveInfinity;
        string data = Path.Combine(Directory.GetCurrentDirectory(), "data");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--seconds") seconds = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
        }
        EngineLoop.ConfigureFolders(data);
        EngineLoop.Install();
        Start(typeof(QFramework.Example.GameEntry).Assembly);
        EngineLoop.RunFor(seconds);
        if (!Application.HasQuit) Application.Quit();
        return 0;
    }

    /// <summary>
    /// Unity's start: the load methods before the scene, the entry scene "SceneEntry", then the ones after it. With
    /// openEntryScene false the first scene is an empty one, as a bootstrap's, and the entry scene opens when
    /// HotUpdateEntry loads it from its bundle; null is returned then.
    /// </summary>
    public static GameObject Start(Assembly game, bool openEntryScene = true)
    {
        var methods = game.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
            .Where(x => x.attribute != null)
            .ToList();
        void Call(RuntimeInitializeLoadType when)
        {
            foreach (var (method, _) in methods.Where(x => x.attribute.loadType == when))
            {
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
        Call(RuntimeInitializeLoadType.SubsystemRegistration);
        Call(RuntimeInitializeLoadType.AfterAssembliesLoaded);
        Call(RuntimeInitializeLoadType.BeforeSplashScreen);
        Call(RuntimeInitializeLoadType.BeforeSceneLoad);
        GameObject entry = null;
        UnityEngine.SceneManagement.SceneManager.SetSceneContent("SceneEntry", () => entry = BuildEntryScene());
        if (openEntryScene) UnityEngine.SceneManagement.SceneManager.OpenFirstScene("SceneEntry");
        Call(RuntimeInitializeLoadType.AfterSceneLoad);
        return entry;
    }

    /// <summary>The entry scene: the pet camera, the window controller, the scene controller with its anchor nodes, then GameEntry.</summary>
    static GameObject BuildEntryScene()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>().orthographic = true;
        new GameObject("UniWindowController").AddComponent<Kirurobo.UniWindowController>(); // the desktop window's controller
        var nodes = new GameObject("SceneController");
        var scene = nodes.AddComponent<QFramework.Example.SceneController>();
        Transform Node(string name)
        {
            var node = new GameObject(name).transform;
            node.SetParent(nodes.transform, false);
            return node;
        }
        scene.NodeOrigin = Node("NodeOrigin");
        scene.PetNode = Node("PetNode");
        scene.PetPos_Init = Node("PetPos_Init");
        scene.PetPos_Init.SetParent(scene.PetNode, false); // the pet model moves with the dragged pet node
        scene.ScreenUIPos = Node("ScreenUIPos");
        scene.UIPos_Init = Node("UIPos_Init");
        var entry = new GameObject("GameEntry");
        entry.AddComponent<QFramework.Example.GameEntry>();
        return entry;
    }
}
