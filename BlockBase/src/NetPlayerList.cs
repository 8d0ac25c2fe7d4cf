/*
 * Keeps the player slots in step with the gamers of the network session and draws the resulting
 * roster into one off-screen texture. UpdateList_Serial detaches players whose gamer is gone and
 * binds each unbound gamer to a slot, always giving the local gamer Player.LocalPlayer. It then
 * picks the packet interval and marks the list current. Setting UpToDate to false marks both the
 * list and its picture stale. PreRender redraws the texture only once the list is current again
 * and the picture is stale, holding RenderUpToDateLock while it draws.
 */
using System;
using System.Linq;
using Melradex;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;

namespace BlockBase
{
    public class NetPlayerList
    {
        /// <summary>
        /// False after a change is reported through UpToDate; true again only once
        /// UpdateList_Serial finishes a pass without an exception.
        /// </summary>
        private static bool upToDate = true;
        /// <summary>
        /// False when the roster texture must be redrawn; cleared by OnChange or the RenderUpToDate
        /// setter, set by a completed PreRender.
        /// </summary>
        private static bool renderUpToDate = true;

        /// <summary>
        /// Sized in LoadContent to one row of MenusBlock.Background.Height for each of
        /// Player.MaxPlayers, so every possible player gets a row.
        /// </summary>
        public static RenderTarget2D Render;
        private static Texture2D IconHost;
        public static Texture2D IconMic;

        public static object RenderUpToDateLock = new object();

        public static void LoadContent()
        {
            IconHost = MelradexGame.ContentManager.Load<Texture2D>("UI/IconHost");
            IconMic = MelradexGame.ContentManager.Load<Texture2D>("UI/IconMic");

            Render = Melradex.Drawing3D_V2.NewRenderTarget(MenusBlock.Background.Width, MenusBlock.Background.Height * Player.MaxPlayers);
        }

        /// <summary>
        /// Write-only, so other code can force or cancel a redraw without touching the list state.
        /// </summary>
        public static bool RenderUpToDate { set { renderUpToDate = value; } }

        public static bool UpToDate
        {
            get { return upToDate; }
            set
            {
                // Only false can be assigned and true throws NotSupportedException; the list
                // becomes current only through UpdateList_Serial, which writes the field directly.
                if (value == true) { throw new NotSupportedException(); }
                upToDate = value;
                OnChange();
            }
        }

        /// <summary>
        /// Invalidates the roster picture and sets GUI.Names.ReadyToPreRender.
        /// </summary>
        private static void OnChange()
        {
            renderUpToDate = false;
            GUI.Names.ReadyToPreRender = true;
        }


