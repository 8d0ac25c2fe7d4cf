/*
 * Builds and runs the game's menu overlay. PreLoad constructs every Menu, its Buttons, the Panels
 * attached to menus and the CursorOptions in a fixed order, because a menu's ID is its index in
 * MenuInstances and a button's ID comes from one global counter. PreRender then draws every button
 * label into one atlas render target, and redraws panel textures whose data went stale while they
 * are hidden. Each frame, Update feeds stick input to the current menu and refreshes every menu's
 * selectability and transitions. HandleInput sends presses to TriggerAction or Back, and both
 * navigate only through ChangeMenu.
 */
namespace BlockBase
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Melradex;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Net;
    
    /// <summary>
    /// The static members hold all menu state and are shared by every nested type. The one instance
    /// is the GUI layer that draws the button atlas. Most members read or write currentMenuIndex
    /// and MenuInstances, so they expect PreLoad to have run first.
    /// </summary>
    public class MenusBlock : GUI
    {
#region Button ID

        /// <summary>
        /// Each menu ID is written through the out parameter of the Menu constructor in PreLoad and
        /// equals that menu's index in MenuInstances. Until PreLoad runs, every one of these reads
        /// 0, with or without an initialiser, so comparing them before then tells nothing.
        /// </summary>
        public static int IDmain = 0;
        public static int IDpressA;
        public static int IDconfirmQuit;

        public static int IDpause = 0;
        public static int IDcontrols = 0;
        public static int IDcredits = 0;
        public static int IDconfirmQuitToMainMenu = 0;
        public static int IDerrorPurchase;
        public static int IDerrorTrial;
        public static int IDdebug;
        public static int IDsettings = 0;
        public static int IDoptions = 0;
        public static int IDotherGames = 0;
        public static int IDloadout = 0;
        public static int IDgarage = 0;
        public static int IDerrorTrialLevel;
        public static int IDchooseLevel = 0;
        public static int IDmultiplayer = 0;
        public static int IDerrorLiveNotAllowed;
        public static int IDmultiLoading;
        public static int IDmultiError;
        public static int IDmultiChooseGameSettings;
        public static int IDchooseGameDuration;
        public static int IDconfirmQuitSession;
        public static int IDchooseSession;
        public static int IDwatchingPostGameResults;
        public static int IDchooseBotCount;
        public static int IDchooseBotMode;
        public static int IDbotGameOver;
        public static int IDplay = 0;

        /// <summary>
        /// Button IDs start at -1, while real IDs are handed out from 0 upward by Button's counter.
        /// A button that is never built, such as BUTTONmainPurchase outside trial mode, therefore
        /// never matches a pressed button in TriggerAction or a check in Menu.Update.
        /// </summary>
        private static int
            BUTTONmainPlay = -1,
            BUTTONmainSettings = -1,
            BUTTONmainPurchase = -1,
            BUTTONmainQuit = -1,
            BUTTONplayDeathMatch = -1,
            BUTTONplayTraining = -1,
            BUTTONplayFreeRoam = -1,
            BUTTONsettingsGarage = -1,
            BUTTONcolorCursor = -1,
            BUTTONsettingsOptions = -1,
            BUTTONsettingsControls = -1,
            BUTTONsettingsCredits = -1,
            BUTTONsettingsOtherGames = -1,
            BUTTONsettingsRecommend = -1,
            BUTTONoptionsMusic = -1,
            BUTTONoptionsYaxis = -1,
            BUTTONoptionsLookSensitivity = -1,
            BUTTONcursorMusic = -1,
            BUTTONcursorYaxis = -1,
            BUTTONcursorLookSensitivity = -1,
            BUTTONconfirmQuit = -1,
            BUTTONcancelQuit = -1,
            BUTTONpauseResume = -1,
            BUTTONpauseSettings = -1,
            BUTTONpauseMainMenu = -1,
            BUTTONconfirmQuitToMainMenu = -1,
            BUTTONcancelQuitToMainMenu = -1,
            BUTTONerrorPurchaseSignIn = -1,
            BUTTONcancelErrorPurchase = -1,
            BUTTONerrorTrialPurchase = -1,
            BUTTONcancelErrorTrial = -1,
            BUTTONerrorTrialLevelPurchase = -1,
            BUTTONcancelErrorLevelTrial = -1,
            BUTTONbotGameOverRestart = -1,
            BUTTONbotGameOverMainMenu = -1,
            BUTTONcancelMulti = -1,
            BUTTONerrorLiveSignIn = -1,
            BUTTONcancelErrorLive = -1,
            BUTTONcancelMultiError = -1,
            BUTTONmultiGameSettingsLevel = -1,
            BUTTONmultiGameSettingsDuration = -1,
            BUTTONmultiInvite = -1,
            BUTTONmultiLaunchNetworkGame = -1,
            BUTTONduration0 = -1,
            BUTTONduration1 = -1,
            BUTTONduration2 = -1,
            BUTTONconfirmQuitSession = -1,
            BUTTONcancelQuitSession = -1,
            BUTTONpauseHostRestartGame = -1,
            BUTTONpauseHostNewGame = -1,
            BUTTONresultsHostRestartGame = -1,
            BUTTONresultsHostNewGame = -1,
            BUTTONbotModeFreeForAll = -1,
            BUTTONbotModeLoneWolf = -1,
            BUTTONpaintShopCockpit = -1,
            BUTTONpaintShopEars = -1,
            BUTTONpaintShopArms = -1,
            BUTTONpaintShopFeet = -1,
            BUTTONloadoutMG = -1,
            BUTTONloadoutSHOTGUN = -1,
            BUTTONloadoutRAILGUN = -1,
            BUTTONpauseDebug = -1;

        /// <summary>
        /// These four are public. They are also passed to NetCallbacks.TriggerMenuAction, both from
        /// TriggerAction and from the Y-to-refresh case in HandleInput.
        /// </summary>
        public static int
            BUTTONmultiFindLive = -1,
            BUTTONmultiCreateLive = -1,
            BUTTONmultiFindSystemLink = -1,
            BUTTONmultiCreateSystemLink = -1;

        #endregion

        /// <summary>
        /// Every Menu appends itself in its constructor, so a menu's position in this list is its
        /// ID. CurrentMenu, Panel attachment, CursorOption placement and the PreRender atlas walk
        /// all index or iterate this list in this order.
        /// </summary>
        private static List<Menu> MenuInstances = new List<Menu>();
        /// <summary>
        /// Changed only by ChangeMenu. It starts at 0, which is the first menu PreLoad builds, the
        /// press-A screen, so CurrentMenu is valid as soon as PreLoad has run.
        /// </summary>
        private static int currentMenuIndex = 0;
        /// <summary>
        /// Standalone panels built with IDscreen -1. They attach to no menu, and Panel.Update and
        /// PreRender pick them out through these fields.
        /// </summary>
        private static PanelCustom PanelNewVersionAvailable;
        private static PanelCustom PanelScores;
        /// <summary>
        /// Set true after the first PreRender call with PreLoaded set draws the new-version panel,
        /// so that panel's texture is drawn only once.
        /// </summary>
        private static bool PanelNewVersionAvailableUpToDate = false;
        /// <summary>
        /// Compared with MelradexGame.CurrentFrame in Menu.Update to lock the bot game-over buttons
        /// for 150 frames. While it stays at -1, the check passes from frame 150 on, since 150 -
        /// (-1) = 151 &gt; 150.
        /// </summary>
        public static int FirstFrameInPostBotGame = -1;

        /// <summary>
        /// Paint-shop colour state. Each of the four tank parts keeps one ratio along a colour
        /// band, and the band turns that ratio into the colour sent to the tank.
        /// </summary>
        public class Garage
        {
            /// <summary>
            /// One ratio in 0..1 per paint-shop button, in the order the buttons are built
            /// (BUTTONpaintShopCockpit first), so CurrentColorIndex can index it directly. SaveCB
            /// writes one byte per entry of Tank.RobotAllColors, reading this array at the same
            /// indexes.
            /// </summary>
            public static float[] ColorChosen = new float[]
            {
                2f / 7f,
                1f / 7f,
                5.5f / 7f,
                5.5f / 7f
            };

            /// <summary>
            /// BuildVertices moves each end of the colour cursor's track inward by this fraction of
            /// the track length. On a 12-unit track that is 1 unit per side.
            /// </summary>
            public const float GapXasRatio = 1f / 12f;
            public const int Width = 600;
            public const float PanelRatioY = 0.13f;
            /// <summary>
            /// World-space ends of the colour cursor's track. PreLoad takes them from the last Item
            /// created, at that item's vertical centre, and BuildVertices narrows them before it
            /// builds the cursor item.
            /// </summary>
            public static Vector3 PanelStart;
            public static Vector3 PanelEnd;
            /// <summary>
            /// A Cursor that belongs to no menu. PreRender gives it its own atlas cell right after
            /// all menu rows, and Update ties its visibility to the garage panel.
            /// </summary>
            public static Cursor buttonColorCursor;
            /// <summary>
            /// Grey level of the band's first stop, so the darkest colour the paint shop offers is
            /// 18% grey, not black.
            /// </summary>
            public static readonly float MaxBlack = 0.18f;

            /// <summary>
            /// Eight stops spread evenly over the ratio range: grey, white, then six hues.
            /// ColorByRatioStatic blends between neighbours, which gives seven segments, each 1/7
            /// wide.
            /// </summary>
            private static readonly Color[] colorsBand = new Color[]
            {
                new Color(new Vector3(Garage.MaxBlack, Garage.MaxBlack, Garage.MaxBlack)),
                new Color(new Vector3(1, 1, 1)),
                new Color(new Vector3(1, 0, 0)),
                new Color(new Vector3(1, 0.4f, 0)),
                new Color(new Vector3(1, 1, 0)),
                new Color(new Vector3(0, 1, 1)),
                new Color(new Vector3(0, 0, 1)),
                new Color(new Vector3(1, 0, 1))
            };

            public Garage()
            {
            }

            /// <summary>
            /// Draws the band as a horizontal strip into the garage panel. Its size comes from the
            /// game viewport, inset by 50 px on the left and right and 20 px at the top and bottom,
            /// not from the panel's render target.
            /// </summary>
            public static void RenderCB()
            {
                Rectangle viewport = Melradex.MelradexGame.Viewport;
                // BkGround
                viewport.X += 50;
                viewport.Y += 20;
                viewport.Width -= 100;
                viewport.Height -= 40;

                // A white rectangle 3 px larger on each side is drawn first, so it shows as a
                // frame around the strip drawn on top of it.
                SB.Draw(
                    Melradex.MelradexGame.Draw2D.BlankTex, 
                    new Rectangle(
                        viewport.X - 3,
                        viewport.Y - 3,
                        viewport.Width + 6, 
                        viewport.Height + 6),
                    Color.White);

                // One 1-px column per x, coloured by x / width. The left column gets ratio 0, the
                // band's grey. The last gets (width - 1) / width, just below 1, so the ratio >= 1
                // branch of ColorByRatioStatic is never hit from here.
                for (int x = 0; x < viewport.Width; x++)
                {
                    SB.Draw(
                        Melradex.MelradexGame.Draw2D.BlankTex, 
                        new Rectangle(
                            viewport.X + x, 
                            viewport.Y, 
                            1,
                            viewport.Height), 
                        MenusBlock.Garage.ColorByRatioStatic((float)x / viewport.Width));
                }
            }
            
            public static byte ColorChosenAsByte(int partIndex)
            {
                // Converts a 0..1 ratio to a byte. 1.0 gives 255 and 0.5 gives 127, since the cast
                // truncates.
                return (byte)(MenusBlock.Garage.ColorChosen[partIndex] * 255);
            }

            public static int CurrentColorIndex(int currentMenuSelection)
            {
                // Relies on the four paint-shop buttons being created one after another, so their
                // IDs run from BUTTONpaintShopCockpit to BUTTONpaintShopCockpit + 3. This only
                // holds while a paint-shop button is selected.
                return MenusBlock.CurrentMenu.buttons[currentMenuSelection].ID - MenusBlock.BUTTONpaintShopCockpit;
            }

            /// <summary>
            /// Maps a 0..1 ratio to a band colour. Callers keep the ratio in range: RenderCB passes
            /// x / width, and UpdateInputDir clamps with clampRatio before calling.
            /// </summary>
            public static Color ColorByRatioStatic(float ratio)
            {
                if (ratio >= 1)
                {
                    return MenusBlock.Garage.colorsBand[MenusBlock.Garage.colorsBand.Length - 1];
                }

                // Picks the colour band segment that holds the ratio. With 8 colours there are 7
                // segments, so 0.5 gives index 3, with 0.5 left over, which SmoothStep eases
                // before blending. Ratios of 1 or more are handled above, so ratioIndex + 1 always
                // stays within the array.
                int ratioIndex = (int)(ratio * (MenusBlock.Garage.colorsBand.Length - 1));

                // Float rounding can leave a value meant to sit on a stop just below it. For
                // example, 2/7 times 7 may give index 1 with a fraction close to 1. SmoothStep of
                // that is near 1, so the result is still almost exactly the third stop, red.
                return Color.Lerp(
                    MenusBlock.Garage.colorsBand[ratioIndex],
                    MenusBlock.Garage.colorsBand[ratioIndex + 1],
                    Melradex.Utils.SmoothStep((ratio * (MenusBlock.Garage.colorsBand.Length - 1)) % 1f));
            }
        }

        /// <summary>
        /// Draw routines passed to PanelCustom. Each runs inside Panel.Render, with SB already
        /// begun on that panel's cleared render target, and places its text with fractions of the
        /// game viewport size, not of the panel size.
        /// </summary>
        public class RenderCallbacks
        {
            /// <summary>
            /// A red heading centred at one third of the viewport height. RenderMessage then adds
            /// the sign-in line at two thirds.
            /// </summary>
            public static void RenderErrorPurchase()
            {
                MenusBlock.DrawStringOutlined(
                    "   YOUR ACCOUNT\ncan not purchase", 
                    Melradex.MelradexGame.Draw2D.Font, 
                    Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.33f), 
                    Color.Red, 
                    1f, 
                    2);

                RenderMessage("ANOTHER ACCOUNT");
            }

            /// <summary>
            /// Same layout as RenderErrorPurchase, with a three-line heading.
            /// </summary>
            public static void RenderErrorLive()
            {
                MenusBlock.DrawStringOutlined(
                    "  YOUR ACCOUNT\nIS NOT ALLOWED\n      ONLINE",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.33f),
                    Color.Red,
                    1f,
                    2);

                RenderMessage("A GOLD ACCOUNT");
            }

            /// <summary>
            /// Blank lines between the rows spread the heading around the vertical centre of the
            /// viewport.
            /// </summary>
            public static void RenderErrorTrial()
            {
                MenusBlock.DrawStringOutlined(
                    "  MULTIPLAYER &  \n\n  PAINT SHOP ARE \n\nNOT AVAILABLE IN\n\nTHE TRIAL VERSION",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.5f),
                    Color.Red,
                    1f,
                    2);
            }

            public static void RenderErrorLevel()
            {
                MenusBlock.DrawStringOutlined(
                    " THIS LEVEL IS\nNOT AVAILABLE\n IN THE TRIAL\n    VERSION",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.5f),
                    Color.Red,
                    1f,
                    2);
            }

            /// <summary>
            /// Shared lower block of the purchase and online errors: a fixed first line with
            /// secondLine below it, in white at two thirds of the height.
            /// </summary>
            private static void RenderMessage(string secondLine)
            {
                MenusBlock.DrawStringOutlined(
                    "   SIGN IN WITH\n" + secondLine,
                    Melradex.MelradexGame.Draw2D.Font, 
                    Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.66f), 
                    Color.White, 
                    1f, 
                    2);
            }

            /// <summary>
            /// Shown on the loading menu. There HandleInput treats Back as a cancel, and Menu.Back
            /// ends the network session.
            /// </summary>
            public static void RenderMultiLoading()
            {
                MenusBlock.DrawStringOutlined(
                    "     LOADING    \n         ...    \n\n   PRESS BACK   \n\n    TO CANCEL   ",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.5f),
                    Color.Red,
                    1f,
                    2);
            }

            /// <summary>
            /// Shown on the multiplayer menu. Panel.Update enables it only while
            /// Networking.Utils.CanCallNewRequest is false.
            /// </summary>
            public static void RenderWaitForCurrentRequestToFinish()
            {
                MenusBlock.DrawStringOutlined(
                    "  ONE MOMENT  \n\n     PLEASE   \n",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize / 2,
                    Color.Red,
                    1f,
                    2);
            }

            /// <summary>
            /// Shown on the post-game results menu. Panel.Update enables it only for a player who
            /// is not the host.
            /// </summary>
            public static void RenderWaitForHostNewGame()
            {
                MenusBlock.DrawStringOutlined(
                    @"WAIT FOR HOST TO START A NEW GAME",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize / 2,
                    Color.Red,
                    1f,
                    2);
            }

            /// <summary>
            /// Drawn once by PreRender. It is then shown only while Panel.Update finds the main
            /// menu open and NetCallbacks reports a newer version.
            /// </summary>
            public static void RenderNewVersionAvailable()
            {
                MenusBlock.DrawStringOutlined(
                    "NEW VERSION AVAILABLE\nDOWNLOAD THE UPDATE",
                    Melradex.MelradexGame.Draw2D.Font,
                    Melradex.MelradexGame.ViewportSize / 2,
                    Color.Red,
                    1f,
                    2);
            }

            /// <summary>
            /// Labels for the three option rows. The rows at 0.25, 0.5 and 0.75 of the height match
            /// the ratioY values the CursorOptions get in PreLoad. The two-value labels at 1/3 and
            /// 2/3 of the width match the track ends CursorOption.BuildVertices gives two values:
            /// 1/(2+1) and 2/(2+1).
            /// </summary>
            public static void RenderOptions()
            {
                MenusBlock.DrawStringOutlined("ON"          , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(1f / 3f, 0.25f), Color.Green , 1f, 2);
                MenusBlock.DrawStringOutlined("OFF"         , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(2f / 3f, 0.25f), Color.Red , 1f, 2);
                MenusBlock.DrawStringOutlined("NORMAL"      , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(1f / 3f, 0.5f) , Color.White, 1f, 2);
                MenusBlock.DrawStringOutlined("INVERTED"    , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(2f / 3f, 0.5f) , Color.White, 1f, 2);
                MenusBlock.DrawStringOutlined("SLOW"        , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(0.25f, 0.75f)  , Color.White, 1f, 2);
                MenusBlock.DrawStringOutlined("NORMAL"      , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.75f)   , Color.White, 1f, 2);
                MenusBlock.DrawStringOutlined("FAST"        , Melradex.MelradexGame.Draw2D.Font, Melradex.MelradexGame.ViewportSize * new Vector2(0.75f, 0.75f)  , Color.White, 1f, 2);
                // Slider bar from 2/10 to 8/10 of the width, matching the 0.2 and 0.8 track ends
                // of the float cursor, drawn at 14/16 of the height and 1/60 of the height thick.
                // With a 1280x720 viewport that is x 256 to 1024 at y 630, 12 px thick.
                MenusBlock.SB.Draw(
                    Melradex.MelradexGame.Draw2D.BlankTex, 
                    new Rectangle(
                        Melradex.MelradexGame.ViewportSizePoint.X * 2 / 10,
                        Melradex.MelradexGame.ViewportSizePoint.Y * 14 /16, 
                        Melradex.MelradexGame.ViewportSizePoint.X * 6 / 10, 
                        Melradex.MelradexGame.ViewportSizePoint.Y / 60),
                    Color.White);
            }

            /// <summary>
            /// Box art and description for the highlighted entry on the other-games menu. The
            /// Selection setter clears UpToDate and RenderCB sets it. PreRender redraws while it is
            /// false and the panel is hidden, and Panel.Update keeps the panel hidden until the
            /// redraw is done.
            /// </summary>
            public class OtherGames
            {
                public static Texture2D[] BoxArts;
                public static string[] Descriptions;
                public static bool UpToDate = false;

                /// <summary>
                /// Index into BoxArts and Descriptions. Menu.Update sets it to the menu selection
                /// minus the first selectable index. With a label and a separator first, the button
                /// at row 2 gives 0.
                /// </summary>
                private static int selection = 0;

                /// <summary>
                /// Write-only. Menu.Update assigns it on every frame the menu is current, so
                /// UpToDate is cleared only when the value actually changes, not on every frame.
                /// </summary>
                public static int Selection
                {
                    set
                    {
                        if (selection != value)
                        {
                            selection = value;
                            UpToDate = false;
                        }
                    }
                }

                public static void RenderCB()
                {
                    // The art keeps its native size and is centred horizontally in the viewport,
                    // with its top 30 px down.
                    Rectangle boxArtRect = new Rectangle(
                        (Melradex.MelradexGame.ViewportSizePoint.X / 2) - (BoxArts[selection].Width / 2),
                        30,
                        BoxArts[selection].Width,
                        BoxArts[selection].Height);

                    // A white rectangle 2 px larger on each side is drawn under the art as a
                    // frame.
                    SB.Draw(
                        Melradex.MelradexGame.Draw2D.BlankTex, 
                        new Rectangle(
                            boxArtRect.X - 2,
                            boxArtRect.Y - 2,
                            boxArtRect.Width + 4,
                            boxArtRect.Height + 4), 
                        Color.White);

                    SB.Draw(
                        BoxArts[selection], 
                        boxArtRect, 
                        Color.White);

                    // Left-aligned (isCentered false) at x 80. It starts 30 px below the bottom of
                    // the art, since the art spans 30 to 30 + height.
                    MenusBlock.DrawStringOutlined(
                        Descriptions[selection], 
                        Melradex.MelradexGame.Draw2D.Font,
                        new Vector2(80, BoxArts[selection].Height + 60),
                        Color.White,
                        1f, 
                        2,
                        false);

                    UpToDate = true;
                }
            }

            /// <summary>
            /// Settings that SaveCB writes to storage, with one callback per option row used as a
            /// CursorOption.ValueCB. A null argument only reads. A value stores the choice and
            /// applies it. Each returns the current index or slider value.
            /// </summary>
            public class Options
            {
                public static bool Music = false;
                public static bool YaxisInverted = false;
                /// <summary>
                /// The default 0.5 reads back as 128, so the slider cursor starts halfway along its
                /// track.
                /// </summary>
                public static float LookSensitivity = 0.5f;

                public static int ValueMusic(int? newValue)
                {
                    if (newValue.HasValue)
                    {
                        // Index 0 is "ON" and index 1 is "OFF", matching the order of the labels
                        // drawn in RenderOptions.
                        Music = newValue.Value == 0;
                        // Applied at once, so the music change is heard while the cursor is still
                        // moving.
                        Melradex.Audio.SongsXACT.Muted = !Music;
                    }

                    // Mirrors the write: Music true reads back as index 0, the ON column.
                    return Music ? 0 : 1;
                }

                public static int ValueYaxis(int? newValue)
                {
                    if (newValue.HasValue)
                    {
                        // Index 1 is the INVERTED column, the second label in RenderOptions. The
                        // value is pushed to QuakeCam straight away.
                        YaxisInverted = newValue.Value == 1;
                        QuakeCam.YAxisInverted = YaxisInverted;
                    }

                    return YaxisInverted ? 1 : 0;
                }

                /// <summary>
                /// CursorOption calls this with (int)(transition * 256) on every frame the slider
                /// row is highlighted, and with null to read.
                /// </summary>
                public static int ValueLookSensitivity(int? newValue)
                {
                    if (newValue.HasValue)
                    {
                        // Clamped to at least 1, so sensitivity never becomes zero. The smallest
                        // stored value is 1/256 and 256 maps to 1.0.
                        LookSensitivity = Math.Max(1, newValue.Value) / 256f;
                    }
                    
                    // Converts back to a 0..256 integer; SaveCB stores a full 256 as 255.
                    return (int) (LookSensitivity * 256);
                }
            }

            /// <summary>
            /// Explanation panel for the bot-mode menu. Selection holds a button ID, not a row
            /// index. Menu.Update copies it in whenever the highlighted button changes, and
            /// UpToDate tells PreRender to redraw.
            /// </summary>
            public class ChooseBotMode
            {
                private static readonly string TitleFFA         = "NORMAL MODE";
                private static readonly string LabelFFA         = "EVERYONE FOR\n THEMSELVES\n\n\n\n\n";
                private static readonly string TitleLoneWolf    = "LONE WOLF MODE";
                private static readonly string LabelLoneWolf1   = "! WARNING !";
                private static readonly string LabelLoneWolf2   = "YOU AGAINST\nALL THE BOTS\n\nYOU WILL BE\nCHALLENGED";

                public static bool UpToDate = false;
                /// <summary>
                /// Starts at -1, which matches no button, so until Menu.Update copies a real ID the
                /// panel describes lone-wolf mode.
                /// </summary>
                public static int Selection = -1;

                public static void RenderExplanations()
                {
                    // Any ID other than the free-for-all button, including -1, selects the
                    // lone-wolf text.
                    bool isFFA = Selection == MenusBlock.BUTTONbotModeFreeForAll;
                
                    MenusBlock.DrawStringOutlined(
                        isFFA ? TitleFFA : TitleLoneWolf,
                       Melradex.MelradexGame.Draw2D.Font, 
                       Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.25f), 
                       Color.Red, 
                       1f, 
                       2);

                    MenusBlock.DrawStringOutlined(
                        isFFA ? LabelFFA : LabelLoneWolf2, 
                        Melradex.MelradexGame.Draw2D.Font, 
                        Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.75f), 
                        Color.White, 
                        1f, 
                        2);

                    // The gold warning sits between the title at 0.25 and the explanation at 0.75
                    // of the height.
                    if(!isFFA)
                    {
                        MenusBlock.DrawStringOutlined(
                            LabelLoneWolf1, 
                            Melradex.MelradexGame.Draw2D.Font, 
                            Melradex.MelradexGame.ViewportSize * new Vector2(0.5f, 0.43f), 
                            Color.Gold, 
                            1f, 
                            2);
                    }

                    UpToDate = true;
                }
            }

            /// <summary>
            /// The lobby panel for a network game. It stores the level and duration it last drew,
            /// and IsPanelGameSettingsUpToDate compares them with NetGame so PreRender knows when
            /// to redraw.
            /// </summary>
            public class GameSettings
            {
                public const int DefaultDurationIndex = 0;
                /// <summary>
                /// Indexed by NetGame.DurationIndex. TriggerAction stores buttonID -
                /// BUTTONduration0 there, so there must be one entry per duration button.
                /// </summary>
                public static readonly int[] durationMinutes = new int[] { 3, 6, 10 };

                /// <summary>
                /// -1 matches no level or duration index, so the first check after PreLoad always
                /// reports the panel as stale.
                /// </summary>
                private static int PanelGameSettingsDrawnValueLevel = -1;
                private static int PanelGameSettingsDrawnValueDuration = -1;
                /// <summary>
                /// Set by DrawCurrentInfo. Setting it false makes IsPanelGameSettingsUpToDate false
                /// and so forces a redraw.
                /// </summary>
                public static bool PanelGameSettingsDrawnPlayersUpToDate = false;

                /// <summary>
                /// True when there is no working session, so PreRender does not try to draw lobby
                /// data. Otherwise it is true only when the player rows and the drawn level and
                /// duration all match NetGame. Panel.Update also ANDs the panel's Enabled with
                /// this, so a stale lobby panel stays hidden until it is redrawn.
                /// </summary>
                public static bool IsPanelGameSettingsUpToDate
                {
                    get 
                    {
                        return Melradex.Networking.Utils.SessionOK == false 
                            || (PanelGameSettingsDrawnPlayersUpToDate
                                && PanelGameSettingsDrawnValueLevel == NetGame.Level
                                && PanelGameSettingsDrawnValueDuration == NetGame.DurationIndex);
                    }
                }

                /// <summary>
                /// The drawn values are stored before anything is drawn, so the panel counts as up
                /// to date from here on even if a later draw call throws.
                /// </summary>
                public static void DrawCurrentInfo()
                {
                    PanelGameSettingsDrawnPlayersUpToDate = true;
                    PanelGameSettingsDrawnValueLevel = NetGame.Level;
                    PanelGameSettingsDrawnValueDuration = NetGame.DurationIndex;
                    // Three columns as fractions of the viewport width: X at 25% for labels, Y at
                    // 50% for the heading, Z at 62.5% for values. With a 1280-px viewport that is
                    // 320, 640 and 800.
                    Vector3 columnsX = Melradex.MelradexGame.ViewportSize.X * new Vector3(0.25f, 0.50f, 0.625f);
                    
                    MenusBlock.DrawStringOutlined(
                        Melradex.Networking.Utils.IsHost ? "YOU ARE THE HOST" : "     WAIT FOR HOST TO\nCHOOSE GAME SETTINGS",
                        Melradex.MelradexGame.Draw2D.Font,
                        new Vector2(columnsX.Y, 36),
                        Color.Red,
                        1f,
                        2);

                    MenusBlock.DrawStringOutlined(
                        "LEVEL    ", 
                        Melradex.MelradexGame.Draw2D.Font,
                        new Vector2(columnsX.X, 144),
                        Color.White,
                        1f,
                        2);

                    // The level thumbnail is cut from LevelThumbsSource, the choose-level panel's
                    // render target. It is drawn with its origin at its centre, so it is centred
                    // on (Z, 144).
                    MenusBlock.SB.Draw(
                        MenusBlock.LevelThumbsSource,
                        new Vector2(columnsX.Z, 144),
                        ScreenChoice.ChooseLevel.ThumbSourceRects[PanelGameSettingsDrawnValueLevel],
                        Color.White,
                        0,
                        new Vector2(
                            ScreenChoice.ChooseLevel.ThumbSourceRects[PanelGameSettingsDrawnValueLevel].Width / 2, 
                            ScreenChoice.ChooseLevel.ThumbSourceRects[PanelGameSettingsDrawnValueLevel].Height / 2), 
                        1f,
                        SpriteEffects.None,
                        0f);

                    MenusBlock.DrawStringOutlined(
                        "DURATION", 
                        Melradex.MelradexGame.Draw2D.Font,
                        new Vector2(columnsX.X, 252),
                        Color.White,
                        1f,
                        2);

                    // The duration index is used directly, so it must stay within durationMinutes.
                    MenusBlock.DrawStringOutlined(
                        MenusBlock.RenderCallbacks.GameSettings.durationMinutes[PanelGameSettingsDrawnValueDuration] + " MINUTES",
                        Melradex.MelradexGame.Draw2D.Font,
                        new Vector2(columnsX.Z, 252),
                        Color.White,
                        1f,
                        2);

                    // Player rows start at 303, inside the second background rectangle PreLoad
                    // gives this panel, which begins at 298. They stack by each row's height.
                    int playerPosY = 303;
                    foreach (Player p in Player.Instances)
                    {
                        Rectangle sourceRect = Rectangle.Empty;

                        // Players not in the session get no row and leave no gap.
                        if(p.NetPlayer.IsInSession == false)
                        {
                            continue;
                        }

                        // If SourceRect throws, sourceRect stays Rectangle.Empty. The draw then
                        // covers nothing and playerPosY does not move, so the next player takes
                        // the same row.
                        try
                        {
                            sourceRect = p.NetPlayer.SourceRect;
                        }
                        catch (Exception e)
                        {
                            Melradex.Utils.BreakDebugger(e);
                        }

                        // Each row is a slice of NetPlayerList.Render, drawn at x 20 at its own
                        // size.
                        MenusBlock.SB.Draw(
                            NetPlayerList.Render, 
                            new Rectangle(20, playerPosY, sourceRect.Width, sourceRect.Height),
                            sourceRect,
                            Color.White);

                        playerPosY += sourceRect.Height;
                    }
                }
            }
        }

        /// <summary>
        /// One menu screen: a list of rows (null rows are separators), the highlighted row, the
        /// menu Back goes to and an optional Panel. Its constructor registers it in MenuInstances
        /// and returns its ID.
        /// </summary>
        public class Menu
        {
            /// <summary>
            /// Vertical spacing of one row, in the units BuildVertices passes to Item.
            /// </summary>
            private const float Height = 0.08f;
            /// <summary>
            /// Step size passed to GUI.UpdateTransition for the menu fade, the highlights and some
            /// conditional buttons. It is static, so all menus share it.
            /// </summary>
            public static float transitionSpeedButton = 0.2f / 1.4f;

            private readonly int ID;

            public readonly List<Button> buttons;
            public Panel Panel;

            /// <summary>
            /// The menu ID Back goes to by default. A negative value marks a root menu: press-A,
            /// pause and bot game over.
            /// </summary>
            private readonly int back;

            private int selection;
            /// <summary>
            /// Fade of the whole menu. Update moves it toward 1 while the menu is current and the
            /// overlay is on, and toward 0 otherwise.
            /// </summary>
            private float transitionMenu;

            public float TransitionMenu
            {
                get { return this.transitionMenu; }
            }

            public Menu(out int IDtoCompute, int back, List<Button> buttons)
            {
                // A menu's ID is its index in MenuInstances, so menus must be constructed in the
                // same order their IDs are used, and no menu may ever be removed from the list.
                IDtoCompute = MenuInstances.Count;
                this.ID = IDtoCompute;

                this.back = back;
                this.buttons = buttons;
                this.transitionMenu = 0;
                selection = 0;

                // Skips leading separators and labels so the first selectable button is the one
                // highlighted. If nothing is selectable, selection falls back to 0.
                while (this.NotSelectable(selection))
                {
                    selection++;

                    if (selection == buttons.Count)
                    {
                        selection = 0;
                        break;
                    }
                }

                // In a duration list, the second entry is selected first when the first two are
                // both selectable. With durationMinutes {3, 6, 10}, the cursor opens on 6 minutes,
                // not 3.
                if (this.NotSelectable(selection) == false
                    && buttons[selection].ID == MenusBlock.BUTTONduration0
                    && this.NotSelectable(selection + 1) == false
                    && buttons[selection + 1].ID == MenusBlock.BUTTONduration1)
                {
                    selection++;
                }

                MenuInstances.Add(this);
            }

            /// <summary>
            /// Stacks one item per non-null row from the top down, centred on 0.5. With 5 rows,
            /// posY starts at 0.5 + 0.4 / 2 = 0.7 and steps through 0.62, 0.54, 0.46 and 0.38. Null
            /// rows still take their step.
            /// </summary>
            public void BuildVertices(List<Vertex> vertices)
            {
                float posY = .5f + (Height * this.buttons.Count) / 2;

                foreach (MenusBlock.Button button in this.buttons)
                {
                    if (button != null)
                    {
                        new Item(vertices, button.ID, button.uvStart, button.uvEnd, .02f, posY);
                    }

                    posY -= Height;
                }
            }

            /// <summary>
            /// Counts the null or unselectable rows before the first selectable one. It returns the
            /// row count when no row is selectable.
            /// </summary>
            private static int IndexOfFirstSelectableItem(int IDmenu)
            {
                MenusBlock.Menu menu = MenuInstances[IDmenu];
                int index = 0;

                foreach (Button button in menu.buttons)
                {
                    if (button == null || button.Selectable == false)
                    {
                        index++;
                        continue;
                    }

                    break;
                }

                return index;
            }

            /// <summary>
            /// Runs every frame for every menu, current or not, so hidden menus fade out. For each
            /// button, Transitions[ID].Y is its visibility and Transitions[ID].X its highlight,
            /// both eased by GUI.UpdateTransition.
            /// </summary>
            public void Update(Vector3[] Transitions)
            {
                // side is true only for the current menu while the overlay is on. Every condition
                // below is ANDed with it.
                bool side = Menus.Enabled && this.ID == currentMenuIndex;

                GUI.UpdateTransition(ref side, ref this.transitionMenu, ref transitionSpeedButton);
                int i = 0;

                if (side && this.ID == IDotherGames)
                {
                    RenderCallbacks.OtherGames.Selection = this.selection - Menu.IndexOfFirstSelectableItem(IDotherGames);
                }

                foreach (MenusBlock.Button b in buttons)
                {
                    if (b == null)
                    {
                        i++;
                        continue;
                    }

                    // Conditional buttons recompute Selectable from game state on every frame and
                    // ease their visibility with it, so a button that turns unselectable fades
                    // out.
                    if (b.ID == BUTTONmainPurchase)
                    {
                        b.Selectable = side && Trial.IsTrial;
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else if(b.ID == BUTTONsettingsRecommend)
                    {
                        b.Selectable = side && Trial.UserAllowOnlineComms(MelradexGame.Input.PlayerIndex);
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    } 
                    else if (b.ID == BUTTONpauseDebug)
                    {
                        b.Selectable = side && Player.LocalPlayer.IsDeveloper;
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else if (b.ID == BUTTONmultiGameSettingsDuration || b.ID == BUTTONmultiGameSettingsLevel || b.ID == BUTTONmultiLaunchNetworkGame)
                    {
                        b.Selectable = side && Melradex.Networking.Utils.IsHost;
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref Menu.transitionSpeedButton);
                    }
                    else if (b.ID == BUTTONmultiInvite)
                    {
                        b.Selectable = side && Melradex.Networking.Utils.AllowOnlineCommunication(MelradexGame.Input.PlayerIndex) != GamerPrivilegeSetting.Blocked
                            && Melradex.Networking.Utils.Type == NetworkSessionType.PlayerMatch;
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref Menu.transitionSpeedButton);
                    }
                    else if(b.ID == BUTTONpauseHostRestartGame && (NetGame.IsNetworkGame == false))
                    {
                        b.Selectable = side;
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else if(b.ID == BUTTONmultiFindLive || b.ID == BUTTONmultiFindSystemLink || b.ID == BUTTONmultiCreateLive || b.ID == BUTTONmultiCreateSystemLink)
                    {
                        b.Selectable = side &&
                            Melradex.Networking.Utils.CanCallNewRequest;

                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref Menu.transitionSpeedButton);
                    }
                    else if (b.ID == BUTTONpauseHostRestartGame || b.ID == BUTTONpauseHostNewGame)
                    {
                        b.Selectable = side && NetGame.IsNetworkGame 
                            && Player.LocalPlayer.NetPlayer.NetGamer != null && Player.LocalPlayer.NetPlayer.NetGamer.IsHost
                            && NetGame.IsPlaying;

                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else if(b.ID == BUTTONresultsHostRestartGame || b.ID == BUTTONresultsHostNewGame)
                    {
                        // Restart and new game on the results screen unlock once NetUpdate reports
                        // a few seconds of watching, and then only for the host.
                        b.Selectable = side && NetGame.IsNetworkGame && NetUpdate.BeenWatchingResultsForAFewSeconds;

                        if(b.ID == BUTTONresultsHostRestartGame || b.ID == BUTTONresultsHostNewGame)
                        {
                            b.Selectable &= Player.LocalPlayer.NetPlayer.NetGamer != null && Player.LocalPlayer.NetPlayer.NetGamer.IsHost;
                        }

                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else if (b.ID == BUTTONbotGameOverRestart || b.ID == BUTTONbotGameOverMainMenu)
                    {
                        // The game-over buttons unlock 150 frames after FirstFrameInPostBotGame,
                        // so a button held down at the end of the match cannot trigger them.
                        b.Selectable = side && (MelradexGame.CurrentFrame - FirstFrameInPostBotGame > 150);
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else if(b.ID == BUTTONsettingsGarage)
                    {
                        // The paint-shop row is selectable only while Updates.IsIntro is true.
                        b.Selectable = side && Updates.IsIntro;
                        GUI.UpdateTransition(ref b.Selectable, ref Transitions[b.ID].Y, ref GUI.Menus.transitionSpeedGlobal);
                    }
                    else
                    {
                        // Buttons with no condition simply follow the menu and global transitions,
                        // taking whichever is lower.
                        Transitions[b.ID].Y = MathHelper.Min(GUI.Menus.transitionGlobal, transitionMenu);
                    }

                    // If the selected button has become unselectable, for example a host-only
                    // button, the selection jumps to the first selectable one. The multiplayer
                    // menu is left out so its find and create buttons, which go unselectable
                    // during a request, keep their place.
                    if (transitionMenu >= 1.0f
                        && (ID != IDmultiplayer)
                        && (buttons[selection] != null)
                        && buttons[selection].Selectable == false)
                    {
                        // This scan runs inside the per-button loop, so the new selection can land
                        // on a later row. The hasSelection test below then uses the new value for
                        // that row.
                        for (int j = 0; j < buttons.Count; j++)
                        {
                            if (this.NotSelectable(j) == false)
                            {
                                selection = j;
                                break;
                            }
                        }
                    }

                    // Only one row can be highlighted: it must be selectable and be the current
                    // selection.
                    bool hasSelection = b.Selectable && i == selection;
                    GUI.UpdateTransition(ref hasSelection, ref Transitions[b.ID].X, ref transitionSpeedButton);

                    // While the bot-mode menu is current, the highlighted button ID is copied to
                    // ChooseBotMode. Its UpToDate is cleared when the ID changes, so PreRender
                    // redraws the explanation.
                    if (this.ID == MenusBlock.IDchooseBotMode
                        && MenusBlock.currentMenuIndex == MenusBlock.IDchooseBotMode
                        && this.NotSelectable(selection) == false)
                    {
                        int newSelection = buttons[selection].ID;
                        if (RenderCallbacks.ChooseBotMode.Selection != newSelection)
                        { 
                            RenderCallbacks.ChooseBotMode.Selection = newSelection;
                            RenderCallbacks.ChooseBotMode.UpToDate = false;
                        }
                    }

                    i++;
                }
            }

            /// <summary>
            /// Only presses count. Menu-specific cases are checked before the generic A and B
            /// cases, so on the garage, credits, other-games and controls menus A goes back instead
            /// of triggering a row.
            /// </summary>
            public void HandleInput(Buttons b, Melradex.Utils.Input.PressOrRelease pressOrRelease)
            {
                // Input is ignored until the splash screen has nearly finished and the load screen
                // has fully faded out.
                if(MelradexGame.SplashAlmostFinished == false || LoadScreen.Transition > 0f)
                {
                    return;
                }

                if (pressOrRelease != Melradex.Utils.Input.PressOrRelease.Press)
                {
                    return;
                }

                if (ID == IDpause && b == Buttons.Start)
                {
                    this.Back();
                }
                else if (ID == IDmultiLoading && b == Buttons.Back)
                {
                    this.Back();
                }
                else if (((ID == IDgarage || ID == IDcredits || ID == IDotherGames || ID == IDcontrols) && (b == Buttons.A)))
                {
                    this.Back();
                }
                else if(ID == IDchooseLevel && b == Buttons.A)
                {
                    // In a network game the level goes into NetGame.Level, and Back returns to the
                    // lobby, because Back sends the choose-level menu there while the state is
                    // PreGame.
                    if (NetGame.IsNetworkGame)
                    {
                        NetGame.Level = ScreenChoice.ChooseLevel.Selection;
                        MenusBlock.CurrentMenu.Back();
                    }
                    else if (Trial.IsTrial && LevelIsRestricted(ScreenChoice.ChooseLevel.Selection))
                    {
                        MenusBlock.ChangeMenu(IDerrorTrialLevel);
                    }
                    else
                    {
                        // Free roam loads the level straight away. Training first asks for the bot
                        // count.
                        if (NetGame.IsFreeRoam)
                        {
                            LoadScreen.InitiateLoad(ScreenChoice.ChooseLevel.Selection);
                        }
                        else
                        {
                            MenusBlock.ChangeMenu(IDchooseBotCount);
                        }
                    }
                }
                else if (ID == IDchooseBotCount && b == Buttons.A)
                {
                    // The choice index is zero-based and the bot count one-based, so the first
                    // choice gives 1 bot.
                    Bot.Count = ScreenChoice.ChooseBots.Selection + 1;

                    // In trial mode the mode menu is skipped, and the level loads with
                    // Bot.SuperHardcorePlayerVersusBots left as it was.
                    if (Trial.IsTrial == false)
                    {
                        MenusBlock.ChangeMenu(IDchooseBotMode);
                    }
                    else
                    {
                        LoadScreen.InitiateLoad(ScreenChoice.ChooseLevel.Selection);
                    }
                }
                else if (ID == IDchooseSession && b == Buttons.A && ScreenChoice.ChooseSession.NotSelectable(ScreenChoice.ChooseSession.Selection) == false)
                {
                    // The loading menu is shown before the join starts. Back there ends the
                    // session through Menu.Back.
                    MenusBlock.ChangeMenu(MenusBlock.IDmultiLoading);
                    Melradex.Networking.Utils.JoinThisSession(ScreenChoice.ChooseSession.SessionChosenIndex);
                }
                else if (ID == IDchooseSession && b == Buttons.Y)
                {
                    // Y repeats the find request for the current session type. Any other type
                    // returns to the previous menu.
                    switch (Melradex.Networking.Utils.Type)
                    {
                        case NetworkSessionType.PlayerMatch:
                            NetCallbacks.TriggerMenuAction(MenusBlock.BUTTONmultiFindLive);
                            break;
                        case NetworkSessionType.SystemLink:
                            NetCallbacks.TriggerMenuAction(MenusBlock.BUTTONmultiFindSystemLink);
                            break;
                        default:
                            MenusBlock.CurrentMenu.Back();
                            Utils.BreakDebugger();
                            break;
                    }
                }
                else if (ID == IDdebug && b == Buttons.A && pressOrRelease == Melradex.Utils.Input.PressOrRelease.Press)
                {
                    ScreenChoice.ChooseDebug.TriggerAction();
                } 
                else if (b == Buttons.A)
                {
                    // A triggers the highlighted row through TriggerAction only if it is a real,
                    // selectable button. Separators and labels do nothing.
                    MenusBlock.Button menuSelection = this.buttons[this.selection];
                    if (menuSelection != null && menuSelection.Selectable)
                    {
                        MenusBlock.TriggerAction(menuSelection.ID);
                    }
                }
                else if (b == Buttons.B || b == Buttons.Back)
                {
                    // B and Back both go back, root menus included. On a root menu, Back only has
                    // an effect for the pause menu, which it closes.
                    Back();
                }

            }

            /// <summary>
            /// Runs on each frame the overlay is on. The ScreenChoice instances get the combined
            /// stick direction first, keyed by this menu's ID.
            /// </summary>
            public void UpdateInputDir()
            {
                Vector2 dir = InputV3.DirectionAllSticksCombined;

                ScreenChoice.HandleInputAllInstances(this.ID, dir);

                MenusBlock.Button menuSelection = this.buttons[this.selection];
                // A null at the selection, which only happens in a menu with no selectable row,
                // stops row navigation and the garage colour handling.
                if (menuSelection == null)
                    return;

                // Moves only after the highlight on the current button has nearly finished its
                // transition, which limits scrolling to one step per animation.
                if (Math.Abs(dir.Y) > 0.75f && Menus.Transitions[menuSelection.ID].X > 0.9f)
                {
                    do
                    {
                        // Adding buttons.Count keeps the modulo non-negative. Stick up gives a
                        // positive Y, which moves the selection to a lower index. The loop only
                        // ends if some button is selectable, so a menu with none would spin
                        // forever.
                        this.selection = (this.selection + this.buttons.Count - Math.Sign(dir.Y)) % this.buttons.Count;
                    }
                    while (this.NotSelectable(this.selection));
                }

                // On the garage menu, horizontal stick input slides the highlighted part's ratio
                // by 0.02 times the stick X per frame, so with an X of 1 a full sweep takes 50
                // frames.
                if (this.ID == IDgarage)
                {
                    if (Math.Abs(dir.X) > 0.2f)
                    {
                        int currentColorIndex = MenusBlock.Garage.CurrentColorIndex(this.selection);

                        MenusBlock.Garage.ColorChosen[currentColorIndex] = Utils.clampRatio( MenusBlock.Garage.ColorChosen[currentColorIndex] + (dir.X * 0.02f) );
                        // The new colour is written to the local player's slot for that part and
                        // sent out with Tank.SendNewColors.
                        Tank.RobotAllColors[currentColorIndex][Player.LocalPlayer.Index] = MenusBlock.Garage.ColorByRatioStatic(MenusBlock.Garage.ColorChosen[currentColorIndex]).ToVector3();

                        Tank.SendNewColors();
                    }
                    // The cursor position is written every frame, not only on change, so moving to
                    // another row puts the cursor on that part's ratio at once.
                    Menus.Transitions[BUTTONcolorCursor].X = 1 - MenusBlock.Garage.ColorChosen[MenusBlock.Garage.CurrentColorIndex(this.selection)];
                }
            }

            private static void SaveCB()
            {
                // Save layout: one byte per colour part, then music, Y axis and look sensitivity.
                // The loader must read the bytes back in exactly this order.
                byte[] toSave = new byte[Tank.RobotAllColors.Length + 3];
                for (int i = 0; i < Tank.RobotAllColors.Length; i++)
                {
                    toSave[i] = MenusBlock.Garage.ColorChosenAsByte(i);
                }
                toSave[Tank.RobotAllColors.Length] = (byte)RenderCallbacks.Options.ValueMusic(null);
                toSave[Tank.RobotAllColors.Length + 1] = (byte)RenderCallbacks.Options.ValueYaxis(null);
                toSave[Tank.RobotAllColors.Length + 2] = (byte)Math.Min(byte.MaxValue, RenderCallbacks.Options.ValueLookSensitivity(null));

                Melradex.Storage.Save(toSave);
            }

            /// <summary>
            /// The side effects come first and run even on root menus. Leaving the loading menu
            /// ends the session, and leaving the garage or options queues SaveCB on the save
            /// thread.
            /// </summary>
            public void Back()
            {
                if (ID == IDmultiLoading)
                {
                    NetGame.RequestEndSession(true);
                }
                else if (this.ID == IDgarage || this.ID == MenusBlock.IDoptions)
                {
                    // can't write to storage here
                    Updates.ThreadSave.AddTask(new Melradex.Threading.ThreadTask(SaveCB));
                }

                // A negative back means the menu is a root. Only the pause menu closes the
                // overlay.
                if (this.back < 0)
                {
                    if (this.ID == IDpause)
                        Menus.Enabled = false;
                }
                else if (this.ID == IDconfirmQuitToMainMenu && QuitWasCalledFromGameplay)
                {
                    Menus.Enabled = false;
                }
                else if (this.ID == IDsettings && Updates.IsIntro == false)
                {
                    MenusBlock.ChangeMenu(IDpause);
                }
                else if(this.ID == MenusBlock.IDmultiError && !Updates.IsIntro)
                {
                    LoadScreen.InitiateLoad(Updates.IntroLevelIndex);
                }
                else if (this.ID == MenusBlock.IDmultiError)
                {
                    MenusBlock.ChangeMenu(this.back);
                }
                else if(this.ID == MenusBlock.IDconfirmQuitSession && NetGame.State == NetGame.StateT.PreGame)
                {
                    ChangeToGameSettings();
                }
                else if(this.ID == MenusBlock.IDconfirmQuitSession && NetGame.State == NetGame.StateT.PostGame)
                {
                    ChangeToPostGameResults();
                }
                else if (ID == IDchooseLevel && NetGame.State == NetGame.StateT.PreGame)
                {
                    ChangeToGameSettings();
                }
                else
                {
                    MenusBlock.ChangeMenu(this.back);
                }
            }

            /// <summary>
            /// index must be within buttons. In the constructor, selection + 1 is only read once
            /// BUTTONduration0 is found at selection, and in the duration menu two more rows follow
            /// that button.
            /// </summary>
            private bool NotSelectable(int index)
            {
                return this.buttons[index] == null || this.buttons[index].Selectable == false;
            }

            /// <summary>
            /// Used by CursorOption to tell which option row is highlighted.
            /// </summary>
            public bool IsSelectionID(int buttonID)
            {
                return this.buttons[this.selection] != null && this.buttons[this.selection].ID == buttonID;
            }
        }

        /// <summary>
        /// A render-target texture shown as a quad over its menu. Render draws the content into the
        /// target, BuildVertices places the quad using the static RatioX and RatioY, and Update
        /// decides each frame whether the panel is shown.
        /// </summary>
        public class Panel : GUI
        {
            public static float RatioY = 0.5f;
            public static float RatioX = 1.0f;

            private readonly int IDscreen;
            private readonly Texture2D topTexture;
            private string bottomText;

            private readonly List<Rectangle> backgrounds;

            public Vector3 StartWorld;
            public Vector3 EndWorld;

            /// <summary>
            /// Every panel registers itself here in its constructor.
            /// </summary>
            public static List<Panel> Instances = new List<Panel>();

            /// <summary>
            /// The height is the top texture scaled to width sizeX, plus the bottom text height.
            /// For example, sizeX 400 with an 800 x 200 texture gives 100 + the text height.
            /// </summary>
            public Panel(int IDscreen, int sizeX, Texture2D topTexture, string bottomText)
                : this(IDscreen, sizeX, ComputeTotalHeight(sizeX, topTexture, bottomText), topTexture, bottomText, null)
            {
            }

            /// <summary>
            /// The base GUI gets a new render target of the given size as its texture, which Render
            /// later casts back.
            /// </summary>
            protected Panel(int IDscreen, int sizeX, int sizeY, Texture2D topTexture, string bottomText, List<Rectangle> backgrounds)
                : base(
                      Melradex.Drawing3D_V2.NewRenderTarget(sizeX, sizeY),
                      "GUImenus",
                      0.1f,
                      true)
            {
                this.IDscreen = IDscreen;
                this.topTexture = topTexture;
                this.bottomText = bottomText;

                this.backgrounds = backgrounds;

                if(IDscreen >= 0)
                {
                    // A panel attaches itself to its menu, so that menu must already exist. A
                    // negative IDscreen means a standalone panel.
                    MenuInstances[IDscreen].Panel = this;
                }

                Instances.Add(this);
            }

            /// <summary>
            /// Three guards skip drawing: the controls panel until PanelControlsReadyToRender is
            /// set, the lobby panel while IsChoosingGameSettings is false, and the session list
            /// unless it is the current menu.
            /// </summary>
            public void Render()
            {
                if(this.IDscreen == IDcontrols && PanelControlsReadyToRender == false)
                {
                    return;
                }

                if(this.IsSpecialCaseGameSettings && IsChoosingGameSettings == false)
                {
                    return;
                }

                if(this.IDscreen == IDchooseSession && currentMenuIndex != IDchooseSession)
                {
                    return;
                }

                RenderTarget2D actualRenderTarget = this.Texture as RenderTarget2D;

                MelradexGame.Draw2D.Device.SetRenderTarget(actualRenderTarget);
                // Cleared to transparent, so any area no background covers shows the scene behind
                // the panel.
                MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                // The exception is held until SpriteBatch.End and the render-target reset have
                // run, so a failure does not leave the device bound to this panel's target. It is
                // then rethrown.
                Exception e = null;
                try
                {
                    // With no rectangle list, one background fills the panel. The lobby panel
                    // passes two rectangles, leaving a transparent gap between y 280 and 298.
                    if(this.backgrounds == null)
                    {
                        this.DrawThisBackground(new Rectangle(0, 0, this.Texture.Width, this.Texture.Height));
                    }
                    else
                    {
                        foreach(Rectangle r in this.backgrounds)
                        {
                            this.DrawThisBackground(r);
                        }
                    }

                    this.RenderActualInformation(actualRenderTarget);
                }
                catch (Exception exception)
                {
                    e = exception;
                    Utils.BreakDebugger(e);
                }

                SB.End();

                MelradexGame.Draw2D.Device.SetRenderTarget(null);

                if(e != null)
                {
                    throw(e);
                }

            }

            /// <summary>
            /// A three-slice vertical stretch. The top and bottom 2-pixel rows of Background are
            /// drawn 2 px high and the middle is stretched to fill, so the edges keep their
            /// thickness at any height.
            /// </summary>
            private void DrawThisBackground(Rectangle backgroundDestRect)
            {
                SB.Draw(
                       MenusBlock.Background,
                        new Rectangle(
                            backgroundDestRect.X,
                            backgroundDestRect.Y,
                            backgroundDestRect.Width,
                            2),
                        new Rectangle(0, 0, MenusBlock.Background.Width, 2),
                        Color.White);

                SB.Draw(
                    MenusBlock.Background,
                     new Rectangle(
                         backgroundDestRect.X,
                         backgroundDestRect.Y + 2,
                         backgroundDestRect.Width,
                         backgroundDestRect.Height - 4),
                     new Rectangle(0, 2, MenusBlock.Background.Width, MenusBlock.Background.Height - 4),
                     Color.White);

                SB.Draw(
                    MenusBlock.Background,
                     new Rectangle(
                         backgroundDestRect.X,
                         backgroundDestRect.Y + backgroundDestRect.Height - 2,
                         backgroundDestRect.X + backgroundDestRect.Width,
                         2),
                     new Rectangle(0, MenusBlock.Background.Height - 2, MenusBlock.Background.Width, 2),
                     Color.White);
            }

            /// <summary>
            /// Integer arithmetic, so the scaled image height truncates. For example, 400 * 150 /
            /// 900 gives 66.
            /// </summary>
            private static int ComputeTotalHeight(int sizeX, Texture2D topTexture, string bottomText)
            {
                return sizeX * topTexture.Height / topTexture.Width + (int)Melradex.MelradexGame.Draw2D.Font.MeasureString(bottomText).Y;
            }

            /// <summary>
            /// Draws the top texture across the full width, then the controls labels when this is
            /// the controls panel, then the bottom text. PanelCustom replaces all of this with its
            /// callback.
            /// </summary>
            public virtual void RenderActualInformation(RenderTarget2D RenderTarget)
            {
                // Scales the top texture to the panel width while keeping its aspect ratio, the
                // same way ComputeTotalHeight sized the target.
                int topTextureHeight = RenderTarget.Width * topTexture.Height / topTexture.Width;
                int bottomTextHeight = (int)Melradex.MelradexGame.Draw2D.Font.MeasureString(bottomText).Y;

                SB.Draw(
                    topTexture,
                    new Rectangle(0, 0, RenderTarget.Width, topTextureHeight),
                    Color.White);

                // The controls panel labels the stick and button callouts. The first two follow
                // Movement.MoveWithRightThumbStick, so LOOK and MOVE swap sides.
                if (this.IDscreen == IDcontrols)
                {
                    string leftStickAsString = Movement.MoveWithRightThumbStick ? "LOOK" : "MOVE";
                    string rightStickAsString = Movement.MoveWithRightThumbStick ? "MOVE" : "LOOK";

                    MenusBlock.DrawStringOutlined(leftStickAsString, Melradex.MelradexGame.Draw2D.FontTitle, new Vector2(Texture.Width * 157 / Texture.Width, Texture.Height * 178 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined(rightStickAsString, Melradex.MelradexGame.Draw2D.FontTitle, new Vector2(Texture.Width * 586 / Texture.Width, Texture.Height * 269 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined("ALTITUDE +", Melradex.MelradexGame.Draw2D.Font, new Vector2(Texture.Width * 555 / Texture.Width, Texture.Height * 386 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined(" CHANGE\nWEAPONS", Melradex.MelradexGame.Draw2D.Font, new Vector2(Texture.Width * 628 / Texture.Width, Texture.Height * 634 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined("ALTITUDE -", Melradex.MelradexGame.Draw2D.Font, new Vector2(Texture.Width * 161 / Texture.Width, Texture.Height * 386 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined("SCORES", Melradex.MelradexGame.Draw2D.Font, new Vector2(Texture.Width * 628 / Texture.Width, Texture.Height * 483 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined("AUTO LOCK", Melradex.MelradexGame.Draw2D.Font, new Vector2(Texture.Width * 359 / Texture.Width, Texture.Height * 386 / Texture.Height), Color.White, 1f, 0);
                    MenusBlock.DrawStringOutlined("FIRE", Melradex.MelradexGame.Draw2D.FontTitle, new Vector2(370, 475), Color.Red, 1f, 0);
                }

                // The bottom text is centred horizontally, with its middle half its height below
                // the image.
                MenusBlock.DrawStringOutlined(bottomText, Melradex.MelradexGame.Draw2D.Font, new Vector2(RenderTarget.Width / 2, topTextureHeight + (bottomTextHeight / 2)), Color.White, 1f, 2);

                // The top texture is disposed after its first render. Only the splash and controls
                // panels can be rendered again.
                if(topTexture != MelradexGame.splashTex && this.IDscreen != IDcontrols)
                {
                    // don't forget to dispose of it
                    this.topTexture.Dispose();
                    this.bottomText = null;
                }
            }

            private bool IsSpecialCaseGameSettings
            {
                get
                {
                    return this.IDscreen == IDmultiChooseGameSettings;
                }
            }

            /// <summary>
            /// Decides Enabled every frame before base.Update. The scores panel follows NetScores,
            /// and the new-version panel needs the main menu and a newer version. The rest show
            /// only for the current menu, and some are then held back while their content is stale.
            /// </summary>
            public override void Update()
            {
                if (this == PanelScores)
                {
                    this.Enabled = NetScores.Enabled;
                }
                else if(this == PanelNewVersionAvailable)
                {
                    this.Enabled = Menus.Enabled
                        && currentMenuIndex == IDmain
                        && NetCallbacks.NewerVersionFoundInOtherSessions;
                }
                else // all other panels
                {
                    this.Enabled = Menus.Enabled;

                    this.Enabled &= this.IDscreen == MenusBlock.currentMenuIndex;

                    // hack for main menu
                    if (Menus.Enabled && this.IDscreen == IDmain && MenusBlock.currentMenuIndex == IDpressA)
                    {
                        // The press-A screen has no panel of its own, so the main menu's title
                        // panel is shown there too.
                        Enabled = true;
                    }

                    if(this.IDscreen == IDotherGames)
                    {
                        // Kept hidden until RenderCB has drawn the current selection, so old art
                        // never shows.
                        this.Enabled &= RenderCallbacks.OtherGames.UpToDate;
                    }
                }

                if(this.IsSpecialCaseGameSettings)
                {
                    this.Enabled &= RenderCallbacks.GameSettings.IsPanelGameSettingsUpToDate;
                }
                else if(this.IDscreen == IDchooseSession)
                {
                    this.Enabled &= ScreenChoice.ChooseSession.UpToDate;
                }
                else if(this.IDscreen == IDmultiplayer)
                {
                    // The multiplayer panel only shows its "one moment" notice while a network
                    // request is still in progress.
                    this.Enabled &= !Melradex.Networking.Utils.CanCallNewRequest;
                }
                else if(this.IDscreen == MenusBlock.IDchooseBotMode)
                {
                    this.Enabled &= RenderCallbacks.ChooseBotMode.UpToDate;
                }
                else if(this.IDscreen == MenusBlock.IDwatchingPostGameResults)
                {
                    // The wait-for-host notice is shown only to players who are not the host.
                    this.Enabled &= Player.LocalPlayer.NetPlayer.NetGamer != null && !Player.LocalPlayer.NetPlayer.NetGamer.IsHost;
                }


                base.Update();
            }

            /// <summary>
            /// Builds the panel quad at RatioX and RatioY, scaled by the panel size over the
            /// Background size with a 10% margin. It records the quad's world corners for
            /// CursorOption.BuildVertices.
            /// </summary>
            public override List<Vertex> BuildVertices()
            {
                List<Vertex> vertices = new List<Vertex>();
                // For example, a 300-px panel over a 100-px Background gives an X scale of 3 * 1.1
                // = 3.3.
                Vector3 scale = new Vector3(
                    (float)this.Texture.Width / MenusBlock.Background.Width * 1.1f,
                    (float)this.Texture.Height / MenusBlock.Background.Height * 1.1f, 
                    1);

                new Item(vertices, 0, Vector2.Zero, Vector2.One, Panel.RatioX, Panel.RatioY, Vector3.Zero, scale);
                this.StartWorld = Item.LastCreatedItemStart;
                this.EndWorld = Item.LastCreatedItemEnd;
                
                return vertices;
            }
        }

        /// <summary>
        /// A panel whose content comes from a RenderCB delegate instead of a top texture and bottom
        /// text.
        /// </summary>
        public class PanelCustom : MenusBlock.Panel
        {
            public delegate void RenderCB();

            private readonly RenderCB renderCB;

            public PanelCustom(int IDscreen, int sizeX, int sizeY, RenderCB renderCB)
                : this(IDscreen, sizeX, sizeY, renderCB, null)
            {
            }

            /// <summary>
            /// Passes a null top texture and text to Panel, so the height must be given here, and
            /// RenderActualInformation must be replaced, which it is below.
            /// </summary>
            public PanelCustom(int IDscreen, int sizeX, int sizeY, RenderCB renderCB, List<Rectangle> backgrounds)
                : base(IDscreen, sizeX, sizeY, null, null, backgrounds)
            {
                this.renderCB = renderCB;

                if(IDscreen == MenusBlock.IDchooseLevel)
                {
                    // The level-choice panel's render target doubles as the thumbnail atlas that
                    // the game-settings panel draws from.
                    LevelThumbsSource = Texture;
                }
            }

            public override void RenderActualInformation(RenderTarget2D RenderTarget)
            {
                this.renderCB();
            }
        }

        /// <summary>
        /// One menu row. Its ID comes from a global counter and also selects its entry in the
        /// Transitions array. PreRender draws its label into one atlas cell, and uvStart and uvEnd
        /// then locate that cell for the row's item.
        /// </summary>
        public class Button
        {
            /// <summary>
            /// One counter shared by all buttons, labels and cursors.
            /// </summary>
            private static int IndexCount;

            public readonly int ID;
            private string name;

            public Vector2 uvStart;
            public Vector2 uvEnd;

            /// <summary>
            /// Labels start false and stay false. Real buttons start true, and Menu.Update
            /// recomputes the value every frame for the conditional ones.
            /// </summary>
            public bool Selectable;

            /// <summary>
            /// Never assigned, so it stays null. Menus treat a null entry as an empty row that
            /// takes vertical space but gets no texture cell.
            /// </summary>
            public static readonly Button Separator;

            /// <summary>
            /// The ID is dropped, but it still uses up a counter value and an atlas cell.
            /// </summary>
            public static Button Label(string name)
            {
                int outIndex;
                return new Button(name, out outIndex, false);
            }

            public Button(string name, out int buttonID)
                : this(name, out buttonID, true)
            {
            }

            private Button(string name, out int buttonID, bool selectable)
            {
                // Button IDs come from one global counter, so every button, label, cursor and
                // option gets a unique ID. IDs are also the cell order used by PreRender and the
                // index into Transitions.
                buttonID = Button.IndexCount++;
                this.ID = buttonID;

                this.name = name;
                this.Selectable = selectable;
            }

            public void Render(int lines, int cellToRender)
            {
                // The cell index is laid out row-major over CellPerLine columns. The UVs are
                // fractions of the whole atlas, so `lines` must equal the atlas row count used in
                // PreRender.
                int Y = cellToRender / CellPerLine;
                int X = cellToRender % CellPerLine;
                // Cell 8 with 6 per line is X 2, Y 1. With 12 lines, uvStart is (2/6, 1/12) and
                // uvEnd is (3/6, 2/12).
                this.uvStart = new Vector2(
                    X / (float)CellPerLine, 
                    Y / (float)lines);

                this.uvEnd = new Vector2(
                    (X + 1) / (float)CellPerLine, 
                    (Y + 1) / (float)lines);

                Vector2 nameSize = Melradex.MelradexGame.Draw2D.Font.MeasureString(name);

                // Labels too wide for 3/5 of a cell are drawn with the regular font instead of the
                // title font, so they still fit.
                bool useRegularFont = Selectable || nameSize.X > (MenusBlock.Background.Width * 3/5);
                SpriteFont f = useRegularFont ? Melradex.MelradexGame.Draw2D.Font : Melradex.MelradexGame.Draw2D.FontTitle;
                
                // A cell is exactly one Background in size, so the pixel start is the cell
                // position times the Background size.
                Vector2 startPos = new Vector2(X * MenusBlock.Background.Width, Y * MenusBlock.Background.Height);
                Vector2 center = startPos + new Vector2(MenusBlock.Background.Width / 2, MenusBlock.Background.Height / 2);

                SB.Draw(MenusBlock.Background, startPos, Color.White);

                if (ID == MenusBlock.BUTTONloadoutMG || ID == MenusBlock.BUTTONloadoutRAILGUN || ID == MenusBlock.BUTTONloadoutSHOTGUN)
                {
                    // Loadout buttons show an icon picked by ID - BUTTONloadoutMG, which needs
                    // their IDs to follow the order of TexturesLoadout.
                    SB.Draw(MenusBlock.TexturesLoadout[ID - MenusBlock.BUTTONloadoutMG], startPos, Color.White);
                    // Each loadout icon is disposed right after it is drawn, so the atlas can only
                    // be rendered once.
                    MenusBlock.TexturesLoadout[ID - MenusBlock.BUTTONloadoutMG].Dispose();
                }
                else
                {
                    // Real buttons are drawn white and labels red. Labels drawn in the title font
                    // are lifted 2 px.
                    DrawStringOutlined(name, f, center - (useRegularFont ? 0 : 2) * Vector2.UnitY, Selectable ? Color.White : Color.Red, 1.0f, 2);
                }
                // Subclasses draw their extras into the same cell after the label.
                RenderMoreCustom(startPos);

                // not needed anymore
                name = null;
            }

            protected virtual void RenderMoreCustom(Vector2 startPos)
            {
            }
        }

        /// <summary>
        /// A button with an empty label whose atlas cell holds a frame. Its world-space size is
        /// used when its item is built.
        /// </summary>
        public class Cursor : Button
        {
            public readonly float WidthWorldSpace;
            public readonly float HeightWorldSpace;
            private readonly bool FullTransparent; 

            public Cursor(out int buttonID, float widthWorldSpace, float heightWorldSpace, bool fullTransparent)
                : base("", out buttonID)
            {
                this.WidthWorldSpace = widthWorldSpace;
                this.HeightWorldSpace = heightWorldSpace;
                this.FullTransparent = fullTransparent;
            }

            protected override void RenderMoreCustom(Vector2 startPos)
            {
                // The frame covers the cell minus 1 px on the left and right.
                Rectangle target = new Rectangle((int)startPos.X + 1, (int)startPos.Y, MenusBlock.Background.Width - 2, MenusBlock.Background.Height);
                // The border width shrinks as the cursor gets wider in world space, which keeps
                // the on-screen border thickness roughly constant.
                int borderWidth = (int)(66.6664f / WidthWorldSpace);

				SB.Draw(
                    Melradex.MelradexGame.Draw2D.BlankTex,
                    new Rectangle(target.X, target.Y, borderWidth, target.Height),
                    Color.White);

				SB.Draw(
                    Melradex.MelradexGame.Draw2D.BlankTex,
                    new Rectangle(target.X + target.Width - borderWidth, target.Y, borderWidth, target.Height),
                    Color.White);

				// The top and bottom edges stay 2 px thick whatever the width.
				SB.Draw(
                    Melradex.MelradexGame.Draw2D.BlankTex,
                    new Rectangle(target.X, target.Y, target.Width, 2),
                    Color.White);
                
                SB.Draw(
                    Melradex.MelradexGame.Draw2D.BlankTex,
                    new Rectangle(target.X, target.Y + target.Height - 2, target.Width, 2),
                    Color.White);

                // An Opaque draw of a transparent colour clears the cursor's interior to alpha 0,
                // which alpha blending could not do. The batch is then restarted with AlphaBlend
                // so the caller's later draws behave as before.
                if(this.FullTransparent)
                {
                    SB.End();
                    SB.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
                    SB.Draw(
                        Melradex.MelradexGame.Draw2D.BlankTex, 
                        new Rectangle(target.X + borderWidth, target.Y + 2, target.Width - (borderWidth * 2), target.Height - 4),
                        Color.Transparent);

                    SB.End();
                    SB.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                }
            }
        }

        /// <summary>
        /// A cursor on the options panel that shows one setting. An integer option steps between
        /// valueCount positions with an eased slide, while a float option is a slider. Its value
        /// always goes through valueCB.
        /// </summary>
        public class CursorOption : Cursor
        {
            /// <summary>
            /// Called with null to read the current value and with a value to store it. Both return
            /// the current value.
            /// </summary>
            public delegate int ValueCB(int? newValue);

            private static List<CursorOption> Instances = new List<CursorOption>();
            
            /// <summary>
            /// screenID is the menu whose panel holds the cursor. buttonMenuID is the row that must
            /// be highlighted for input to reach this cursor.
            /// </summary>
            private readonly int screenID;
            private readonly int buttonMenuID;
            private readonly int valueCount;
            private readonly float ratioY;

            private readonly ValueCB valueCB;

            /// <summary>
            /// For integer options, value and previousValue are indexes and transition runs from 0
            /// to 1 between them. For float options, transition is the slider ratio, and value is
            /// not read again after construction.
            /// </summary>
            private int value;
            private int previousValue;
            private float transition;

            public static int InstanceCount
            {
                get { return Instances.Count; }
            }

            private bool IsFloatValue
            {
                get
                {
                    // A negative valueCount marks a continuous slider. Its value is stored as
                    // 0..256 and its transition holds the ratio directly.
                    return this.valueCount < 0;
                }
            }

            /// <summary>
            /// Float sliders get a fixed 0.66 x 0.54 world size. Integer cursors are sized from the
            /// widest label, MeasureString(longestItem).X / 22 wide and about 1.62 tall. All option
            /// cursors pass fullTransparent true, so their interior is cleared.
            /// </summary>
            public CursorOption(out int buttonID, int screenID, int buttonMenuID, int valueCount, float ratioY, string longestItem, ValueCB valueCB)
                : base(
                    out buttonID,
                    valueCount < 0 ? 
                    0.66f : 
                    Melradex.MelradexGame.Draw2D.Font.MeasureString(longestItem).X / 22f,
                    valueCount < 0 ? 0.5416645f : 1.6249933f,
                    true)
            {
                this.screenID = screenID;
                this.buttonMenuID = buttonMenuID;
                this.valueCount = valueCount;
                this.valueCB = valueCB;
                this.ratioY = ratioY;
                this.value = valueCB(null);
                this.previousValue = this.value;
                // A float option starts its cursor at the stored ratio, for example 128 / 256 =
                // 0.5. An integer option starts settled at 1, so no slide animation plays.
                this.transition = this.IsFloatValue ? this.value / 256f : 1;

                // Instances is locked while a cursor is added. The other methods here iterate it
                // without locking.
                lock (Instances)
                {
                    Instances.Add(this);
                }
            }

            /// <summary>
            /// One atlas cell each, after every other cursor. cellToRender is passed by ref, so
            /// PreRender's cell count stays in step.
            /// </summary>
            public static void RenderAll(int lines, ref int cellToRender)
            {
                foreach (CursorOption c in Instances)
                {
                    c.Render(lines, cellToRender++);
                }
            }

            /// <summary>
            /// Each cursor's track runs across its panel's world corners. Integer options span
            /// 1/(n+1) to n/(n+1) of the width, which is 1/3 to 2/3 for two values. Sliders span
            /// 0.2 to 0.8 and sit about 0.81 lower. The height comes from ratioY.
            /// </summary>
            public static void BuildVertices(List<Vertex> vertices)
            {
                foreach (CursorOption c in Instances)
                {
                    Vector3 StartWS = MenusBlock.MenuInstances[c.screenID].Panel.StartWorld;
                    Vector3 EndWS = MenusBlock.MenuInstances[c.screenID].Panel.EndWorld;
                    new Item(
                        vertices, 
                        c.ID,
                        c.uvStart,
                        c.uvEnd,
                        new Vector3(MathHelper.Lerp(StartWS.X, EndWS.X, c.IsFloatValue ? 0.2f : 1f / (c.valueCount + 1)), MathHelper.Lerp(StartWS.Y, EndWS.Y, c.ratioY) - (c.IsFloatValue ? 0.81249666f : 0), StartWS.Z),
                        new Vector3(MathHelper.Lerp(StartWS.X, EndWS.X, c.IsFloatValue ? 0.8f : (float)c.valueCount / (c.valueCount + 1)), MathHelper.Lerp(StartWS.Y, EndWS.Y, c.ratioY) - (c.IsFloatValue ? 0.81249666f : 0), StartWS.Z),
                        c.WidthWorldSpace,
                        c.HeightWorldSpace, 
                        EndWS.X);
                }
            }

            /// <summary>
            /// Every frame, the highlighted option's cursor ID goes to the shader's IndexCursorGUI
            /// and integer slides advance. Visibility follows the panel, and X gives the position
            /// along the track.
            /// </summary>
            public static void UpdateAll()
            {
                foreach (CursorOption c in Instances)
                {
                    if (c.screenID == currentMenuIndex && MenusBlock.CurrentMenu.IsSelectionID(c.buttonMenuID))
                    {
                        Draws.Effect.Parameters["IndexCursorGUI"].SetValue(c.ID);
                    }

                    // 0.1 per frame, so one step takes about 10 frames.
                    if (!c.IsFloatValue && c.transition < 1.0f)
                    {
                        c.transition = Math.Min(1, c.transition + 0.1f);
                    }

                    Menus.Transitions[c.ID].Y = MenuInstances[c.screenID].Panel.Transitions[0].Y;
                    Menus.Transitions[c.ID].X = c.IsFloatValue ? c.transition : c.TransitionForIntegerValue;
                }
            }

            public static void UpdateInputDir()
            {
                Vector2 dir = InputV3.DirectionAllSticksCombined;

                foreach (CursorOption c in Instances)
                {
                    if (c.screenID == currentMenuIndex
                        && MenusBlock.CurrentMenu.IsSelectionID(c.buttonMenuID))
                    {
                        // An integer option steps once per stick push: a new step waits until
                        // transition is back at 1.
                        if (c.IsFloatValue == false && Math.Abs(dir.X) > 0.5f && c.transition >= 1.0f)
                        {
                            c.ChangeSelection(dir.X > 0);
                        }
                        else if (c.IsFloatValue)
                        {
                            // With a stick X of 1, the slider moves 0.03 per frame, about 34
                            // frames end to end. The callback gets the new value every frame, for
                            // example 128 at 0.5.
                            c.transition = Utils.clampRatio(c.transition + (dir.X * 0.03f));

                            c.valueCB((int)(c.transition * 256));
                        }

                        
                    }
                }
            }

            private void ChangeSelection(bool sens)
            {
                this.previousValue = this.value;
                // Adding valueCount before taking the modulo keeps the result non-negative when
                // stepping left. With 2 values, 0 - 1 becomes (0 + 2 - 1) % 2 = 1.
                this.value = (this.value + this.valueCount + (sens ? 1 : -1)) % this.valueCount;
                this.transition = 0;

                this.valueCB(this.value);
            }

            private float TransitionForIntegerValue
            {
                get
                {
                    // Maps the old and new integer values onto 0..1 and eases between them while
                    // transition runs from 0 to 1. With 2 values, going from 0 to 1 moves the
                    // cursor from 0 to 1. A valueCount of 1 would divide by zero, so integer
                    // options need at least 2 values.
                    return MathHelper.SmoothStep(
                        (float)this.previousValue / (this.valueCount - 1),
                        (float)this.value / (this.valueCount - 1),
                        this.transition);
                }
            }

            /// <summary>
            /// Pressing A on an option row steps its integer cursor right, wrapping around. A
            /// slider row does nothing. Only the first cursor tied to that row is used.
            /// </summary>
            public static void TriggerAction(int buttonMenuID)
            {
                foreach (CursorOption c in Instances)
                {
                    if (c.buttonMenuID == buttonMenuID)
                    {
                        if (c.IsFloatValue == false)
                        {
                            c.ChangeSelection(true);
                        }

                        return;
                    }
                }
            }

            /// <summary>
            /// Reads every setting back through its callback and puts each cursor at rest on it,
            /// with no slide.
            /// </summary>
            public static void ReFetchValues()
            {
                foreach (CursorOption c in Instances)
                {
                    if (c.IsFloatValue)
                    {
                        c.transition = c.valueCB(null) / 256f;
                    }
                    else
                    {
                        c.value = c.valueCB(null);
                        c.previousValue = c.value;
                        c.transition = 1;
                    }
                }
            }
        }
 
        public MenusBlock() : base(MenusBlock.Render, "GUImenus", 0.1f, false)
        {
            Enabled = true;
        }

        private static bool LevelIsRestricted(int levelIndex)
        {
            // Only the first two levels, indexes 0 and 1, are open in trial mode.
            return levelIndex >= 2;
        }

        /// <summary>
        /// Valid once PreLoad has built the menus.
        /// </summary>
        public static Menu CurrentMenu
        {
            get { return MenuInstances[currentMenuIndex]; }
        }

        /// <summary>
        /// PanelScores is made in PreLoad, so this needs PreLoad to have run.
        /// </summary>
        public static float ShowingScoresRatio
        {
            get { return PanelScores.TransitionGlobal; }
        }

        /// <summary>
        /// Checks only the menu index, not whether the overlay is on, and IsChoosingLoadout below
        /// does the same.
        /// </summary>
        public static bool IsGarage
        {
            get { return currentMenuIndex == IDgarage; }
        }

        public static bool IsWatchingBotResults
        {
            get { return Menus.Enabled && currentMenuIndex == IDbotGameOver; }
        }

        public static bool IsChoosingLoadout
        {
            get { return currentMenuIndex == IDloadout; }
        }

        /// <summary>
        /// Unlike IsWatchingBotResults, this is also true while the load screen is on and the
        /// overlay is off.
        /// </summary>
        public static bool WasWatchingBotResults
        {
            get { return currentMenuIndex == IDbotGameOver && (Menus.Enabled || LoadScreen.Enabled); }
        }
		public static bool IsLoadingMultiplayer
        {
            get { return Menus.Enabled && currentMenuIndex == IDmultiLoading; }
        }
        
		public static bool IsErrorMultiplayer
        {
            get { return Menus.Enabled && currentMenuIndex == IDmultiError; }
        }

		/// <summary>
		/// Includes the level, duration and quit-session menus opened from the lobby, so
		/// Panel.Render keeps drawing the lobby panel while they are open.
		/// </summary>
		public static bool IsChoosingGameSettings
        {
            get
            {
                return Menus.Enabled && (currentMenuIndex == IDmultiChooseGameSettings || currentMenuIndex == IDchooseGameDuration || currentMenuIndex == IDchooseLevel || currentMenuIndex == IDconfirmQuitSession);
            }
        }

        public static bool IsWatchingPostGameResults
        {
            get
            {
                // The quit-session prompt counts too, since it can be opened from the results
                // screen.
                return Menus.Enabled && (currentMenuIndex == IDwatchingPostGameResults || currentMenuIndex == IDconfirmQuitSession);
            }
        }

        /// <summary>
        /// Background is both the button backdrop and the atlas cell size. SB is the one sprite
        /// batch used for all panels and the atlas. Render is the atlas PreRender builds.
        /// </summary>
        public static Texture2D Background;
        public static SpriteBatch SB;
        public static RenderTarget2D Render;

        public static void DrawStringOutlined(string text, SpriteFont font, Vector2 pos, Color color, float scale, int outlineWidth)
        {
            DrawStringOutlined(text, font, pos, color, scale, outlineWidth, true);
        }

        /// <summary>
        /// Centring shifts the position by half the scaled text size, so 100 x 20 text at scale 1
        /// moves up and left by (50, 10). An outlineWidth of 0 still draws one black copy under the
        /// text.
        /// </summary>
        public static void DrawStringOutlined(string text, SpriteFont font, Vector2 pos, Color color, float scale, int outlineWidth, bool isCentered)
        {
            if (isCentered)
            {
                pos += -(font.MeasureString(text)) / 2 * scale;
            } 

            // The black outline is drawn as a (2w+1)^2 grid of offset copies. For w = 2 that is 25
            // draws before the coloured text.
            for (int x = -outlineWidth; x <= outlineWidth; x++)
            {
                for (int y = -outlineWidth; y <= outlineWidth; y++)
                {
                    SB.DrawString(font, text, pos + new Vector2(x, y), Color.Black, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                }
            }

            SB.DrawString(font, text, pos, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Always uses the regular font, and centres each axis separately.
        /// </summary>
        public static void DrawStringOutlined(StringBuilder strBuilder, Vector2 pos, Color color, float scale, int outlineWidth, bool isCenteredX, bool isCenteredY)
        {
            // Measures only when centring is needed. The offset is half the text size times the
            // scale.
            Vector2 translate = ( isCenteredX || isCenteredY ) ? (Melradex.MelradexGame.Draw2D.Font.MeasureString(strBuilder) / 2 * scale) : Vector2.Zero;
            if (isCenteredX)
            {
                pos.X -= translate.X;
            }

            if (isCenteredY)
            {
                pos.Y -= translate.Y;
            }

            for (int x = -outlineWidth; x <= outlineWidth; x++)
            {
                for (int y = -outlineWidth; y <= outlineWidth; y++)
                {
                    SB.DrawString(Melradex.MelradexGame.Draw2D.Font, strBuilder, pos + new Vector2(x, y), Color.Black, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                }
            }

            SB.DrawString(Melradex.MelradexGame.Draw2D.Font, strBuilder, pos, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Number of atlas columns. Button.Render and PreRender both read this value, so they
        /// always agree.
        /// </summary>
        private static readonly int CellPerLine = 6;
        /// <summary>
        /// Set by LatePreRender so the full panel pass runs only once.
        /// </summary>
        private static bool hasPreRenderedPanels = false;

        public static Texture2D LevelThumbsSource = null;

        private static Texture2D[] TexturesLoadout;

        /// <summary>
        /// Set at the end of PreLoad and cleared once PreRender has built the atlas.
        /// </summary>
        public static bool ReadyToPreRender = false;
        public static bool HasBeenPreRendered = false;
        /// <summary>
        /// Gate for the controls panel. Panel.Render skips that panel while this is false, and
        /// PreRender renders it and clears this flag when it is set.
        /// </summary>
        public static bool PanelControlsReadyToRender = false;
        /// <summary>
        /// Starts true. In this class, only the pause menu's MAIN MENU button clears it, and Back
        /// on the quit-to-main-menu prompt reads it.
        /// </summary>
        public static bool QuitWasCalledFromGameplay = true;
        public static bool PreLoaded = false;

        /// <summary>
        /// Guide visibility from the previous Update, used to notice the Guide closing.
        /// </summary>
        private static bool GuideWasVisible = false;

        /// <summary>
        /// Builds the whole menu graph. Menus come first and in a fixed order, so IDs follow
        /// construction order: press-A is 0, main 1, play 2. Panels come afterwards, since a panel
        /// attaches itself to MenuInstances[IDscreen].
        /// </summary>
        public static void PreLoad()
        {
            // The three loadout icons are loaded here and disposed by Button.Render once drawn
            // into the atlas.
            TexturesLoadout = new Texture2D[3];
            TexturesLoadout[0] = MelradexGame.ContentManager.Load<Texture2D>("UI/IconMG");
            TexturesLoadout[1] = MelradexGame.ContentManager.Load<Texture2D>("UI/IconShotgun");
            TexturesLoadout[2] = MelradexGame.ContentManager.Load<Texture2D>("UI/IconSniper");

            // -1 matches no button, so no cursor is highlighted.
            Draws.Effect.Parameters["IndexCursorGUI"].SetValue(-1);
            // One SpriteBatch serves every panel, the atlas and the HUD overlays, and each user
            // begins and ends it on its own target.
            SB = new SpriteBatch(MelradexGame.Draw2D.Device);
            SB.Name = "PRE_RENDER";

            Background = MelradexGame.ContentManager.Load<Texture2D>("UI/gunBG");

            // A root menu (back -1) whose only label sits below four empty rows.
            new Menu(out IDpressA, -1, new List<Button>()
            {
                Button.Separator, Button.Separator, Button.Separator, Button.Separator,
                Button.Label("PRESS A")
            });


            // ===================================== Main
            List<Button> buttonsMain = new List<Button>()
            {
                Button.Separator, 
                Button.Separator,
                
                new Button("PLAY", out BUTTONmainPlay),
				new Button("SETTINGS", out BUTTONmainSettings),
				Button.Separator,
                Button.Separator,
				new Button("QUIT", out BUTTONmainQuit)
            };
 
            // The purchase button is only created in trial mode. Otherwise BUTTONmainPurchase
            // stays -1.
            if(Trial.IsTrial)
            {
                // Inserted right after SETTINGS, so the main menu's row order differs only in
                // trial mode.
                for (int i = 0; i < buttonsMain.Count; i++)
                {
                    if (buttonsMain[i] != null && buttonsMain[i].ID == BUTTONmainSettings)
                    {
                        buttonsMain.Insert(i + 1, new Button("PURCHASE", out BUTTONmainPurchase));
                        break;
                    }
                }
            }

            // Back from the main menu returns to the press-A screen, where ChangeMenu makes the
            // game forget the player index.
            new Menu(out IDmain, IDpressA, buttonsMain);
            new Menu(out IDplay, IDmain,
                new List<Button>() { 
                    Button.Label("PLAY"),
                    Button.Separator,
                    new Button("ONLINE DEATHMATCH", out BUTTONplayDeathMatch),
                    new Button("OFFLINE TRAINING", out BUTTONplayTraining),
                    new Button("FREE-ROAM", out BUTTONplayFreeRoam)
                });

            // ===================================== Settings
            new Menu(out IDsettings, IDmain,
			        new List<Button>() { 
                        Button.Label("SETTINGS"), 
                        Button.Separator,
				        new Button("PAINT SHOP", out BUTTONsettingsGarage), 
				        new Button("OPTIONS", out BUTTONsettingsOptions),  
				        new Button("CONTROLS", out BUTTONsettingsControls),  
				        new Button("CREDITS", out BUTTONsettingsCredits), 
                        new Button("OTHER GAMES", out BUTTONsettingsOtherGames), 
				        new Button("RECOMMEND TO FRIEND", out BUTTONsettingsRecommend),});

            new Menu(out IDoptions, IDsettings, 
                    new List<Button>()
                    {
                        Button.Label("OPTIONS"),
                        Button.Separator,
                        new Button("MUSIC", out BUTTONoptionsMusic),
                        new Button("Y AXIS", out BUTTONoptionsYaxis),
                        new Button("LOOK SPEED", out BUTTONoptionsLookSensitivity)
                    });

            // The three game buttons share one throwaway ID, because the other-games panel uses
            // the row index, not the button ID.
            int unusedButtonId;
            new Menu(out IDotherGames, IDsettings,
                    new List<Button>()
                    {
                        Button.Label("OTHER GAMES"),
                        Button.Separator,
                        new Button("BLOCKS & TANKS", out unusedButtonId),
                        new Button("BLOCKS & BIG ROBOTS", out unusedButtonId),
                        new Button("BLOCKS EDITOR", out unusedButtonId)
                    });

            // ===================================== Confirm quit ?
            new Menu(out IDconfirmQuit, IDmain,
			        new List<Button>() { 
                        Button.Label("REALLY QUIT ?"), Button.Separator,
				        new Button("YES", out BUTTONconfirmQuit), 
				        new Button("NO", out BUTTONcancelQuit), });

            // ===================================== Pause 
            new Menu(out IDpause, -1, new List<Button>()
                    {
                        Button.Separator, Button.Separator,
                        Button.Label("PAUSED"), Button.Separator,
                        new Button("RESUME", out BUTTONpauseResume), 
                        new Button("SETTINGS", out BUTTONpauseSettings),
                        new Button("MAIN MENU", out BUTTONpauseMainMenu),
                        Button.Separator,
                        new Button("RESTART GAME", out BUTTONpauseHostRestartGame),
                        new Button("NEW GAME", out BUTTONpauseHostNewGame), 
                        new Button("DEBUG", out BUTTONpauseDebug), 
                    });

            // Holds only a label. The debug list itself comes from ScreenChoice.ChooseDebug,
            // loaded further down.
            new Menu(out IDdebug, IDpause, new List<Button>()
                {
                        Button.Label("DEBUG")
                });

            // Its back is the pause menu, but Menu.Back closes the overlay instead while
            // QuitWasCalledFromGameplay is true.
            new Menu(out IDconfirmQuitToMainMenu, IDpause,
			        new List<Button>() {
                        Button.Label("QUIT TO MAIN MENU ?"), Button.Separator,
				        new Button("YES", out BUTTONconfirmQuitToMainMenu), 
				        new Button("NO", out BUTTONcancelQuitToMainMenu),});

            // ===================================== Credits
            new Menu(out IDcredits, IDsettings, 
			        new List<Button>() { 
                        Button.Label("CREDITS"), 
                        Button.Separator, 
                        Button.Separator,
                        Button.Separator, 
                        });

            // ===================================== Controls
            new Menu(out IDcontrols, IDsettings, 
			        new List<Button>() { 
                        Button.Label("CONTROLS"), 
                        Button.Separator, 
                        Button.Separator,
                        Button.Separator, 
                        });

            // ===================================== Garage
			new Menu(out IDgarage, IDsettings,
                    new List<Button>()
                    {
				        Button.Label("PAINT SHOP"), 
                        Button.Separator,
                        new Button("CHASSIS", out BUTTONpaintShopCockpit),
                        new Button("TAIL", out BUTTONpaintShopEars),
                        new Button("OUTBOARD", out BUTTONpaintShopArms),
                        new Button("COCKPIT", out BUTTONpaintShopFeet)        
                    }
                 );

            // ===================================== Choose Level
            new Menu(out IDchooseLevel, IDplay,
                new List<Button>()
                    {
                        Button.Label("CHOOSE LEVEL"),
                        Button.Separator,
                        Button.Separator,
                        Button.Separator,
                    });

            // ===================================== Choose Bots Count
            new Menu(out IDchooseBotCount, IDchooseLevel,
                new List<Button>()
                {
                    Button.Label("HOW MANY BOTS?"),
                    Button.Separator,
                    Button.Separator,
                    Button.Separator
                });

            // ===================================== Choose bots mode
            new Menu(out IDchooseBotMode, IDchooseBotCount,
                new List<Button>()
                {
                    Button.Label("TRAINING MODE"),
                    Button.Separator,
                    new Button("FREE FOR ALL", out BUTTONbotModeFreeForAll),
                    new Button("SUPER HARDCORE", out BUTTONbotModeLoneWolf),
                });

            // ===================================== Game Over
            new Menu(out IDbotGameOver, -1,
                new List<Button>()
                {
                    Button.Label("GAME OVER"),
                    Button.Separator,
                    new Button("RESTART GAME", out BUTTONbotGameOverRestart),
                    new Button("MAIN MENU", out BUTTONbotGameOverMainMenu),
                });

            // ===================================== Select play mode  
            new Menu(out IDmultiplayer, IDplay,
                new List<Button>() { 
                    Button.Label("LIVE !"),
                    new Button("FIND GAME", out BUTTONmultiFindLive), 
                    new Button("CREATE GAME", out BUTTONmultiCreateLive),
                    Button.Separator,
                    Button.Label("SYSTEM LINK"),
                    new Button("FIND GAME", out BUTTONmultiFindSystemLink),
                    new Button("CREATE GAME", out BUTTONmultiCreateSystemLink),
                    Button.Separator,
                    new Button("BACK", out BUTTONcancelMulti), 
                });

            // ===================================== Error Live ?
            new Menu(out IDerrorLiveNotAllowed, IDmultiplayer,
                new List<Button>()
                {
                    Button.Label("ERROR"),
                    Button.Separator,
                    new Button("SIGN IN", out BUTTONerrorLiveSignIn),
                    new Button("BACK", out BUTTONcancelErrorLive),
                });

            // ===================================== Error Purchase ?
            new Menu(out IDerrorPurchase, IDmain,
                new List<Button>()
                {
                    Button.Label("ERROR"),
                    Button.Separator,
                    new Button("SIGN IN", out BUTTONerrorPurchaseSignIn),
                    new Button("BACK", out BUTTONcancelErrorPurchase),
                });

            // ===================================== Error Trial ?
            new Menu(out IDerrorTrial, IDmain,
                new List<Button>()
                {
                    Button.Label("TRIAL"),
                    Button.Separator,
                    new Button("PURCHASE", out BUTTONerrorTrialPurchase),
                    new Button("BACK", out BUTTONcancelErrorTrial),
                });

            // ===================================== Error Level in Trial
            new Menu(out IDerrorTrialLevel, IDchooseLevel,
                new List<Button>()
                {
                    Button.Label("TRIAL"),
                    Button.Separator,
                    new Button("PURCHASE", out BUTTONerrorTrialLevelPurchase),
                    new Button("BACK", out BUTTONcancelErrorLevelTrial),
                });

            // ===================================== Loading Multiplayer
            new Menu(out IDmultiLoading, IDmultiplayer,
                new List<Button>()
                {
                    Button.Label("LOADING..."),
                    Button.Separator,
                    Button.Separator,
                });

            // ===================================== Network Error
            new Menu(out IDmultiError, IDmultiplayer,
                new List<Button>()
                {
                    Button.Label("NETWORK ERROR"),
                    Button.Separator,
                    new Button("BACK", out BUTTONcancelMultiError),             
                });

            // ===================================== Quit Session ?
            new Menu(out IDconfirmQuitSession, 0,
                new List<Button>()
                {
                    Button.Label("QUIT SESSION ?"),
                    Button.Separator,
                    new Button("YES", out BUTTONconfirmQuitSession),
                    new Button("NO", out BUTTONcancelQuitSession)
                });

            // ===================================== Choose game settings
            new Menu(out IDmultiChooseGameSettings, IDconfirmQuitSession,
                new List<Button>()
                {
                    Button.Separator,
                    Button.Separator,
                    Button.Label("GAME SETTINGS"),
                    Button.Separator,
                    new Button("GO !", out BUTTONmultiLaunchNetworkGame),
                    Button.Separator,
                    new Button("LEVEL", out BUTTONmultiGameSettingsLevel),
                    new Button("DURATION", out BUTTONmultiGameSettingsDuration),
                    new Button("INVITE A FRIEND", out BUTTONmultiInvite)  
                });

            // ===================================== Choose game duration
            new Menu(out IDchooseGameDuration, IDmultiChooseGameSettings,
                new List<Button>()
                {
                    Button.Label("GAME DURATION"),
                    Button.Separator,
                    new Button(RenderCallbacks.GameSettings.durationMinutes[0] + " MINUTES", out BUTTONduration0),
                    new Button(RenderCallbacks.GameSettings.durationMinutes[1] + " MINUTES", out BUTTONduration1),
                    new Button(RenderCallbacks.GameSettings.durationMinutes[2] + " MINUTES", out BUTTONduration2)
                });

            // ===================================== Choose game session
            new Menu(out IDchooseSession, IDmultiplayer,
                new List<Button>()
                {
                    Button.Label("CHOOSE SESSION"),
                    Button.Separator,
                    Button.Label("PRESS Y TO REFRESH"),
                    Button.Separator,
                    Button.Separator,
                });

            // ===================================== Post game results
            new Menu(out IDwatchingPostGameResults, IDconfirmQuitSession,
                new List<Button>()
                {
                    Button.Label("GAME OVER"),
                    Button.Separator,
                    new Button("RESTART GAME", out BUTTONresultsHostRestartGame),
                    new Button("NEW GAME", out BUTTONresultsHostNewGame)
                });

            // ===================================== Selecting loadout
            new Menu(out IDloadout, IDpause,
                new List<Button>()
                {
                    Button.Label("LOADOUT"), Button.Separator,
                    new Button("MG", out BUTTONloadoutMG),
                    new Button("SHOTGUN", out BUTTONloadoutSHOTGUN),
                    new Button("RAILGUN", out BUTTONloadoutRAILGUN)
                });

            // ============ OTHER GAMES =================================================
            string prefix = "";
            // Must follow the row order of the other-games menu, since OtherGames.Selection
            // indexes these arrays.
            RenderCallbacks.OtherGames.BoxArts = new Texture2D[]
            {
                MelradexGame.ContentManager.Load<Texture2D>("UI/BoxArtBlocksAndTanks"),
                MelradexGame.ContentManager.Load<Texture2D>("UI/BoxArtBlocksAndBigRobots"),
                MelradexGame.ContentManager.Load<Texture2D>("UI/BoxArtBlocksEditor"),
            };
            RenderCallbacks.OtherGames.Descriptions = new string[]
            {
                "Online deathmatch with avatars\nand tanks, up to 8 players!\nUse your big gun to explode\nthe blocky world, or build\nanti-tank obstacles. Features\nbots for offline training.\n\n",
                "Online deathmatch with big robots\nfeaturing huge explosions in your\ntypical fully destructible blocky\nworld. Also supports CPU opponents\nfor offline training.\n\n",
                "Let your imagination loose and\ncreate all the 3D objects you can\nthink of with BLOCKS. With the\nONLINE SHARING feature, you can\ndownload all the community\ncreations, and even destroy them\nwith the BAZOOKA."
            };
            // A 600 x 540 panel whose content is drawn by OtherGames.RenderCB.
            new PanelCustom(IDotherGames, 600, 540, RenderCallbacks.OtherGames.RenderCB);

            // ============ CREDITS, CONTROLS and PANELS =================================================

            new Panel(IDcredits, 850, MelradexGame.splashTex, 
                        prefix + "Melradex is a one-man team\n"
                        + prefix + "from Lakeside, France\n"
                        + prefix + "\n"
                        + prefix + "Don't hesitate to contact me\n"
                        + prefix + "for feedback or comments\n"
                        + prefix + "Email GAMES@STUDIO.EXAMPLE\n\nThanks to Alex SAMPLE for\nhis voxelizer tool BINVOX\nhttp://www.tools\n.example/binvox/\n\n"
                        + prefix + "Music Credits Robin Melody\n"
                        + prefix + "@ TUNES.EXAMPLE");

            Texture2D ControlsText = MelradexGame.ContentManager.Load<Texture2D>("UI/controlsBLOCK4");
            // The width equals the texture width, so the image is drawn at its own size, with no
            // text below it.
            new Panel(IDcontrols, ControlsText.Width, ControlsText, "");

            // The main menu's title panel, 400 wide. Panel.Update also shows it on the press-A
            // screen.
            new Panel(IDmain, 400, MelradexGame.ContentManager.Load<Texture2D>("UI/GameNameBlock4"), "");

            // Panel placement is read from the static RatioX and RatioY when vertices are built.
            // Each group of panels sets these first, so order matters.
            Panel.RatioY = 0.13f;
            Panel.RatioX = 0.96f;
            // The garage panel, 600 x 100, drawn by Garage.RenderCB.
            new PanelCustom(IDgarage, Garage.Width, 100, Garage.RenderCB);

            // Items are created during vertex building, so these reads use whatever item was built
            // last.
            Garage.PanelStart = new Vector3(Item.LastCreatedItemStart.X, (Item.LastCreatedItemEnd.Y + Item.LastCreatedItemStart.Y) / 2, 0);
            Garage.PanelEnd = new Vector3(Item.LastCreatedItemEnd.X, Garage.PanelStart.Y, 0);
            // A width of 1 gives a 66-px border in Cursor.RenderMoreCustom. It is not fully
            // transparent, so its interior keeps the button background.
            Garage.buttonColorCursor = new Cursor(out BUTTONcolorCursor, 1f, 3.2499866f, false);
            


            ScreenChoice.ChooseLevel.PreLoad(IDchooseLevel, new Vector2(1.3f, 1.35f));
            ScreenChoice.ChooseBots.PreLoad(IDchooseBotCount, new Vector2(0.75f, 1f));
            ScreenChoice.ChooseBots.Selection = Bot.Count - 1; // last choice is max by default
            
            // Errors
            Panel.RatioY = 0.5f;
            Panel.RatioX = 0.9f;

            // Error and notice panels, all 300 x 300, at the error placement set just above.
            new PanelCustom(IDerrorPurchase, 300, 300, RenderCallbacks.RenderErrorPurchase);
            new PanelCustom(IDerrorTrial, 300, 300, RenderCallbacks.RenderErrorTrial);
            new PanelCustom(IDerrorLiveNotAllowed, 300, 300, RenderCallbacks.RenderErrorLive);
            new PanelCustom(IDerrorTrialLevel, 300, 300, RenderCallbacks.RenderErrorLevel);
            new PanelCustom(IDmultiLoading, 300, 300, RenderCallbacks.RenderMultiLoading);

			// Host game settings
			new PanelCustom(
                    IDmultiChooseGameSettings, 400, 620, 
                    RenderCallbacks.GameSettings.DrawCurrentInfo,
                    new List<Rectangle>()
                    {
				        new Rectangle(0, 0, 400, 280),
				        new Rectangle(0, 297 + 1, 400, Background.Height * 8 + 10)
				    });

            new PanelCustom(
                IDmultiplayer, 300, 300, 
                RenderCallbacks.RenderWaitForCurrentRequestToFinish);

            new PanelCustom(IDchooseBotMode, 300, 300, RenderCallbacks.ChooseBotMode.RenderExplanations);

            // Options
            Panel.RatioY = 0.465f;
            // The options panel, 500 x 220, drawn by RenderOptions.
            new PanelCustom(IDoptions, 500, 220, RenderCallbacks.RenderOptions);

            Panel.RatioY = 0.5f;
            // Two values, sized from OFF, the wider of the ON and OFF labels, on the row at 0.25
            // of the panel height.
            new CursorOption(out BUTTONcursorMusic, IDoptions, BUTTONoptionsMusic, 2, 0.25f, "OFF", RenderCallbacks.Options.ValueMusic);
            new CursorOption(out BUTTONcursorYaxis, IDoptions, BUTTONoptionsYaxis, 2, 0.5f, "INVERTED", RenderCallbacks.Options.ValueYaxis);
            // A valueCount of -1 makes this a slider. The constructor does not measure longestItem
            // for sliders, so null is passed.
            new CursorOption(out BUTTONcursorLookSensitivity, IDoptions, BUTTONoptionsLookSensitivity, -1, 0.75f, null, RenderCallbacks.Options.ValueLookSensitivity);

            // Misc
            Panel.RatioY = 0.08f;
            Panel.RatioX = 1f;
            new PanelCustom(IDwatchingPostGameResults, 750, 40, RenderCallbacks.RenderWaitForHostNewGame);
            // -1 attaches it to no menu. It is kept in a field so Panel.Update and PreRender can
            // find it.
            PanelNewVersionAvailable = new PanelCustom(-1, 400, 80, RenderCallbacks.RenderNewVersionAvailable);

            // Choices
            Panel.RatioY = 0.5f;
            Panel.RatioX = 0.9f;
            ScreenChoice.ChooseSession.PreLoad(IDchooseSession, new Vector2(1f, 1.1f));

            ScreenChoice.ChooseDebug.PreLoad(IDdebug, new Vector2(1f, 1.1f));

            Panel.RatioX = 1f;
            // The scores panel, 750 wide and 100 + 8 Background heights + 50 tall.
            PanelScores = new PanelCustom(-1, 750, 100 + Background.Height * 8 + 50, NetScores.Render);

            // Lets PreRender build the button atlas on a later call. PreLoaded also unlocks
            // PreRender's panel work.
            ReadyToPreRender = true;
            PreLoaded = true;
        }

        /// <summary>
        /// Does the drawing that needs render targets: the controls panel when flagged, the player
        /// list and flags, panels whose content went stale, the HUD overlays once, and the button
        /// atlas once after PreLoad.
        /// </summary>
        public static void PreRender()
        {
            if(PanelControlsReadyToRender)
            {
                // If this throws, the flag stays set, so the next call tries again.
                try
                {
                    MenuInstances[IDcontrols].Panel.Render();
                    PanelControlsReadyToRender = false;
                }
                catch(Exception)
                {
                }
            }

            NetPlayerList.PreRender();
            Flag.PreRender();

            if(PreLoaded)
            {
                try
                {
                    NetScores.LabelsRender.PreRender();

                    // Panels are re-rendered only while fully hidden (Y <= 0), so their contents
                    // never change while on screen.
                    if (RenderCallbacks.OtherGames.UpToDate == false
                        && MenuInstances[IDotherGames].Panel.Transitions[0].Y <= 0f)
                    {
                        MenuInstances[IDotherGames].Panel.Render();
                    }

                    // The lobby panel redraws only in PreGame, while hidden, when stale, and once
                    // NetPlayerList has its rows ready.
                    if (NetGame.State == NetGame.StateT.PreGame
                        && MenuInstances[IDmultiChooseGameSettings].Panel.Transitions[0].Y <= 0f 
                        && RenderCallbacks.GameSettings.IsPanelGameSettingsUpToDate == false
                        && NetPlayerList.UpToDate)
                    {
                        MenuInstances[IDmultiChooseGameSettings].Panel.Render();
                    }

                    // Refreshes the session list every 90 frames while it is up to date. Otherwise
                    // it is rendered only once the panel is fully hidden.
                    if(currentMenuIndex == IDchooseSession
                        && (ScreenChoice.ChooseSession.UpToDate
                            ? MelradexGame.CurrentFrame % 90 == 0
                            : MenuInstances[IDchooseSession].Panel.Transitions[0].Y <= 0f))
                    {
                        MenuInstances[IDchooseSession].Panel.Render();
                    }
                    else if(currentMenuIndex == IDdebug 
                        && ScreenChoice.ChooseDebug.UpToDate == false)
                    {
                        MenuInstances[IDdebug].Panel.Render();
                    }
                    else if (currentMenuIndex == IDchooseBotMode
                        && MenuInstances[IDchooseBotMode].Panel.Transitions[0].Y <= 0f
                        && RenderCallbacks.ChooseBotMode.UpToDate == false)
                    {
                        MenuInstances[IDchooseBotMode].Panel.Render();
                    }

                    // The scores panel redraws on every call while it is shown and its labels and
                    // player rows are ready.
                    if (PanelScores.Enabled 
                        && NetScores.LabelsRender.UpToDate
                        && NetPlayerList.UpToDate)
                    {
                        PanelScores.Render();
                    }
                    

                    if (PanelNewVersionAvailableUpToDate == false)
                    {
                        PanelNewVersionAvailable.Render();
                        PanelNewVersionAvailableUpToDate = true;
                    }

                    // Built once: the null check stops later calls from making new targets.
                    if(BlockBase.Draws.HUDoverlayCardinals == null)
                    {
                        Draws.HUDoverlayCardinals = Melradex.Drawing3D_V2.NewRenderTarget(500, 80);
                        MelradexGame.Draw2D.Device.SetRenderTarget(BlockBase.Draws.HUDoverlayCardinals);
                        MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                        SB.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

                        // Eight labels across 500 px, so the step is 62 and the first label is
                        // centred at 31.
                        int stepX = BlockBase.Draws.HUDoverlayCardinals.Width / 8;
                        int posX = stepX / 2;
                        foreach (string dir in new string[]{"N", "NE", "E", "SE", "S", "SW", "W", "NW"})
                        {
                            DrawStringOutlined(dir, MelradexGame.Draw2D.Font, new Vector2(posX, BlockBase.Draws.HUDoverlayCardinals.Height / 4), Color.White, 1f, 1);
                           
                            // A 4 x 20 tick centred under the label at 5/8 of the height. The
                            // inset white copy leaves a 1-px black edge all round.
                            Rectangle rect = new Rectangle(posX, BlockBase.Draws.HUDoverlayCardinals.Height * 5 / 8, 20 / 5, 20);
                            rect.X -= 2;
                            rect.Y -= 10;
                            SB.Draw(
                                MelradexGame.Draw2D.BlankTex,
                                rect,
                                Color.Black);

                            rect.X += 1;
                            rect.Width -= 2;
                            rect.Y += 1;
                            rect.Height -= 2;

                            SB.Draw(
                                MelradexGame.Draw2D.BlankTex,
                                rect,
                                Color.White);

                            posX += stepX;
                        }
                        SB.End();

                        // vertical
                        Draws.HUDoverlayVertical = Melradex.Drawing3D_V2.NewRenderTarget(80, 700);
                        MelradexGame.Draw2D.Device.SetRenderTarget(BlockBase.Draws.HUDoverlayVertical);
                        MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                        SB.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

                        // Seventeen marks down 700 px, so the step is 41 and the first mark is at
                        // 20.
                        int stepY = BlockBase.Draws.HUDoverlayVertical.Height / 17;
                        int posY = stepY / 2;
                        foreach (int value in new int[] {8, 7, 6, 5, 4, 3, 2, 1, 0, -1, -2, -3, -4, -5, -6, -7, -8})
                        {
                            // Positive values get a plus sign and 0 gets a leading space: 5 gives
                            // +5, 0 gives a space then 0, and -3 gives -3.
                            DrawStringOutlined((value > 0 ? "+" : "") + (value == 0 ? " " : "") + value, MelradexGame.Draw2D.Font, new Vector2(BlockBase.Draws.HUDoverlayVertical.Width * 3 / 4, posY), Color.White, 1f, 1);

                            // A horizontal 20 x 4 tick at 35% of the width, centred on posY.
                            Rectangle rect = new Rectangle((int)(BlockBase.Draws.HUDoverlayVertical.Width * 0.35f), posY, 20, 20 / 5);
                            rect.X -= 10;
                            rect.Y -= 2;
                            SB.Draw(
                                MelradexGame.Draw2D.BlankTex,
                                rect,
                                Color.Black);

                            rect.X += 1;
                            rect.Width -= 2;
                            rect.Y += 1;
                            rect.Height -= 2;

                            SB.Draw(
                                MelradexGame.Draw2D.BlankTex,
                                rect,
                                Color.White);

                            posY += stepY;
                        }
                        SB.End();

                        MelradexGame.Draw2D.Device.SetRenderTarget(null);
                    }
                }
                catch (Exception)
                {
                }
            }

            // The atlas is built on the first call after PreLoad with CurrentFrame above 0.
            if (ReadyToPreRender
                && MelradexGame.CurrentFrame > 0)
            {
                try
                {
                    // Counts every non-null row of every menu, labels included.
                    int buttonCount = 0;
                    foreach (Menu m in MenuInstances)
                    {
                        foreach (Button b in m.buttons)
                        {
                            if (b != null)
                                buttonCount++;
                        }
                    }

                    // The extra slots are the colour cursor, the option cursors and the
                    // ScreenChoice cursors. These must match the Render calls below, or cells run
                    // past the atlas.
                    buttonCount += 1 + CursorOption.InstanceCount + ScreenChoice.Instances.Count;

                    int sizeX = MenusBlock.CellPerLine * MenusBlock.Background.Width;
                    // Uses one row more than needed. With 70 cells and 6 per line, this gives 12
                    // rows.
                    int lines = 1 + buttonCount / MenusBlock.CellPerLine;
                    int sizeY = lines * MenusBlock.Background.Height;
                    Render = Melradex.Drawing3D_V2.NewRenderTarget(sizeX, sizeY, 0);
                    MelradexGame.Draw2D.Device.SetRenderTarget(Render);
                    MelradexGame.Draw2D.Device.Clear(Color.Transparent);

                    SB.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                    int cellToRender = 0;

                    // Cells are assigned in render order: menu rows, the colour cursor, the
                    // ScreenChoice cursors, then the option cursors.
                    foreach (Menu m in MenuInstances)
                    {
                        foreach (Button b in m.buttons)
                        {
                            if (b != null)
                                b.Render(lines, cellToRender++);
                        }
                    }
                    Garage.buttonColorCursor.Render(lines, cellToRender++);

                    foreach (ScreenChoice sc in ScreenChoice.Instances)
                    {
                        sc.Cursor.Render(lines, cellToRender++);
                    }

                    CursorOption.RenderAll(lines, ref cellToRender);

                    SB.End();
                    MelradexGame.Draw2D.Device.SetRenderTarget(null);

                    ReadyToPreRender = false;
                    HasBeenPreRendered = true;
                }
                catch (Exception e)
                {
                    Utils.BreakDebugger(e);
                    MelradexGame.Draw2D.Device.SetRenderTarget(null);
                }
            }
        }

        /// <summary>
        /// Runs once, when Menus is set. It renders every menu's panel, which disposes most top
        /// textures after their first draw.
        /// </summary>
        public static void LatePreRender()
        {
            if (Menus != null && hasPreRenderedPanels == false)
            {
                hasPreRenderedPanels = true;
                foreach (Menu m in MenuInstances)
                {
                    if (m.Panel != null)
                    {
                        m.Panel.Render();
                    }
                }
            }
        }

        /// <summary>
        /// Menu rows first, then the colour cursor along its narrowed track, then the option and
        /// ScreenChoice cursors.
        /// </summary>
        public override List<Vertex> BuildVertices()
        {
            List<Vertex> vertices = new List<Vertex>();
            foreach (Menu m in MenuInstances)
            {
                m.BuildVertices(vertices);
            }

            // Shrinks the garage cursor track by a twelfth on each side. This runs each time
            // vertices are rebuilt, so repeated builds narrow the track further.
            float addX = (Garage.PanelEnd.X - Garage.PanelStart.X) * Garage.GapXasRatio;
            Garage.PanelStart.X += addX;
            Garage.PanelEnd.X -= addX;
            new Item(vertices, MenusBlock.BUTTONcolorCursor, Garage.buttonColorCursor.uvStart, Garage.buttonColorCursor.uvEnd, Garage.PanelEnd, Garage.PanelStart, Garage.buttonColorCursor.WidthWorldSpace, Garage.buttonColorCursor.HeightWorldSpace);

            CursorOption.BuildVertices(vertices);

            ScreenChoice.BuildVertices(vertices);

            return vertices;
        }
        
        /// <summary>
        /// Runs every frame. It clears stale network flags, switches to the error or loadout menus
        /// when needed, routes input, updates every menu and cursor, and dismisses error prompts
        /// once their cause is gone.
        /// </summary>
        public override void  Update()
        {
            // Being on the main or multiplayer menu means no network game is running, so the flag
            // is cleared.
            if (Enabled && NetGame.IsNetworkGame)
            {
                if (currentMenuIndex == IDmain || currentMenuIndex == IDmultiplayer)
                {
                    NetGame.IsNetworkGame = false;
                }
            }

            // A broken session that the user did not end moves to the network error menu, and only
            // once, since the current-menu check stops a repeat.
            if(Enabled && NetGame.IsNetworkGame)
            {
                if(Melradex.Networking.Utils.SessionOK == false && NetGame.IsNetGameEndedByUserRequestNotError == false && currentMenuIndex != IDmultiError)
                {
                    ChangeMenu(IDmultiError);
                }
            }

            // Out of menus, alive, not spectating and no loadout chosen: the loadout menu opens
            // automatically.
            if(Enabled == false 
                && NetGame.State != NetGame.StateT.Loading
                && Player.LocalPlayer.Movement.Dead == false
                && Player.LocalPlayer.LoadOutIsChosen == false
                && Player.LocalPlayer.NetPlayer.IsSpectator == false)
            {
                ChangeMenu(IDloadout);
            }

            if (Enabled)
            {
                // Row navigation runs first, then the option cursors, which see the selection just
                // updated.
                CurrentMenu.UpdateInputDir();
                CursorOption.UpdateInputDir();
            }

            foreach (Menu m in MenuInstances)
            {
                m.Update(Transitions);
            }
            CursorOption.UpdateAll();
            // The colour cursor is shown exactly as much as the garage panel.
            Transitions[BUTTONcolorCursor].Y = MenuInstances[IDgarage].Panel.Transitions[0].Y;
            ScreenChoice.Update(Transitions, MenuInstances);

            // After the Guide closes following an error prompt, the prompt is dismissed once the
            // account qualifies.
            if(currentMenuIndex == IDerrorPurchase && GuideWasVisible && Microsoft.Xna.Framework.GamerServices.Guide.IsVisible == false)
            {
                // The purchase error closes once the account can purchase, checked on the frame
                // the Guide closes.
                if(Trial.IsTrialAndCanPurchase(MelradexGame.Input.PlayerIndex))
                {
                    CurrentMenu.Back();
                }
            }
            else if(currentMenuIndex == IDerrorLiveNotAllowed && GuideWasVisible && Microsoft.Xna.Framework.GamerServices.Guide.IsVisible == false)
            {
                // The online error closes once the account may join online sessions, checked the
                // same way.
                if (Trial.UserAllowOnlineSessions(MelradexGame.Input.PlayerIndex))
                {
                    CurrentMenu.Back();
                }
            }
            else if(currentMenuIndex == IDerrorTrial || currentMenuIndex == IDerrorTrialLevel)
            {
                // Trial errors dismiss themselves once the game is no longer a trial, without
                // waiting for the Guide.
                if(Trial.IsTrial == false)
                {
                    CurrentMenu.Back();
                }
            }

            // Recorded after the checks above, so they compare this frame's Guide state with the
            // previous one.
            GuideWasVisible = Microsoft.Xna.Framework.GamerServices.Guide.IsVisible;

            base.Update();

            Draws.Effect.Parameters["HealfOffsetUVxGUI"].SetValue(0);
        }

        /// <summary>
        /// Runs the action of a pressed row, found by its ID. Buttons that were never built keep ID
        /// -1 and never match.
        /// </summary>
        private static void TriggerAction(int buttonID)
        {
            if (buttonID == BUTTONmainPlay)
            {
                ChangeMenu(IDplay);
            }
            else if (buttonID == BUTTONmainSettings)
            {
                ChangeMenu(IDsettings);
            }
            else if(buttonID == BUTTONsettingsRecommend)
            {
                // Any exception from the Guide goes to BreakDebugger, and the menu stays where it
                // is.
                try
                {
                    Guide.ShowComposeMessage(MelradexGame.Input.PlayerIndex, "Check out this cool new game Blocks and Choppers", null);
                }
                catch (Exception e)
                {
                    Utils.BreakDebugger(e);
                }
            }
            else if(buttonID == BUTTONsettingsOtherGames)
            {
                ChangeMenu(IDotherGames);
            }
            else if (buttonID == BUTTONsettingsOptions)
            {
                ChangeMenu(MenusBlock.IDoptions);
            }
            else if(buttonID == BUTTONoptionsMusic || buttonID == BUTTONoptionsYaxis)
            {
                CursorOption.TriggerAction(buttonID);
            }
            else if (buttonID == BUTTONmainPurchase)
            {
                if(Trial.IsTrialAndCanPurchase(MelradexGame.Input.PlayerIndex))
                {
                    Melradex.Utils.ShowMarketPlace_DontRaiseException(MelradexGame.Input.PlayerIndex);
                }
                else
                {
                    ChangeMenu(IDerrorPurchase);
                }
            }
            else if(buttonID == BUTTONerrorTrialPurchase || buttonID == BUTTONerrorTrialLevelPurchase)
            {
                TriggerAction(BUTTONmainPurchase);
            }
            else if(buttonID == BUTTONmultiCreateLive || buttonID == BUTTONmultiFindLive || buttonID == BUTTONmultiCreateSystemLink || buttonID == BUTTONmultiFindSystemLink)
            {
                NetCallbacks.TriggerMenuAction(buttonID);
            }
            else if (buttonID == MenusBlock.BUTTONplayDeathMatch)
            {
                ChangeMenu(IDmultiplayer);
            }
            else if (buttonID == MenusBlock.BUTTONplayTraining || buttonID == MenusBlock.BUTTONplayFreeRoam)
            {
                // Stores free roam, so the level choice in HandleInput either loads directly or
                // asks for bots.
                NetGame.IsFreeRoam = (buttonID == MenusBlock.BUTTONplayFreeRoam);
                MenusBlock.ChangeMenu(MenusBlock.IDchooseLevel);
            }
            else if (buttonID == MenusBlock.BUTTONerrorLiveSignIn || buttonID == MenusBlock.BUTTONerrorPurchaseSignIn)
            {
                try
                {
                    // One sign-in pane, limited to online accounts when coming from the Live
                    // error.
                    Guide.ShowSignIn(1, buttonID == MenusBlock.BUTTONerrorLiveSignIn);
                }
                catch(Exception)
                {
                    
                }
            }
            else if (buttonID == BUTTONsettingsGarage)
            {
                ChangeMenu(IDgarage);
            }
            else if (buttonID == BUTTONsettingsControls)
            {
                ChangeMenu(IDcontrols);
            }
            else if (buttonID == BUTTONsettingsCredits)
            {
                ChangeMenu(IDcredits);
            }
            else if (buttonID == BUTTONmainQuit)
            {
                ChangeMenu(MenusBlock.IDconfirmQuit);
            }
            else if (buttonID == BUTTONconfirmQuit)
            {
                // Sets the deferred exit and synchronises before asking the game to exit.
                Updates.DeferredExit = true;
                Updates.SynchronizeBeforeWorldChange_Serial(false);
                MelradexGame.Instance.Exit();
            }
            else if (buttonID == BUTTONpauseResume)
            {
                Menus.Enabled = false;
            }
            else if (buttonID == BUTTONpauseMainMenu)
            {
                // Cleared so that Back on the prompt returns to pause.
                QuitWasCalledFromGameplay = false;
                MenusBlock.ChangeMenu(MenusBlock.IDconfirmQuitToMainMenu);
            }
            else if(buttonID == BUTTONpauseSettings)
            {
                ChangeMenu(IDsettings);
            }
            else if (buttonID == BUTTONconfirmQuitToMainMenu || buttonID == BUTTONbotGameOverMainMenu)
            {
                // Ends any session, then loads the intro level.
                NetGame.RequestEndSession(true);
                LoadScreen.InitiateLoad(Updates.IntroLevelIndex);
            }
            else if(buttonID == BUTTONpauseDebug)
            {
                ChangeMenu(IDdebug);
            }
            else if (buttonID == BUTTONcancelQuit || buttonID == BUTTONcancelQuitToMainMenu || buttonID == BUTTONcancelMulti 
                || buttonID == BUTTONcancelErrorLive || buttonID == BUTTONcancelMultiError || buttonID == BUTTONcancelQuitSession
                || buttonID == BUTTONcancelErrorLevelTrial || buttonID == BUTTONcancelErrorPurchase || buttonID == BUTTONcancelErrorTrial)
            {
                CurrentMenu.Back();
            }
            else if (buttonID == BUTTONmultiGameSettingsLevel)
            {
                MenusBlock.ChangeMenu(MenusBlock.IDchooseLevel);
            }
            else if (buttonID == BUTTONmultiGameSettingsDuration)
            {
                MenusBlock.ChangeMenu(MenusBlock.IDchooseGameDuration);
            }
            else if (buttonID == BUTTONmultiInvite)
            {
                Melradex.Utils.GuideShowGameInvite_DontRaiseException(MelradexGame.Input.PlayerIndex);
            }
            else if (buttonID == BUTTONduration0 || buttonID == BUTTONduration1 || buttonID == BUTTONduration2)
            {
                // Relies on the three duration buttons having consecutive IDs, giving indexes 0 to
                // 2 into durationMinutes.
                NetGame.DurationIndex = buttonID - BUTTONduration0;
                // Back returns to the lobby, where IsPanelGameSettingsUpToDate sees the new
                // duration and triggers a redraw.
                CurrentMenu.Back();
            }
            else if (buttonID == BUTTONmultiLaunchNetworkGame)
            {
                // Only sets the net state to Loading.
                NetGame.State = NetGame.StateT.Loading;
            }
            else if (buttonID == BUTTONconfirmQuitSession)
            {
                // In the intro level this goes back to the multiplayer menu. Otherwise it runs the
                // quit-to-main-menu action, which ends the session again and loads the intro
                // level.
                NetGame.RequestEndSession(true);
                if (Updates.IsIntro)
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDmultiplayer);
                }
                else
                {
                    TriggerAction(BUTTONconfirmQuitToMainMenu);
                }
            }
            else if(buttonID == BUTTONpauseHostRestartGame || buttonID == BUTTONresultsHostRestartGame)
            {
                // Online, the state switches to Loading. Offline, the current level reloads.
                if (NetGame.IsNetworkGame)
                {
                    NetGame.State = NetGame.StateT.Loading;
                }
                else
                {
                    LoadScreen.InitiateLoad(Updates.CurrentLevelIndex);
                }
            }
            else if(buttonID == BUTTONpauseHostNewGame || buttonID == BUTTONresultsHostNewGame)
            {
                NetGame.State = NetGame.StateT.PreGame;
            }
            else if(buttonID == BUTTONbotModeFreeForAll || buttonID == BUTTONbotModeLoneWolf)
            {
                // Lone wolf sets the hardcore flag, then the chosen level loads.
                Bot.SuperHardcorePlayerVersusBots = (buttonID == BUTTONbotModeLoneWolf);
                LoadScreen.InitiateLoad(ScreenChoice.ChooseLevel.Selection);
            }
            else if(buttonID == BUTTONbotGameOverRestart)
            {
                LoadScreen.InitiateLoad(Updates.CurrentLevelIndex);
            }
            else if(buttonID == BUTTONloadoutMG || buttonID == BUTTONloadoutRAILGUN || buttonID == BUTTONloadoutSHOTGUN)
            {
                // Assumes the loadout button IDs are consecutive and in the same order as
                // TexturesLoadout.
                Player.LocalPlayer.loadoutChoiceIndex = buttonID - BUTTONloadoutMG;
                Player.LocalPlayer.LoadOutIsChosen = true;
                // If the gun does not fit the new loadout, it becomes the mortar.
                if (Player.LocalPlayer.gun.ChoiceNotAllowedWithCurrentLoadout)
                {
                    Player.LocalPlayer.gun.type = Gun.Type.Mortar;
                }
                Menus.Enabled = false;
            }
        }

        public static void ChangeToGameSettings()
        {
            MenusBlock.ChangeMenu(MenusBlock.IDmultiChooseGameSettings);
        }

        public static void ChangeToPostGameResults()
        {
            MenusBlock.ChangeMenu(MenusBlock.IDwatchingPostGameResults);
        }

        /// <summary>
        /// The only setter of currentMenuIndex. It also turns the overlay on, so any ChangeMenu
        /// call shows the menus.
        /// </summary>
        public static void ChangeMenu(int menuID)
        {
            if(menuID == IDpressA)
            {
                // Going to the press-A screen releases the player index.
                MelradexGame.Input.ForgetPlayerIndex();
            }

            // Trial redirect: the paint shop and multiplayer show the trial error instead.
            // ChangeMenu recurses once with IDerrorTrial.
            if(Trial.IsTrial)
            {
                if(menuID == IDgarage || menuID == IDmultiplayer)
                {
                    ChangeMenu(IDerrorTrial);
                    return;
                }
            }

            if(menuID == IDgarage)
            {
                // The garage highlights its colour cursor through the shader.
                // CursorOption.UpdateAll sets the index for the option rows.
                Draws.Effect.Parameters["IndexCursorGUI"].SetValue(BUTTONcolorCursor);
            }

            // ScreenChoice is told about the new menu before the switch.
            ScreenChoice.OnEnabled(menuID);

            Menus.Enabled = true;
            MenusBlock.currentMenuIndex = menuID;
        }
    }
}
