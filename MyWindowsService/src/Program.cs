/*
 * Runs as a Windows service that repeatedly requests a URL built from settings.ini and logs each
 * response. The constructor reads six key=value lines in a fixed order and composes the request
 * URL. OnStart launches a worker thread that loops while the shared serviceStarted flag is true:
 * it downloads, logs, then sleeps timeframe seconds. OnStop clears the flag and waits for the
 * worker. The constructor, worker and OnStop all write to a daily log file through writeLog.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Net;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace MyWindowsService
{
    class Program : ServiceBase
    {
        public static void Main(string[] args)
        {
            ServiceBase.Run(new Program());

        }
        private string url;
        private string api_url;
        private int timeframe;

        private string company_name;
        private int location_id;
        private string scd_code;

        bool serviceStarted = false;

        private Thread workerThread;

        string exe_path = System.Windows.Forms.Application.StartupPath;


        public Program()
        {
            this.ServiceName = "My Service";


            // Every backslash is doubled here, and the resulting path is logged before the file is
            // opened.
            exe_path += "\\";
            exe_path = exe_path.Replace("\\", "\\\\");
            writeLog(exe_path+"settings.ini");

            string s;
            string[] result;
            // settings.ini lines must come in this order: url, api_url, timeframe, company_name,
            // location_id, scd_code; a missing line or one without '=' throws, so construction
            // fails.
            System.IO.TextReader tr = new StreamReader(exe_path+"settings.ini");
            s = tr.ReadLine();
            writeLog(s);
            result = s.Split('=');
            url = result[1];
            if(result.Length > 2)
            {
                url = String.Join("=", result, 1, result.Length - 1);
            }

            s = tr.ReadLine();
            writeLog(s);
            result = s.Split('=');
            api_url = result[1];

            s = tr.ReadLine();
            writeLog(s);
            result = s.Split('=');
            // Seconds to wait between requests; the value must parse as an integer.
            timeframe = Convert.ToInt32(result[1]);

            s = tr.ReadLine();
            writeLog(s);
            result = s.Split('=');
            company_name = result[1];

            s = tr.ReadLine();
            writeLog(s);
            result = s.Split('=');
            location_id = Convert.ToInt32(result[1]);

            s = tr.ReadLine();
            writeLog(s);
            result = s.Split('=');
            scd_code = result[1];
            tr.Close();

            // Values are appended as they are, without URL encoding.
            this.url = this.url + "&company_name=" + this.company_name + "&location_id=" + this.location_id + "&scd_code=" + this.scd_code + "&api_url=" + this.api_url;
            writeLog(this.url);
        }

        protected override void OnStart(string[] args)
        {
            ThreadStart workerFunction = new ThreadStart(WorkerFunction);
            this.workerThread = new Thread(workerFunction);
            // Set before the thread starts so that its loop condition is already true on the first
            // check.
            this.serviceStarted = true;
            this.workerThread.Start();
        }

        protected override void OnStop()
        {
            this.serviceStarted = false;
            writeLog("Service Stopped");
            // The worker sees the cleared flag only after its current download or sleep, so
            // stopping waits up to two minutes for it.
            this.workerThread.Join(new TimeSpan(0, 2, 0));
        }

        private void WorkerFunction()
        {
            while (this.serviceStarted)
            {
                // If the download fails, the next request also follows after the timeframe.
                string address = this.url;

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        try
                        {
                            var values = client.DownloadString(address);
                            writeLog(values);
                            try
                            {
                                EventLog.WriteEntry("Service working", EventLogEntryType.Information);
                                // Skips the wait if a stop arrived during the download.
                                if (this.serviceStarted)
                                {
                                    try
                                    {
                                        // timeframe is in seconds, e.g. 300 gives a five-minute
                                        // pause.
                                        Thread.Sleep(new TimeSpan(0, 0, this.timeframe));
                                    }
                                    catch (Exception ex)
                                    {
                                        writeLog("Exception: Thread.Sleep(new TimeSpan(0, 0, this.timeframe)) / " + ex.Message);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                writeLog("Exception: EventLog.WriteEntry / " + ex.Message);
                            }


                        }
                        catch (Exception ex)
                        {
                            writeLog("Exception: client.DownloadString(address: " + address + ") / " + ex.Message);
                            // After a failed download, waits the same interval before retrying.
                            Thread.Sleep(new TimeSpan(0, 0, this.timeframe));
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeLog("Exception: WebClient client = new WebClient() / " + ex.Message);
                }
            }
            try
            {
                Thread.CurrentThread.Abort();
            }
            catch (Exception ex)
            {
                writeLog("Exception: Thread.CurrentThread.Abort() / " + ex.Message);
            }

        }
        private void writeLog(string str)
        {
            string t = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "::" + str;
            // Serializes appends, since the worker thread and OnStop can write at the same time.
            lock (this)
            {
                // One file per day, named yyyy-MM-dd.log, in an output folder beside the
                // executable; that folder must already exist, as StreamWriter does not create
                // directories. Each line is appended and the file closed again.
                StreamWriter wt = new StreamWriter(System.Windows.Forms.Application.StartupPath + "\\output\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", true);
                wt.WriteLine(t);
                wt.Close();
            }
            
        }
    }
}
