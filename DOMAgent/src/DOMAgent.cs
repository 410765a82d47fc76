/*
 * Runs a local HTTP or HTTPS listener, with its port and protocol read from settings.ini, and
 * routes requests to a shared DOMController. GET requests act only on the FetchEvents action. POST
 * bodies are flattened into a NameValueCollection and dispatched by reflection to a public method
 * named by _action on the type named by _controller. Both paths wrap the string result in a
 * JsonResult and serialize it. At startup a daily time stored in the registry arms a one-shot
 * timer that launches DOMUpdate.exe, and errors are appended to a log file beside the executable.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections.Specialized;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Web;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace DOMAgent
{
    public class DOMAgentHttpServer : HttpServer
    {
        /// <summary>
        /// Shared between requests: each GET FetchEvents replaces it, while caller creates it only
        /// when it is still null, so POSTs reuse whatever instance exists.
        /// </summary>
        private DOMController DOMController;

        public DOMAgentHttpServer(int port, bool isSecure) : base(port, isSecure) { }

        public override void handleGETRequest(HttpProcessor p)
        {
            // Drops the first character of the URL, the leading slash, before parsing the
            // remainder as query parameters.
            var q = HttpUtility.ParseQueryString(p.http_url.Substring(1));

            if (q["_action"] == "FetchEvents")
            {
                // Only these four keys are passed on; any other query values are ignored.
                NameValueCollection args = new NameValueCollection();
                args["company_name"] = q["company_name"];
                args["location_id"] = q["location_id"];
                args["scd_code"] = q["scd_code"];
                args["api_url"] = q["api_url"];
                
                DOMController = new DOMController(args);
                string data = DOMController.FetchEvents(args);
                JsonResult jr = new JsonResult(true, data);
                string json = JsonConvert.SerializeObject(jr);

                p.writeSuccess("text/html", json.Length);
                p.outputStream.WriteLine(json);
            }
            else
            {
                // Unrecognised GET actions get an empty success response rather than an error.
                p.writeSuccess("text/html", 0);
            }
        }

        public override void handlePOSTRequest(HttpProcessor p, StreamReader inputData)
        {
            string data = inputData.ReadToEnd();
            var q = HttpUtility.ParseQueryString(data);
            NameValueCollection cd = new NameValueCollection();
            string controller = q["_controller"];
            string action = q["_action"];
            foreach (var k in q.AllKeys)
            {
                // Strips the bracket wrappers, so "_callData[phone]" becomes "phone". A non-empty
                // "_deviceDetails[DID]" is then renamed to master_deviceID by the next line, and
                // non-empty bridge fields get fixed bridge_* names.
                var key = k.Replace("_callData[", "").Replace("]", "").Replace("_deviceDetails[", "").Replace("]", "");
                if (k.IndexOf("_deviceDetails[DID") >= 0 && q[k] != "") key = "master_deviceID";
                if (k.IndexOf("_bridgeDetails[ip") >= 0 && q[k] != "") key = "bridge_ip";
                if (k.IndexOf("_bridgeDetails[username") >= 0 && q[k] != "") key = "bridge_username";
                if (k.IndexOf("_bridgeDetails[password") >= 0 && q[k] != "") key = "bridge_password";
                // The NameValueCollection indexer returns null for an absent key, so the first
                // value wins and later keys that map to the same name are dropped.
                if (cd[key] == null)
                {
                    cd.Add(key, q[k]);
                }
            }
            // Exceptions from caller are not caught here and leave handlePOSTRequest.
            var ret = caller(controller, action, cd);
            JsonResult jr = new JsonResult(true, ret);
            string json = JsonConvert.SerializeObject(jr);

            p.writeSuccess("text/html", json.Length);
            p.outputStream.WriteLine(json);
        }

        private string caller(string controller, string action, NameValueCollection parameters)
        {
            if (DOMController == null)
            {
                DOMController = new DOMController(parameters);
            }
            // Resolves the namespace-qualified name, then requires the shared DOMController to be
            // an instance of that type, so only its own class or its base types are accepted.
            Type ClassType = Type.GetType("DOMAgent." + controller);
            object ClassInstance = DOMController;
            if (ClassType == null || !ClassType.IsInstanceOfType(ClassInstance))
                throw new ArgumentException("Unknown controller: " + controller);
            // Runs on every POST before the action, using the same flattened parameters.
            DOMController.Initialise_BSSDK(parameters);
            // Matches only a public instance method that takes exactly one NameValueCollection.
            var MethodInfo = ClassType.GetMethod(action, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(NameValueCollection) }, null);
            if (MethodInfo == null)
                throw new ArgumentException("Unknown action: " + action);
            object[] MethodParameters = new object[] { parameters };
            // An exception thrown by the action arrives wrapped in a TargetInvocationException.
            return MethodInfo.Invoke(ClassInstance, MethodParameters).ToString();
        }
    }

    public class JsonResult
    {
        public bool ok;
        public string data;
        /// <summary>
        /// Never assigned here, so it serializes as null.
        /// </summary>
        public string err;
        public JsonResult(bool ok, string data)
        {
            this.ok = ok;
            this.data = data;
        }
    }

    public class DOMAgent
    {
        /// <summary>
        /// Held in a static field so the timer stays referenced until it fires.
        /// </summary>
        static System.Threading.Timer timer;
        static TimeSpan updateTimeSpan;
        public static int Main(string[] args)
        {
            try
            {
                RegistryKey regKey = null;
                RegistryKey soft = null;
                string path = "Software\\SydeDor International\\DOMAgent";
                regKey = Registry.LocalMachine;
                // Opening HKLM for writing needs elevated rights; a failure is caught by the outer
                // handler and logged.
                soft = regKey.OpenSubKey(path, true);
                if (soft == null)
                {
                    soft = regKey.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                // Stored as "HH:mm". It is generated only on the first run, so later runs keep the
                // same update time.
                string updateTime = (string)soft.GetValue("updateTime");
                if (updateTime == null)
                {
                    updateTime = generateRandomTime();
                    if (updateTime == "")
                        throw new Exception("Could not execute generateRandomTime()");
                    soft.SetValue("updateTime", updateTime);
                }

                var datasplit = updateTime.Split(':');
                // For example, "03:07" becomes 3 hours 7 minutes.
                updateTimeSpan = new TimeSpan(Convert.ToInt32(datasplit[0]), Convert.ToInt32(datasplit[1]), 0);
                SetUpdateTimer();

                string port;
                string protocol; 

                try
                {
                    // The first line must read "port protocol", for example "8080 https".
                    TextReader tr = new StreamReader((Application.StartupPath + "\\").Replace("\\", "\\\\") + "settings.ini");
                    var datasplit1 = tr.ReadLine().Split(' ');
                    tr.Close();
                    port = datasplit1[0];
                    protocol = datasplit1[1];

                    int porta;
                    if (!int.TryParse(port, out porta) || (protocol != "http" && protocol != "https")) 
                        throw new Exception("Incorrect settings.ini");
                }
                catch (Exception ex)
                {
                    // Returns before the server is created, so no listener runs.
                    MessageBox.Show(ex.Message);
                    return 0;
                }

                bool isSecure = protocol == "https";
                string certificatePath = AppDomain.CurrentDomain.BaseDirectory + "server.pfx";
                DOMAgentHttpServer httpServer = new DOMAgentHttpServer(Convert.ToInt32(port), isSecure);
                if (isSecure)
                    httpServer.serverCertificate = new X509Certificate2(certificatePath, System.Configuration.ConfigurationManager.AppSettings["certificatePassword"]);
                Thread thread = new Thread(new ThreadStart(httpServer.listen));
                // The thread is a foreground thread, so the process keeps running after Main
                // returns.
                thread.Start();
            } catch (Exception ex) {
                logMe(ex.Message);
            }
            
            return 0;
        }

        static void SetUpdateTimer()
        {
            try
            {
                DateTime current = DateTime.Now;
                // For example, with an update time of 02:30 and a current time of 14:00, the gap
                // is -11:30, and adding a day gives 12:30.
                TimeSpan timeToGo = updateTimeSpan - current.TimeOfDay;
                if (timeToGo < TimeSpan.Zero)
                {
                    timeToGo = timeToGo.Add(TimeSpan.FromDays(1));
                }
                timer = new System.Threading.Timer(x =>
                {
                    UpdateRun();
                }, null, timeToGo, Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                logMe(ex.Message);
            }
        }

        static void UpdateRun()
        {
            try
            {
                var proc1 = new ProcessStartInfo();
                proc1.CreateNoWindow = false;
                proc1.UseShellExecute = true;
                proc1.FileName = Path.Combine(Application.StartupPath, "DOMUpdate.exe");
                proc1.WindowStyle = ProcessWindowStyle.Normal;
                proc1.Arguments = "";

                Process.Start(proc1);
            }
            catch (Exception ex)
            {
                logMe(ex.Message);
            }
        }

        public static string generateRandomTime()
        {
            try
            {
                Random r = new Random();
                // Upper bounds are exclusive, so the hour is 0 to 4 and is always one digit, which
                // makes "0" + hour two characters.
                int hour = r.Next(0, 5);
                string hourstr = "0" + hour;
                // The minute is 0 to 58, and values below 10 get a leading zero.
                int minute = r.Next(0, 59);
                string minutestr = minute + "";
                if (minute < 10) minutestr = "0" + minute;

                return hourstr + ":" + minutestr;
            }
            catch (Exception ex)
            {
                logMe(ex.Message);
                return "";
            }
        }

        public static void logMe(string text)
        {
            StreamWriter log;

            // AppendText creates the file if it is missing. I/O errors are not caught here and
            // reach the caller, including from inside the callers' catch blocks.
            log = File.AppendText(Path.Combine(Application.StartupPath, "DOMAgent-log.txt"));
            log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
            log.Close();
        }
    }
}
