/*
 * Checks the FetchEvents action against dombox.py and webserver.py. Events read from each seeded
 * lock are posted to the web server's save pages, whose stdout Stubs collects in webOutput. The
 * last sequence saved there keeps the same events from being sent twice. The last test runs the
 * log-collection service under mono-service against the same agent and reads its daily log.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DOMAgent.Tests
{
    public class FetchEventsTests
    {
        [Fact]
        public void SendsNewEventsOnceAndTheirLastSequence()
        {
            using (Stubs stubs = new Stubs())
            {
                // The action is a plain GET. Its query carries the company, location, scd_code and
                // api_url the agent needs to ask the web server for its locks.
                string first = JObject.Parse(Helpers.get(stubs.fetchEventsUrl()))["data"].ToString();
                Assert.Contains("For device - L0000001 were sent 2 events, last event time : 2026-12-02 10:02:00", first);
                Assert.Contains("For device - L0000002 were sent 2 events, last event time : 2026-12-03 12:31:00", first);
                string saved = stubs.webOutput.ToString();
                Assert.Contains("savelogs.php L0000001 {\"logs\": \"2026-12-01 14:10:00^^0^^Verify Fail^^^^local^^^^^^1^^2|2026-12-02 10:02:00^^20^^Verify Success", saved);
                Assert.Contains("savelasteventsinfodom.php L0000002 {\"last_event_sequence\": \"2\", \"last_event_id\": \"2\"}", saved);
                Assert.Contains("savestatedom.php L0000002 {\"status\": \"online\", \"battery_level\": \"42\", \"operating_mode\": \"office\"}", saved);

                // The second fetch finds nothing new. Each device line begins with \n\r, so the
                // whole answer is just these two lines.
                string second = JObject.Parse(Helpers.get(stubs.fetchEventsUrl()))["data"].ToString();
                Assert.Equal("\n\rFor device - L0000001 there are NO EVENTS.\n\rFor device - L0000002 there are NO EVENTS.", second);

                // An scd_code the web server does not know turns the whole fetch into an error.
                Assert.StartsWith("ERROR : FetchEvents:", JObject.Parse(Helpers.get(stubs.fetchEventsUrl("WRONG")))["data"].ToString());
            }
        }

        [Fact]
        public void ALockWithNoEventsOrStateYetDoesNotStopTheOthers()
        {
            // The seed edit renames the first lock's event list and removes one state entry, so
            // L0000001 has neither events nor state. The fetch must report it as empty and still
            // finish L0000002.
            using (Stubs stubs = new Stubs(seed => seed.Replace("\"L0000001\": [", "\"L0000009\": [").Replace("\"state\": {\"status\": \"online\", \"battery-level\": 87}, ", "")))
            {
                string data = JObject.Parse(Helpers.get(stubs.fetchEventsUrl()))["data"].ToString();
                Assert.Equal("\n\rFor device - L0000001 there are NO EVENTS.\n\rFor device - L0000002 were sent 2 events, last event time : 2026-12-03 12:31:00", data);
            }
        }

        [Fact]
        public void LogCollectionServiceLogsTheAgentsAnswer()
        {
            using (Stubs stubs = new Stubs())
            {
                string dir = Helpers.installFolder("MyWindowsService");
                Directory.CreateDirectory(Path.Combine(dir, "output"));
                // These settings end up in the FetchEvents request the service sends. The log file
                // it writes is named by the current date.
                File.WriteAllText(Path.Combine(dir, "settings.ini"), "url=" + stubs.agent + "?_controller=DOMController&_action=FetchEvents\napi_url=" + stubs.apiUrl
                    + "\ntimeframe=1\ncompany_name=Acme\nlocation_id=12\nscd_code=SCD1\n");
                Helpers.run("ln", "-s /usr/lib/mono/4.5/mono-service.exe .", dir);
                var service = Helpers.start("mono", "mono-service.exe -l:service.lock MyWindowsService.exe", dir);
                string log = Path.Combine(dir, "output", System.DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                // NO EVENTS can only appear from a second round onward, so this wait proves the
                // service keeps asking.
                Assert.True(Helpers.waitFor(() => File.ReadAllText(log).Contains("there are NO EVENTS"), 30));
                Assert.Contains("For device - L0000002 were sent 2 events", File.ReadAllText(log));

                // mono-service writes its process id to service.lock. kill sends SIGTERM, which
                // must lead to an orderly stop logged as Service Stopped.
                Helpers.run("kill", File.ReadAllText(Path.Combine(dir, "service.lock")).Trim(), dir);
                Assert.True(service.WaitForExit(20000));
                Assert.Contains("Service Stopped", File.ReadAllText(log));

                // an agent that does not answer is asked again after the timeframe, not at once
                File.WriteAllText(Path.Combine(dir, "settings.ini"), File.ReadAllText(Path.Combine(dir, "settings.ini")).Replace(stubs.agent, "http://127.0.0.1:" + Helpers.freePort() + "/"));
                service = Helpers.start("mono", "mono-service.exe -l:service.lock MyWindowsService.exe", dir);
                Thread.Sleep(4000);
                Helpers.run("kill", File.ReadAllText(Path.Combine(dir, "service.lock")).Trim(), dir);
                Assert.True(service.WaitForExit(20000));
                // The bounds require at least one attempt against the closed port and no more than
                // ten within the four seconds.
                Assert.InRange(File.ReadAllLines(log).Count(l => l.Contains("ConnectFailure")), 1, 10);
            }
        }
    }
}
