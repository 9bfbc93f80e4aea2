/*
 * Integration tests that run the real host from Program.CreateHostBuilder against the machine's
 * own /dev, spool, config and log paths. SetUp gives each test a known set of /dev/gsmmodem* links
 * and a status file, or no status file. The tests then run the host and assert on files it leaves
 * behind and on log text. Each test first records the log's length so it reads only what its own
 * run appended.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace modemsearchNew.Tests;

// The program runs as root on the machine's real paths, so these tests run one after another in one class.
[SupportedOSPlatform("linux")]
public class WorkerTests
{
    private const string Status = "/var/spool/sms/stats/status";
    private const string Log = "/var/log/modemsearchNew.log";
    private const string RunLog = "/var/ramlog/smsd_run_GSM1.log";

    private static void SetUp(string status, params string[] links)
    {
        // Clears leftover gsmmodem entries so the host sees only the links this test names.
        foreach(var file in Directory.GetFiles("/dev", "gsmmodem*"))
            File.Delete(file);
        foreach(var link in links)
            File.CreateSymbolicLink("/dev/" + link, "/dev/null");

        Directory.CreateDirectory(Path.GetDirectoryName(Status)!);
        // A null status deletes the file, so the host runs with no status report.
        if(status is null)
            File.Delete(Status);
        else
            File.WriteAllText(Status, status);
    }

    /// <summary>
    /// A missing log counts as length 0, so LogSince reads from the start once the host creates it.
    /// </summary>
    private static long LogLength() => File.Exists(Log) ? new FileInfo(Log).Length : 0;

    private static string LogSince(long start)
    {
        // FileShare.ReadWrite lets this read succeed while the running host still holds the log
        // open for writing.
        using var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = start;
        return new StreamReader(stream).ReadToEnd();
    }

    private static IHost BuildHost(string environment)
    {
        // The variable is process-wide and is read when the builder is built, so it must be set
        // before CreateHostBuilder runs.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", environment);
        return Program.CreateHostBuilder(Array.Empty<string>()).Build();
    }

    // One pass, as in Development; returns what the pass logged.
    private static async Task<string> RunPass()
    {
        var start = LogLength();
        // WaitAsync throws TimeoutException if the Development host has not stopped by itself
        // within 60 seconds.
        await BuildHost("Development").RunAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return LogSince(start);
    }

    private static async Task WaitForLog(long start, string text, int count)
    {
        // Polls once a second for at most 90 seconds and returns without failing on timeout, so
        // the later asserts report any shortfall. Regex.Escape keeps the '*' in texts such as
        // "/dev/gsmmodem*" literal.
        for(var seconds = 0; seconds < 90 && Regex.Matches(LogSince(start), Regex.Escape(text)).Count < count; seconds++)
            await Task.Delay(1000);
    }

    [Fact]
    public async Task OnePassConfiguresSmstoolsForTheModemLinks()
    {
        // Two links with a gap in their numbers: the asserts below expect ports 1-2, so the GSM
        // numbering does not follow the link suffix.
        SetUp("GSM1:\t10-12-26 10:00:00,\tIdle,\t0,\t0,\t0,\tssi: -63 dBm\nGSM2:\t10-12-26 10:00:00,\tBlocked,\t0,\t0,\t0,\tssi: -71 dBm\n", "gsmmodem1", "gsmmodem3");
        File.WriteAllText("/dev/gsmmodemX", "");
        foreach(var port in new[] { 1, 2 })
            if(Directory.Exists($"/mnt/flash/spool/GSM{port}"))
                Directory.Delete($"/mnt/flash/spool/GSM{port}", true);
        Directory.CreateDirectory("/var/ramlog");
        File.WriteAllText(RunLog, "+CSQ: 25,0\n");
        // File.Delete takes no wildcard, so this removes only a file literally named with '*'. The
        // assert after the pass checks that no such file has appeared.
        File.Delete("/var/ramlog/smsd_run_GSM*");

        var log = await RunPass();

        Assert.False(File.Exists("/dev/gsmmodemX"));
        foreach(var port in new[] { 1, 2 })
            Assert.Equal((UnixFileMode)0b111_111_111, File.GetUnixFileMode($"/mnt/flash/spool/GSM{port}"));

        var conf = File.ReadAllText("/etc/smsd.conf");
        Assert.Contains("devices= GSM* 1-2", conf);
        foreach(var link in new[] { "gsmmodem1", "gsmmodem3" })
        {
            // The \1 backreference requires the queue name to carry the same number as its
            // section, whichever number the link got.
            var section = Regex.Match(conf, $@"\[GSM(\d)\]\ndevice = /dev/{link}\nqueues = ALL,GSM\1\n");
            Assert.True(section.Success, link);
            Assert.Contains($"GSM{section.Groups[1].Value} = /mnt/flash/spool/GSM{section.Groups[1].Value}", conf);
        }

        Assert.Equal("1", File.ReadAllText("/mnt/ModemCount"));
        Assert.Contains("Blocked modem count from /var/spool/sms/stats/status is: 1", log);
        Assert.Contains("Stopping smstools...", log);
        Assert.Contains("Starting smstools", log);
        Assert.Equal("", File.ReadAllText(RunLog));
        Assert.False(File.Exists("/var/ramlog/smsd_run_GSM*"));
    }

    [Fact]
    public async Task FailedModemsMissingStatusAndErrorsAreHandled()
    {
        // A row without ssi: and one in a state the program does not know are failed modems.
        SetUp("GSM1:\t10-12-26 10:00:00,\tModem not registered,\t0,\t0,\t0\nGSM2:\t10-12-26 10:00:00,\tTrying to connect,\t0,\t0,\t0,\tssi: -90 dBm\n", "gsmmodem1", "gsmmodem2");
        var log = await RunPass();
        Assert.Contains("GSM1:\t10-12-26 10:00:00,\tModem not registered", log);
        Assert.Contains("Failed modem count from /var/spool/sms/stats/status is: 2", log);
        // The pass deletes the status file it read, so the next pass finds none.
        Assert.False(File.Exists(Status));

        log = await RunPass();
        Assert.Contains("Could not open file /var/spool/sms/stats/status", log);
        Assert.Equal("2", File.ReadAllText("/mnt/ModemCount"));

        File.Delete("/mnt/ModemCount");
        // A directory at this path makes the host's write fail, so it should log "Error =". The
        // finally block removes it so later runs can write the file again.
        Directory.CreateDirectory("/mnt/ModemCount");
        try
        {
            log = await RunPass();
        }
        finally
        {
            Directory.Delete("/mnt/ModemCount");
        }
        Assert.Contains("Error =", log);
    }

    [Fact]
    public async Task TheServiceRestartsSmstoolsOnlyWhenTheModemsChange()
    {
        SetUp(null, "gsmmodem1");
        var start = LogLength();
        using var host = BuildHost("Production");
        await host.StartAsync();

        await WaitForLog(start, "Modem count from /dev/gsmmodem*", 2);
        File.CreateSymbolicLink("/dev/gsmmodem2", "/dev/null");
        await WaitForLog(start, "Starting smstools", 2);
        await host.StopAsync();

        // Text before the first marker lands in passes[0]. passes[1] is the first pass, passes[2]
        // the pass with no change, and passes[3] the pass after gsmmodem2 appeared.
        var passes = LogSince(start).Split("Modem count from /dev/gsmmodem*");
        Assert.Contains("Stopping smstools...", passes[1]);
        Assert.DoesNotContain("Stopping smstools...", passes[2]);
        Assert.Contains("Stopping smstools...", passes[3]);
        Assert.Contains("devices= GSM* 1-2", File.ReadAllText("/etc/smsd.conf"));
    }
}
