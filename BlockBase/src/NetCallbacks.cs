/*
 * Links the networking layer to the game. LoadContent registers the callbacks for gamers joining
 * and leaving, session creation or joining, and per-frame state updates; TriggerMenuAction turns
 * multiplayer menu buttons into create or join requests. The results arrive in
 * CreatedOrJoined_Serial, which sets up NetGame for a host or a client, or ends the session and
 * changes menus. Joins and leaves only mark the player list as stale, and UpdateState_Serial
 * rebuilds it before updating the game state.
 */
using System;
using Melradex;
using Melradex.Networking;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace BlockBase
{
    public class NetCallbacks
    { 
        /// <summary>
        /// A session type with no defined value, used until TriggerMenuAction sets the real type
        /// from the button pressed.
        /// </summary>
        const NetworkSessionType DefaultSessionType = (NetworkSessionType)(-1);

        public static void LoadContent()
        {
            Melradex.Networking.Utils.Initialize(DefaultSessionType,
                Player.MaxPlayers, 3, true, true, true,
                GamerJoined, GamerLeft,
                SessionEnded, CreatedOrJoined_Serial, null, UpdateState_Serial);

            Melradex.Networking.Utils.InviteAccepted = InviteAccepted;
            NetPlayerList.LoadContent();
        }

        #region Session type, find, create

        /// <summary>
        /// Only the four create and find buttons map to a type; any other button throws
        /// NotSupportedException.
        /// </summary>
        static Microsoft.Xna.Framework.Net.NetworkSessionType SessionType(int buttonID)
        {
            if (buttonID == MenusBlock.BUTTONmultiCreateLive || buttonID == MenusBlock.BUTTONmultiFindLive)
                return NetworkSessionType.PlayerMatch;

            else if (buttonID == MenusBlock.BUTTONmultiCreateSystemLink || buttonID == MenusBlock.BUTTONmultiFindSystemLink)
                return NetworkSessionType.SystemLink;

            throw new NotSupportedException();
        }

        public static void TriggerMenuAction(int buttonID)
        {
            // Live sessions first require the pad's user to be allowed online play; otherwise an
            // error menu is shown and nothing is requested.
            if (buttonID == MenusBlock.BUTTONmultiCreateLive || buttonID == MenusBlock.BUTTONmultiFindLive)
                if (!Melradex.Trial.UserAllowOnlineSessions(((Melradex.Utils.Input)MelradexGame.Input).PlayerIndex))
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDerrorLiveNotAllowed);
                    return;
                }

            if (buttonID == MenusBlock.BUTTONmultiCreateLive || buttonID == MenusBlock.BUTTONmultiCreateSystemLink)
            {
                Melradex.Networking.Utils.Type = SessionType(buttonID);
                Melradex.Networking.Utils.NetworkResult result = Melradex.Networking.Utils.CreateSession();
                // The loading menu is shown when the request starts, and the error menu when it
                // fails at once.
                MenusBlock.ChangeMenu(result == Melradex.Networking.Utils.NetworkResult.Ok ? MenusBlock.IDmultiLoading : MenusBlock.IDmultiError);
            }

            else if (buttonID == MenusBlock.BUTTONmultiFindLive || buttonID == MenusBlock.BUTTONmultiFindSystemLink)
            {
                // Marks the session chooser list as needing a refresh before a new search.
                ScreenChoice.ChooseSession.UpToDate = false;
                Melradex.Networking.Utils.Type = SessionType(buttonID);
                Melradex.Networking.Utils.NetworkResult result = Melradex.Networking.Utils.JoinSession();
                MenusBlock.ChangeMenu(result == Melradex.Networking.Utils.NetworkResult.Ok ? MenusBlock.IDmultiLoading : MenusBlock.IDmultiError);
            }
        }

        #endregion

        #region Callbacks

        static void GamerJoined(object sender, GamerJoinedEventArgs args)
        {
            // Only flags the list; the rebuild happens in UpdateState_Serial.
            NetPlayerList.UpToDate = false;
        }

        static void GamerLeft(object sender, GamerLeftEventArgs args)
        {
            NetPlayerList.UpToDate = false;
        }

        static void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            //  not currently used
        }

        /// <summary>
        /// This build's sub-version, published by a host and compared with other sessions' values.
        /// </summary>
        public const Int32 SubVersionProperty = 50;
        /// <summary>
        /// JoinedOnFrameTimeout is a constant, so this starts at -100 whatever the declaration
        /// order.
        /// </summary>
        public static Int32 JoinedOnFrame = -JoinedOnFrameTimeout;
        const Int32 JoinedOnFrameTimeout = 100;
        public static bool NewerVersionFoundInOtherSessions = false;

        /// <summary>
        /// True once any listed session advertises a sub-version above this build's; sessions
        /// without the property are ignored.
        /// </summary>
        static bool CheckNewerSessionsExist
        {
            get
            {
                foreach (AvailableNetworkSession session in Melradex.Networking.Utils.AvailableSessions)
                {
                    Int32? version = session.SessionProperties[NetGame.IndexSubVersion];

                    if (version.HasValue && version.Value > NetCallbacks.SubVersionProperty)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// These numbers identify messages sent between machines, so every machine in a session
        /// needs the same values.
        /// </summary>
        public enum MessageID
        {
            LevelLoaded = 0,
            StartGame = 1,
            CustomSettingQuery = 2,
            CustomSettingAnswer = 3,
            Sync = 4,
            ACKdeath = 6,
            Score = 7,
            ProjectileCannon = 8,
            ProjectileBuilder = 9,
            ProjectileShotgun = 10,
            ProjectileRailgun = 11,
        }
        static void CreatedOrJoined_Serial(Melradex.Networking.Utils.NetworkResult result)
        {
            // A session ended by the user closes quietly; if the menus have already left the
            // multiplayer loading screen, the new session is ended as well.
            if (result == Melradex.Networking.Utils.NetworkResult.NetworkGameEndedByUser)
                NetGame.RequestEndSession(false);
            else
            {
                if (!MenusBlock.IsLoadingMultiplayer)
                    NetGame.RequestEndSession(true);
                else
                    switch (result)
                    {
                        case Melradex.Networking.Utils.NetworkResult.SessionCreated:
                        case Melradex.Networking.Utils.NetworkResult.SessionJoined:

                            NetGame.PreviousState = NetGame.StateT.None;
                            NetGame.IsNetworkGame = true;
                            NetGame.IsNetGameEndedByUserRequestNotError = false;
                            NetPlayer.ResetAll();

                            // The host sets up the first level, the duration and the versions; a
                            // client only records its join frame and sets simulated network
                            // quality to normal.
                            if (Melradex.Networking.Utils.IsHost)
                            {
                                NetGame.State = NetGame.StateT.PreGame;
                                NetGame.Level = 0;
                                NetGame.DurationIndex = 0;
                                NetGame.HostProtocolVersion = NetGame.LocalProtocolVersion;
                                NetGame.SubVersionProperty = NetCallbacks.SubVersionProperty;
                            }
                            else
                            {
                                JoinedOnFrame = MelradexGame.CurrentFrame;
                                Melradex.Networking.Utils.SimulatedQuality = Melradex.Networking.Utils.NetSimulatedQuality.Normal;
                            }
                            break;

                        case Melradex.Networking.Utils.NetworkResult.HostProtocolTooHigh:
                            MenusBlock.ChangeMenu(MenusBlock.IDchooseSession);
                            // Uses OR, so once a newer session has been seen the flag stays set.
                            NewerVersionFoundInOtherSessions |= CheckNewerSessionsExist;
                            break;

                        default:
                            NetGame.RequestEndSession(false);
                            break;
                    }
            }
        }

        static void UpdateState_Serial()
        {
            // Rebuilds the player list only when joins or leaves have marked it stale.
            if (!NetPlayerList.UpToDate)
                NetPlayerList.UpdateList_Serial();
                
            NetUpdate.UpdateGameState();
        }
		
		static Melradex.Networking.Utils.InviteReturn InviteAccepted()
		{
            try
            {
                // Returns not available while no pad is known or a load transition runs.
                if (!((Melradex.Utils.Input)MelradexGame.Input).PadIndexFound || LoadScreen.Transition > 0f)
                    return Melradex.Networking.Utils.InviteReturn.ServiceNotAvailableRightNow;

                // Trial users or users without online permission get Ok but are not joined.
                if (Trial.IsTrial || !Trial.UserAllowOnlineSessions(((Melradex.Utils.Input)MelradexGame.Input).PlayerIndex))
                    return Melradex.Networking.Utils.InviteReturn.Ok;

                // Any session already running is ended before joining the invited one.
                if (Melradex.Networking.Utils.SessionOK)
                    NetGame.RequestEndSession(true);

                MenusBlock.ChangeMenu(MenusBlock.IDmultiLoading);

                Melradex.Networking.Utils.JoinInvited();

                return Melradex.Networking.Utils.InviteReturn.Ok;
            }
            catch (Exception e) { Melradex.Utils.BreakDebugger(e); }

            // Reached only when an exception was reported above.
            return Melradex.Networking.Utils.InviteReturn.ServiceNotAvailableRightNow;
		}
        #endregion
    }
}
