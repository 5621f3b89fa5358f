using System.Diagnostics;

namespace TordaRia.Tests
{
    public class UpdaterTests
    {
        static readonly string Install = UpdaterRun.InstallFolder;
        static readonly string Setup = "setup.exe TARGETDIR=" + Install + " UPDATE=yes /quiet /norestart";

        [Fact]
        public void OnlineUpdate_RunsSetupOfNewVersionAndLogsEvents()
        {
            using var run = new UpdaterRun();
            run.Publish("1.0.1");
            var (code, output) = run.Run(Install, run.Url);
            Assert.Equal(0, code);
            Assert.Contains("/download/windows/Minedex_1_0_1.zip", run.Asked);
            Assert.Contains(Setup, output);
            // The service exe must not be mapped in the updater's process at any request.
            Assert.False(run.ServiceLoaded);
            Assert.Contains(Directory.GetFiles(run.Events, "*.log", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("Source: TordaRia"));
        }

        [Fact]
        public void UpToDate_DownloadsNothing()
        {
            using var run = new UpdaterRun();
            run.Publish("1.0.0");
            var (code, output) = run.Run(Install, run.Url);
            Assert.Equal(0, code);
            Assert.DoesNotContain(Setup, output);
            // Trailing space and CRLF must still compare as equal, so the second run also
            // downloads nothing.
            File.WriteAllText(Path.Combine(run.Site, "download", "windows", "version.txt"), "1.0.0 \r\n");
            Assert.Equal(0, run.Run(Install, run.Url).Code);
            // Exactly two version.txt requests and no zip request across both runs.
            Assert.Equal(new[] { "/download/windows/version.txt", "/download/windows/version.txt" }, run.Asked);
        }

        [Fact]
        public void UpdateSource_ConfigUrlRcAndBaseUrl()
        {
            using var run = new UpdaterRun();
            var config = Path.Combine(run.App, "TordaRia.exe.config");
            // The /cfg prefix marks requests that used the config's URL rather than a command-line
            // URL.
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://updates.example", run.Url + "/cfg"));
            run.Run(Install);
            run.Run(Install, "/rc");
            run.Run(Install, run.Url, "/rc");
            // Without a URL the config base is used, /rc adds an rc folder, and a URL argument
            // replaces the config base.
            Assert.Equal(new[] { "/cfg/download/windows/version.txt", "/cfg/download/windows/rc/version.txt", "/download/windows/rc/version.txt" }, run.Asked);
        }

        [Fact]
        public void ManualUpdate_RunsSetupFromTempUpdateZip()
        {
            using var run = new UpdaterRun();
            run.Publish("1.0.0");
            // A zip in the app's Temp/Update folder is installed even though the published version
            // needs no update.
            UpdaterRun.SetupZip(Path.Combine(run.App, "Temp", "Update", "manual.zip"));
            var (code, output) = run.Run(Install, run.Url);
            Assert.Equal(0, code);
            Assert.Contains("zip file extracted to", output);
            Assert.Contains(Setup, output);
        }

        [Fact]
        public void Failures_ExitOneYetWatchdogAndManualCheckRun()
        {
            using var run = new UpdaterRun();
            Assert.Equal(1, run.Run().Code);
            // Nothing is published, so version.txt returns 404.
            var (code, output) = run.Run(Install, run.Url);
            Assert.Equal(1, code);
            Assert.Contains("404", output);
            // The service start must appear, and before the manual update check, even after the
            // failed online check.
            Assert.InRange(output.IndexOf("[SC] start MinedexService"), 0, output.IndexOf("checking for manuel update"));
        }

        [Fact]
        public void Watchdog_LeavesRunningServiceAlone()
        {
            using var run = new UpdaterRun();
            run.Publish("1.0.0");
            var service = Path.Combine(run.App, "MinedexService");
            // A sleep binary copied under the service's name gives a running MinedexService
            // process for 60 seconds.
            File.Copy("/bin/sleep", service);
            using var process = Process.Start(service, "60");
            try
            {
                var (code, output) = run.Run(Install, run.Url);
                Assert.Equal(0, code);
                Assert.DoesNotContain("[SC]", output);
            }
            finally
            {
                // Killed in finally so the sleeper never outlives a failing test.
                process.Kill();
            }
        }
    }
}
