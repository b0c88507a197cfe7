/*
 * Runs the update worker end to end through the shared fixture. Each test seeds the package,
 * sandbox or server folders, launches the host for a platform, and steps frames with RunUntil or
 * Type. It then checks the sandbox files, the captured output, UI objects and Global.Dic.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests : UpdateWorkerRun
{
    [Fact]
    public void FirstLaunchWithoutUpdateUrlStartsTheClient()
    {
        // With nothing after UpdateUrl=, the client is expected to start at once, and the
        // package's Version line is copied into the sandbox as AppVersion.txt.
        Write(App, "VersionInfo/GameDefine.txt", Bytes("Version=1.0.0.0\nBigVersion=1\nUpdateUrl="));
        Launch();
        RunUntil();
        Assert.Equal("Driver", GameObject.Find("Driver").GetComponent<MonoBehaviour>().GetType().Name);
        Assert.Equal("Version=1.0.0.0", Read(Sd, "VersionInfo/AppVersion.txt"));
    }

    [Theory]
    [InlineData("1.0.0.0", "1.0.0.1", "1.0.0.1")] // a newer app is out: the SDK's answer starts the update
    [InlineData("1.0.0.0", "1.0.0.1", "1.0.0.0")] // no newer app: the update starts at once
    [InlineData("1.0.0.9", "1.0.0.10", "1.0.0.10")] // versions compare part by part as numbers
    public void UpdateInstallsTheServerVersionOnce(string packageVersion, string serverVersion, string appVersion)
    {
        Write(App, "VersionInfo/GameDefine.txt", Bytes("Version=" + packageVersion + "\nBigVersion=1\nUpdateUrl=file://" + Server + "/"));
        Publish("Version=" + serverVersion + "\nBigVersion=1\nAppVersion=" + appVersion, serverVersion, ("Data/a.txt", Bytes("new")));
        Launch();
        string output = RunUntil();
        Assert.Equal("new", Read(Sd, "Resources/Data/a.txt"));
        Assert.Equal("Version=" + serverVersion, Read(Sd, "VersionInfo/CurrentVersion.txt"));
        Assert.Equal(Read(Server, serverVersion + "/VersionInfo/FileList.txt"), Read(Sd, "VersionInfo/FileList.txt"));
        Assert.Equal(appVersion != packageVersion, Global.Dic.ContainsKey("fn_pid"));
        // One download-start line means the download began exactly once.
        Assert.Single(Regex.Matches(output, "开始下载[.]{3}"));
        Assert.Contains("Driver: the game client started", output);
    }

    [Fact]
    public void UpdateOverTwoMegabytesShowsTheLogAndWaitsForOk()
    {
        Publish("Version=1.0.0.1\nBigVersion=1\nAppVersion=1.0.0.0", "1.0.0.1", ("Data/a.txt", Bytes("new")));
        // Overriding FileSize.txt claims 3000000 bytes, past two megabytes, though the real file
        // is three bytes.
        Write(Server, "1.0.0.1/VersionInfo/FileSize.txt", Bytes("Data/a.txt=3000000"));
        Write(Server, "1.0.0.1/UpdateLog.txt", Bytes("what is new"));
        Launch();
        RunUntil(() => GameObject.Find("btnOk") != null);
        Assert.Contains("what is new", Output);
        Assert.DoesNotContain("开始下载...", Output);
        Type("btnOk");
        RunUntil();
        // 3000000 / 1024 = 2929.69, shown truncated as 2929KB, with 0 of 1 files done.
        Assert.Matches(@"txtMsg: 正在更新：\d+KB/2929KB  \(0/1\)", Output);
        Assert.Equal("new", Read(Sd, "Resources/Data/a.txt"));
    }

    [Fact]
    public void FileThatFailsItsCrcThreeTimesBringsTheRetryTip()
    {
        Publish("Version=1.0.0.1\nBigVersion=1\nAppVersion=1.0.0.0", "1.0.0.1", ("Data/a.txt", Bytes("new")));
        // The replaced list gives a.txt a CRC its bytes cannot match, so every attempt fails
        // verification.
        Write(Server, "1.0.0.1/VersionInfo/FileList.txt", Bytes("Data/a.txt=DEADBEEF"));
        Launch();
        RunUntil(() => GameObject.Find("btnOk") != null);
        Assert.Equal(3, Regex.Matches(Output, "文件校验失败").Count);
        Assert.Equal("重试", GameObject.Find("btnOk").transform.Find("Text").GetComponent<Text>().text);
        Type("btnOk");
        // The retry button starts another round of three attempts, taking the count from 3 to 6.
        RunUntil(() => Regex.Matches(Output, "文件校验失败").Count == 6);
    }

    [Fact]
    public void HeldKeysHoldTheUpdateCheckAndAWrongCodeKeepsTheKeypad()
    {
        Launch();
        Type("A", "D", "G");
        RunUntil(() => Output.Contains("[Enter]"));
        Type("1", "2", "Enter");
        // One more frame lets the worker handle Enter; a wrong code neither leaves debug mode nor
        // starts the version check.
        EngineLoop.Step();
        Assert.DoesNotContain("退出调试模式", Output);
        Assert.DoesNotContain("检查版本更新", Output);
    }

    [Fact]
    public void DebugFileWithAWrongCodeKeepsVersion()
    {
        Publish("Version=1.0.0.0\nBigVersion=1\nPrepareVersion=1.0.0.5\nPrepareBigVersion=1", "1.0.0.0");
        Write(Sd, "hacker.txt", Bytes("code=1234\ndebug=true"));
        Launch();
        RunUntil(() => Output.Contains("最新版本号："));
        Assert.Contains("最新版本号：1.0.0.0", Output);
    }

    [Fact]
    public void OffAndroidOnlyTheDllEntriesAreFetchedAndTheClientStartsFromTheFetchedCopy()
    {
        byte[] client = File.ReadAllBytes(Path.Combine(App, "Managed/ClientDLL.bytes"));
        File.Delete(Path.Combine(App, "Managed/ClientDLL.bytes"));
        // CRC 0 makes a.txt and ClientDLL stale, while UpdateWorkerDLL's CRC matches; only
        // ClientDLL is both stale and a DLL entry.
        Write(App, "VersionInfo/FileList.txt", Bytes("Data/a.txt=0\nManaged/ClientDLL.bytes=0\nManaged/UpdateWorkerDLL.bytes=" + Crc(Bytes("updater"))));
        Publish("Version=1.0.0.1\nBigVersion=1\nAppVersion=1.0.0.1", "1.0.0.1",
            ("Data/a.txt", Bytes("new")), ("Managed/ClientDLL.bytes", client), ("Managed/UpdateWorkerDLL.bytes", Bytes("updater")));
        Launch(RuntimePlatform.LinuxPlayer);
        RunUntil();
        Assert.Equal(client, File.ReadAllBytes(Path.Combine(Sd, "Resources/Managed/ClientDLL.bytes")));
        // A single file under Resources shows that the stale a.txt was skipped on LinuxPlayer.
        Assert.Single(Directory.GetFiles(Path.Combine(Sd, "Resources"), "*", SearchOption.AllDirectories));
        Assert.Contains("Driver: the game client started", Output);
    }

    [Fact]
    public void IPhoneWithAnotherBigVersionShowsTheLogAndOkOpensTheStore()
    {
        Publish("Version=1.0.0.1\nBigVersion=2\nAppVersion=1.0.0.1", "1.0.0.1", ("UpdateLog.txt", Bytes("new package")));
        Launch(RuntimePlatform.IPhonePlayer);
        RunUntil(() => GameObject.Find("btnOk") != null);
        Assert.Contains("new package", Output);
        Type("btnOk");
        // Type steps one frame, which is enough for OK to reach Application.OpenURL.
        Assert.Contains("Application.OpenURL: https://itunes.apple.com/", Output);
    }
}
