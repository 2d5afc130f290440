using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using StreamTv2;
using TvControl;
using TimeShifting.Media;
using TimeShifting.Media.Encoders;

namespace TimeShifting
{

    /// <summary>
    /// IWebService plugin that provides 'Time Shifting' capabilities
    /// </summary>
    public class Manager : IWebService, IDisposable
    {
        #region Attributes
        /// <summary>
        /// TV Server Controller
        /// </summary>
        private IController controller;

        /// <summary>
        /// Dictionary with the ChannelId to User mappings
        /// </summary>
        private Dictionary<string, User> channelsTimeshifting;

        /// <summary>
        /// Dictionary with the ClientId to ChannelId mappings
        /// </summary>
        private Dictionary<string, string> users;

        /// <summary>
        /// Use to create the IMediaLoader objects
        /// </summary>
        private MediaFactory mediaLoader;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public Manager() {}
        #endregion

        #region IWebService Members
        /// <summary>
        /// Name of the plugin
        /// </summary>
        public string Name { get { return "TimeShift"; } }

        /// <summary>
        /// Llamado para saber el tamaño del buffer (tanto para leer como para escribir)
        /// </summary>
        /// <param name="clientId">Client's ID</param>
        /// <returns>Buffer size in bytes</returns>
        public int BufferSize(string clientId)
        {
            // Any lookup failure, an unknown client or a channel with no shared user, falls
            // through to the catch and yields the small default size instead of an error.
            try
            {
                User user = channelsTimeshifting[users[clientId]];

                // Radio streams get a much smaller buffer than video so audio is not held back
                // waiting for a large read to fill.
                if (controller.CurrentChannel(ref user).IsRadio) return 0x0A00;

                return 0x80000;
            }
            catch (Exception)
            {
                TvLibrary.Log.Log.Error("StreamTv: Plugin: TimeShift - Problem getting the buffer size for ClientID: {0}", clientId);
                return 0x1000;
            }
        }

        /// <summary>
        /// Called when the plugin is Initialized by StreamTv
        /// </summary>
        /// <param name="tvController">TV Controller</param>
        public void Initialize(IController tvController) 
        {
            controller = tvController;
            mediaLoader = new MediaFactory();

            channelsTimeshifting = new Dictionary<string, User>();
            users = new Dictionary<string, string>();
        }

