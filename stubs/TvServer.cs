// Stand-in for the TV server: its tuner is ffmpeg's test signal, time-shifted into a file in the temp folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TvControl
{
    /// <summary>
    /// TV server that time-shifts its channels for its users
    /// </summary>
    public class TvServer : IController
    {
        /// <summary>
        /// A user's time-shifting
        /// </summary>
        private class TimeShift
        {
            public Channel Channel;
            public Process Tuner;
            public string FileName;
            public DateTime LastHeartBeat;
        }

        private readonly Dictionary<int, Channel> channels;
        private readonly TimeSpan heartBeatTimeout;
        private readonly Dictionary<string, TimeShift> timeShifts = new Dictionary<string, TimeShift>();
        private readonly Timer heartBeatTimer;

        /// <summary>
        /// A server of these channels that drops users without a heartbeat within heartBeatTimeout
        /// </summary>
        public TvServer(TimeSpan heartBeatTimeout, params Channel[] channels)
        {
            this.channels = channels.ToDictionary(channel => channel.IdChannel);
            this.heartBeatTimeout = heartBeatTimeout;
            heartBeatTimer = new Timer(DropSilentUsers, null, heartBeatTimeout / 4, heartBeatTimeout / 4);
        }

        public TvResult StartTimeShifting(ref User user, int idChannel, out VirtualCard card)
        {
            card = null;
            if (!channels.TryGetValue(idChannel, out Channel channel)) return TvResult.UnknownChannel;

            // A user watches one channel at a time
            StopTimeShifting(ref user);
            TimeShift timeShift = new TimeShift { Channel = channel, LastHeartBeat = DateTime.UtcNow };
            timeShift.FileName = Path.Combine(Path.GetTempPath(), "timeshift-" + Guid.NewGuid() + ".ts");
            string signal = channel.IsRadio ? "sine" : "testsrc[out0];sine[out1]";
            timeShift.Tuner = Process.Start("ffmpeg", "-nostdin -loglevel error -re -f lavfi -i \"" + signal
                + "\" -c:v mpeg2video -c:a mp2 -flush_packets 1 -f mpegts " + timeShift.FileName);

            // Time-shifting has started once the tuner has made its file
            while (!File.Exists(timeShift.FileName)) Thread.Sleep(10);
            lock (timeShifts) timeShifts[user.Name] = timeShift;
            card = new VirtualCard(user);
            return TvResult.Succeeded;
        }

        public bool StopTimeShifting(ref User user)
        {
            TimeShift timeShift;
            lock (timeShifts)
            {
                if (!timeShifts.Remove(user.Name, out timeShift)) return false;
            }
            timeShift.Tuner.Kill();
            timeShift.Tuner.WaitForExit();
            File.Delete(timeShift.FileName);
            return true;
        }

        public bool IsTimeShifting(ref User user)
        {
            lock (timeShifts) return timeShifts.ContainsKey(user.Name);
        }

        public string TimeShiftFileName(ref User user)
        {
            lock (timeShifts) return timeShifts[user.Name].FileName;
        }

        public Channel CurrentChannel(ref User user)
        {
            lock (timeShifts) return timeShifts[user.Name].Channel;
        }

        public void HeartBeat(User user)
        {
            lock (timeShifts) timeShifts[user.Name].LastHeartBeat = DateTime.UtcNow;
        }

        private void DropSilentUsers(object state)
        {
            lock (timeShifts)
            {
                foreach (string name in timeShifts.Keys.Where(name => DateTime.UtcNow - timeShifts[name].LastHeartBeat > heartBeatTimeout).ToList())
                {
                    User user = new User(name, false);
                    StopTimeShifting(ref user);
                }
            }
        }
    }
}
