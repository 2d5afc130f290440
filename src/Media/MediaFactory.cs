using System.Collections.Generic;
using System.IO;
using TimeShifting.Media.Encoders;

namespace TimeShifting.Media
{
    /// <summary>
    /// Loads the media streams of time-shift files
    /// </summary>
    public class MediaFactory
    {
        /// <summary>
        /// MIME type, and ffmpeg's arguments to transcode to it, of each format
        /// </summary>
        private static readonly Dictionary<VideoFormat, string[]> formats = new Dictionary<VideoFormat, string[]>
        {
            { VideoFormat.avi, new string[] { "video/avi", "-f avi" } },
            { VideoFormat.divx, new string[] { "video/divx", "-c:v mpeg4 -vtag DIVX -f avi" } },
            { VideoFormat.flv, new string[] { "video/x-flv", "-f flv" } },
            { VideoFormat.m2ts, new string[] { "video/MP2T", null } },
            { VideoFormat.mpg, new string[] { "video/mpeg", "-f mpeg" } }
        };

        /// <summary>
        /// Opens a time-shift file in the format the options ask for
        /// </summary>
        /// <param name="filePath">Time-shift file</param>
        /// <param name="options">Options of the request</param>
        /// <returns>The media stream, or null when the file isn't there</returns>
        public Stream Load(string filePath, TranscodeOptions options)
        {
            if (!File.Exists(filePath)) return null;

            Stream media = new LiveFileStream(filePath);
            if (options.Format == VideoFormat.m2ts) return media;
            return new EncoderStream(media, options.Format, formats[options.Format][1]);
        }

        /// <summary>
        /// MIME type of a stream given by Load
        /// </summary>
        public static string GetMime(Stream media)
        {
            EncoderStream encoded = media as EncoderStream;
            return formats[encoded == null ? VideoFormat.m2ts : encoded.Format][0];
        }
    }
}
