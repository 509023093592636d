/*
 * Runs Drive listing, choosing, caching and download, the desktop copy and the whole Launcher
 * window against a folder tree served over HTTP by drive.py. Stand is created once and shared by
 * the tests of LauncherTests. Each test first deletes Paths.Root, so no downloads, settings or
 * opened.txt carry over between tests. Launch saves a Config, runs the window on one shared STA
 * thread, and reads back what the opened tool wrote.
 */
using System; using System.Collections.Concurrent; using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using BrineLin; using Xunit;

// A Drive folder served by stubs/drive.py, the launcher's data and desktop in a temp folder.
public sealed class Stand : IDisposable
{
    /// <summary>
    /// A fresh GUID in "N" form makes a new folder for each fixture, so runs never share files.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "brinelin-" + Guid.NewGuid().ToString("N"));
    public readonly Process Server;
    public readonly Config Config;

    public Stand()
    {
        // Set before the server starts or any test runs, so later data and desktop lookups see
        // folders under Home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Home, "Desktop"));
        // Each entry is a copy of tool.exe. The June and July times make 20260717.apk the newest
        // in old, and the legacy file has no .apk extension.
        foreach (var (name, month) in new[] { ("old/20260601.apk", 6), ("old/20260717.apk", 7), ("toola/Tool A.apk", 1), ("legacy/TOOL CU", 1) })
        {
            string path = Path.Combine(Home, "drive", "root", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(LauncherTests.Tool, path);
            File.SetLastWriteTimeUtc(path, new DateTime(2026, month, 1));
        }
        // BeginErrorReadLine keeps draining stderr so the server can't stall on a full pipe.
        // Stdout is kept for the port line.
        Server = Process.Start(new ProcessStartInfo("python3", $"drive.py \"{Path.Combine(Home, "drive")}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        Server.BeginErrorReadLine();
        // ReadLine blocks until the server prints its port. Folder ids are paths under the served
        // drive folder.
        Config = new Config { Api = "http://127.0.0.1:" + Server.StandardOutput.ReadLine(), DriveFolder = "root", OldFolder = "root/old", ToolAFolder = "root/toola", LegacyToolFolder = "root/legacy" };
    }

    /// <summary>
    /// The server is killed before the folder is deleted, so it no longer holds it.
    /// </summary>
    public void Dispose() { Server.Kill(); Directory.Delete(Home, true); }
}

public class LauncherTests : IClassFixture<Stand>
{
    public static readonly string Tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tool.exe");
    readonly Config config;
    readonly HttpClient client = new HttpClient();

    public LauncherTests(Stand stand)
    {
        config = stand.Config;
        // xUnit builds a new instance for each test, so this wipe runs before every test.
        if (Directory.Exists(Paths.Root)) Directory.Delete(Paths.Root, true);
    }

    Task<DriveFile> Download(string folder, string destination, long sizeHint, Action<int> progress = null) =>
        Drive.Download(folder, destination, sizeHint, config, client, CancellationToken.None, progress ?? (p => { }));

    [Fact]
    public async Task DownloadFlowFetchesTheNewestVersion()
    {
        var latest = Drive.ChooseLatest(await Drive.ListFolder(config.OldFolder, config));
        int done = 0;
        // The last progress value must be 100, and Cached must then find the same downloaded file.
        var file = await Download(config.OldFolder, Path.Combine(Paths.Downloads, latest.Name), latest.Size, p => done = p);
        Assert.Equal("20260717.apk", file.Name);
        Assert.Equal(100, done);
        Assert.Equal(file.LocalPath, Drive.Cached(latest));
        Assert.Equal(File.ReadAllBytes(Tool), File.ReadAllBytes(file.LocalPath));
    }

    [Fact]
    public async Task DownloadFindsBySizeInSubfoldersOrNothing()
    {
        var legacy = (await Drive.ListFolder(config.LegacyToolFolder, config)).Single();
        // The destination name differs from the Drive name "TOOL CU", so the lookup goes by size.
        Assert.Equal("TOOL CU", (await Download(config.LegacyToolFolder, Path.Combine(Paths.Apps, "TOOL CŨ.apk"), legacy.Size)).Name);
        Assert.Equal("Tool A.apk", (await Download(config.DriveFolder, Path.Combine(Paths.Apps, "Tool A.apk"), 4009700)).Name);
        // The toola folder has nothing of that size, so the download throws instead of returning
        // null.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Download(config.ToolAFolder, Path.Combine(Paths.Apps, "TOOL CŨ.apk"), 6708043));
        // An unknown folder comes back as an HTTP error, not as an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => Drive.ListFolder("root/none", config));
    }

    [Fact]
    public void ChooseLatestTakesTheNewestFileThenTheLastName()
    {
        var day = new DateTime(2026, 7, 17);
        Assert.Null(Drive.ChooseLatest(null));
        Assert.Null(Drive.ChooseLatest(new DriveFile[0]));
        // "b" and "a" tie on the newest file time and "b" wins as the later name. "z" is newer but
        // is a folder, so it is skipped.
        var files = new[] { new DriveFile { Name = "b", Time = day }, new DriveFile { Name = "c", Time = day.AddDays(-1) }, new DriveFile { Name = "a", Time = day },
            new DriveFile { Name = "z", Time = day.AddDays(1), MimeType = "application/vnd.google-apps.folder" } };
        Assert.Equal("b", Drive.ChooseLatest(files).Name);
    }

    [Fact]
    public void CachedNeedsTheWholeFile()
    {
        string path = Path.Combine(Paths.Downloads, "v.apk");
        Assert.Null(Drive.Cached(new DriveFile { Name = "v.apk" }));
        Directory.CreateDirectory(Paths.Downloads);
        File.WriteAllText(path, "abc");
        // A 3-byte file matches Size 3, and Size 0 accepts any length. Size 4 rejects it as
        // partial.
        Assert.Equal(path, Drive.Cached(new DriveFile { Name = "v.apk", Size = 3 }));
        Assert.Equal(path, Drive.Cached(new DriveFile { Name = "v.apk" }));
        Assert.Null(Drive.Cached(new DriveFile { Name = "v.apk", Size = 4 }));
    }

    [Fact]
    public void DesktopCopyIsMadeOnceAndThenLeftAlone()
    {
        string copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRINELIN MOBILE.exe");
        DesktopCopy.Ensure();
        Assert.Equal(File.ReadAllBytes(typeof(Launcher).Assembly.Location), File.ReadAllBytes(copy));
        // Overwriting the copy shows that the second Ensure leaves an existing file alone.
        File.WriteAllText(copy, "mine");
        DesktopCopy.Ensure();
        Assert.Equal("mine", File.ReadAllText(copy));
    }

    [Fact]
    public void LauncherOpensTheNewestVersion()
    {
        // The expected text is the opened executable's path, which is the downloaded copy,
        // followed by the link it was given.
        Assert.Equal(Path.Combine(Paths.Downloads, "20260717.apk") + " brinelin-mobile://open?version=20260717&offline=0", Launch(false));
        // The failing config has a missing old folder and no drive folder. After Retry with the
        // good config, the launcher still opens the same version.
        Assert.Equal(Path.Combine(Paths.Downloads, "20260717.apk") + " brinelin-mobile://open?version=20260717&offline=0", Launch(false, new Config { Api = config.Api, OldFolder = "root/none" }));
        Assert.Equal("20260717.apk", Config.Load().LastVersion);
        Assert.True(Drive.HasApp("Tool A"));
    }

    [Fact]
    public void LauncherOpensTheOldToolWhenChosen()
    {
        Assert.Equal(Path.Combine(Paths.Apps, "TOOL CŨ.apk") + " brinelin-mobile://open?version=TOOL%20C%C5%A8&offline=0", Launch(true));
    }

    // Mono's WinForms posts every await's continuation to the first UI thread, so all launchers run on this one.
    static readonly BlockingCollection<Action> Ui = StartUi();

    /// <summary>
    /// A background STA thread runs queued actions in order for the whole test run.
    /// </summary>
    static BlockingCollection<Action> StartUi()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var run in queue.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    // Runs the launcher as Program does until the tool stand-in writes what it was opened with, for a minute at most.
    // With a failing config it starts with that one and, once the error shows, chooses Retry with the good one.
    string Launch(bool chooseOldTool, Config failing = null)
    {
        (failing ?? config).Save();
        string opened = Path.Combine(Paths.Root, "opened.txt");
        // Clears output from an earlier launch, so only this run's tool start counts.
        File.Delete(opened);
        Launcher launcher = null;
        var ended = new ManualResetEventSlim();
        // ended is set once Application.Run returns, which happens after the window closes.
        Ui.Add(() => { launcher = new Launcher(); Application.Run(launcher); ended.Set(); });
        // 600 ticks of 100 ms make the one-minute limit. The file must also be non-empty, because
        // it can exist before its line is written.
        for (int i = 0; i < 600 && !(File.Exists(opened) && new FileInfo(opened).Length > 0); i++)
        {
            Thread.Sleep(100);
            // Controls belong to the UI thread, so clicks are marshalled with BeginInvoke and
            // retried on each tick while the button is visible.
            if (chooseOldTool && launcher != null && launcher.IsHandleCreated)
                launcher.BeginInvoke((Action)(() => { foreach (var button in launcher.Controls.OfType<Button>()) if (button.Visible && button.Text == "Mở tool cũ") button.PerformClick(); }));
            if (failing != null && launcher != null && launcher.IsHandleCreated)
                launcher.BeginInvoke((Action)(() => { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != launcher).ToArray()) { config.Save(); dialog.DialogResult = DialogResult.Retry; } }));
        }
        Assert.True(File.Exists(opened), "the launcher opened no tool");
        // Close runs on the UI thread, and the wait for the message loop to end is capped at 10
        // seconds.
        launcher.BeginInvoke((Action)launcher.Close);
        ended.Wait(10000);
        return File.ReadAllText(opened).Trim();
    }
}
