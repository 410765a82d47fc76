/*
 * Serves one accepted TCP connection as a single HTTP/1.0 exchange. process may wrap the socket in
 * server-side TLS, then parses the request line and headers. It passes a GET request, or a POST
 * request with its body, to the srv handlers, which answer through outputStream and writeSuccess.
 * A failure while parsing or handling becomes a 500 plain-text reply, and the socket is closed in
 * every case.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace DOMAgent
{
    public class HttpProcessor
    {
        private TcpClient socket;
        private HttpServer srv;
        private Stream inputStream;
        public StreamWriter outputStream;
        public string http_url;

        public HttpProcessor(TcpClient s, HttpServer srv)
        {
            this.socket = s;
            this.srv = srv;
        }

        /// <summary>
        /// Reads bytes up to LF or end of stream and drops every CR. Each byte becomes one char, so
        /// multi-byte UTF-8 is not decoded. At end of stream it returns the partial line, or "" if
        /// nothing was read.
        /// </summary>
        private string readLine()
        {
            StringBuilder data = new StringBuilder();
            int c;
            while ((c = inputStream.ReadByte()) != -1 && c != '\n')
            {
                if (c != '\r') data.Append((char)c);
            }
            return data.ToString();
        }

        public void process()
        {
            try
            {
                Stream stream = socket.GetStream();
                if (srv.isSecure)
                {
                    SslStream sslStream = new SslStream(stream, false);
                    // Uses the server certificate from srv, asks for no client certificate, allows
                    // TLS 1.2 only and skips revocation checks. A failed handshake lands in the
                    // outer catch, so no reply is sent.
                    sslStream.AuthenticateAsServer(srv.serverCertificate, false, SslProtocols.Tls12, false);
                    stream = sslStream;
                }
                // Only reads are buffered. The POST body must also be read from inputStream,
                // because the buffer may already hold its first bytes.
                inputStream = new BufferedStream(stream);
                outputStream = new StreamWriter(stream);
                outputStream.NewLine = "\r\n";
                try
                {
                    string[] request = readLine().Split(' ');
                    http_url = request[1];
                    int contentLength = 0;
                    string line;
                    // The empty line after the headers ends the loop, and so does end of stream.
                    // Only Content-Length is kept, matched case-insensitively, and a later copy
                    // overrides an earlier one.
                    while ((line = readLine()) != "")
                    {
                        int separator = line.IndexOf(':');
                        if (separator > 0 && line.Substring(0, separator).Trim().ToLower() == "content-length")
                            contentLength = Convert.ToInt32(line.Substring(separator + 1).Trim());
                    }
                    if (request[0] == "GET")
                    {
                        srv.handleGETRequest(this);
                    }
                    else if (request[0] == "POST")
                    {
                        byte[] body = new byte[contentLength];
                        int read = 0, n;
                        // Read may return fewer bytes than asked for, so it loops. With
                        // Content-Length 10 it might read 6 bytes, then 4. At end of stream it
                        // stops and passes on only the bytes received.
                        while (read < contentLength && (n = inputStream.Read(body, read, contentLength - read)) > 0)
                            read += n;
                        srv.handlePOSTRequest(this, new StreamReader(new MemoryStream(body, 0, read)));
                    }
                    else throw new Exception("Unsupported method: " + request[0]);
                }
                catch (Exception e)
                {
                    string message = (e.InnerException ?? e).Message;
                    writeHeaders("500 Internal Server Error", "text/plain", Encoding.UTF8.GetByteCount(message));
                    outputStream.Write(message);
                }
                // StreamWriter buffers its output, so without this flush the reply could be lost
                // when the socket closes.
                outputStream.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR HttpProcessor: " + e.Message);
            }
            finally
            {
                socket.Close();
            }
        }

        public void writeSuccess(string contentType, int length)
        {
            // no Content-Length: callers count characters, the body is sent in UTF-8 and ends when the connection closes
            writeHeaders("200 OK", contentType, -1);
        }

        private void writeHeaders(string status, string contentType, int length)
        {
            outputStream.WriteLine("HTTP/1.0 " + status);
            outputStream.WriteLine("Content-Type: " + contentType);
            if (length >= 0) outputStream.WriteLine("Content-Length: " + length);
            outputStream.WriteLine("Access-Control-Allow-Origin: *");
            outputStream.WriteLine("Connection: close");
            outputStream.WriteLine("");
        }
    }
}
