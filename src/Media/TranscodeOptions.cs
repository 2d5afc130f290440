using System;
using StreamTv2;

namespace TimeShifting.Media
{
    /// <summary>
    /// How a request wants its media
    /// </summary>
    public class TranscodeOptions
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="details">The request, whose Format value (any case) is the format; m2ts without it</param>
        public TranscodeOptions(RequestDetails details)
        {
            string format = details.Query["Format"];
            Format = format == null ? VideoFormat.m2ts : (VideoFormat)Enum.Parse(typeof(VideoFormat), format, true);
        }

        /// <summary>
        /// Video Format to Transcode to
        /// </summary>
        public VideoFormat Format { get; private set; }
    }
}
