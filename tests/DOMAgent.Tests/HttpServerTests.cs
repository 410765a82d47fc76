/*
 * Checks the agent's HTTP front end. It covers dispatching a posted controller and action,
 * recovering after bad requests, serving over HTTPS with a generated certificate, and starting
 * DOMAgent.exe from settings.ini. Device_ReadFinger serves as the probe because its answer needs
 * no device.
 */
using System.IO;
using System.Net;
using Xunit;

namespace DOMAgent.Tests
{
    /// <summary>
    /// Putting these tests in one collection with UpdateTests keeps xUnit from running them in
    /// parallel with each other.
    /// </summary>
    [Collection("DOMAgent.exe")]
    public class HttpServerTests
    {
        const string notImplemented = "{\"ok\":true,\"data\":\"ERROR: Not implemented for DOM\",\"err\":null}";
        const string readFinger = "_controller=DOMController&_action=Device_ReadFinger";

        [Fact]
        public void PostDispatchesToTheActionAndSurvivesAnUnknownOne()
        {
            string url = Helpers.startAgent();
            Assert.Equal(notImplemented, Helpers.post(url, readFinger).Trim());

            // An unknown action comes back as HTTP 500 with a body that names the action.
            WebException e = Assert.Throws<WebException>(() => Helpers.post(url, "_controller=DOMController&_action=NoSuchAction"));
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);
            Assert.Contains("NoSuchAction", new StreamReader(e.Response.GetResponseStream()).ReadToEnd());
            Assert.Throws<WebException>(() => Helpers.post(url, "_controller=NoController&_action=Device_ReadFinger"));

            // The same request succeeding again shows the failed requests left the listener
            // running.
            Assert.Equal(notImplemented, Helpers.post(url, readFinger).Trim());
        }

        [Fact]
        public void HttpsServesWithTheServerCertificate()
        {
            string dir = Helpers.tempDir();
            // A two-day self-signed certificate is made and then packed into a PKCS#12 file with
            // SHA1 and 3DES protection for X509Certificate2 to load.
            Helpers.run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost", dir);
            Helpers.run("openssl", "pkcs12 -export -in c.pem -inkey k.pem -out server.pfx -passout pass:<certificate-password> -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
            string url = Helpers.startAgent(true, Path.Combine(dir, "server.pfx"));
            Assert.StartsWith("https:", url);
            Assert.Equal(notImplemented, Helpers.post(url, readFinger).Trim());
        }

        [Fact]
        public void DOMAgentExeStartsFromSettingsIni()
        {
            string dir = Helpers.installFolder("DOMAgent");
            int port = Helpers.freePort();
            // settings.ini holds the port and the scheme on one line.
            File.WriteAllText(Path.Combine(dir, "settings.ini"), port + " http\n");
            var agent = Helpers.start("mono", "DOMAgent.exe", dir);
            try
            {
                string answer = null;
                // Polls until the agent process answers. Connection errors while it starts count
                // as not ready.
                Assert.True(Helpers.waitFor(() => (answer = Helpers.post("http://127.0.0.1:" + port + "/", readFinger)) != null, 30));
                Assert.Equal(notImplemented, answer.Trim());
            }
            finally { agent.Kill(); }
        }
    }
}
