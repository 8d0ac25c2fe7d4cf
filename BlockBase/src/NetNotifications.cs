/*
 * Shows a short notice for the latest network event: a player joining, leaving, or dying with a
 * killer. Each Register method overwrites one shared EventInfo and clears UpToDate. Update then
 * forces the visible flag off so Transition fades out. Once it reaches zero, PreRender redraws the
 * notice into a render target and sets UpToDate again. Update then fades it back in until five
 * seconds after the event, so a newer event replaces an older one instead of waiting behind it.
 */
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using BlockData;

namespace BlockBase
{
    public class NetNotifications
    {
        private class EventInfo
        {
            public enum Type
            {
                Joined, Left, Died
            }

            public Type type;
            public Player Player;
            public string LeavingGamerTag = "";
            public Player Killer;
            public bool Enabled;
            public double startTime; 

            public EventInfo()
            {
                Enabled = false;
            }
        }

        private static bool enabled = false;
        public static float Transition = 0f;
        /// <summary>
        /// False while the notice texture no longer matches mostRecentEvent; while it is false,
        /// Update keeps the notice hidden until PreRender has redrawn it.
        /// </summary>
        public static bool UpToDate = true;
        /// <summary>
        /// Only one event is kept, and each Register call overwrites its fields in place.
        /// </summary>
        static EventInfo mostRecentEvent = new EventInfo();
        static readonly string LabelJoined = "JOINED";
        static readonly string LabelLeft = "LEFT";

        public static void RegisterDeath(Player dead, Player killer)
        {
            mostRecentEvent.Enabled = true;
            mostRecentEvent.Player = dead;
            mostRecentEvent.Killer = killer;
            mostRecentEvent.startTime = Melradex.MelradexGame.gameTime.TotalGameTime.TotalSeconds;
            mostRecentEvent.type = EventInfo.Type.Died;
            UpToDate = false;
        }

        public static void RegisterJoined(Player player)
        { RegisterJoinedLeft(player, true); }

        public static void RegisterLeft(Player player, string gamerTag)
        {
            // The tag is stored separately because a Left notice draws this text instead of the
            // player's player-list entry.
            mostRecentEvent.LeavingGamerTag = gamerTag;
            RegisterJoinedLeft(player, false);
        }

        private static void RegisterJoinedLeft(Player player, bool isJoinedRatherThanLeft)
        {
            // Events within 10 frames of NetCallbacks.JoinedOnFrame, and events about the local
            // player, are dropped here.
            if (Melradex.MelradexGame.CurrentFrame - NetCallbacks.JoinedOnFrame < 10
                || player.IsTheLocalPlayer)
                return;

            mostRecentEvent.Enabled = true;
            mostRecentEvent.Player = player;
            mostRecentEvent.startTime = Melradex.MelradexGame.gameTime.TotalGameTime.TotalSeconds;
            mostRecentEvent.type = isJoinedRatherThanLeft ? EventInfo.Type.Joined : EventInfo.Type.Left;
            UpToDate = false;
        }

        public static void Update()
        {
            // Menus or a loading transition cancel the current notice outright, so it does not
            // come back when they close.
            if (GUI.Menus.Enabled || LoadScreen.Transition > 0f)
                mostRecentEvent.Enabled = false;

            // The notice is visible only after PreRender has drawn the event, and for less than 5
            // seconds of game time from its start; for example, an event at 120.0 s shows until
            // 125.0 s.
            enabled = UpToDate && mostRecentEvent.Enabled
                && Melradex.MelradexGame.gameTime.TotalGameTime.TotalSeconds - mostRecentEvent.startTime < 5.0;

            GUI.UpdateTransition(ref enabled, ref Transition, ref MenusBlock.Menu.transitionSpeedButton);
        }
        
