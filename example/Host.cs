// The host's part, done by Unity in the game: sets the app's paths and platform, puts UpdateWorker in the
// scene and runs frames until Application.Quit(). Standard input, one line a frame: a KeyCode name holds
// that key; any other line clicks the active Button of that object name, else the GUILayout button of that label.
// Run from the project's root: dotnet run --project example -- SANDBOX [PLATFORM]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    static void Main(string[] args)
    {
        RuntimePlatform platform = args.Length > 1 ? Enum.Parse<RuntimePlatform>(args[1]) : RuntimePlatform.Android;
        Launch("StreamingAssets", args[0], platform);

        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Enqueue(line.Trim());
            }
        }) { IsBackground = true }.Start();

        while (EngineLoop.Step())
        {
            if (lines.TryDequeue(out string line))
            {
                Enter(line);
            }
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Starts the app whose package holds the folder streamingAssets, with its sandbox at persistentDataPath.
    /// </summary>
    public static void Launch(string streamingAssets, string persistentDataPath, RuntimePlatform platform)
    {
        EngineLoop.Reset();
        streamingAssets = Path.GetFullPath(streamingAssets);
        Application.platform = platform;
        Application.persistentDataPath = Path.GetFullPath(persistentDataPath).TrimEnd('/');
        Directory.CreateDirectory(Application.persistentDataPath);
        if (platform == RuntimePlatform.Android)
        {
            Application.dataPath = Application.persistentDataPath + ".apk";
            File.Delete(Application.dataPath);
            using (ZipArchive apk = ZipFile.Open(Application.dataPath, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(streamingAssets, "*", SearchOption.AllDirectories))
                {
                    apk.CreateEntryFromFile(file, "assets/" + Path.GetRelativePath(streamingAssets, file).Replace('\\', '/'));
                }
            }
        }
        else
        {
            Application.dataPath = Path.GetDirectoryName(streamingAssets);
        }
        new GameObject("UpdateWorker").AddComponent<UpdateWorker>();
    }

    /// <summary>
    /// One line of input: holds a key, or clicks a button.
    /// </summary>
    public static void Enter(string line)
    {
        Button button = GameObject.Find(line)?.GetComponent<Button>();
        if (Enum.IsDefined(typeof(KeyCode), line))
        {
            Input.Hold(Enum.Parse<KeyCode>(line));
        }
        else if (button != null)
        {
            button.onClick.Invoke();
        }
        else
        {
            GUILayout.Click(line);
        }
    }
}
