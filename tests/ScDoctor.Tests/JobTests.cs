/*
 * Runs each of the program's jobs end to end through the same entry points the program uses: scan,
 * loading and updating the rule base, applying a remedy with a backup, the support archive,
 * build-change detection and the interactive console. Each test starts with Sandbox.New, so
 * settings, saved state, the rule cache and backups all land under a fresh temporary home. Most
 * tests then build an install with Sandbox.Game and scan it, and later steps work on that profile
 * and findings list. The last test starts the built program as a child process and drives it
 * through redirected standard input and output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ScDoctor.Tests;

/// <summary>По одному тесту на работу программы — через те же связки, что и запуск.</summary>
public class JobTests
{
    [Fact]
    public void Scan_finds_the_forced_install_and_reports_its_findings()
    {
        Sandbox.New();
        // This video-memory budget line is what the usercfg.lint finding is expected to come from.
        var root = Sandbox.Game(userCfg: "sys_budget_videomem = 2048\n");
        // Twenty-five level_stats files in the LIVE folder are expected to raise junk.levelstats.
        for (int i = 0; i < 25; i++) Sandbox.Write(Path.Combine(Sandbox.Live, $"level_stats_{i}.csv"));
        // The launcher log line is JSON with an error key. The scan is expected to keep its value,
        // with the escaped quotes unescaped, as the single recent error.
        Sandbox.Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rsilauncher", "logs", "log.log"),
            """{"[main][error]": "Request \"GET library\" failed", "x": 1}""");

        var (profile, findings) = Scan.Run(Sandbox.Rules(), root);

        var game = Assert.Single(profile.Games);
        // The channel comes from the LIVE folder name and the version from build_manifest.id, both
        // written by Sandbox.Game.
        Assert.Equal(("LIVE", "4.0.2.9428615"), (game.Channel, game.Version));
        Assert.Equal("Request \"GET library\" failed", Assert.Single(profile.Launcher!.RecentErrors));
        var ids = Sandbox.Ids(findings);
        // trigger.first-run is expected because no state has been saved in this fresh home.
        foreach (var id in new[] { "sig.device-lost", "vulkan.fallback", "eac.broken", "junk.levelstats", "usercfg.lint", "trigger.first-run" })
            Assert.Contains(id, ids);
        var report = Report.Markdown(profile, findings);
        Assert.Contains("Игра LIVE 4.0.2.9428615", report);
        Assert.All(findings, f => Assert.Contains(f.Title, report));
        // The report numbers findings from 1 in list order. If vulkan.fallback is third in the
        // list, its line must contain "3. [предупреждение]".
        Assert.Contains($"{findings.FindIndex(f => f.Id == "vulkan.fallback") + 1}. [предупреждение]", report);
    }

    [Fact]
    public void Rules_base_prefers_beside_then_newer_cache_then_embedded()
    {
        Sandbox.New();
        // A new empty folder stands for the program's folder, so there is no rules.json beside it
        // and the embedded base is used.
        var exeDir = Directory.CreateTempSubdirectory().FullName;
        var builtIn = RulesData.BuiltInVersion();
        var embedded = RulesData.Load(exeDir);
        Assert.Equal(builtIn, embedded.Version);
        Assert.Contains(embedded.LogSignatures, s => s.Id == "sig.device-lost");

        // A cached base at 2000.1 is older than the built-in one and is ignored. One at 9999.1 is
        // newer and wins. A rules.json beside the program wins whatever its version says.
        Sandbox.Write(RulesUpdate.CachePath, """{"version":"2000.1"}""");
        Assert.Equal(builtIn, RulesData.Load(exeDir).Version);
        Sandbox.Write(RulesUpdate.CachePath, """{"version":"9999.1"}""");
        Assert.Equal("9999.1", RulesData.Load(exeDir).Version);
        Sandbox.Write(Path.Combine(exeDir, "rules.json"), """{"version":"local"}""");
        Assert.Equal("local", RulesData.Load(exeDir).Version);
    }

    [Fact]
    public async Task Rules_update_takes_only_newer_bases_and_waits_its_interval()
    {
        Sandbox.New();
        // Binding port 0 lets the OS pick a free port. The listener is stopped right away so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://localhost:{port}/rules.json";
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        // Shared with the server loop: Check sets it before each request, and the loop encodes
        // whatever value it holds when a request arrives.
        var body = "";
        // Background loop that answers every request with the current body while the listener is
        // running. The task is not awaited.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        async Task<RulesUpdateStatus> Check(string served, TimeSpan interval)
        {
            body = served;
            // The first argument is the minimum interval between checks and the second is the
            // request timeout.
            return await RulesUpdate.CheckAsync(interval, TimeSpan.FromSeconds(5), url);
        }

        // The sequence runs as follows. A newer version is stored (the next line reloads it from a
        // fresh folder). The same version is UpToDate. An older one is ServerOlder. A body without
        // a version is Failed. With a one-day interval right after a check, the result is Skipped,
        // so 10000.1 is never taken and the cache still holds 9999.1.
        Assert.Equal(RulesUpdateStatus.Updated, await Check("""{"version":"9999.1"}""", TimeSpan.Zero));
        Assert.Equal("9999.1", RulesData.Load(Directory.CreateTempSubdirectory().FullName).Version);
        Assert.Equal(RulesUpdateStatus.UpToDate, await Check("""{"version":"9999.1"}""", TimeSpan.Zero));
        Assert.Equal(RulesUpdateStatus.ServerOlder, await Check("""{"version":"2000.1"}""", TimeSpan.Zero));
        Assert.Equal(RulesUpdateStatus.Failed, await Check("""{"ramMinGb":16}""", TimeSpan.Zero));
        Assert.Equal(RulesUpdateStatus.Skipped, await Check("""{"version":"10000.1"}""", TimeSpan.FromDays(1)));
        Assert.Contains("9999.1", File.ReadAllText(RulesUpdate.CachePath));
    }

    [Fact]
    public void Renderer_remedy_is_previewed_applied_with_backup_and_blocked_while_game_runs()
    {
        Sandbox.New();
        var root = Sandbox.Game(userCfg: "g_language = english\nr.GraphicsRenderer = 1\n");
        var cfg = Path.Combine(Sandbox.Live, "user.cfg");
        var (profile, findings) = Scan.Run(Sandbox.Rules(), root);
        var dx = findings.Single(f => f.Id == "vulkan.fallback").Remedy!;
        // Null means nothing blocks the remedy, since the profile lists no running game process.
        Assert.Null(Fixer.Blocker(dx, profile));

        var action = Assert.Single(dx.Auto);
        // The preview succeeds, but the file still has its old line afterwards.
        Assert.True(Fixer.Execute(action, profile, dryRun: true).Ok);
        Assert.Contains("r.GraphicsRenderer = 1", File.ReadAllText(cfg));

        var backup = new BackupSession();
        Assert.True(Fixer.Execute(action, profile, false, backup).Ok);
        // The renderer line is rewritten to 0 in place, and the other line stays as it was.
        Assert.Equal(new[] { "g_language = english", "r.GraphicsRenderer = 0" }, File.ReadAllLines(cfg));
        var copy = Assert.Single(Directory.GetFiles(backup.Dir, "user.cfg", SearchOption.AllDirectories));
        Assert.Contains("r.GraphicsRenderer = 1", File.ReadAllText(copy));

        // The usercfg.renderer remedy removes the renderer line entirely instead of changing its
        // value.
        var back = findings.Single(f => f.Id == "usercfg.renderer").Remedy!.Auto.Single();
        Assert.True(Fixer.Execute(back, profile, false, new BackupSession()).Ok);
        Assert.Equal(new[] { "g_language = english" }, File.ReadAllLines(cfg));

        // The profile is copied with the current test process listed as running, passed in as the
        // process name to look for, so Blocker now refuses the renderer remedy.
        var running = profile with { RunningProcesses = CollectSystem.RunningProcesses(new() { Process.GetCurrentProcess().ProcessName }) };
        Assert.StartsWith("Сначала закрой", Fixer.Blocker(dx, running));
    }

    [Fact]
    public void Failed_backup_copy_leaves_user_cfg_untouched()
    {
        Sandbox.New();
        var root = Sandbox.Game(userCfg: "r.GraphicsRenderer = 1\n");
        var (profile, findings) = Scan.Run(Sandbox.Rules(), root);
        var backup = new BackupSession();
        // A file sits where the backup folder should be, so copying user.cfg into it fails.
        Sandbox.Write(backup.Dir); // файл на месте папки копии — копировать некуда

        var r = Fixer.Execute(findings.Single(f => f.Id == "vulkan.fallback").Remedy!.Auto.Single(), profile, false, backup);

        // The failed copy aborts the action: it reports failure, records no backup, and leaves
        // user.cfg byte for byte as it was, trailing newline included.
        Assert.False(r.Ok);
        Assert.Equal(0, backup.Count);
        Assert.Equal("r.GraphicsRenderer = 1\n", File.ReadAllText(Path.Combine(Sandbox.Live, "user.cfg")));
    }

    [Fact]
    public void Support_archive_packs_the_files_and_scrubs_identifiers_from_the_log_tail()
    {
        Sandbox.New();
        var log = new StringBuilder()
            .AppendLine("<2026-12-10T10:00:01Z> User Login Success - Handle[SpaceJoe] - Time[1]")
            .AppendLine("<2026-12-10T10:00:02Z> AccountLoginCharacterStatus_Character - geid 200012345 - accountId 9876543 - name SpaceJoe - state STATE_CURRENT");
        // The 3100 filler lines put the login lines far from the end of the log. The tail must
        // still contain no "Handle[" text.
        for (int i = 0; i < 3100; i++) log.AppendLine($"<2026-12-10T10:01:00Z> Streaming {i}");
        // This last line repeats the handle and geid from the login lines in free text. The test
        // expects them to become %HANDLE% and %GEID%, the user folder %USER%, and the public
        // address %IP%, while the loopback address stays.
        log.AppendLine(@"<2026-12-10T11:00:00Z> SpaceJoe 200012345 wrote C:\Users\joe\AppData\Local\Star Citizen from 85.12.34.56 via 127.0.0.1");
        var root = Sandbox.Game(log: log.ToString());
        var (profile, findings) = Scan.Run(Sandbox.Rules(), root);
        // Saved first so that state.json exists and can be packed into the archive.
        State.Save(profile);

        // Returns the path of the zip it writes into the given folder.
        var zip = Support.Build(profile, findings, Directory.CreateTempSubdirectory().FullName);

        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(e => e.FullName).ToList();
        foreach (var name in new[] { "ЧИТАТЬ.txt", "state.json", "profile.json", "report.md", "Game.log.tail.txt" })
            Assert.Contains(name, names);
        using var reader = new StreamReader(archive.GetEntry("Game.log.tail.txt")!.Open());
        var tail = reader.ReadToEnd();
        Assert.DoesNotContain("Handle[", tail);
        Assert.Contains(@"%HANDLE% %GEID% wrote C:\Users\%USER%\AppData", tail);
        Assert.Contains("from %IP% via 127.0.0.1", tail);
        Assert.DoesNotContain("SpaceJoe", tail);
    }

    [Fact]
    public void Second_scan_after_a_patch_reports_the_build_change()
    {
        Sandbox.New();
        var root = Sandbox.Game(version: "4.0.1.9300000");
        var (first, _) = Scan.Run(Sandbox.Rules(), root);
        State.Save(first);
        // Calling Game again over the same home overwrites the manifest, so the second scan sees
        // 4.0.2 against the 4.0.1 in the saved state.
        Sandbox.Game(version: "4.0.2.9428615");

        var (_, findings) = Scan.Run(Sandbox.Rules(), root);

        var build = Assert.Single(findings, f => f.Id == "trigger.build");
        Assert.Contains("4.0.1.9300000 → 4.0.2.9428615", build.Title);
        // Saved state exists now, so the first-run trigger must not appear alongside the build
        // change.
        Assert.DoesNotContain("trigger.first-run", Sandbox.Ids(findings));
    }

    [Fact]
    public async Task Start_prints_the_report_applies_a_chosen_remedy_and_packs_support()
    {
        Sandbox.New();
        var root = Sandbox.Game(userCfg: "r.GraphicsRenderer = 1\n");
        // The settings point the game path at the sandbox install and the rules URL at port 1 on
        // localhost, so the start-up rules check never reaches an outside server.
        Sandbox.Write(Settings.FilePath, $$"""{"GamePath":"{{root}}","RulesUrl":"http://localhost:1/rules.json"}""");

        // The child process runs the built program with dotnet and inherits this process's
        // environment, including the sandbox HOME and XDG variables.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScDoctor.dll"));
        using (var app = Process.Start(start)!)
        {
            var output = new StringBuilder();
            var buffer = new char[4096];
            // Reads standard output until the collected text ends with the prompt, waiting at most
            // 60 seconds per read. A zero-length read means the child closed its output, and the
            // test fails showing what it printed so far. The buffer is cleared on return, so each
            // call sees only new output.
            async Task<string> Until(string prompt)
            {
                while (!output.ToString().EndsWith(prompt))
                {
                    var n = await app.StandardOutput.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(60));
                    Assert.True(n > 0, output.ToString());
                    output.Append(buffer, 0, n);
                }
                var text = output.ToString();
                output.Clear();
                return text;
            }
            const string ask = "(пустая строка — выход): ";
            var report = await Until(ask);
            // Finds the first report line that contains the title, drops its first four characters
            // and parses the digits before the first dot. For example, "### 12. title" gives 12.
            int Number(string title) => int.Parse(report.Split("\n").First(l => l.Contains(title))[4..].Split('.')[0]);

            // There is no finding number 99, so the program complains and shows the same prompt
            // again.
            app.StandardInput.WriteLine("99");
            Assert.Contains("Находки с номером «99» нет", await Until(ask));
            // The first-run finding has no automatic remedy, so choosing it only prints a note.
            app.StandardInput.WriteLine(Number("Первый запуск"));
            Assert.Contains("нет автоматического решения", await Until(ask));
            // The renderer finding asks for a yes/no confirmation that mentions the user.cfg
            // backup, and "д" confirms it.
            app.StandardInput.WriteLine(Number("сорвался на Vulkan"));
            Assert.Contains("будет создана копия user.cfg", await Until("(д/н): "));
            app.StandardInput.WriteLine("д");
            Assert.Contains("готово: на следующем запуске Star Citizen будет использовать DirectX", await Until(ask));
            // An empty line ends the session, and the program must exit with code 0.
            app.StandardInput.WriteLine();
            await app.WaitForExitAsync();
            Assert.Equal(0, app.ExitCode);
        }
        Assert.Contains("r.GraphicsRenderer = 0", File.ReadAllText(Path.Combine(Sandbox.Live, "user.cfg")));

        var dir = Directory.CreateTempSubdirectory().FullName;
        // The same start info gets the extra arguments "support" and a folder. The printed output
        // must contain the path of the single zip written there.
        start.ArgumentList.Add("support");
        start.ArgumentList.Add(dir);
        using var support = Process.Start(start)!;
        var printed = await support.StandardOutput.ReadToEndAsync();
        await support.WaitForExitAsync();
        Assert.Contains(Assert.Single(Directory.GetFiles(dir, "sc-doctor-support-*.zip")), printed);
    }
}
