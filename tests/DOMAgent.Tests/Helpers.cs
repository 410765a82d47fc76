/*
 * Shared plumbing for the tests: finding the repository root, picking free loopback ports, running
 * the agent in-process and other programs as child processes, and polling until a condition holds.
 * Stubs ties these together. It starts an agent plus dombox.py and webserver.py on fresh ports,
 * with the web server's seed rewritten to point at this device server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DOMAgent.Tests
{
    static class Helpers
    {
        public static string root = findRoot();

        static string findRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binary folder until DOMAgent.slnx is found. TrimEnd is needed
            // because BaseDirectory ends in a slash, and GetDirectoryName would otherwise only
            // strip that slash.
            while (!File.Exists(Path.Combine(dir, "DOMAgent.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static int freePort()
        {
            // Port 0 lets the operating system choose an unused port. The listener is stopped at
            // once so the caller can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string post(string url, string body)
        {
            // Accepts every server certificate so the self-signed one made for the HTTPS test is
            // let through. This setting applies to the whole process.
            ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => true;
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string answer = wc.UploadString(url, body);
                // Mono's WebClient reads to the end; browsers and .NET's WebClient stop at Content-Length bytes
                string length = wc.ResponseHeaders[HttpResponseHeader.ContentLength];
                // Content-Length counts bytes, so the answer is cut on its UTF-8 bytes: a header
                // of 10 on a 12-byte reply keeps the first 10 bytes.
                if (length != null) answer = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(answer), 0, Convert.ToInt32(length));
                return answer;
            }
        }

        public static string get(string url)
        {
            using (WebClient wc = new WebClient())
                return wc.DownloadString(url);
        }

        public static string startAgent(bool isSecure = false, string pfx = null)
        {
            int port = freePort();
            DOMAgentHttpServer server = new DOMAgentHttpServer(port, isSecure);
            if (isSecure)
                server.serverCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx, "<certificate-password>");
            // listen runs on a background thread so it never keeps the test process alive. The
            // short sleep gives it time to bind before the URL is used.
            new Thread(server.listen) { IsBackground = true }.Start();
            Thread.Sleep(300);
            return (isSecure ? "https" : "http") + "://127.0.0.1:" + port + "/";
        }

        public static Process start(string file, string args, string dir, StringBuilder output = null, params string[] env)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // By default, child HTTP traffic goes to a proxy on port 1, where nothing listens. The
            // env pairs applied next, such as http_proxy, override it.
            psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:1";
            foreach (string pair in env)
                psi.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            Process p = Process.Start(psi);
            // Lines arrive on other threads, hence the lock. stderr is also read and dropped,
            // which keeps its pipe from filling.
            p.OutputDataReceived += (s, e) => { if (output != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static void run(string file, string args, string dir, params string[] env)
        {
            Process p = start(file, args, dir, null, env);
            p.WaitForExit();
        }

        public static string tempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "domtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string installFolder(string binName)
        {
            string dir = tempDir();
            // Copies only the top-level files of bin/binName into a fresh temp folder.
            foreach (string f in Directory.GetFiles(Path.Combine(root, "bin", binName)))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            return dir;
        }

        public static Process startStub(string script, string args, int port, StringBuilder output = null)
        {
            // The python script gets its port first and then its own arguments, and runs from the
            // repository root.
            Process p = start("python3", Path.Combine("stubs", script) + " " + port + " " + args, root, output);
            // The server counts as ready once a TCP connect succeeds. The wait's result is
            // ignored, so after 20 seconds this returns either way.
            waitFor(() => { new TcpClient("127.0.0.1", port).Close(); return true; }, 20);
            return p;
        }

        public static bool waitFor(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                // An exception counts as not done yet, so the condition may read files that do not
                // exist yet.
                try { if (done()) return true; } catch (Exception) { }
                Thread.Sleep(250);
            }
            return false;
        }
    }

    class Stubs : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the agent is already listening and
        /// both ports are chosen before the python processes start.
        /// </summary>
        public string agent = Helpers.startAgent();
        public int boxPort = Helpers.freePort(), webPort = Helpers.freePort();
        public StringBuilder webOutput = new StringBuilder();
        public string apiUrl;
        Process box, web;

        public Stubs(Func<string, string> boxSeed = null)
        {
            string boxJson = Path.Combine(Helpers.tempDir(), "dombox.json");
            // The optional boxSeed rewrites the seed text before dombox.py reads it. Without it,
            // the seed is copied unchanged.
            File.WriteAllText(boxJson, (boxSeed ?? (s => s))(File.ReadAllText(Path.Combine(Helpers.root, "stubs", "dombox.json"))));
            box = Helpers.startStub("dombox.py", boxJson + " admin secret", boxPort);
            string seed = Path.Combine(Helpers.tempDir(), "webserver.json");
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(Helpers.root, "stubs", "webserver.json")).Replace("127.0.0.1:8443", "127.0.0.1:" + boxPort));
            web = Helpers.startStub("webserver.py", seed, webPort, webOutput);
            apiUrl = "http://127.0.0.1:" + webPort + "/api/";
        }

        public string fetchEventsUrl(string scd_code = "SCD1")
        {
            return agent + "?_action=FetchEvents&company_name=Acme&location_id=12&scd_code=" + scd_code + "&api_url=" + apiUrl;
        }

        public void Dispose()
        {
            // Only the python processes are killed. The agent runs on a background thread and ends
            // with the test process.
            box.Kill();
            web.Kill();
        }
    }
}
