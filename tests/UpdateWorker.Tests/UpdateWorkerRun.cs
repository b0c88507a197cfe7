using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// An app package, a sandbox and an update server folder in a temporary folder, started through the example host.
/// </summary>
public class UpdateWorkerRun : IDisposable
{
    protected readonly string m_dir = Directory.CreateTempSubdirectory("UpdateWorkerTests").FullName;
    private readonly StringWriter m_output = new StringWriter();
    private readonly TextWriter m_console = Console.Out;

    protected string App => Path.Combine(m_dir, "StreamingAssets");
    protected string Sd => Path.Combine(m_dir, "sd");
    protected string Server => Path.Combine(m_dir, "server");
    protected string Output => m_output.ToString();

    public UpdateWorkerRun()
    {
        // the project's own app package, its update address pointed at this run's server folder
        string shipped = Path.Combine(Root(), "StreamingAssets");
        foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            Write(App, Path.GetRelativePath(shipped, file), File.ReadAllBytes(file));
        }
        Write(App, "VersionInfo/GameDefine.txt", Bytes("Version=1.0.0.0\nBigVersion=1\nUpdateUrl=file://" + Server + "/"));
        Console.SetOut(m_output);
    }

    static string Root([CallerFilePath] string path = "")
    {
        return Path.Combine(Path.GetDirectoryName(path), "..", "..");
    }

    protected static byte[] Bytes(string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }

    protected static string Read(string dir, string path)
    {
        return File.ReadAllText(Path.Combine(dir, path));
    }

    protected static void Write(string dir, string path, byte[] data)
    {
        string fullPath = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        File.WriteAllBytes(fullPath, data);
    }

    protected static string Crc(byte[] data)
    {
        return (string)typeof(UpdateWorker).GetMethod("CRC32String", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { data });
    }

    /// <summary>
    /// Writes the server's Version.txt and, under version, each file with its CRC in FileList.txt and its size in FileSize.txt.
    /// </summary>
    protected void Publish(string versionTxt, string version, params (string path, byte[] data)[] files)
    {
        Write(Server, "Version.txt", Bytes(versionTxt));
        StringBuilder list = new StringBuilder();
        StringBuilder sizes = new StringBuilder();
        foreach ((string path, byte[] data) in files)
        {
            Write(Server, version + "/" + path, data);
            list.AppendLine(path + "=" + Crc(data));
            sizes.AppendLine(path + "=" + data.Length);
        }
        Write(Server, version + "/VersionInfo/FileList.txt", Bytes(list.ToString()));
        Write(Server, version + "/VersionInfo/FileSize.txt", Bytes(sizes.ToString()));
    }

    protected void Launch(RuntimePlatform platform = RuntimePlatform.Android)
    {
        Global.Dic.Clear();
        Host.Launch(App, Sd, platform);
    }

    /// <summary>
    /// Runs frames until Application.Quit(), or until done holds.
    /// </summary>
    protected string RunUntil(Func<bool> done = null)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (EngineLoop.Step() && !(done?.Invoke() ?? false))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out:\n" + Output);
            Thread.Sleep(5);
        }
        return Output;
    }

    /// <summary>
    /// Enters lines as the host's input, one a frame.
    /// </summary>
    protected void Type(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Enter(line);
            EngineLoop.Step();
        }
    }

    public void Dispose()
    {
        Console.SetOut(m_console);
        Directory.Delete(m_dir, true);
    }
}
