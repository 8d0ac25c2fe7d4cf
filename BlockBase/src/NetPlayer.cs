/*
 * Holds the network state of one player slot: which NetworkGamer occupies it, whether that gamer
 * received the game start and loaded the level, its gamer picture, timing statistics and kill and
 * death counts. Associate binds a gamer and clears the slot's per-session values, and Dissociate
 * releases it and disposes a picture the slot owns. Enabled decides per frame whether the slot
 * takes part, with separate rules for the intro, offline play, free roam and network games. Score
 * changes only set a dirty flag; SendScoreIfChanged later sends a single Score message. Picture
 * changes clear shared UI up-to-date flags so player panels are redrawn.
 */
using System;
using BlockData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Melradex;

namespace BlockBase
{
    public class NetPlayer
    {
        // For Network games
        // 'IsSpectator' denotes a player that has not yet
        // received the game start, and so only observes the game.
        // 'IsSpectator' is always false outside Network games.
        public bool IsSpectator { get { return NetGame.IsNetworkGame && !HasReceivedGameStart; } }

        public bool IsInSession; // Slot is taken

        public bool HasReceivedGameStart;

        public bool HasLoadedLevel;

        /// <summary>
        /// Checks run in order: the intro enables every slot; offline, free roam enables only the
        /// local player's slot and other modes enable slots up to Bot.Count inclusive (Bot.Count 3
        /// enables slots 0 to 3); in network games the slot must be in session, outside the Loading
        /// state, bound to a live gamer and have loaded the level.
        /// </summary>
        public bool Enabled
        {
            get
            {           
                if (Updates.IsIntro)
                {
                    return true;
                }

                if (NetGame.IsNetworkGame == false)
                {
                    if (NetGame.IsFreeRoam)
                    {
                        return Player.Instances[Index].IsTheLocalPlayer;
                    }
                    else
                    {
                        return Index <= Bot.Count;
                    }
                }

                // NetGamer is tested for null before IsDisposed, and the later NetGamer.IsLocal
                // relies on this result being true.
                bool result = IsInSession
                              && NetGame.State != NetGame.StateT.Loading
                              && NetGamer != null && NetGamer.IsDisposed == false
                              && HasLoadedLevel;

                if (result == false)
                {
                    return false;
                }

                if (NetGamer.IsLocal)
                {
                    return true;
                }
                // A local spectator sees no remote players; otherwise remote players appear only
                // once they are not spectators themselves.
                if (Player.LocalPlayer.NetPlayer.IsSpectator)
                {
                    return false;
                }
                return IsSpectator == false;
            }
        }

        public Rectangle SourceRect = Rectangle.Empty;

        public Texture2D Picture;

        public Point LatestTimeDeviation = Point.Zero;

        /// <summary>
        /// Average over the last 100 clock samples; Associate clears it for each new gamer.
        /// </summary>
        public NetRollingAverage ClockDelta = new NetRollingAverage(100);

        public int LatestLatency;

        public float LatestSyncInfoTime;

        public double LastTimeFiringRemoteMG;

        /// <summary>
        /// Remote gamers default to '1'; a local gamer takes NetGame's value in Associate.
        /// </summary>
        public char SubVersionAsChar = '1';

        public RemoteMGinfo LastRemoteMGproj = new RemoteMGinfo(-100);

        /// <summary>
        /// Time, position and direction of the last remote shot; since LastRemoteMGproj is a field,
        /// calling Set on it updates the stored value in place.
        /// </summary>
        public struct RemoteMGinfo
        {
            public float Time;
            public Vector3 Pos;
            public Vector3 Dir;

            public RemoteMGinfo(float time)
            {
                Time = time;
                Pos = Vector3.Zero;
                Dir = Vector3.Zero;
            }

            public void Set(ref float time, ref Vector3 pos, ref Vector3 dir)
            {
                Time = time;
                Pos = pos;
                Dir = dir;
            }
        }

        /// <summary>
        /// Set by RegisterKill and RegisterDeath, cleared by SendScoreIfChanged and Reset.
        /// </summary>
        private bool Dirty;

        public bool RemoteInfoRequested;
        public bool RemotePictureReceived;
        /// <summary>
        /// Position of this slot in Player.Instances, used to reach the owning player.
        /// </summary>
        private readonly int Index;
        public NetworkGamer NetGamer;
        public int Kills;
        public int Deaths;

        public NetPlayer(int index)
        {
            Index = index;
        }

