/*
 * Updates the files in its own folder from a remote version number and zip archive. Main runs the
 * steps in order: clone relaunches the program as a copy so the original executable can be
 * overwritten, and needsUpdate compares the local version.txt with the remote latest.txt. If an
 * update is needed, the service and the DOMAgent and DOMAgentServiceClient processes are stopped,
 * the zip is downloaded and extracted, and its files are copied over the folder. The wasRunning
 * flags and sc, set by the stop methods, decide what the start methods bring back. Each step logs
 * its exception and returns false instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;       // must reference System.IO.Compression.FileSystem
using System.Security.Principal;
using System.Net;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace DOMUpdate
{
    class Program
    {
        /// <summary>
        /// Subfolder of path that receives the downloaded zip and its extracted folder.
        /// </summary>
        static string updatesFolder = "updates/";

        // CONSTANTS
        static string updatesLatestFile = "latest.txt";
        /// <summary>
        /// Set by needsUpdate. It names both the zip file and the folder the zip must contain, so
        /// it is empty until an update is found.
        /// </summary>
        static string updatesLatestVersion = "";
        /// <summary>
        /// Holds the installed version. markAsUpdated does not write it, so it changes only if the
        /// zip brings a new copy.
        /// </summary>
        static string updatesVersionFile = "version.txt";
        /// <summary>
        /// latest.txt and each &lt;version&gt;.zip are requested under this base address.
        /// </summary>
        static string updatesUrl = "http://elbetra.com/updates/domagent/";
        /// <summary>
        /// File names are appended to it directly, with no separator added.
        /// </summary>
        static string path = AppDomain.CurrentDomain.BaseDirectory;
        static string logFileName = "DOMUpdate-log.txt";
        static string clientName = "DOMAgentServiceClient.exe";
        static string updaterOriginalName = "DOMUpdate.exe";
        static string updaterCloneName = "DOMUpdateClone.exe";
        static string agentName = "DOMAgent.exe";
        static bool wasRunningAgent = false;
        static bool wasRunningClient = false;
        static bool wasRunningService = false;
        /// <summary>
        /// With serviceRetries, a status wait lasts at most 30 × 2000 ms, which is 60 seconds.
        /// </summary>
        static int sleepTimeout = 2000;
        static int serviceRetries = 30;
        static bool runByService = false;

        // main variables
        static string myName;
        /// <summary>
        /// Created in stopService and reused by startService. startService touches it only after
        /// wasRunningService is set, which happens after the assignment.
        /// </summary>
        static ServiceController sc;
        static private Process[] workersDOMAgentServiceClient;

        //constants
        static string messageError = "ERROR OCCURED DURING UPDATE";
        static string messageOK = "UPDATE FINISHED OK";
        static string messageNoNeed = "NO NEED FOR UPDATE";

        public static void Main(string[] args)
        {
            // An empty text writes a separator line so that each run stands apart in the log.
            Program.logMe("");
            // True when the process runs under the LocalSystem account.
            if (WindowsIdentity.GetCurrent().IsSystem)
            {
                // the updates were started from the service
                runByService = true;
            }
            // For the original executable clone exits the process and never returns, so only the
            // copy gets past this point.
            if (clone())
            {
                if (runByService)
                {
                    Program.logMe("Started by SYSTEM");
                }
                else
                {
                    Program.logMe("Started manual");
                }
                if (needsUpdate())
                {
                    // The && operators short-circuit: if stopping the service fails, the processes
                    // are left alone. This branch only logs and restarts nothing.
                    if (stopService() && stopDOMAgent() && stopDOMAgentServiceClient())
                    {
                        if (downloadFiles())
                        {
                            if (replaceFiles())
                            {
                                if (startService() && startDOMAgent() && startDOMAgentServiceClient())
                                {
                                    if (markAsUpdated())
                                    {
                                        Program.logMe(messageOK);
                                    }
                                    else
                                    {
                                        Program.logMe(messageError);
                                    }
                                }
                                else
                                {
                                    Program.logMe(messageError);
                                }
                            }
                            else
                            {
                                Program.logMe(messageError);
                                // Tries to bring back whatever had been stopped. Each start method
                                // checks its own flag, and their results are ignored here.
                                startService(); startDOMAgent(); startDOMAgentServiceClient();
                            }
                        }
                        else
                        {
                            Program.logMe(messageError);
                            startService(); startDOMAgent(); startDOMAgentServiceClient();
                        }
                    }
                    else
                    {
                        Program.logMe(messageError);
                    }
                }
            }
            else
            {
                Program.logMe(messageError);
            }
        }

        /// <summary>
        /// Decides by the running executable's name. Under the original name it copies itself to
        /// the clone name, starts the copy and exits. Under any other name it logs its version and
        /// lets Main continue.
        /// </summary>
        public static bool clone()
        {
            try
            {
                myName = AppDomain.CurrentDomain.FriendlyName;
                Program.logMe("Started " + myName);
                if(myName == updaterOriginalName)
                {
                    // Overwrite is true, so a copy left by an earlier run is replaced.
                    File.Copy(path + updaterOriginalName, path + updaterCloneName, true);
                    Program.logMe("Updater cloned");
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = false;
                    startInfo.UseShellExecute = true;
                    startInfo.FileName = path + updaterCloneName;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    // The following arguments are passed to the executable
                    startInfo.Arguments = "";

                    Process.Start(startInfo);
                    // Ends the original right after the clone starts, so DOMUpdate.exe is no
                    // longer running when the update copies its files. The exit code is 1 even on
                    // this normal path.
                    System.Environment.Exit(1);
                }
                else
                {
                    // Fails if no file by this name exists in path, and then Main logs an error
                    // and stops.
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(path + myName);
                    Program.logMe("Version of " + myName + ": " + myFileVersionInfo.ProductVersion);
                }               

                return true;
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares with System.Version, which goes part by part as numbers: "1.2.0" &lt; "1.10.0"
        /// is true, although a string comparison would say the opposite. If version.txt is missing
        /// or empty, the update goes ahead without parsing latest. A network error or a version
        /// that cannot be parsed returns false, and nothing is updated.
        /// </summary>
        public static bool needsUpdate()
        {
            try
            {
                // gets current downloaded version
                string currentVersion = "";
                if (File.Exists(path + updatesVersionFile))
                {
                    currentVersion = System.IO.File.ReadAllText(path + updatesVersionFile).Trim();
                }
                Program.logMe("currentVersion = " + currentVersion);
                // gets latest available version
                WebClient client = new WebClient();
                string latestVersion = client.DownloadString(updatesUrl + updatesLatestFile).Trim();
                Program.logMe("latestVersion = " + latestVersion);
                // compares
                if ((currentVersion == "") || (new Version(currentVersion) < new Version(latestVersion)))
                {
                    // current is empty or older than latest
                    updatesLatestVersion = latestVersion;
                    Program.logMe("Must be updated");
                    return true;
                }
                else
                {
                    Program.logMe(messageNoNeed);
                    return false;
                }            
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the service only if it is Running, then polls until it is Stopped or the retries
        /// run out. Any other state returns true without waiting and leaves wasRunningService
        /// false. If the service does not exist, reading Status throws and the whole update stops.
        /// </summary>
        public static bool stopService()
        {
            try
            {
                sc = new ServiceController("LORRITOR DOMAgent Service");
                Program.logMe("LORRITOR DOMAgent Service status: " + sc.Status);
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    wasRunningService = true;
                    sc.Stop();
                    int retries = serviceRetries;
                    while ((retries > 0) && (sc.Status != ServiceControllerStatus.Stopped))
                    {
                        Thread.Sleep(sleepTimeout);
                        sc.Refresh();
                        retries--;
                    }
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        Program.logMe("LORRITOR DOMAgent Service could not be stopped");
                        return false;
                    }
                    Program.logMe("LORRITOR DOMAgent Service stopped");
                }
                return true;
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        public static bool stopDOMAgent()
        {
            try
            {
                // Matches every process with this name, not only one started from this folder.
                // Each one is killed and awaited so that its executable can be overwritten.
                Process[] workersDOMAgent = Process.GetProcessesByName("DOMAgent");
                if(workersDOMAgent.Length>0)
                {
                    foreach (Process worker in workersDOMAgent) { worker.Kill(); worker.WaitForExit(); }
                    // Set only after all the kills succeed. If one throws, the flag stays false
                    // and startDOMAgent will not start the agent again.
                    wasRunningAgent = true;
                    Program.logMe("Stopped DOMAgent.exe");
                }
                else
                {
                    Program.logMe("DOMAgent.exe was not running");
                }
                return true;
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        public static bool stopDOMAgentServiceClient()
        {
            try
            {
                workersDOMAgentServiceClient = Process.GetProcessesByName("DOMAgentServiceClient");
                if (workersDOMAgentServiceClient.Length > 0)
                {
                    // Unlike stopDOMAgent, the flag is set before the kills, so it stays true even
                    // if a kill throws.
                    wasRunningClient = true;
                    foreach (Process worker in workersDOMAgentServiceClient) { worker.Kill(); worker.WaitForExit(); }
                    Program.logMe("Stopped DOMAgentServiceClient.exe");
                }
                else
                {
                    Program.logMe("DOMAgentServiceClient.exe was not running");
                }
                return true;
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        public static bool downloadFiles()
        {
            try
            {
                // Does nothing if the folder already exists.
                Directory.CreateDirectory(path + updatesFolder);
                WebClient myWebClient = new WebClient();
                string myStringWebResource = updatesUrl + updatesLatestVersion + ".zip";
                Program.logMe("Downloading " + myStringWebResource);
                myWebClient.DownloadFile(myStringWebResource, path + updatesFolder + updatesLatestVersion + ".zip");
                // Checks that the file landed where later steps look for it, and otherwise turns
                // that into a logged failure.
                if (File.Exists(path + updatesFolder + updatesLatestVersion + ".zip"))
                {
                    Program.logMe("Downloaded");
                    return true;
                }
                else
                {
                    throw new Exception("Download files could not be downloaded");
                }
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        /// <summary>
        /// The zip is extracted into updatesFolder, and files are then taken from
        /// updatesFolder/&lt;version&gt;. So the archive must hold a top folder named exactly like
        /// the version. Only that folder's top-level files are copied; subfolders are not.
        /// </summary>
        public static bool replaceFiles()
        {
            try
            {
                Program.logMe("Extracting");
                // ExtractToDirectory throws if a file it would write already exists. The folder
                // from an earlier extraction of this version is therefore removed first.
                if(Directory.Exists(path+updatesFolder+updatesLatestVersion))
                {
                    Directory.Delete(path + updatesFolder + updatesLatestVersion, true);
                }
                ZipFile.ExtractToDirectory(path + updatesFolder + updatesLatestVersion + ".zip", path + updatesFolder);
                Program.logMe("Extracted");
                // overwrites files
                DirectoryInfo directoryInfo = new DirectoryInfo(path + updatesFolder + updatesLatestVersion);
                FileInfo[] Files = directoryInfo.GetFiles();
                foreach (FileInfo file in Files)
                {
                    Program.logMe("file: " + file.Name);
                    File.Copy(path + updatesFolder + updatesLatestVersion + "/" + file.Name, path + file.Name, true); // third parameter is overwrite flag
                }
                Program.logMe("Overwritten");
                return true;
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }

        }

        /// <summary>
        /// Restarts only a service that stopService found running, through the same sc. It then
        /// waits up to the same 60 seconds for the Running status.
        /// </summary>
        public static bool startService()
        {
            try
            {
                if (wasRunningService)
                {
                    // restarts service

                    try
                    {
                        // Throws if the service cannot be started. The error is logged and false
                        // is returned before any waiting.
                        sc.Start();
                        Program.logMe("Trying to restart LORRITOR DOMAgent Service");
                    }
                    catch(Exception e)
                    {
                        Program.logMe(e.Message);
                        return false;
                    }
                    int retries = serviceRetries;
                    while ((retries > 0) && (sc.Status != ServiceControllerStatus.Running))
                    {
                        Thread.Sleep(sleepTimeout);
                        sc.Refresh();
                        retries--;
                    }
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        Program.logMe("LORRITOR DOMAgent Service could not be started");
                        return false;
                    }
                    Program.logMe("Restarted LORRITOR DOMAgent Service");
                }
                return true;
            }
            catch (Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        public static bool startDOMAgent()
        {
            try
            {
                // The agent is started again only if stopDOMAgent killed at least one instance.
                if (wasRunningAgent)
                {
                    // restarts DOMAgent
                    Program.logMe("Trying to restart DOMAgent");
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = false;
                    startInfo.UseShellExecute = true;
                    startInfo.FileName = path + agentName;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    // The following arguments are passed to the executable
                    startInfo.Arguments = "";

                    Process.Start(startInfo);
                    Program.logMe("Restarted DOMAgent");
                }
                return true;
            }
            catch(Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        public static bool startDOMAgentServiceClient()
        {
            try
            {
                if (wasRunningClient)
                {
                    // Under the SYSTEM account the client is not started again, even though it was
                    // running, and the method still returns true.
                    if(runByService)
                    {
                        Program.logMe("Update started by SYSTEM, no need to restart DOMAgentServiceClient");
                    }
                    else
                    {
                        // restarts DOMAgentServiceClient
                        Program.logMe("Trying to restart DOMAgentServiceClient");
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.CreateNoWindow = false;
                        startInfo.UseShellExecute = false;
                        startInfo.FileName = path + clientName;
                        startInfo.WindowStyle = ProcessWindowStyle.Normal;
                        // The following arguments are passed to the executable
                        startInfo.Arguments = "";

                        Process.Start(startInfo);
                        Program.logMe("Restarted DOMAgentServiceClient");
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                Program.logMe(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Records nothing and always returns true, so the final step never fails.
        /// </summary>
        public static bool markAsUpdated()
        {
            Program.logMe("SKIPPED: Local version info saved");
            return true;
        }

        /// <summary>
        /// Opens the log beside the executable in append mode, writes one timestamped line and
        /// closes it on every call. An empty text writes a single space with no timestamp.
        /// </summary>
        public static void logMe(String text)
        {
            // logs text in the log file
            StreamWriter writer = File.AppendText(path + logFileName);
            if (text != "")
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
            }
            else
            {
                writer.WriteLine(" ");
            }
            writer.Close();
        }
    }
}
