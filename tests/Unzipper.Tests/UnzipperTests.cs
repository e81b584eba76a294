/*
 * Copies the built unzipper.exe into a new temp folder for each test and runs it under mono with
 * the given arguments. The tests check the extracted files, the exit code and the helplog.txt log
 * it writes, for install, uninstall, a missing zip and no argument.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace Unzipper.Tests;

/// <summary>
/// Runs the built unzipper.exe as its users do: under mono with MONO_IOMAP=all, in a temp folder.
/// </summary>
public class UnzipperTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("unzipper").FullName;

    public UnzipperTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "unzipper.exe"), Path.Combine(_dir, "unzipper.exe"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Run(params string[] args) => RunExpecting(0, args);

    /// <summary>
    /// Waits up to 60 seconds, asserts the exit code, and returns the text of helplog.txt, or an
    /// empty string when no log was written.
    /// </summary>
    private string RunExpecting(int exitCode, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("unzipper.exe");
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["MONO_IOMAP"] = "all";
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(exitCode, p.ExitCode);
        var log = Path.Combine(_dir, "helplog.txt");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    private void MakeZip()
    {
        // Creates the zip in the work folder with one entry under dev_server/bin. The writer is
        // declared after the archive, so it is disposed first and the entry is flushed before the
        // archive is written out.
        using var zip = ZipFile.Open(Path.Combine(_dir, "dev_server_v003.zip"), ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("dev_server/bin/server.cfg").Open());
        w.Write("port=1");
    }

    [Fact]
    public void InstallExtractsAndLogsThenUninstallRemoves()
    {
        MakeZip();
        var log = Run("install");
        Assert.Equal("port=1", File.ReadAllText(Path.Combine(_dir, "dev_server/bin/server.cfg")));
        Assert.Contains("unzip done", log);
        // Install extracts the files and exits 0 even though its permission step logs a failure
        // here.
        Assert.Contains("Set permissions failed: ", log);

        // Uninstall removes the extracted folder and also deletes the log file.
        Run("uninstall");
        Assert.False(Directory.Exists(Path.Combine(_dir, "dev_server")));
        Assert.False(File.Exists(Path.Combine(_dir, "helplog.txt")));
    }

    [Fact]
    public void InstallWithoutZipLogsFailureAndExitsNonZero()
    {
        Assert.Contains("unzip failed: ", RunExpecting(1, "install"));
    }

    [Fact]
    public void NoArgumentLogsUsage()
    {
        Assert.Contains("unzipper install or uninstall", Run());
    }
}