        /// <summary>
        /// Called when a client has disconnected
        /// </summary>
        /// <param name="clientId">Client's ID</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ClientDisconnected(string clientId)
        {
            // Stays null when the client never registered a channel, so the Values check below
            // finds no match and the catch below swallows the failed lookup.
            string channelId = null;

            if (users.Keys.Contains(clientId))
            {
                channelId = users[clientId];
                // The client is removed before the check below, so the tuner is stopped only when
                // this was the last viewer of the channel.
                users.Remove(clientId);
            }

            //Remove the channel form the Timeshift list if no one is using it
            if (users.Values.Contains(channelId)) return;

            try
            {
                User user = channelsTimeshifting[channelId];

                // Stopping happens before removing the mapping, so if stopping throws, the channel
                // entry is kept.
                controller.StopTimeShifting(ref user);

                channelsTimeshifting.Remove(channelId);
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Heat beats the client
        /// </summary>
        /// <param name="clientId">Client's ID</param>
        public void HeartBeat(string clientId)
        {
            try
            {
                // Keep-alives go to the shared user that owns the channel, not to a per-client
                // user, since viewers of one channel share a single tuner user.
                controller.HeartBeat(channelsTimeshifting[users[clientId]]);
            }
            catch (Exception)
            {
                TvLibrary.Log.Log.Error("StreamTv: Plugin: TimeShift - Problem with heatbeat for client: {0}", clientId);
            }
        }

        /// <summary>
        /// Called to check if the client need heat beats
        /// </summary>
        /// <param name="clientId">Client's ID</param>
        /// <returns>True if heat beats are required</returns>
        public bool HeatbeatRequired(string clientId)
        {
            // Every client is asked for heartbeats so the server keeps the shared tuner alive
            // while anyone is watching.
            return true;
        }

        /// <summary>
        /// Procesa la orden sobre el Stream dado por el cliente
        /// </summary>
        /// <param name="clientId">Client's ID</param>
        /// <param name="details">Details about the stream and the webrequest received</param>
        /// <param name="media">Out. Stream with the already processed media</param>
        /// <param name="mime">Out. Mime Type of the medias</param>
        /// <returns>Status of the process</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime)
        {
            try
            {
                // A missing ChannelId and an unparsable one are both rejected before any tuner
                // work is done.
                int channel = 0;

                if (details.Query.AllKeys.Contains("ChannelId"))
                {
                    if (!int.TryParse(details.Query["ChannelId"], out channel))
                    {
                        media = null;
                        mime = null;
                        return ErrorCode.ContentRequestNotProcessed;
                    }
                }
                else
                {
                    media = null;
                    mime = null;
                    return ErrorCode.ContentRequestNotProcessed;
                }

                TranscodeOptions options = new TranscodeOptions(details);

                // La primera vez que lanzo un TS sobre un canal, estarcambiando de canal, es
                // una operacion atenta con lo cual tardara tiempo, en ese momento los siguientes
                // clientes que quieran este canal encontraran su entrada en el diccionrio de
                // TvStream con el controlador del TvServer y lo intentaran procesar llamando
                // a IsTimeShifting(). Esto devuelve diversos valores, se supona que lanzalando
                // IsTimeShifting() antes de que nos confirmean que el nuevo canal esta generando
                // un TS nos devolveria false pero NO siempre es asi, con lo que provoca errores
                // de codificacion, en esta primera vuelta NO PUEDE HABER OTROS TvStreams listos
                // para procesar el cambio de canal.
                if (!channelsTimeshifting.ContainsKey(channel.ToString()) && !users.ContainsKey(clientId))
                {
                    // Only the first viewer of a channel starts time-shifting; later viewers reuse
                    // the stored user, so one tuner serves all of them. A client that is already
                    // registered starts none, since the add below refuses it.
                    User user = new User(clientId, false);

                    if (controller.StartTimeShifting(ref user, channel, out VirtualCard card) != TvResult.Succeeded) 
                    {                    
                        media = null;
                        mime = null;
                        return ErrorCode.ServiceUnavailable;
                    }

                    // The card's user is stored rather than the local one, since heartbeats and
                    // stops for the channel must use the user the card runs under.
                    channelsTimeshifting.Add(channel.ToString(), card.User);
                }
                // Add throws for a client that is already registered, which ends in the catch and
                // a ServiceUnavailable reply.
                users.Add(clientId, channel.ToString());

                User cliente = channelsTimeshifting[users[clientId]];
                // Three tries 10 ms apart give the buffer file about 30 ms to appear before the
                // request fails.
                int retryIsTimeShifting = 3;
                do
                {
                    if (controller.IsTimeShifting(ref cliente))
                    {
                        string filePath = controller.TimeShiftFileName(ref cliente);

                        media = mediaLoader.Load(filePath, options);

                        // A null stream means the time-shift file could not be opened, so the
                        // client is told the service is unavailable and its mapping is left for
                        // ClientDisconnected to remove.
                        if (media == null)
                        {
                            media = null;
                            mime = null;
                            return ErrorCode.ServiceUnavailable;
                        }

                        mime = MediaFactory.GetMime(media);
                        return ErrorCode.OK;
                    }
                    Thread.Sleep(10);
                } while (--retryIsTimeShifting != 0);

                media = null;
                mime = null;
                return ErrorCode.ServiceUnavailable;
            }
            catch (Exception ex)
            {
                TvLibrary.Log.Log.Error("StreamTv: Plugin: TimeShift - Error processing client. Exception: {0}", ex.Message);
                media = null;
                mime = null;
                return ErrorCode.ServiceUnavailable;
            }
        }

        /// <summary>
        /// Called when StreamTv is closing
        /// </summary>
        public void Dispose()
        {
            //Free all the users and Timeshifting relations
            // no es necesario borrar los clientId vinculados a estos canales en el diccionario
            // channelsTimeshifting ya que se borran por si solos en ClientDisconnected() antes de
            // que se borre el canal por falta de usuarios que usan el canal (channelsTimeshifting)
            List<User> users = channelsTimeshifting.Values.ToList<User>();
            // The tuner is stopped once per channel, because each shared user stands for a channel
            // and not for a single viewer.
            for (int i=0; i<users.Count; i++) {
                User user = users[i];
                controller.StopTimeShifting(ref user);
            }
            channelsTimeshifting.Clear();

            // The fields are set to null after clearing, so any call that arrives after disposal
            // throws instead of touching a released controller.
            channelsTimeshifting = null;
            this.users.Clear();
            this.users = null;
            this.controller = null;
            this.mediaLoader = null;
        }
        #endregion
    }
}
