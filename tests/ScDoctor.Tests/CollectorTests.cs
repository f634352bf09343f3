using System.Diagnostics;
using Xunit;

namespace ScDoctor.Tests;

public class CollectorTests
{
    static string Cache(string name) => Path.Combine(CollectCache.ShaderRoot, name);

    /// <summary>
    /// SetLength sets the size without writing data, so a 600 MiB cache costs almost nothing on
    /// disk.
    /// </summary>
    static void Sparse(string path, long bytes, DateTime time)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var f = File.Create(path)) f.SetLength(bytes);
        File.SetLastWriteTime(path, time);
    }

    [Fact]
    public void Shader_caches_are_split_judged_and_turned_into_findings()
    {
        Sandbox.New();
        var games = CollectGame.FindAll(Sandbox.Game());
        // A build tag older than the sandbox install's must come out stale.
        Sandbox.Write(Path.Combine(Cache("sc-alpha-4.0.1-9300000_aaaa"), "shader.bin"));
        // A folder without a build tag is never judged stale.
        Sandbox.Write(Path.Combine(Cache("crashes"), "dump.dmp"));
        // Two folders share one build tag. The older, bigger one (600L << 20 = 629,145,600 bytes)
        // is the one offered for removal.
        Sparse(Path.Combine(Cache("sc-alpha-4.0.2-9428615_old1"), "vkpipelinecache.bin"), 600L << 20, new DateTime(2026, 11, 1));
        Sparse(Path.Combine(Cache("sc-alpha-4.0.2-9428615_new2"), "vkpipelinecache.bin"), 1 << 20, new DateTime(2026, 12, 10));
        var target = Directory.CreateTempSubdirectory().FullName;
        Sandbox.Write(Path.Combine(target, "big.bin"));
        // The symbolic link must be reported as a link with 0 bytes, so the file behind it is not
        // counted. Creating it may need developer mode or admin rights on Windows.
        Directory.CreateSymbolicLink(Cache("sc-alpha-4.0.2-9428615_link"), target);

        // Caches are keyed by hash when one was parsed, otherwise by folder name such as
        // "crashes".
        var caches = CollectCache.Game(games).ToDictionary(c => c.Hash.Length > 0 ? c.Hash : c.FolderName);

        Assert.True(caches["aaaa"].Stale);
        // Bytes 4 shows that Sandbox.Write's default content is four bytes.
        Assert.Equal(("sc-alpha-4.0.1-9300000", 4L, 1), (caches["aaaa"].BuildTag, caches["aaaa"].Bytes, caches["aaaa"].Files));
        Assert.False(caches["crashes"].Stale);
        Assert.False(caches["new2"].Stale);
        Assert.Equal(new DateTime(2026, 12, 10), caches["new2"].PipelineWrite);
        Assert.True(caches["link"].IsLink);
        Assert.Equal(0, caches["link"].Bytes);

        var profile = Sandbox.Profile() with { Games = games, ShaderCaches = caches.Values.ToList() };
        var findings = Rules.Evaluate(profile, Sandbox.Rules());
        Assert.Equal(Cache("sc-alpha-4.0.1-9300000_aaaa"), findings.Single(f => f.Id == "cache.stale").Remedy!.Auto.Single().Args["path"]);
        var dupe = findings.Single(f => f.Id == "cache.dupe").Remedy!;
        Assert.Equal(Cache("sc-alpha-4.0.2-9428615_old1"), dupe.Auto.Single().Args["path"]);
        Assert.Contains("cache.link", Sandbox.Ids(findings));

        // Манифест не прочитан — не знаем, что устарело, и ничего не отдаём под удаление.
        Assert.DoesNotContain(CollectCache.Game(new() { games[0] with { Branch = "?" } }), c => c.Stale);
        Assert.DoesNotContain(CollectCache.Game(new()), c => c.Stale);
    }

    [Fact]
    public void Vendor_caches_are_found_under_local_app_data()
    {
        Sandbox.New();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Sandbox.Write(Path.Combine(local, "NVIDIA", "DXCache", "a.bin"), "12345");
        Sandbox.Write(Path.Combine(local, "AMD", "VkCache", "b.bin"));

        var caches = CollectCache.Vendor();

        // The order is asserted too: NVIDIA comes before AMD.
        Assert.Equal(new[] { ("NVIDIA", 5L), ("AMD", 4L) }, caches.Select(c => (c.Vendor, c.Bytes)));
    }

    [Fact]
    public void Hosts_file_lines_that_redirect_rsi_are_reported()
    {
        Sandbox.New();
        var root = Directory.CreateTempSubdirectory().FullName;
        // The commented line is ignored and localhost is not an RSI entry. Leading spaces are
        // trimmed and case is kept.
        Sandbox.Write(Path.Combine(root, "System32", "drivers", "etc", "hosts"),
            "# 0.0.0.0 robertsspaceindustries.com\n127.0.0.1 localhost\n0.0.0.0 robertsspaceindustries.com\n  0.0.0.0 CloudImperium.io\n");
        // The collector locates the hosts file through SystemRoot, so pointing it at the temp
        // folder redirects the read.
        Environment.SetEnvironmentVariable("SystemRoot", root);

        var net = CollectNetwork.Read();

        Assert.Equal(new[] { "0.0.0.0 robertsspaceindustries.com", "0.0.0.0 CloudImperium.io" }, net.HostsBlocks);
        Assert.Contains("net.hosts", Sandbox.Ids(Rules.Evaluate(Sandbox.Profile() with { Network = net }, Sandbox.Rules())));
    }

    [Fact]
    public void Running_processes_lists_only_the_watched_names_that_run()
    {
        var self = Process.GetCurrentProcess().ProcessName;
        // The test process itself is always running, which makes it a stable positive. Input order
        // is kept and absent names are dropped.
        Assert.Equal(new[] { self }, CollectSystem.RunningProcesses(new() { "StarCitizen-not-running", self }));
    }
}
