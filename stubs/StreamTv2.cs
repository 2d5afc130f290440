// Stand-in for the streaming server's plug-in API (StreamTv2): only what the TimeShift plug-in uses.
using System.Collections.Specialized;
using System.IO;
using TvControl;

namespace StreamTv2
{
    /// <summary>
    /// A plug-in that the streaming server loads to serve web requests
    /// </summary>
    public interface IWebService
    {
        string Name { get; }
        int BufferSize(string clientId);
        void Initialize(IController tvController);
        void ClientDisconnected(string clientId);
        void HeartBeat(string clientId);
        bool HeatbeatRequired(string clientId);
        ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime);
    }

    /// <summary>
    /// Result of a request, valued as the HTTP status the host answers with
    /// </summary>
    public enum ErrorCode { OK = 200, ContentRequestNotProcessed = 400, ServiceUnavailable = 503 }

    /// <summary>
    /// Details about a web request
    /// </summary>
    public class RequestDetails
    {
        /// <summary>
        /// The request's query string
        /// </summary>
        public NameValueCollection Query { get; set; }
    }
}
