/*
 * Drives the built TordaRia.exe as a child mono process against a local HTTP site, all inside one
 * temporary folder that Dispose removes. The constructor copies the exe and its config into App
 * and starts the listener, whose Serve loop runs in the background until Dispose closes it.
 * Publish and SetupZip fill Site or the app folder before Run is called. During Run, Serve logs
 * every requested path in Asked and checks the running updater's memory maps, so Asked and
 * ServiceLoaded are only meaningful once Run has returned.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace TordaRia.Tests
{
    // One run of the built TordaRia.exe under mono, as its users run it: its own app folder, HOME and event log,
    // stubs/ first on PATH, and an HttpListener serving the temporary folder Site and recording the paths asked for,
    // and whether the service's exe was then mapped (so locked, on Windows) in the updater's process.
    public sealed class UpdaterRun : IDisposable
    {
        /// <summary>
        /// Trimming the trailing separator makes Parent step up from the output folder itself
        /// rather than from an empty last segment.
        /// </summary>
        static readonly DirectoryInfo TestBin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        /// <summary>
        /// Four levels above tests/bin/&lt;configuration&gt;/&lt;framework&gt;, i.e. the repository
        /// root holding src, stubs and tests.
        /// </summary>
        static readonly string Root = TestBin.Parent!.Parent!.Parent!.Parent!.FullName;
        public static readonly string InstallFolder = Built("stubs/MinedexService");

        readonly string temp = Directory.CreateTempSubdirectory("tordaria").FullName;
        readonly HttpListener listener = new HttpListener();
        public readonly List<string> Asked = new List<string>();
        public bool ServiceLoaded;
        Process? running;
        public readonly string Url;

        public UpdaterRun()
        {
            Directory.CreateDirectory(App);
            foreach (var file in new[] { "TordaRia.exe", "TordaRia.exe.config" })
            {
                File.Copy(Path.Combine(Built("src"), file), Path.Combine(App, file));
            }
            // Binding port 0 lets the OS pick a free loopback port, which the probe releases for
            // the HttpListener to reuse.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The task is not awaited; it ends on its own once Dispose closes the listener.
            _ = Serve();
        }

        public string App => Path.Combine(temp, "app");
        public string Site => Path.Combine(temp, "site");
        public string Events => Path.Combine(temp, "events");

        /// <summary>
        /// Uses the test's own configuration folder name, so with Debug, Built("src") gives
        /// Root/src/bin/Debug/net48.
        /// </summary>
        static string Built(string project) => Path.Combine(Root, project, "bin", TestBin.Parent!.Name, "net48");

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // After listener.Close() this throws, and the catch below is how the loop
                    // stops.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var path = context.Request.Url!.AbsolutePath;
                // Serve continues on thread-pool threads while tests read Asked, so additions are
                // serialised.
                lock (Asked)
                {
                    Asked.Add(path);
                }
                // Reads Linux's /proc maps for the updater process, so this is true if the service
                // exe was mapped when any request arrived; once set, it stays set.
                ServiceLoaded |= running != null && File.ReadAllText("/proc/" + running.Id + "/maps").Contains("MinedexService.exe");
                // A request for /download/windows/version.txt maps to
                // Site/download/windows/version.txt.
                var file = Path.Combine(Site, path.TrimStart('/'));
                if (File.Exists(file))
                {
                    context.Response.OutputStream.Write(File.ReadAllBytes(file));
                }
                else
                {
                    // Missing files get an empty 404 response, which the updater reports as a
                    // failure.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        // The site's version.txt under download/windows, and the update zip of that version.
        public void Publish(string version)
        {
            var folder = Path.Combine(Site, "download", "windows");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "version.txt"), version + "\n");
            // Dots become underscores, so 1.0.1 is served as Minedex_1_0_1.zip.
            SetupZip(Path.Combine(folder, "Minedex_" + version.Replace('.', '_') + ".zip"));
        }

        // A zip holding the setup.exe stand-in.
        public static void SetupZip(string zip)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(Path.Combine(Built("stubs/setup"), "setup.exe"), "setup.exe");
        }

        public (int Code, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(App, "TordaRia.exe"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["HOME"] = Path.Combine(temp, "home");
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + Events;
            // Storing the process in running lets Serve inspect its maps while requests come in.
            using var process = running = Process.Start(start)!;
            // Stderr is drained asynchronously while stdout is read, so neither full pipe can
            // block the child; stderr text is appended after stdout, not interleaved.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(temp, true);
        }
    }
}
