/*
 * Tests of UpdateSession, of the UpdateProcesses argument helpers and of UpdateInfo validation.
 * Each instance builds a game folder whose game.json is at version 1.0, an Updater.exe containing
 * the text "updater", and a stub HTTP server on a free port serving files from the served folder.
 * Offer writes the update.json the session fetches. Recorder captures games started, the helper
 * handoff, installer arguments and status text. Finish runs a staged handoff through
 * UpdateSession.Finish inside this same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TORMETRO.Stubs;
using TORMETRO.Updater;
using Xunit;

namespace TORMETRO.Tests;

/// <summary>
/// Drives UpdateSession as Program joins it, with the stub server as the update server and a
/// recording IUpdateProcesses in place of the Win32 side.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private const string InProgress = "An update is in progress.";
    /// <summary>
    /// "my save" contains a space, so the tests check that each argument stays one element.
    /// </summary>
    private static readonly string[] GameArguments = { "-windowed", "my save" };
    private readonly string _root = Helpers.NewFolder();
    private readonly string _game, _updater, _served;
    /// <summary>
    /// The port is picked before the server starts, so game.json's updateUrl can name it.
    /// </summary>
    private readonly int _port = Helpers.FreePort();
    private readonly HttpListener _server;
    /// <summary>
    /// Not readonly: Finish swaps in a fresh Recorder, so each run starts with empty records.
    /// </summary>
    private Recorder _processes = new();

    public UpdaterTests()
    {
        _game = Path.Combine(_root, "game");
        Directory.CreateDirectory(_game);
        File.WriteAllText(Path.Combine(_game, "game.json"), new JavaScriptSerializer().Serialize(new
        {
            gameName = "Game",
            version = "1.0",
            updateUrl = $"http://127.0.0.1:{_port}/update.json",
        }));
        _updater = Path.Combine(_game, "Updater.exe");
        File.WriteAllText(_updater, "updater");
        _served = Path.Combine(_root, "served");
        _server = StubServer.Start(_port, _served);
        File.WriteAllText(Path.Combine(_served, "setup.exe"), "installer");
    }

    public void Dispose() => _server.Close();

    /// <summary>
    /// The default sha256 is the uppercase hex of SHA-256 over the bytes of "installer".
    /// BitConverter.ToString joins the byte pairs with hyphens, and Replace removes them.
    /// </summary>
    private UpdateInfo Offer(string version, string? sha256 = null)
    {
        UpdateInfo update = new()
        {
            version = version,
            url = $"http://127.0.0.1:{_port}/setup.exe",
            sha256 = sha256 ?? BitConverter.ToString(
                SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("installer"))).Replace("-", ""),
            installerArguments = new[] { "/S", "/D={installDir}" },
        };
        File.WriteAllText(Path.Combine(_served, "update.json"), new JavaScriptSerializer().Serialize(update));
        return update;
    }

    private UpdateSession Session() =>
        new(_game, _updater, GameArguments, _processes, Path.Combine(_root, "temp"));

    [Fact]
    public void NoUpdateStartsTheGameWithItsArguments()
    {
        // The game's "1.0" is the same version as "1.0.0".
        Offer("1.0.0");
        using UpdateSession session = Session();
        // Equal versions offer nothing. CheckAsync returns null and starts the game itself,
        // recorded as the full folder path followed by the arguments, joined by |.
        Assert.Null(session.CheckAsync().GetAwaiter().GetResult());
        Assert.Equal(Path.GetFullPath(_game) + "|-windowed|my save", Assert.Single(_processes.Games));

        // An update server that cannot be reached offers nothing, and the game still starts.
        _server.Close();
        Assert.Null(session.CheckAsync().GetAwaiter().GetResult());
        // A count of 2 shows the failed check started the game a second time.
        Assert.Equal(2, _processes.Games.Count);
    }

    [Fact]
    public void OfferedUpdateIsDownloadedVerifiedAndHandedToTheHelper()
    {
        Offer("1.1");
        using UpdateSession session = Session();
        UpdateInfo update = session.CheckAsync().GetAwaiter().GetResult()!;
        // An offered update starts no game; after a good install the game is started from Finish.
        Assert.Empty(_processes.Games);

        // StageAsync downloads setup.exe, checks its hash and starts the helper with a Handoff,
        // without installing.
        session.StageAsync(update, new Progress<int>(), CancellationToken.None).GetAwaiter().GetResult();
        Handoff handoff = _processes.Handoff!;
        // The helper is a copy of Updater.exe, placed in the same folder as the downloaded
        // installer.
        Assert.Equal("updater", File.ReadAllText(_processes.Helper));
        Assert.Equal(Path.GetDirectoryName(_processes.Helper), Path.GetDirectoryName(handoff.Installer));
        Assert.Equal("installer", File.ReadAllText(handoff.Installer));
        Assert.Equal(update.sha256, handoff.Sha256);
        Assert.Equal("1.1", handoff.Update.version);
        Assert.Equal(Path.GetFullPath(_game), handoff.InstallDirectory);
        Assert.Equal(session.StateFolder, handoff.StateFolder);
        // The handoff carries the raw value of the session lock's handle, which the helper then
        // uses.
        Assert.Equal(session.Lock.Handle.DangerousGetHandle().ToInt64(), handoff.LockHandle);
        Assert.Equal(update.installerArguments, handoff.InstallerArguments);
        Assert.Equal(GameArguments, handoff.GameArguments);
        Assert.Equal("Game", handoff.GameName);
        Assert.Equal(Process.GetCurrentProcess().Id, handoff.ParentId);
    }

    [Fact]
    public void WrongChecksumStartsNoHelper()
    {
        // Sixty-four zeros is a well-formed hash that does not match "installer", so only the
        // comparison fails.
        UpdateInfo update = Offer("2.0", new string('0', 64));
        using UpdateSession session = Session();
        Assert.Throws<InvalidDataException>(
            () => session.StageAsync(update, new Progress<int>(), CancellationToken.None).GetAwaiter().GetResult());
        Assert.Null(_processes.Handoff);
    }

    /// <summary>
    /// Stages an update, then runs the helper's side on the handoff as Program decodes it, with a
    /// short-lived process as the launcher that exits.
    /// </summary>
    private int Finish(int installerExit)
    {
        // Install on this Recorder returns installerExit as the installer's exit code.
        _processes = new Recorder { ExitCode = installerExit };
        UpdateSession session = Session();
        session.StageAsync(Offer("2.0"), new Progress<int>(), CancellationToken.None).GetAwaiter().GetResult();
        JavaScriptSerializer json = new();
        // Round-trips the handoff through JSON, so only what survives serialization reaches
        // Finish.
        Handoff handoff = json.Deserialize<Handoff>(json.Serialize(_processes.Handoff));
        using Process launcher = Process.Start("sleep", "1");
        // The parent becomes a `sleep 1` process, identified by its id and its UTC start time in
        // ticks.
        handoff.ParentId = launcher.Id;
        handoff.ParentStart = launcher.StartTime.ToUniversalTime().Ticks;
        using EventWaitHandle ready = new(false, EventResetMode.ManualReset, handoff.ReadyEvent);
        int result = UpdateSession.Finish(handoff, _processes.Helper!, _processes);
        Assert.True(ready.WaitOne(0));
        // In one process the helper's handle is the session's own, and Mono counts both closes.
        session.Dispose();
        return result;
    }

    [Fact]
    public void FinishInstallsClearsTheRecordAndRestartsTheGameOrKeepsTheRecord()
    {
        // Exit 0: {installDir} becomes the full game path, the pending record is removed, the game
        // restarts with its arguments, and no status is shown.
        Assert.Equal(0, Finish(0));
        Assert.Equal("/S /D=" + Path.GetFullPath(_game), _processes.InstallArguments);
        Assert.Null(PendingInstall.Read(_processes.Handoff!.StateFolder));
        Assert.Equal(Path.GetFullPath(_game) + "|-windowed|my save", Assert.Single(_processes.Games));
        Assert.Null(_processes.Status);

        // Exit 1603: Finish still returns 0, but the 2.0 record is kept for a repair and the game
        // is not restarted.
        Assert.Equal(0, Finish(1603));
        Assert.Equal("2.0", PendingInstall.Read(_processes.Handoff!.StateFolder)!.Update.version);
        Assert.Equal("Cannot install the update. Run the updater again to repair the game.", _processes.Status);
        Assert.Empty(_processes.Games);

        // A program of the game that still runs is open without write sharing.
        using (new FileStream(_updater, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // A locked Updater.exe stops Finish before any install, so the fresh Recorder's
            // InstallArguments stays null.
            Assert.Equal(0, Finish(0));
        }
        Assert.Equal("Close the game and its crash report window, then try the update again.", _processes.Status);
        Assert.Null(_processes.InstallArguments);
    }

    [Fact]
    public void RepairOffersTheRecordedUpdateWhenTheServerOffersNone()
    {
        Offer("1.0");
        using UpdateSession session = Session();
        // A pending 2.0 record in StateFolder marks an install that did not finish, and it wins
        // over the server's 1.0.
        new PendingInstall { Update = new UpdateInfo { version = "2.0" }, GameName = "Game" }
            .Write(session.StateFolder);
        UpdateInfo update = session.CheckAsync().GetAwaiter().GetResult()!;
        Assert.Equal("2.0", update.version);
        Assert.Empty(_processes.Games);
        Helpers.OnFormsThread(() =>
        {
            using UpdateForm form = new(session, update, null!);
            Assert.Equal("The update did not finish. Install the update to repair the game.", form.Body.Text);
        });
    }

    [Fact]
    public void AnotherSessionOrARunningInstallerStartsNothing()
    {
        Offer("1.0");
        using UpdateSession holder = Session();
        // While holder is alive, a second session gets nothing from CheckAsync and shows
        // InProgress.
        using (UpdateSession other = Session())
        {
            Assert.Null(other.CheckAsync().GetAwaiter().GetResult());
        }
        Assert.Equal(InProgress, _processes.Status);

        _processes.Status = null;
        using Process installer = Process.Start("sleep", "30");
        // A record naming a running process, by id and UTC start ticks, counts as an installer
        // still at work, even for the session that holds the lock.
        new PendingInstall
        {
            Update = new UpdateInfo { version = "2.0" },
            ProcessId = installer.Id,
            ProcessStart = installer.StartTime.ToUniversalTime().Ticks,
        }.Write(holder.StateFolder);
        Assert.Null(holder.CheckAsync().GetAwaiter().GetResult());
        Assert.Equal(InProgress, _processes.Status);
        Assert.Empty(_processes.Games);
        installer.Kill();
    }

    [Fact]
    public void CleanOldFilesRemovesOldFoldersButNotALeasedOne()
    {
        using UpdateSession session = Session();
        string old = Path.Combine(session.TempRoot, "old"), leased = Path.Combine(session.TempRoot, "leased");
        foreach (string folder in new[] { old, leased })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "installer.exe"), "installer");
            File.WriteAllText(Path.Combine(folder, "active"), "");
        }
        // Held as a stage or a helper holds its lease.
        using (new FileStream(Path.Combine(leased, "active"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            // An open handle on active keeps a folder; CleanOldFiles deletes any folder without
            // one.
            session.CleanOldFiles();
        }
        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(leased, "installer.exe")));
    }

    /// <summary>
    /// Empty values and values containing spaces or quotes are wrapped in quotes, and an inner
    /// quote gets a backslash. Backslashes are doubled only before a quote: C:\My Dir\ ends in \\
    /// before the closing quote, while C:\My Dir\a keeps its single backslash.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("C:\\My Dir\\", "\"C:\\My Dir\\\\\"")]
    [InlineData("C:\\My Dir\\a", "\"C:\\My Dir\\a\"")]
    public void QuoteDoublesBackslashesOnlyBeforeAQuote(string value, string quoted) =>
        Assert.Equal(quoted, UpdateProcesses.Quote(value));

    /// <summary>
    /// Each {installDir} is replaced and a spaced result is quoted, except /D=, which stays
    /// unquoted and is accepted only as the last argument. A folder containing a quote throws
    /// ArgumentException.
    /// </summary>
    [Fact]
    public void InstallerArgumentsFillTheFolderAndTakeAnUnquotedFolderOnlyLast()
    {
        Assert.Equal("/S \"C:\\My Games\\setup.log\" /D=C:\\My Games", UpdateProcesses.InstallerArguments(
            new[] { "/S", "{installDir}\\setup.log", "/D={installDir}" }, "C:\\My Games"));
        Assert.Throws<ArgumentException>(
            () => UpdateProcesses.InstallerArguments(new[] { "/D={installDir}", "/S" }, "C:\\Games"));
        Assert.Throws<ArgumentException>(
            () => UpdateProcesses.InstallerArguments(new[] { "/D={installDir}" }, "C:\\Bad\"Name"));
    }

    /// <summary>
    /// Each row breaks one rule: an ftp URL, a relative URL, a non-numeric version, or a
    /// three-character sha256 against the valid default of 64 hex characters.
    /// </summary>
    [Theory]
    [InlineData("ftp://host/setup.exe", "2.0")]
    [InlineData("setup.exe", "2.0")]
    [InlineData("https://host/setup.exe", "two")]
    [InlineData("https://host/setup.exe", "2.0", "abc")]
    public void ValidateRejectsUpdatesThatCannotBeStagedSafely(string url, string version, string? sha256 = null)
    {
        UpdateInfo update = new() { url = url, version = version, sha256 = sha256 ?? new string('a', 64) };
        Assert.ThrowsAny<Exception>(update.Validate);
    }

    /// <summary>
    /// Records each IUpdateProcesses call instead of starting processes or showing windows.
    /// </summary>
    private sealed class Recorder : IUpdateProcesses
    {
        public readonly List<string> Games = new();
        public string? Helper, InstallArguments, Status;
        public Handoff? Handoff;
        public int ExitCode;

        public void StartGame(string folder, string[] arguments) => Games.Add(folder + "|" + string.Join("|", arguments));

        public void StartHelper(string helper, Handoff handoff)
        {
            Helper = helper;
            Handoff = handoff;
        }

        /// <summary>
        /// Calls started with process id 4242 and start value 1, then returns the configured
        /// ExitCode; no installer runs.
        /// </summary>
        public int Install(string installer, string arguments, string folder, Action<int, long> started)
        {
            InstallArguments = arguments;
            started(4242, 1);
            return ExitCode;
        }

        public void ShowStatus(string gameName, string text) => Status = text;
    }
}
