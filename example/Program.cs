// Example host: does the streaming server's part for the TimeShift plug-in, over HttpListener.
using System;
using System.IO;
using System.Net;
using System.Threading;
using StreamTv2;
using TvControl;

namespace TimeShifting.Example
{
    /// <summary>
    /// Serves GET /TimeShift/?ChannelId=N, with an optional Format, through the TimeShift plug-in
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Manager manager = new Manager();
            manager.Initialize(new TvServer(TimeSpan.FromSeconds(30),
                new Channel(1, false), new Channel(2, false), new Channel(3, true)));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add((args.Length > 0 ? args[0] : "http://127.0.0.1:8080/") + manager.Name + "/");
            listener.Start();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; listener.Stop(); };
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    new Thread(() => Serve(manager, context)) { IsBackground = true }.Start();
                }
            }
            catch (HttpListenerException)
            {}
            manager.Dispose();
        }

        /// <summary>
        /// Answers one request, streaming the media until it ends or the client goes away
        /// </summary>
        private static void Serve(IWebService service, HttpListenerContext context)
        {
            string clientId = context.Request.RemoteEndPoint.ToString();
            Stream media = null;
            try
            {
                ErrorCode code = service.Process(clientId, new RequestDetails { Query = context.Request.QueryString }, out media, out string mime);
                Console.WriteLine("{0} {1} {2}", clientId, context.Request.Url.Query, code);
                context.Response.StatusCode = (int)code;
                if (code != ErrorCode.OK) return;

                context.Response.ContentType = mime;
                byte[] buffer = new byte[service.BufferSize(clientId)];
                int read;
                while ((read = media.Read(buffer, 0, buffer.Length)) > 0)
                {
                    context.Response.OutputStream.Write(buffer, 0, read);
                    if (service.HeatbeatRequired(clientId)) service.HeartBeat(clientId);
                }
            }
            catch (Exception)
            {}
            finally
            {
                if (media != null) media.Dispose();
                try { context.Response.Close(); } catch (Exception) {}
                service.ClientDisconnected(clientId);
            }
        }
    }
}
