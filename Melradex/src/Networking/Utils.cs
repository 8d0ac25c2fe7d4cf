using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Melradex.Networking
{
    /// <summary>
    /// The game's one network session. Create, find and join run on a worker thread; their
    /// outcome, incoming data and gamer events reach the game only in Update, on the main thread.
    /// </summary>
    public static class Utils
    {
        public enum NetworkResult
        {
            /// <summary>The request has started; its outcome comes later to the CreatedOrJoined callback.</summary>
            Ok,
            SessionCreated,
            SessionJoined,
            /// <summary>The session was disposed while the request was running.</summary>
            NetworkGameEndedByUser,
            /// <summary>The chosen host's protocol version (property 7) is newer than this program's.</summary>
            HostProtocolTooHigh,
            RequestPending,
            Failed,
        }

        public enum InviteReturn { Ok, ServiceNotAvailableRightNow }

        /// <summary>
        /// Simulated one-way latency added to everything received; the host shares its choice with
        /// every peer in 3 bits.
        /// </summary>
        public enum NetSimulatedQuality { Normal, Latency50ms, Latency100ms, Latency200ms }

        public delegate void CreatedOrJoinedCB(NetworkResult result);
        public delegate void UpdateStateCB();

        const int LocalProtocolVersion = 0;
        const int IndexProtocolVersion = 7;
        static readonly double[] simulatedLatencySeconds = { 0, 0.05, 0.1, 0.2 };
        static readonly GamerCollection<NetworkGamer> noGamers = new GamerCollection<NetworkGamer>(new NetworkGamer[0]);

        static NetworkSession session;
        // Made by the worker, taken over by Update.
        static NetworkSession newSession;
        static Task<NetworkResult?> request;
        static bool requestCancelled;
        static int maxGamers;
        static EventHandler<GamerJoinedEventArgs> gamerJoined;
        static EventHandler<GamerLeftEventArgs> gamerLeft;
        static EventHandler<NetworkSessionEndedEventArgs> sessionEnded;
        static CreatedOrJoinedCB createdOrJoined;
        static UpdateStateCB updateState;

        /// <summary>
        /// The system-link session has no host migration, always allows joining in progress and
        /// has no voice, so the three flags and hostChanged change nothing.
        /// </summary>
        public static void Initialize(NetworkSessionType defaultType, int maxGamers, int frameBetweenSyncPackets,
            bool allowHostMigration, bool allowJoinInProgress, bool enableVoice,
            EventHandler<GamerJoinedEventArgs> gamerJoined, EventHandler<GamerLeftEventArgs> gamerLeft,
            EventHandler<NetworkSessionEndedEventArgs> sessionEnded, CreatedOrJoinedCB createdOrJoined,
            EventHandler hostChanged, UpdateStateCB updateState)
        {
            Type = defaultType;
            Utils.maxGamers = maxGamers;
            FrameBetweenSyncPackets = frameBetweenSyncPackets;
            Utils.gamerJoined = gamerJoined;
            Utils.gamerLeft = gamerLeft;
            Utils.sessionEnded = sessionEnded;
            Utils.createdOrJoined = createdOrJoined;
            Utils.updateState = updateState;
        }

        /// <summary>
        /// Session type of the next create or find.
        /// </summary>
        public static NetworkSessionType Type { get; set; }

        /// <summary>
        /// The stand-in session has no invites, so this is never called.
        /// </summary>
        public static Func<InviteReturn> InviteAccepted { get; set; }

        public static AvailableNetworkSessionCollection AvailableSessions { get; private set; } = new AvailableNetworkSessionCollection(new AvailableNetworkSession[0]);

        /// <summary>
        /// Sync packets go out every this many frames; always above 0.
        /// </summary>
        public static int FrameBetweenSyncPackets { get; set; } = 1;

        public static NetSimulatedQuality SimulatedQuality { get; set; }
        public static double SimulatedLatencySeconds { get { return simulatedLatencySeconds[Math.Min((int)SimulatedQuality, simulatedLatencySeconds.Length - 1)]; } }

        public static bool SessionOK { get { return session != null && !session.IsDisposed; } }
        public static bool IsHost { get { return SessionOK && session.IsHost; } }
        public static bool CanCallNewRequest { get { return request == null; } }
        public static NetworkSessionProperties SessionProperties { get { return session == null ? null : session.SessionProperties; } }
        public static GamerCollection<NetworkGamer> AllGamers { get { return session == null ? noGamers : session.AllGamers; } }
        public static LocalNetworkGamer LocalNetworkGamer { get { return session == null ? null : session.LocalGamers[0]; } }
        public static int BytesPerSecondSent { get { return session == null ? 0 : session.BytesPerSecondSent; } }
        public static int BytesPerSecondReceived { get { return session == null ? 0 : session.BytesPerSecondReceived; } }

        /// <summary>
        /// Starts hosting a session of Type; Ok means started.
        /// </summary>
        public static NetworkResult CreateSession()
        {
            return StartRequest(NetworkResult.SessionCreated, () => newSession = NetworkSession.Create(Type, 1, maxGamers));
        }

        /// <summary>
        /// Starts a search for sessions of Type; when it ends, AvailableSessions holds what was found
        /// and CanCallNewRequest is true again; only a failure is passed to the CreatedOrJoined callback.
        /// </summary>
        public static NetworkResult JoinSession()
        {
            return StartRequest(null, () => AvailableSessions = NetworkSession.Find(Type, 1, null));
        }

        /// <summary>
        /// Joins AvailableSessions[index], unless its host runs a newer protocol.
        /// </summary>
        public static void JoinThisSession(int index)
        {
            AvailableNetworkSession available = AvailableSessions[index];
            if (available.SessionProperties[IndexProtocolVersion] > LocalProtocolVersion)
                Answer(NetworkResult.HostProtocolTooHigh);
            else
                StartRequest(NetworkResult.SessionJoined, () => newSession = NetworkSession.Join(available));
        }

        /// <summary>
        /// The stand-in session has no invites: the answer is Failed.
        /// </summary>
        public static void JoinInvited()
        {
            Answer(NetworkResult.Failed);
        }

        /// <summary>
        /// Leaves the session (a host ends it for everyone); a request still running is cancelled.
        /// </summary>
        public static void DisposeSession()
        {
            requestCancelled |= request != null;
            if (session != null)
                session.Dispose();
            session = null;
        }

        public static GamerPrivilegeSetting AllowOnlineCommunication(PlayerIndex playerIndex)
        {
            SignedInGamer gamer = SignedInGamer.SignedInGamers[playerIndex];
            return gamer == null ? GamerPrivilegeSetting.Blocked : gamer.Privileges.AllowCommunication;
        }

        /// <summary>
        /// Called once per frame on the main thread: passes a finished request's result to the
        /// CreatedOrJoined callback, updates the session (data and gamer events), then calls the
        /// UpdateState callback while the session is alive.
        /// </summary>
        public static void Update()
        {
            if (request != null && request.IsCompleted)
            {
                NetworkResult? result = request.Result;
                request = null;
                if (newSession != null && requestCancelled)
                    newSession.Dispose();
                else if (newSession != null)
                {
                    DisposeSession();
                    session = newSession;
                    session.GamerJoined += gamerJoined;
                    session.GamerLeft += gamerLeft;
                    session.SessionEnded += sessionEnded;
                }
                newSession = null;
                if (requestCancelled && result.HasValue)
                    result = NetworkResult.NetworkGameEndedByUser;
                if (result.HasValue && createdOrJoined != null)
                    createdOrJoined(result.Value);
            }

            if (session == null)
                return;
            session.SimulatedLatency = TimeSpan.FromSeconds(SimulatedLatencySeconds);
            session.Update();
            if (SessionOK && updateState != null)
                updateState();
        }

        static NetworkResult StartRequest(NetworkResult? success, Action work)
        {
            if (!CanCallNewRequest)
                return NetworkResult.RequestPending;
            requestCancelled = false;
            request = Task.Run(() =>
            {
                try
                {
                    work();
                    return success;
                }
                catch (Exception)
                {
                    return NetworkResult.Failed;
                }
            });
            return NetworkResult.Ok;
        }

        /// <summary>
        /// A result known at once still reaches the callback in the next Update.
        /// </summary>
        static void Answer(NetworkResult result)
        {
            if (!CanCallNewRequest)
                return;
            requestCancelled = false;
            request = Task.FromResult<NetworkResult?>(result);
        }
    }
}