        public static void PreRender(RenderTarget2D render, Texture2D IconDeath)
        {
            // Redraws only when the event has changed, the player-list texture it copies from is
            // current, and the old notice has fully faded out.
            if (!UpToDate && NetPlayerList.UpToDate && Transition <= 0f)
            {
                Melradex.MelradexGame.Draw2D.Device.SetRenderTarget(render);

                // clear
                MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                // Drawing a transparent rectangle with opaque blending overwrites the notice area
                // with transparent pixels instead of blending over the previous notice.
                MenusBlock.SB.Draw(Melradex.MelradexGame.Draw2D.BlankTex, GUI.GameplayGUI.NotificationDestRect, Color.Transparent);
                MenusBlock.SB.End();

                // draw
                MenusBlock.SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
                MenusBlock.SB.Draw(MenusBlock.Background, GUI.GameplayGUI.NotificationDestRect, Color.White);


                Vector2 pos = new Vector2(GUI.GameplayGUI.NotificationDestRect.X, GUI.GameplayGUI.NotificationDestRect.Y);

                if (mostRecentEvent.type == EventInfo.Type.Died)
                {
                    pos.X += GUI.GameplayGUI.NotificationDestRect.Width / 4;
                    bool suicide = mostRecentEvent.Player == mostRecentEvent.Killer;
                    // When Killer equals Player, which is how ACKdeath handling leaves it when no
                    // killer ID matches, only the victim is drawn, a quarter of the height down.
                    // Otherwise the killer's entry goes on top and the victim half the height
                    // below.
                    if ( !suicide )
                    {
                        MenusBlock.SB.Draw(NetPlayerList.Render, pos, mostRecentEvent.Killer.NetPlayer.SourceRect,
                            Color.White, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
                        pos.Y += GUI.GameplayGUI.NotificationDestRect.Height / 2;
                    }
                    else
                        pos.Y += GUI.GameplayGUI.NotificationDestRect.Height / 4;
                    // The death icon sits 40 pixels left of the victim entry and is raised by 3 or
                    // 10 pixels to match the layout.
                    MenusBlock.SB.Draw(IconDeath, pos - Vector2.UnitX * 40 - Vector2.UnitY * (suicide ? 3 : 10), Color.White);
                    MenusBlock.SB.Draw(NetPlayerList.Render, pos, mostRecentEvent.Player.NetPlayer.SourceRect,
                        Color.White, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
                }
                else
                {
                    // The JOINED or LEFT label is placed at half the width and three quarters of
                    // the height of the notice rectangle.
                    MenusBlock.DrawStringOutlined(
                        mostRecentEvent.type == EventInfo.Type.Joined ? LabelJoined : LabelLeft,
                        Melradex.MelradexGame.Draw2D.Font, pos
                        + new Vector2((float)(GUI.GameplayGUI.NotificationDestRect.Width / 2),
                            (float)(GUI.GameplayGUI.NotificationDestRect.Height * 3 / 4)),
                        Color.White, 0.5f, 1);

                    if (mostRecentEvent.type == EventInfo.Type.Joined)
                    {
                        pos.X += GUI.GameplayGUI.NotificationDestRect.Width / 4;
                        MenusBlock.SB.Draw(NetPlayerList.Render, pos, mostRecentEvent.Player.NetPlayer.SourceRect,
                            Color.White, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
                    }
                    else
                    {
                        // Left events draw the stored gamer tag as text in the upper part rather
                        // than a player-list entry.
                        MenusBlock.DrawStringOutlined(
                            mostRecentEvent.LeavingGamerTag,
                            Melradex.MelradexGame.Draw2D.Font, pos
                            + new Vector2((float)(GUI.GameplayGUI.NotificationDestRect.Width / 2),
                                (float)(GUI.GameplayGUI.NotificationDestRect.Height / 4)),
                            Color.White, 0.5f, 1);
                    }
                }

                MenusBlock.SB.End();
                Melradex.MelradexGame.Draw2D.Device.SetRenderTarget(null);

                UpToDate = true;
            }
        }
    }
}
