/*
 * Updates an installed Minedex service and makes sure the service is running afterwards. Main
 * holds a global mutex so only one instance runs. It first compares the service executable's
 * version with a version string fetched from the check URL; if they differ, it downloads and
 * extracts the matching zip and runs its setup.exe silently. It then looks for a manually placed
 * zip under Temp\Update and installs that the same way. After each of the two phases,
 * CheckServiceAgain restarts the service if it is not running. The process exits with the last
 * setup exit code, or 1 on an error.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TordaRia
{
    class Program
    {
        /// <summary>
        /// Default base URL, used when the CheckUrl app setting is missing or empty.
        /// </summary>
        static string checkUrl = "https://updates.example/download/windows"; 
        private static void Debug(string msg)
        {
        }

        static void Main(string[] args)
        {
            try
            {



                // The "Global\" prefix makes the mutex visible across all sessions. If another
                // instance already owns it, WaitOne gives up after 1 ms and the throw below
                // reaches the outer catch, which exits with code 1.
                using (Mutex mutex = new Mutex(true, "Global\\TordaRia"))
                {
                    if (mutex.WaitOne(1) == false)
                    {
                        // allready instance running, just exit
                        throw new ApplicationException("allready running application");
                    }


                    var rc = 0;
                    try
                    {
                        
                        checkUrl = ConfigurationManager.AppSettings["CheckUrl"];
                        if( string.IsNullOrEmpty(checkUrl ))
                        {
                            checkUrl = "https://updates.example/download/windows";
                        }
                        Info("Check url is:" + checkUrl);

                        // args[0] is required. If it is missing, the IndexOutOfRangeException is
                        // caught below, rc becomes 1, and only the manual-update phase still runs.
                        var installFolder = args[0];
                        Info("Install folder is:" + installFolder);

                        Debug(installFolder);

                        if (args.Length > 1)
                        {
                            if (args[1].StartsWith("http"))
                            {
                                checkUrl = args[1] + @"/download/windows";
                                if (args.Length == 3 && args[2].Equals("/rc"))
                                {
                                    checkUrl += args[2];
                                }
                            }
                            else if (args[1].Equals("/rc"))
                            {
                                checkUrl += args[1];
                            }
                            Info("Check url overrided:" + checkUrl);

                        }

                        var currentVersion = GetCurrentVersion(installFolder);
                        Info("Current version is:" + currentVersion);

                        // Trimming drops the trailing newline or spaces of the downloaded text, so
                        // the string comparison below matches GetCurrentVersion's
                        // "major.minor.build" form exactly.
                        var webVersion = GetWebVersion(checkUrl + @"/version.txt").Trim();
                        Info("Web version is:" + webVersion);

                        // Any difference triggers an install, a downgrade included. Example: web
                        // "2.5.14" leads to the file "Minedex_2_5_14.zip".
                        if (currentVersion != webVersion)
                        {
                            var setupFolder = DownloadSetup(checkUrl + @"/Minedex_" + webVersion.Replace(".","_") + ".zip");
                            Info("zip file downloaded");

                            // Start the child process.
                            ProcessStartInfo p = new ProcessStartInfo();
                            p.FileName = Path.Combine(setupFolder, "setup.exe");
                            // Quotes are stripped from the folder so it can be wrapped in exactly
                            // one pair. Example: "C:\Program Files\Minedex" becomes
                            // TARGETDIR="C:\Program Files\Minedex".
                            p.Arguments = @" TARGETDIR=""" + installFolder.Replace("\"", "") + @""" UPDATE=yes /quiet /norestart";
                            p.CreateNoWindow = false;
                            p.WindowStyle = ProcessWindowStyle.Hidden;
                            p.UseShellExecute = false;
                            // Blocks until setup finishes, so the service check below runs only
                            // after installation has ended.
                            using (Process x = Process.Start(p))
                            {
                                Info("update process started");
                                Info("update process: " + p.FileName + " " + p.Arguments);
                                x.WaitForExit();
                                rc = x.ExitCode;
                                Info("update process finished: " + rc);
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Debug(x.ToString());
                        Error(x.Message);
                        rc = 1;

                    }
                    finally
                    {
                        // Runs whether the update succeeded or failed, so an update that stopped
                        // the service does not leave it down.
                        CheckServiceAgain();
                    }
                    try
                    {
                        // check updaye ailable in "temp" folder
                        var checkpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Update");
                        Info("checking for manuel update " + checkpath);

                        if (Directory.Exists(checkpath))
                        {
                            // Only the first zip found is installed; further zips wait for later
                            // runs.
                            var zip = Directory.GetFiles(checkpath, "*.zip").FirstOrDefault();
                            if (zip != null)
                            {
                                try
                                {
                                    // Same folder that DownloadSetup uses. It is wiped first so
                                    // setup.exe comes from this archive only.
                                    var setupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinedexTemp");
                                    if (Directory.Exists(setupFolder))
                                    {
                                        Directory.Delete(setupFolder, true);
                                    }
                                    Directory.CreateDirectory(setupFolder);

                                    ZipFile.ExtractToDirectory(zip, setupFolder);
                                    Info("zip file extracted to " + setupFolder);

                                    var installFolder = args[0];
                                    Info("Install folder is:" + installFolder);

                                    // Start the child process.
                                    ProcessStartInfo p = new ProcessStartInfo();
                                    p.FileName = Path.Combine(setupFolder, "setup.exe");
                                    p.Arguments = @" TARGETDIR=""" + installFolder.Replace("\"", "") + @""" UPDATE=yes /quiet /norestart";
                                    p.CreateNoWindow = false;
                                    p.WindowStyle = ProcessWindowStyle.Hidden;
                                    p.UseShellExecute = false;
                                    using (Process x = Process.Start(p))
                                    {
                                        Info(" update process started");
                                        x.WaitForExit();
                                        rc = x.ExitCode;
                                    }
                                    // The zip is deleted only when setup ran without an exception,
                                    // whatever its exit code. After a failure it stays and is
                                    // retried on the next run.
                                    File.Delete(zip);
                                }
                                catch (Exception x)
                                {
                                    Debug(x.ToString());
                                    Error(x.Message);
                                    rc = 1;
                                }

                            }
                        }
                    }
                    finally
                    {
                        CheckServiceAgain();
                    }

                    // A manual install overwrites the exit code from the web update phase.
                    Environment.Exit(rc);
                }
            }
            catch (Exception x)
            {
                Debug(x.ToString());
                Error(x.Message);
                Environment.Exit(1);
            }

        }

        private static void StopService()
        {
        }
        /// <summary>
        /// Starts the service through sc.exe when no process named "MinedexService" is found.
        /// Failures are logged and never propagate.
        /// </summary>
        private static void CheckServiceAgain()
        {
            try
            {

                const string serviceName = "MinedexService.exe";

                var procName = serviceName.Replace(".exe", "");

                var p = Process.GetProcessesByName(procName);

                if (p.Length == 0)
                {
                    Process.Start("sc.exe", "start MinedexService").WaitForExit();
                }
            }
            catch (Exception x)
            {

                Error(x.Message);
            }

        }

        private static string GetCurrentVersion(string folder)
        {
            var serviceExe = Path.Combine(folder, "MinedexService.exe");

            Debug(serviceExe);

            var myVersion = AssemblyName.GetAssemblyName(serviceExe).Version;
            return myVersion.Major + "." + myVersion.Minor + "." + myVersion.Build;
        }
        private static string GetWebVersion(string url)
        {

            using (var wc = new WebClient())
            {

                var data = wc.DownloadData(url);

                return Encoding.UTF8.GetString(data);

            }

        }

        /// <summary>
        /// The whole archive is downloaded into memory before the folder is touched, so a failed
        /// download leaves no partial folder. setup.exe is expected at the archive's root, next to
        /// the saved minedex.zip.
        /// </summary>
        private static string DownloadSetup(string url)
        {

            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinedexTemp");

            try
            {
                using (var wc = new WebClient())
                {

                    var data = wc.DownloadData(url);

                    if (Directory.Exists(target))
                    {
                        Directory.Delete(target, true);
                    }

                    Directory.CreateDirectory(target);

                    var zip = Path.Combine(target, "minedex.zip");

                    File.WriteAllBytes(zip, data);

                    ZipFile.ExtractToDirectory(zip, target);

                    return target;

                }
            }
            catch (Exception x)
            {
                // Clears a partly written or extracted folder, then rethrows so Main logs the
                // error and sets exit code 1.
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
                throw x;

            }



        }

        private static void Info(string msg)
        {
            Logger.Info(msg);
        }

        private static void Error(string msg)
        {
            Logger.Error(msg);
        }
    }
}
