/*
 * Accepts TCP connections on one port and gives each client its own thread running process on an
 * HttpProcessor built from that client and this server. listen blocks its caller while it accepts.
 * Subclasses supply the GET and POST handlers, which receive that processor.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace DOMAgent
{
    public abstract class HttpServer
    {
        protected int port;
        public bool isSecure;
        TcpListener listener;

        public HttpServer(int port, bool isSecure)
        {
            this.port = port;
            this.isSecure = isSecure;
        }
        public System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate = null;
        bool is_active = true;
        public void listen()
        {
            try
            {
                // The port-only TcpListener constructor listens on all local IPv4 interfaces.
                listener = new TcpListener(port);
                listener.Start();
                int requestCounter = 1;
                while (is_active)
                {
                    TcpClient s = listener.AcceptTcpClient();

                    Console.WriteLine("\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : ++++++++++++++++++ New request (" + (requestCounter++) + ") : Threads: " + Process.GetCurrentProcess().Threads.Count + " ++++++++++++++++++\n");

                    HttpProcessor processor = new HttpProcessor(s, this);
                    Thread thread = new Thread(new ThreadStart(processor.process));
                    thread.Start();
                    Thread.Sleep(1);

                }
            }
            catch (Exception e)
            {
                // Any exception from binding, starting or accepting lands here, ends the loop and
                // is shown in a message box with its text.
                MessageBox.Show("DOMAgent.exe already running.\n" + e.Message);
            }
        }

        public abstract void handleGETRequest(HttpProcessor p);
        public abstract void handlePOSTRequest(HttpProcessor p, StreamReader inputData);
    }
}