        public static void PreRender()
        {
            // Redraws only when the picture is stale and the list is current; a stale list must
            // first be rebuilt by UpdateList_Serial.
            if (renderUpToDate || !UpToDate) { return; }

            try
            {
                lock (RenderUpToDateLock)
                {
                    MelradexGame.Draw2D.Device.SetRenderTarget(Render);
                    MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                    MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
                    // Row height, also used as the side of the square picture: for w = 32 the host
                    // icon sits at x 10, the picture at x 42 and the name at x 84.
                    int w = MenusBlock.Background.Height;
                    int atY = 0;
                    foreach (Player p in Player.Instances)
                    {
                        if (p.NetPlayer.IsInSession)
                        {
                            // Records which strip of Render belongs to this player; rows are
                            // packed in Player.Instances order, skipping players not in session,
                            // so a departure moves the later rows up.
                            p.NetPlayer.SourceRect = new Rectangle(0, atY, MelradexGame.ViewportSizePoint.X, w);

                            NetworkGamer ng = p.NetPlayer.NetGamer;

                            string nameStr = Utils.SafeNetName(ng.Gamertag);

                            if (Player.LocalPlayer.IsDeveloper && ScreenChoice.ChooseDebug.ShowRemoteVersion)
                            {
                                nameStr = p.NetPlayer.SubVersionAsChar + "/" + nameStr;
                            }

                            if (ng.IsHost)
                            {
                                MenusBlock.SB.Draw(IconHost, new Vector2(10, atY), Color.White);
                            }

                            // A failure drawing one picture is reported without aborting the rest
                            // of the roster.
                            try
                            {
                                if (p.NetPlayer.RemotePictureReceived)
                                {
                                    MenusBlock.SB.Draw(p.NetPlayer.Picture, new Rectangle(10 + w, atY, w, w), Color.White);
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.BreakDebugger(ex);
                            }

                            // Names are cut to at most 17 characters; the local player is drawn in
                            // gold.
                            MenusBlock.DrawStringOutlined(nameStr.Substring(0, Math.Min(17, nameStr.Length)), MelradexGame.Draw2D.Font,
                                new Vector2((10 + w) * 2, atY), (p.IsTheLocalPlayer) ? Color.Gold : Color.White, 1f, 2, false);


                            atY += w;
                        }
                    }

                    MenusBlock.SB.End();
                    // Set only when the whole pass succeeded; after an exception the picture stays
                    // stale and the next call retries.
                    renderUpToDate = true;
                }
            }
            catch (Exception ex)
            {
                Utils.DebugOut(ex);
                Utils.BreakDebugger();
            }

            // Runs on both the success and the failure path, restoring the back buffer as the
            // render target.
            MelradexGame.Draw2D.Device.SetRenderTarget(null);
        }

        /// <summary>
        /// Frame number whose initial value lies far in the past; UpdateList_Serial moves it 300
        /// frames ahead of the current frame when a gamer joins during play.
        /// </summary>
        public static int FrameOfResetForSpectator = -30000;

        public const int ResetForSpectatorTimeSeconds = 10;

        /// <summary>
        /// The local gamer maps to Player.LocalPlayer, and any other gamer takes the first
        /// non-local player not in session. With no free slot it throws, which aborts
        /// UpdateList_Serial before the list is marked current.
        /// </summary>
        private static Player FindAvailablePlayer(bool isForLocalPlayer)
        {
            if (isForLocalPlayer) { return Player.LocalPlayer; }
            foreach (Player p in Player.Instances)
            {
                if (!p.IsTheLocalPlayer && !p.NetPlayer.IsInSession)
                {
                    return p;
                }
                
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Linear search of the session's gamers by Id; returns true when none matches, e.g. for Id
        /// 3 when only gamers 1 and 2 remain.
        /// </summary>
        private static bool NetGamerNoLongerPresent(byte ID)
        {
            foreach (NetworkGamer ng in Melradex.Networking.Utils.AllGamers)
            {
                if (ng.Id == ID)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works in three steps: drop players whose gamer is gone, bind new gamers, then recompute
        /// the packet interval for the new gamer count. Any exception skips the final upToDate =
        /// true, so PreRender keeps waiting.
        /// </summary>
        public static void UpdateList_Serial()
        {
            try
            {
                foreach (Player p in Player.Instances)
                {
                    if (p.NetPlayer.IsInSession)
                    {
                        // A null gamer counts as gone too; the name passed on is then taken from a
                        // null gamertag.
                        if (p.NetPlayer.NetGamer == null || NetGamerNoLongerPresent(p.NetPlayer.NetGamer.Id))
                        {
                            NetNotifications.RegisterLeft(p, Utils.SafeNetName(p.NetPlayer.NetGamer?.Gamertag));
                            p.NetPlayer.Dissociate();
                        }
                    }
                }

                // New players in session?
                foreach (NetworkGamer ng in Melradex.Networking.Utils.AllGamers)
                {
                    // A gamer counts as bound only if its Tag is a player still in session; a tag
                    // left on a dissociated player is replaced.
                    bool ngHasTag = ng.Tag != null && ((Player)ng.Tag).NetPlayer.IsInSession;
                    if (!ngHasTag)
                    {
                        Player p = FindAvailablePlayer(ng.IsLocal);
                        ng.Tag = p;
                        p.NetPlayer.Associate(ng);

                        if (!ng.IsLocal)
                        {
                            // A remote joiner during play or post-game is sent the local score; a
                            // local gamer instead triggers a CustomSettingQuery.
                            if (NetGame.State == NetGame.StateT.Playing || NetGame.State == NetGame.StateT.PostGame)
                            {
                                NetSend.Send(NetCallbacks.MessageID.Score); // give him my current score
                            }
                            NetNotifications.RegisterJoined(p);                            
                        }
                        else
                        {
                            NetSend.Send(NetCallbacks.MessageID.CustomSettingQuery); // local player set new settings request
                        }

                        if (NetGame.State == NetGame.StateT.Playing)
                        {
                            // During play the spectator reset is scheduled only if more than
                            // ResetForSpectatorTimeSeconds remain or the joiner is local.
                            if (NetGame.ComputeSecondsRemaining > ResetForSpectatorTimeSeconds || ng.IsLocal)
                            {
                                FrameOfResetForSpectator = MelradexGame.CurrentFrame + 300;
                            }
                        }

                    }
                }

                // Calibrate sync
                int framesBetweenPackets = 1;
                // Finds the smallest interval from 1 upward whose upload rate without voice fits
                // the limit for the current gamer count, stopping at NetUpdate.MaxFBP if none fits
                // earlier. For example, a rate too high at 1 but within the limit at 2 gives 2.
                for (; framesBetweenPackets < NetUpdate.MaxFBP && NetUpdate.ComputeMaxUpRateWithoutVoice(framesBetweenPackets) > NetUpdate.MaxUpRate(Melradex.Networking.Utils.AllGamers.Count); framesBetweenPackets++)
                {
                }
                NetGame.AutomaticFrameBetweenPackets = framesBetweenPackets;

                upToDate = true;
            }
            catch (Exception ex)
            {
                Utils.DebugOut(ex);
                Utils.BreakDebugger();
            }
        }

        /// <summary>
        /// True if any in-session player is flagged as a spectator.
        /// </summary>
        public static bool AnySpectatorWaiting
        {
            get
            {
                foreach (Player p in Player.Instances)
                {
                    if (p.NetPlayer.IsInSession && p.NetPlayer.IsSpectator)
                    {                        
                        return true;
                    }
                }

                return false;
            }
        }

    }
}