        /// <summary>
        /// A local gamer takes the local picture and a gamer tagged with the developer name gets a
        /// fixed face; both count as received at once. Any other gamer waits for BuildPictureCB.
        /// All then get fresh session flags and timing values.
        /// </summary>
        public void Associate(NetworkGamer netGamer)
        {
            NetGamer = netGamer;

            if (NetGamer.IsLocal)
            {
                RemoteInfoRequested = true;
                Picture = Player.LocalPlayerGamerPicture;
                JustReceivedGamerPicture();
            }
            else if (NetGamer.Gamertag == Player.developerName)
            {
                RemoteInfoRequested = false;
                Picture = Flag.MelradexFace;
                JustReceivedGamerPicture();
            }
            else
            {
                RemoteInfoRequested = false;
                RemotePictureReceived = false;
            }
            HasReceivedGameStart = false;
            IsInSession = true;
            ClockDelta.Reset();
            LatestLatency = 0;
            LatestTimeDeviation = Point.Zero;
            LatestSyncInfoTime = 0;
            SubVersionAsChar = NetGamer.IsLocal ? NetGame.SubVersionAsChar : '1';
            Reset();
        }

        private void JustReceivedGamerPicture()
        {
            RemotePictureReceived = true;
            MenusBlock.RenderCallbacks.GameSettings.PanelGameSettingsDrawnPlayersUpToDate = false;
            // The lock keeps both flags changing together, since this can run from the
            // asynchronous BuildPictureCB.
            lock (NetPlayerList.RenderUpToDateLock)
            {
                NetPlayerList.RenderUpToDate = false;
                Flag.UpToDate = false;
            }
        }

        /// <summary>
        /// Callback for the profile request; on any failure the blank texture is used, so Picture
        /// is always set and the UI is still told to refresh.
        /// </summary>
        public void BuildPictureCB(IAsyncResult result)
        {
            try
            {
                using (System.IO.Stream picture = NetGamer.EndGetProfile(result).GetGamerPicture())
                    Picture = Texture2D.FromStream(MelradexGame.Draw2D.Device, picture);
            }
            catch (Exception e)
            {
                Melradex.Utils.BreakDebugger(e);
                Picture = MelradexGame.Draw2D.BlankTex;
            }
            JustReceivedGamerPicture();
        }

        /// <summary>
        /// Clears score and loading state and puts shot times far in the past, so no recent shot is
        /// assumed; at game start remote players are also put in spawn state.
        /// </summary>
        private void Reset(bool isResetAllAtGameStart = false)
        {
            Kills = 0;
            Deaths = 0;
            HasLoadedLevel = false;
            Dirty = false;
            LastTimeFiringRemoteMG = -300f;
            LastRemoteMGproj.Time = -100f;


            if (isResetAllAtGameStart && (Player.Instances[Index].IsTheLocalPlayer == false))
            {
                Player.Instances[Index].Movement.SetRemoteSpawnState(); // prevent spawn glitch in Update()
            }
        }

        public static void ResetAll()
        {
            foreach (Player player in Player.Instances)
            {
                player.NetPlayer.Reset(isResetAllAtGameStart: true);
            }
        }

        public static void ResetHasLoadedLevel_All()
        {
            foreach (Player player in Player.Instances)
            {
                player.NetPlayer.HasLoadedLevel = false;
            }
        }

        public void Dissociate()
        {
            MenusBlock.RenderCallbacks.GameSettings.PanelGameSettingsDrawnPlayersUpToDate = false;
            NetGamer = null; // avoids crash on re-association of player with a different gamer
            IsInSession = false;
            Reset();
            // Only textures owned by this slot are disposed; the local picture, blank texture and
            // fixed face are shared and must survive.
            if (Picture != null && !Picture.IsDisposed &&
                Picture != Player.LocalPlayerGamerPicture &&
                Picture != MelradexGame.Draw2D.BlankTex &&
                Picture != Flag.MelradexFace)
            {
                Picture.Dispose();
            }
        }

        /// <summary>
        /// Ranks by: non-spectator before spectator in network games, more kills, fewer deaths,
        /// then lower gamer Id; 5 kills and 2 deaths beats 5 kills and 3 deaths. If either gamer is
        /// unbound the answer is true.
        /// </summary>
        public bool HasBetterScoreThan(NetPlayer otherNetPlayer)
        {
            if (NetGame.IsNetworkGame && IsSpectator != otherNetPlayer.IsSpectator)
            {
                return otherNetPlayer.IsSpectator; // spectators always less than non-spectators
            }
            if (Kills != otherNetPlayer.Kills)
            {
                return Kills > otherNetPlayer.Kills;
            }
            if (Deaths != otherNetPlayer.Deaths)
            {
                return Deaths < otherNetPlayer.Deaths;
            }
            if (NetGamer == null || otherNetPlayer.NetGamer == null) // show that we at least are a player by showing first (i.e. return true),
            {                                                        // even though the other one has not yet been received
                return true;
            }
            return NetGamer.Id < otherNetPlayer.NetGamer.Id; // ties are broken fairly arbitrarily by gamer id
        }

        public void RegisterKill()
        {
            Kills++;
            Dirty = true;
        }

        public void RegisterDeath()
        {
            Deaths++;
            Dirty = true;
        }

        /// <summary>
        /// Several kills or deaths between calls result in one Score message.
        /// </summary>
        public void SendScoreIfChanged()
        {
            if (Dirty)
            {
                NetSend.Send(NetCallbacks.MessageID.Score);
                Dirty = false;
            }
        }
    }
}
