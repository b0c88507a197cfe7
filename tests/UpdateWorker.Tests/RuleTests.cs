/*
 * Checks when the worker wipes the sandbox, that an older server version is not installed, and how
 * list entries are fetched, skipped, deleted or taken from earlier downloads.
 */
using System.IO;
using System.Linq;
using Xunit;

public class RuleTests : UpdateWorkerRun
{
    [Fact]
    public void AnotherAppVersionClearsTheSandboxAndAnOlderServerVersionIsIgnored()
    {
        Write(Sd, "VersionInfo/AppVersion.txt", Bytes("Version=0.9.0.0"));
        Write(Sd, "VersionInfo/CurrentVersion.txt", Bytes("Version=0.9.0.5"));
        Write(Sd, "TempDownload/Data/a.txt", Bytes("old"));
        Write(Sd, "Resources/Data/a.txt", Bytes("old"));
        Publish("Version=0.9.0.9\nBigVersion=1\nAppVersion=1.0.0.0", "0.9.0.9", ("Data/a.txt", Bytes("new")));
        Launch();
        RunUntil();
        Assert.Contains("已经是最新版本", Output);
        string[] left = Directory.GetFiles(Sd, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Sd, f)).ToArray();
        Assert.Equal(new[] { "VersionInfo/AppVersion.txt" }, left);
    }

    [Theory]
    [InlineData("VersionInfo/AppVersion.txt")]
    [InlineData("VersionInfo/CurrentVersion.txt")]
    public void AnEmptyVersionFileInTheSandboxClearsItAndTheCheckGoesOn(string file)
    {
        Write(Sd, "VersionInfo/AppVersion.txt", Bytes("Version=1.0.0.0"));
        Write(Sd, "Resources/Data/a.txt", Bytes("old"));
        // Empty bytes overwrite the chosen file, replacing the AppVersion line above in the first
        // case.
        Write(Sd, file, Bytes(""));
        Publish("Version=1.0.0.0\nBigVersion=1\nAppVersion=1.0.0.0", "1.0.0.0");
        Launch();
        RunUntil();
        Assert.Contains("已经是最新版本", Output);
        Assert.False(File.Exists(Path.Combine(Sd, "Resources/Data/a.txt")));
    }

    [Fact]
    public void OutsideEntriesAreNotFetchedDroppedFilesAreDeletedAndWholeDownloadsAreInstalled()
    {
        Write(Sd, "VersionInfo/AppVersion.txt", Bytes("Version=1.0.0.0"));
        // old.txt is in the sandbox's list but not the server's, so it is deleted.
        Write(Sd, "VersionInfo/FileList.txt", Bytes("Data/old.txt=1"));
        Write(Sd, "Resources/Data/old.txt", Bytes("old"));
        // kept.txt is already whole in TempDownload, so it is installed without downloading:
        // pending count 0.
        Write(Sd, "TempDownload/Data/kept.txt", Bytes("kept"));
        Publish("Version=1.0.0.1\nBigVersion=1\nAppVersion=1.0.0.0", "1.0.0.1", ("Data/kept.txt", Bytes("kept")), ("Data/out.txt", Bytes("out")));
        // The rewritten list gives out.txt a third field, outside, so it is neither fetched nor
        // installed.
        File.WriteAllText(Path.Combine(Server, "1.0.0.1/VersionInfo/FileList.txt"),
            "Data/kept.txt=" + Crc(Bytes("kept")) + "\nData/out.txt=" + Crc(Bytes("out")) + "=outside\n");
        Launch();
        RunUntil();
        Assert.Contains("待下载数量:0", Output);
        Assert.Equal(Read(Server, "1.0.0.1/VersionInfo/FileList.txt"), Read(Sd, "VersionInfo/FileList.txt"));
        Assert.Equal("kept", Read(Sd, "Resources/Data/kept.txt"));
        Assert.False(File.Exists(Path.Combine(Sd, "Resources/Data/old.txt")));
        Assert.False(File.Exists(Path.Combine(Sd, "Resources/Data/out.txt")));
    }
}
