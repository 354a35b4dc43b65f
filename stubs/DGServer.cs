// Stand-in for a DG catch server: a small HTTP server on 127.0.0.1 that serves the files of a
// folder by URL path, the query ignored. "/" answers 200 and a missing file 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class DGServer
    {
        private HttpListener m_listener = new HttpListener();
        private string m_folder;
        private int m_port;

        /// <summary>
        /// A port of 0 takes a free one.
        /// </summary>
        public DGServer(string folder, int port)
        {
            m_folder = folder;
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            m_port = port;
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            m_listener.Start();

            Thread serveThread = new Thread(new ThreadStart(ServeProc));
            serveThread.IsBackground = true;
            serveThread.Start();
        }

        public string GetAddress()
        {
            return "127.0.0.1:" + m_port;
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void ServeProc()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string urlPath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string filePath = Path.Combine(m_folder, urlPath.TrimStart('/'));
                if (urlPath != "/")
                {
                    if (File.Exists(filePath))
                    {
                        byte[] content = File.ReadAllBytes(filePath);
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                }
                context.Response.Close();
            }
        }
    }
}
