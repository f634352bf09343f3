/*
 * Tests file deletion through Fixer.Execute inside a temporary home. Each test builds a fake
 * install, scans it with Scan.Run to get a profile and findings, takes a remedy action and runs
 * it, with or without a BackupSession to hold copies. Moved items are looked up in the trash
 * folder under the sandbox home. The tests cover a dry-run preview, pruning all but the newest log
 * backups, and refusing a path outside the allowed roots.
 */
using Xunit;

namespace ScDoctor.Tests;

/// <summary>Удаление через корзину: здесь её держит замена shell32 из stubs/ (LD_LIBRARY_PATH).</summary>
public class DeleteTests
{
    /// <summary>
    /// Computed on every access because Sandbox.New gives each test a new Home. The path follows
    /// the XDG data-home layout that Sandbox.New sets up.
    /// </summary>
    static string Trash => Path.Combine(Sandbox.Home, ".local", "share", "Trash", "files");

    [Fact]
    public void Stale_cache_is_previewed_then_moved_to_trash_with_a_backup()
    {
        Sandbox.New();
        var root = Sandbox.Game();
        // The folder is named for build 4.0.1, while the sandbox install is 4.0.2, and the test
        // expects the scan to report it as cache.stale.
        var stale = Path.Combine(CollectCache.ShaderRoot, "sc-alpha-4.0.1-9300000_aaaa");
        // The two files hold 5 and 3 bytes, one of them in a subfolder, so the preview has to
        // count the whole tree: 5 + 3 = 8.
        Sandbox.Write(Path.Combine(stale, "shader.bin"), "12345");
        Sandbox.Write(Path.Combine(stale, "sub", "pipeline.bin"), "123");
        var (profile, findings) = Scan.Run(Sandbox.Rules(), root);
        var delete = findings.Single(f => f.Id == "cache.stale").Remedy!.Auto.Single();

        // A dry run reports the bytes it would free but leaves the folder in place.
        var preview = Fixer.Execute(delete, profile, dryRun: true);
        Assert.Equal((true, 8L), (preview.Ok, preview.FreedBytes));
        Assert.True(Directory.Exists(stale));

        var backup = new BackupSession();
        var done = Fixer.Execute(delete, profile, false, backup);

        Assert.True(done.Ok, done.Message);
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(Path.Combine(Trash, "sc-alpha-4.0.1-9300000_aaaa")));
        Assert.Equal("12345", File.ReadAllText(Path.Combine(Trash, "shader.bin")));
        // Both files are copied into the backup before the move. The names are sorted so that
        // enumeration order does not matter.
        Assert.Equal(new[] { "pipeline.bin", "shader.bin" },
            Directory.GetFiles(backup.Dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Keep_newest_leaves_the_five_freshest_log_backups()
    {
        Sandbox.New();
        var root = Sandbox.Game();
        var logs = Path.Combine(Sandbox.Live, "logbackups");
        // Files 0 to 7 get write times on consecutive days, so a higher index means a newer file.
        for (int i = 0; i < 8; i++)
            Sandbox.Write(Path.Combine(logs, $"Game Build({i}).log"), "log", new DateTime(2026, 12, 1 + i));
        var rules = Sandbox.Rules();
        // Lowered to one byte so that eight tiny logs are enough to raise junk.logbackups.
        rules.JunkWarnBytes = 1;
        var (profile, findings) = Scan.Run(rules, root);

        var r = Fixer.Execute(findings.Single(f => f.Id == "junk.logbackups").Remedy!.Auto.Single(), profile, false, new BackupSession());

        Assert.True(r.Ok, r.Message);
        // Range(3, 5) yields 3 to 7: the five newest files stay, and the three oldest (0, 1, 2) go
        // to the trash, which the next line counts.
        Assert.Equal(Enumerable.Range(3, 5).Select(i => $"Game Build({i}).log"),
            Directory.GetFiles(logs).Select(Path.GetFileName).Order());
        Assert.Equal(3, Directory.GetFiles(Trash).Length);
    }

    [Fact]
    public void Path_outside_the_allowed_roots_is_refused()
    {
        Sandbox.New();
        var (profile, _) = Scan.Run(Sandbox.Rules(), Sandbox.Game());
        var outside = Path.Combine(Sandbox.Home, "Documents");
        Sandbox.Write(Path.Combine(outside, "thesis.docx"));

        // The action is built by hand rather than taken from a finding, so only Fixer's root check
        // stands between it and the user's folder.
        var r = Fixer.Execute(Fix.DeleteDir(outside, "удалить документы"), profile, false, new BackupSession());

        Assert.False(r.Ok);
        Assert.StartsWith("путь вне разрешённых", r.Message);
        // The file is still there, so the refusal happened before anything was moved.
        Assert.True(File.Exists(Path.Combine(outside, "thesis.docx")));
    }
}
