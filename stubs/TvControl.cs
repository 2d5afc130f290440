// Stand-in for the TV server's control API (TvControl): only what the TimeShift plug-in uses.
namespace TvControl
{
    /// <summary>
    /// Controls the TV server
    /// </summary>
    public interface IController
    {
        TvResult StartTimeShifting(ref User user, int idChannel, out VirtualCard card);
        bool StopTimeShifting(ref User user);
        bool IsTimeShifting(ref User user);
        string TimeShiftFileName(ref User user);
        Channel CurrentChannel(ref User user);
        void HeartBeat(User user);
    }

    /// <summary>
    /// Result of a call to the TV server
    /// </summary>
    public enum TvResult { Succeeded, UnknownChannel }

    /// <summary>
    /// A user of the TV server
    /// </summary>
    public class User
    {
        public User(string name, bool isAdmin)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The tuner card that serves a user
    /// </summary>
    public class VirtualCard
    {
        public VirtualCard(User user)
        {
            User = user;
        }

        public User User { get; private set; }
    }

    /// <summary>
    /// A TV or radio channel
    /// </summary>
    public class Channel
    {
        public Channel(int idChannel, bool isRadio)
        {
            IdChannel = idChannel;
            IsRadio = isRadio;
        }

        public int IdChannel { get; private set; }
        public bool IsRadio { get; private set; }
    }
}
