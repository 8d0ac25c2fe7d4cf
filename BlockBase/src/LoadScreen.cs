/*
 * Runs the level-loading overlay: a black panel slides in from the right, the level is switched
 * once the panel covers the view, a thumbnail and progress bar fade in, and the panel slides back
 * out when level data is no longer loading. InitiateLoad or LoadContent set the shared static
 * state. Draw2D, called once per frame, then advances ratioGlobal (panel slide) and ratioLoadBar
 * (content fade) by a fixed step, starts the level change, and draws. Because the level switch is
 * triggered from Draw2D, loading only advances while that method keeps being called.
 */
using System;
using BlockData;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockBase
{
    public class LoadScreen
    {
        /// <summary>
        /// Step added to or removed from each ratio per Draw2D call, so a full slide or fade takes
        /// 15 calls.
        /// </summary>
        private const float transitionSpeed = 1f/15f;
        /// <summary>
        /// Starts at 1, so the screen begins fully covered and slides out on the first frames
        /// unless LoadContent enables it.
        /// </summary>
        private static float ratioGlobal = 1;
        private static float ratioLoadBar = 0;
        /// <summary>
        /// Smoothed progress value actually drawn, eased toward LevelData.ProgressRatio in Draw2D.
        /// </summary>
        private static float ratioProgress;
        private static bool enabled = false;

        // for async loading
        private static int deferredIndex = Updates.IntroLevelIndex;

        public static bool Enabled { get { return enabled; } }

        /// <summary>
        /// True only after the panel has slid completely off screen, not merely when loading ends.
        /// </summary>
        public static bool Finished { get { return ratioGlobal <= 0; } }

        public static float Transition { get { return ratioGlobal; } }

        public static void InitiateLoad(int levelIndex)
        {
            LevelData.ProgressRatio = 0;
            ratioProgress = 0f;
            Player.LocalPlayer.LoadOutIsChosen = true;
            deferredIndex = levelIndex;
            if (Updates.CurrentLevelIndex == deferredIndex)
            {
                // if the level is the same
                // Updates.ChangeLevel would abort without proper level initialization
                Updates.CurrentLevelIndex = -100;
            }

            enabled = true;
            // Restarting the fade makes the thumbnail and bar fade in again for this load.
            ratioLoadBar = 0;

            // Menus stay hidden while loading; Draw2D turns them back on only when the intro level
            // is reached.
            GUI.Menus.Enabled = false;
        }

        /// <summary>
        /// Same starting state as InitiateLoad but leaves deferredIndex alone, so without an
        /// earlier InitiateLoad the intro level is loaded.
        /// </summary>
        public static void LoadContent()
        {
            enabled = true;
            ratioLoadBar = 0;
            ratioProgress = 0f;
            LevelData.ProgressRatio = 0f;
        }

        public static void Draw2D()
        {
            // load screen animations
            if (Enabled && ratioGlobal < 1)
            {
                ratioGlobal = Math.Min(1, ratioGlobal + transitionSpeed);
            }
            else if (Enabled == false && ratioGlobal > 0)
            {
                ratioGlobal = Math.Max(0, ratioGlobal - transitionSpeed);
            }

            // The level change is requested whenever the current index differs from the target;
            // the -100 set in InitiateLoad forces this even when reloading the same level.
            if (Enabled && ratioGlobal >= 1)
            {
                if (Updates.CurrentLevelIndex != deferredIndex)
                {
                    if (deferredIndex == Updates.IntroLevelIndex)
                    {
                        // Going back to the intro level drops the network session before the level
                        // changes.
                        Melradex.Networking.Utils.DisposeSession();
                    }

                    Updates.ChangeLevel_Serial(deferredIndex);
                }

                if (ratioLoadBar < 1)
                {
                    ratioLoadBar = Math.Min(1, ratioLoadBar + transitionSpeed);
                }
            }

            // This check runs after the change was requested in the same frame; clearing enabled
            // here makes the following frames slide the panel out.
            if (ratioGlobal >= 1 && LevelData.Loading == false)
            {
                enabled = false;
                if (Updates.IsIntro && GUI.Menus.Enabled == false)
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDmain);
                    GUI.Menus.Enabled = true;
                }
            }

            // no rendering required
            if (ratioGlobal == 0)
            {
                return;
            }

            // begin rendering
            // ratioGlobal 0 puts the panel at the right viewport edge and 1 at x = 0; at 0.5 on a
            // 1280-wide view it starts at 640.
            var loadScreenRectX = (int)MathHelper.Lerp(MelradexGame.ViewportSize.X, 0f, ratioGlobal);
            MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.Draw2D.BlankTex,
                new Rectangle(loadScreenRectX, 0, MelradexGame.ViewportSizePoint.X, MelradexGame.ViewportSizePoint.Y), Color.Black);

            // thumb
            if (Updates.IsIntro == false && deferredIndex >= 0 && deferredIndex < ScreenChoice.ChooseLevel.Thumbs.Length)
            {
                var thumbTex = ScreenChoice.ChooseLevel.Thumbs[deferredIndex];
                if (thumbTex != null)
                {
                    // Centres the thumbnail at 50% width and 40% height, shifted by the panel
                    // offset so it slides with the panel; a 320x180 thumbnail on a 1280x720 view
                    // with offset 0 lands at (480, 270).
                    var destRect = new Rectangle(
                        (MelradexGame.ViewportSizePoint.X*5/10) - thumbTex.Width/2 + loadScreenRectX,
                        (MelradexGame.ViewportSizePoint.Y*4/10) - thumbTex.Height/2,
                        thumbTex.Width,
                        thumbTex.Height);
                    DrawOutlineAround(MelradexGame.Draw2D.SpriteBatch, destRect, Color.White*ratioLoadBar, outlineWidth: 2);
                    MelradexGame.Draw2D.SpriteBatch.Draw(thumbTex, destRect, Color.White*ratioLoadBar);
                }
            }

            // loadstrip

            if (ratioLoadBar > 0)
            {
                // Once data is ready and past 5%, the bar moves 20% of the remaining gap per frame
                // (0.5 toward 1 gives 0.6); otherwise it jumps straight to the reported value.
                ratioProgress = MathHelper.Lerp(ratioProgress, LevelData.ProgressRatio,
                    LevelData.ReadyForDisplay && LevelData.ProgressRatio > 0.05f ? 0.2f : 1f);
                DrawProgress(loadScreenRectX, ratioProgress);
            }
        }

        /// <summary>
        /// Draws four bars just outside destRect; top and bottom are widened by two outline widths
        /// so they cover the corners.
        /// </summary>
        private static void DrawOutlineAround(SpriteBatch SB, Rectangle destRect, Color color, int outlineWidth)
        {
            SB.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(destRect.X - outlineWidth, destRect.Y - outlineWidth, destRect.Width + 2 * outlineWidth, outlineWidth), Color.White * ratioLoadBar);
            SB.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(destRect.X - outlineWidth, destRect.Y + destRect.Height, destRect.Width + 2 * outlineWidth, outlineWidth), Color.White * ratioLoadBar);
            SB.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(destRect.X - outlineWidth, destRect.Y, outlineWidth, destRect.Height), Color.White * ratioLoadBar);
            SB.Draw(MelradexGame.Draw2D.BlankTex, new Rectangle(destRect.X + destRect.Width, destRect.Y, outlineWidth, destRect.Height), Color.White * ratioLoadBar);
        }

        /// <summary>
        /// Scales the bar art by viewport width over 1920, centres it horizontally plus startX and
        /// places it 30% of the height below centre; at 1280 wide the scale is about 0.667.
        /// </summary>
        private static void DrawProgress(int startX, float loadRatio)
        {
            var actualRatio = loadRatio;
            var transition = ratioLoadBar;

            var masterRatio = MelradexGame.Viewport.Width/1920f;
            Rectangle destRect, sourceRect;
            Rectangle viewport = MelradexGame.Viewport;
            destRect = new Rectangle(
                viewport.Center.X + (int)(startX - MelradexGame.splashLoadBG.Width*masterRatio/2),
                MelradexGame.Viewport.Center.Y + (int)(MelradexGame.Viewport.Height*0.3f - MelradexGame.splashLoadBG.Height*masterRatio/2),
                (int)(MelradexGame.splashLoadBG.Width*masterRatio),
                (int)(MelradexGame.splashLoadBG.Height*masterRatio));
            // Source and destination are both cropped to loadRatio, so the fill is revealed left
            // to right rather than stretched.
            sourceRect = new Rectangle(0, 0, (int)(MelradexGame.splashLoadInside.Width*actualRatio), MelradexGame.splashLoadInside.Height);
            // draw inside
            MelradexGame.Draw2D.SpriteBatch.Draw(
                MelradexGame.splashLoadInside,
                new Rectangle(destRect.X, destRect.Y, (int)(destRect.Width*actualRatio), destRect.Height),
                sourceRect,
                Color.White*transition);
            // draw frame on top
            MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.splashLoadBG, destRect, null, Color.White*transition);
        }
    }
}
