/*
 * Drives the update, scheduling, watchdog and installer programs as child processes. Each child
 * gets TMPDIR set to this test's own tmp folder. The file-backed ServiceController therefore
 * writes its per-service state files under tmp/ServiceController, where serviceState reads them.
 * DOMUpdate is pointed at webserver.py through http_proxy, and results are read back from
 * DOMUpdate-log.txt and the state files.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using Xunit;

namespace DOMAgent.Tests
{
    [Collection("DOMAgent.exe")]
    public class UpdateTests
    {
        string tmp = Helpers.tempDir();

        string serviceState(string name)
        {
            // An empty string means there is no state file, which ServiceController reports as
            // Stopped.
            string file = Path.Combine(tmp, "ServiceController", name);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        string waitForLog(string dir, string text)
        {
            string log = Path.Combine(dir, "DOMUpdate-log.txt");
            // Waits up to a minute but returns the log either way, so the caller's assertion shows
            // what was written. If the log was never created, the read throws.
            Helpers.waitFor(() => File.ReadAllText(log).Contains(text), 60);
            return File.ReadAllText(log);
        }

        [Fact]
        public void UpdatesTheFolderAndRestartsTheServiceThenNeedsNoUpdate()
        {
            string updates = Helpers.tempDir();
            Directory.CreateDirectory(Path.Combine(tmp, "2.0"));
            File.WriteAllText(Path.Combine(tmp, "2.0", "version.txt"), "2.0");
            File.WriteAllText(Path.Combine(tmp, "2.0", "hello.txt"), "new file");
            // Passing includeBaseDirectory as true puts the files under a 2.0 folder inside the
            // archive.
            ZipFile.CreateFromDirectory(Path.Combine(tmp, "2.0"), Path.Combine(updates, "2.0.zip"), CompressionLevel.Fastest, true);
            File.WriteAllText(Path.Combine(updates, "latest.txt"), "2.0");
            int port = Helpers.freePort();
            // webserver.py is given the updates folder, from which it serves latest.txt and the
            // archive.
            var web = Helpers.startStub("webserver.py", "stubs/webserver.json " + updates, port);
            try
            {
                Directory.CreateDirectory(Path.Combine(tmp, "ServiceController"));
                // The agent service is marked Running beforehand, so the update has to stop it and
                // then start it again.
                File.WriteAllText(Path.Combine(tmp, "ServiceController", "LORRITOR DOMAgent Service"), "Running");
                string dir = Helpers.installFolder("DOMAgent");
                // http_proxy sends DOMUpdate's HTTP requests to webserver.py, and TMPDIR places
                // its ServiceController state under tmp.
                string proxy = "http_proxy=http://127.0.0.1:" + port, tmpdir = "TMPDIR=" + tmp;
                Helpers.run("mono", "DOMUpdate.exe", dir, proxy, tmpdir);
                string log = waitForLog(dir, "UPDATE FINISHED OK");
                Assert.Contains("UPDATE FINISHED OK", log);
                Assert.Equal("new file", File.ReadAllText(Path.Combine(dir, "hello.txt")));
                Assert.Contains("LORRITOR DOMAgent Service stopped", log);
                Assert.Contains("Restarted LORRITOR DOMAgent Service", log);
                Assert.Equal("Running", serviceState("LORRITOR DOMAgent Service"));

                Helpers.run("mono", "DOMUpdate.exe", dir, proxy, tmpdir);
                Assert.Contains("NO NEED FOR UPDATE", waitForLog(dir, "NO NEED FOR UPDATE"));

                // a newer version whose archive is missing: the stopped service is started again
                File.WriteAllText(Path.Combine(updates, "latest.txt"), "3.0");
                // The old log is deleted so the wait below cannot match lines from the earlier
                // runs.
                File.Delete(Path.Combine(dir, "DOMUpdate-log.txt"));
                Helpers.run("mono", "DOMUpdate.exe", dir, proxy, tmpdir);
                log = waitForLog(dir, "Restarted LORRITOR DOMAgent Service");
                Assert.Contains("(404) Not Found", log);
                Assert.Equal("Running", serviceState("LORRITOR DOMAgent Service"));
            }
            finally { web.Kill(); }
        }

        [Fact]
        public void UnreachableUpdateServerIsLogged()
        {
            string dir = Helpers.installFolder("DOMAgent");
            // Without an http_proxy pair, the default proxy on port 1 set by Helpers.start is
            // used. The request fails with ConnectFailure, and no latest version ever reaches the
            // log.
            Helpers.run("mono", "DOMUpdate.exe", dir, "TMPDIR=" + tmp);
            string log = waitForLog(dir, "ConnectFailure");
            Assert.Contains("ConnectFailure", log);
            Assert.DoesNotContain("latestVersion", log);
        }

        [Fact]
        public void NightlyUpdateRunsDOMUpdateAtUpdateTime()
        {
            // updateTime lives in the local machine registry, which Mono keeps in files. It is set
            // to the next minute in HH:mm form.
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\SydeDor International\\DOMAgent");
            object saved = key.GetValue("updateTime");
            key.SetValue("updateTime", DateTime.Now.AddMinutes(1).ToString("HH:mm"));
            key.Flush();
            string dir = Helpers.installFolder("DOMAgent");
            File.WriteAllText(Path.Combine(dir, "settings.ini"), Helpers.freePort() + " http\n");
            var agent = Helpers.start("mono", "DOMAgent.exe", dir, null, "TMPDIR=" + tmp);
            try
            {
                Assert.Contains("Started DOMUpdate.exe", waitForLog(dir, "Started DOMUpdate.exe"));
            }
            finally
            {
                agent.Kill();
                // The previous value is put back only if there was one; otherwise the new value
                // stays.
                if (saved != null) key.SetValue("updateTime", saved);
                key.Close();
            }
        }

        [Fact]
        public void WatchdogStartsTheAgentAgain()
        {
            string dir = Helpers.installFolder("DOMAgent");
            string agent = "http://127.0.0.1:" + Helpers.freePort() + "/";
            File.WriteAllText(Path.Combine(dir, "settings.ini"), agent.Split(':')[2].TrimEnd('/') + " http\n");
            Helpers.run("ln", "-s /usr/lib/mono/4.5/mono-service.exe .", dir);
            var service = Helpers.start("mono", "mono-service.exe -l:service.lock DOMAgentService.exe", dir);
            Func<bool> answers = () =>
            {
                try { return Helpers.post(agent, "_controller=DOMController&_action=Device_ReadFinger").Contains("Not implemented"); }
                catch (System.Net.WebException) { return false; }
            };
            try
            {
                Assert.True(Helpers.waitFor(answers, 30));
                // pkill matches only command lines inside this folder. The watchdog must notice
                // the loss and start DOMAgent.exe again within 30 seconds.
                Helpers.run("pkill", "-9 -f " + dir + "/DOMAgent.exe", dir);
                Assert.True(Helpers.waitFor(() => !answers(), 10));
                Assert.True(Helpers.waitFor(answers, 30));

                // stopped while the agent it started is gone and not yet started again
                Helpers.run("pkill", "-9 -f " + dir + "/DOMAgent.exe", dir);
                // Killing the agent and then the service at once checks that stopping does not
                // hang while the agent is down.
                Helpers.run("kill", File.ReadAllText(Path.Combine(dir, "service.lock")).Trim(), dir);
                Assert.True(service.WaitForExit(30000));
            }
            finally
            {
                if (!service.HasExited) service.Kill();
                Helpers.run("pkill", "-9 -f " + dir + "/DOMAgent.exe", dir);
            }
        }

        [Fact]
        public void InstallersStartTheServices()
        {
            string service = Helpers.installFolder("MyWindowsService"), agent = Helpers.installFolder("DOMAgent");
            string installUtil = Path.Combine(Helpers.root, "bin", "InstallUtil", "InstallUtil.exe");
            // Each installer run must leave its service's state at Running. /ServiceName= installs
            // a second instance under another name, which had no state before.
            Helpers.run("mono", installUtil + " MyWindowsService.exe", service, "TMPDIR=" + tmp);
            Assert.Equal("Running", serviceState("LORRITOR DOM LogCollection Service"));
            Assert.Equal("", serviceState("Second Collector"));
            Helpers.run("mono", installUtil + " \"/ServiceName=Second Collector\" MyWindowsService.exe", service, "TMPDIR=" + tmp);
            Assert.Equal("Running", serviceState("Second Collector"));
            // DOMAgentService is installed with Mono's own installutil rather than the one under
            // bin.
            Helpers.run("mono", "/usr/lib/mono/4.5/installutil.exe DOMAgentService.exe", agent, "TMPDIR=" + tmp);
            Assert.Equal("Running", serviceState("LORRITOR DOMAgent Service"));
        }
    }
}
