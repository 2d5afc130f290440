namespace TimeShifting.Media.Encoders
{
    /// <summary>
    /// Transport Method to use to trasnsmit the transcoded streams
    /// </summary>
    public enum TransportMethod { UDP, TCP, NamedPipe, HTTP, RTSP };
}
