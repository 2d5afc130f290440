using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using StreamTv2;
using TvControl;
using Xunit;

namespace TimeShifting.Tests
{
    /// <summary>
    /// The plug-in's jobs, run as a host runs them: Manager initialised with the TV server
    /// </summary>
    public class ManagerTests : IDisposable
    {
        private Manager manager = Start(30);

        private static Manager Start(int heartBeatTimeoutSeconds)
        {
            Manager manager = new Manager();
            manager.Initialize(new TvServer(TimeSpan.FromSeconds(heartBeatTimeoutSeconds),
                new Channel(1, false), new Channel(2, false), new Channel(3, true)));
            return manager;
        }

        public void Dispose()
        {
            if (manager != null) manager.Dispose();
        }

        private ErrorCode Process(string clientId, string query, out Stream media, out string mime)
        {
            return manager.Process(clientId, new RequestDetails { Query = HttpUtility.ParseQueryString(query) }, out media, out mime);
        }

        private string Watch(string clientId, int channel, out Stream media)
        {
            Assert.Equal(ErrorCode.OK, Process(clientId, "ChannelId=" + channel, out media, out string mime));
            return ((FileStream)media).Name;
        }

        private static byte[] ReadBytes(Stream media, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n) Assert.True((n = media.Read(buffer, read, count - read)) > 0);
            return buffer;
        }

        [Fact]
        public void ChannelIsStreamedLive()
        {
            Assert.Equal(ErrorCode.OK, Process("a", "ChannelId=1", out Stream media, out string mime));
            Assert.Equal("video/MP2T", mime);
            byte[] bytes = ReadBytes(media, 188 * 100);
            for (int i = 0; i < bytes.Length; i += 188) Assert.Equal(0x47, bytes[i]);
        }

        [Fact]
        public void FormatIsTranscoded()
        {
            Assert.Equal(ErrorCode.OK, Process("a", "ChannelId=1&Format=FLV", out Stream media, out string mime));
            Assert.Equal("video/x-flv", mime);
            Assert.Equal("FLV", Encoding.ASCII.GetString(ReadBytes(media, 3)));
            media.Dispose();
        }

        [Fact]
        public void RequestsThatCannotBeServedAreRefused()
        {
            Assert.Equal(ErrorCode.ContentRequestNotProcessed, Process("a", "Format=flv", out Stream media, out string mime));
            Assert.Equal(ErrorCode.ContentRequestNotProcessed, Process("a", "ChannelId=abc", out media, out mime));
            Assert.Equal(ErrorCode.ServiceUnavailable, Process("a", "ChannelId=9", out media, out mime));
            string file = Watch("a", 1, out media);
            Assert.Equal(ErrorCode.ServiceUnavailable, Process("a", "ChannelId=1", out media, out mime));
            Assert.Equal(ErrorCode.ServiceUnavailable, Process("a", "ChannelId=2", out media, out mime));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void BufferSizeFollowsTheChannel()
        {
            Watch("tv", 1, out Stream media);
            Watch("radio", 3, out media);
            Assert.Equal(0x80000, manager.BufferSize("tv"));
            Assert.Equal(0x0A00, manager.BufferSize("radio"));
            Assert.Equal(0x1000, manager.BufferSize("unknown"));
        }

        [Fact]
        public void ViewersShareOneTunerUntilTheLastLeaves()
        {
            Task<string> first = Task.Run(() => Watch("a", 2, out Stream media));
            string file = Watch("b", 2, out Stream second);
            Assert.Equal(file, first.Result);
            manager.ClientDisconnected("a");
            ReadBytes(second, 188 * 100);
            Assert.True(File.Exists(file));

            manager.ClientDisconnected("b");
            Assert.False(File.Exists(file));
            while (second.Read(new byte[0x10000], 0, 0x10000) > 0) {}
        }

        [Fact]
        public void HeartBeatKeepsTheChannel()
        {
            manager.Dispose();
            manager = Start(1);
            string kept = Watch("kept", 1, out Stream media);
            string dropped = Watch("dropped", 2, out media);
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(200);
                manager.HeartBeat("kept");
            }
            Assert.True(File.Exists(kept));
            Assert.False(File.Exists(dropped));
            Assert.Equal(ErrorCode.ServiceUnavailable, Process("late", "ChannelId=2", out media, out string mime));
        }

        [Fact]
        public void DisposeStopsEveryChannel()
        {
            string tv = Watch("a", 1, out Stream media);
            string radio = Watch("b", 3, out media);
            manager.Dispose();
            manager = null;
            Assert.False(File.Exists(tv) || File.Exists(radio));
        }
    }
}
