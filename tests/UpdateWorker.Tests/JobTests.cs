using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class JobTests : UpdateWorkerRun
{
    [Fact]
    public void FirstLaunchWithoutUpdateUrlStartsTheClient()
    {
        Write(App, "VersionInfo/GameDefine.txt", Bytes("Version=1.0.0.0\nBigVersion=1\nUpdateUrl="));
        Launch();
        RunUntil();
        Assert.Equal("Driver", GameObject.Find("Driver").GetComponent<MonoBehaviour>().GetType().Name);
        Assert.Equal("Version=1.0.0.0", Read(Sd, "VersionInfo/AppVersion.txt"));
    }

    [Theory]
    [InlineData("1.0.0.1")] // a newer app is out: the SDK's answer starts the update
    [InlineData("1.0.0.0")] // no newer app: the update starts at once
    public void UpdateInstallsTheServerVersionOnce(string appVersion)
    {
        Publish("Version=1.0.0.1\nBigVersion=1\nAppVersion=" + appVersion, "1.0.0.1", ("Data/a.txt", Bytes("new")));
        Launch();
        string output = RunUntil();
        Assert.Equal("new", Read(Sd, "Resources/Data/a.txt"));
        Assert.Equal("Version=1.0.0.1", Read(Sd, "VersionInfo/CurrentVersion.txt"));
        Assert.Equal(Read(Server, "1.0.0.1/VersionInfo/FileList.txt"), Read(Sd, "VersionInfo/FileList.txt"));
        Assert.Single(Regex.Matches(output, "开始下载[.]{3}"));
        Assert.Contains("Driver: the game client started", output);
    }
}
