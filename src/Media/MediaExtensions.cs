namespace TimeShifting.Media
{
    /// <summary>
    /// Position in the media, used to seek in a stream
    /// </summary>
    public enum Position { Start, End }

    /// <summary>
    /// Current states of a stream.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// FileNotFound and NoFileLoaded are separate states: the first is a path that could not be
        /// opened, the second is a stream with no file given yet.
        /// </summary>
        FileNotFound,
        NoFileLoaded,
        Loaded,
        Playing,
        Transcoding,
        Paused,
        EndOfFile,
        InvalidFile,
        FileLocked,
        Loading,
        /// <summary>
        /// TranscodingFailed is kept apart from UnknownError so that encoder faults can be told
        /// from other failures.
        /// </summary>
        TranscodingFailed,
        UnknownError
    };

    /// <summary>
    /// Video Format to Transcode to
    /// </summary>
    public enum VideoFormat { avi, divx, flv, m2ts, mpg };
}
