/*
 * Renders each frame of the game. Until content is loaded it shows only the splash screen. After
 * that it renders the world into an offscreen target, copies it to the screen through an FXAA
 * effect, then draws the HUD, player names, GUI and optional debug counters on top. LoadContent
 * must run first, because it creates the shared block effect, the sky and FXAA effects, the HUD
 * textures and the offscreen target that Draw relies on. The world is drawn as sky, then opaque
 * chunks visited in growing shells around the camera, then the tank-shading pass over chunks
 * picked by SetTankPositionsClosestToCam, then blended objects. Shared static state links the
 * steps: the draw GameTime and a slow-frame timestamp switch off explosion lighting and multi-tank
 * shading, and a frame counter stops a chunk from being drawn twice in one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melradex;
using Melradex.DebugTools;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlockData;
using BlockShader;
using BlockType = BlockData.Block.Type;

namespace BlockBase
{
    public class Draws
    {
        /// <summary>
        /// Fixed labels for the debug counter line. Keeping them as static strings lets the overlay
        /// be rebuilt each frame without creating new label strings.
        /// </summary>
        static readonly string onScreenCount_FrameTime = "CPU TIME ";
        static readonly string onScreenCount_DirtyChunks = "\nDIRTY CHUNKS ";
        static readonly string onScreenCount_BWU = "\nBW U ";
        static readonly string onScreenCount_BWD = " / D ";
        /// <summary>
        /// Reused every frame by clearing its Length instead of allocating a new builder. The
        /// capacity of 100 is enough for the four labels and their numbers.
        /// </summary>
        static StringBuilder OnScreenCount = new StringBuilder(100);

        public static System.Diagnostics.Stopwatch chronoFrame = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// When set, enables the compass and the vertical gun-angle gauge in the HUD. Draw checks
        /// only this field, yet also draws HUDoverlayVertical, so the two are expected to be set
        /// together.
        /// </summary>
        public static RenderTarget2D HUDoverlayCardinals = null;
        public static RenderTarget2D HUDoverlayVertical = null;

        /// <summary>
        /// Shared by the chunk, tank-shading, hider, special-block, particle and aiming draws, so
        /// any parameter set on it during a frame carries into every later draw that uses it.
        /// </summary>
        public static BlockShader.BlockEffect Effect; //effect on all chunks
        /// <summary>
        /// Advanced once per DrawBlocks call and compared with each chunk's last-drawn frame, so a
        /// chunk reached twice in the same frame is drawn only once.
        /// </summary>
        static int currentFrameDraw = 0;
        /// <summary>
        /// Shown as the CPU TIME value in the debug overlay.
        /// </summary>
        public static int frameTimePrevious = 0;

        const int MaxShadedTanks = 8; // must match shader value

        static Effect SkyEffect;

        public static Texture2D HUDoverlay;
        public static Texture2D HUDhitDirection;

        public static Texture2D HUDreloadBG;
        public static Texture2D HUDreloadFG;

        static RenderTarget2D renderFirstPass;

        static Effect fxaaEffect;

        static readonly string timerulerFXAA = "FXAA";
        static readonly string timerulerGUI = "GUI";
        static readonly string timerulerDRAWBLOCKS = "DRAWBLOCKS";

        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        static readonly float[] PreComputedColorRandomization = new float[16];

        /// <summary>
        /// Equals 7 × 1,048,576. When the running on-screen vertex count passes this value, chunks
        /// are drawn with the overflow flag set.
        /// </summary>
        static readonly int GlobalVerticesThreshold = 7340032;

        /// <summary>
        /// Three quarters of the threshold, which is 5,505,024 vertices.
        /// </summary>
        public static readonly int VertexLimitSoonReached = GlobalVerticesThreshold * 3 / 4;

        /// <summary>
        /// Starts at -5 so that early in a session the "recently slow" test fails unless a slow
        /// frame has actually been recorded. With recent = 3 at time 2 s, 2 - (-5) = 7, which is
        /// not below 3, so the result is false.
        /// </summary>
        static double LastTimeWasRunningSlowly = -5;
        /// <summary>
        /// Reports whether a running-slowly frame was seen within the last `recent` seconds. It
        /// returns true before Draw has stored any GameTime, which keeps costly effects off until
        /// then.
        /// </summary>
        static bool WasRunningSlowlyRecently(double recent)
        {
            if (GameTimeDraw != null)
            {
                return (GameTimeDraw.TotalGameTime.TotalSeconds - LastTimeWasRunningSlowly < recent);
            }
            return true;
        }
        static GameTime GameTimeDraw;

        static System.Diagnostics.Stopwatch chronoDraw = new System.Diagnostics.Stopwatch();


        /// <summary>
        /// Water colour from 0–255 RGB components, normalised to the 0–1 range.
        /// </summary>
        public static readonly Vector3 WaterCol = new Vector3(0, 95, 180) / 255;

        static int WorldVerticesThreshold
        {
            get
            {
                return GlobalVerticesThreshold;
            }
        }

        static Vector3[] blockColors = null;
        /// <summary>
        /// Built lazily on first access and then cached. Each colour is multiplied by
        /// VoxelTextureFactors, and those factors are zero until LoadContent fills them, so reading
        /// this property before LoadContent caches black colours for good. Entries for types that
        /// are not assigned stay as zero vectors.
        /// </summary>
        public static Vector3[] BlockColors
        {
            get
            {
                if (blockColors == null)
                {
                    blockColors = new Vector3[16];
                    blockColors[(int)BlockType.SandStone] = new Vector3(255, 185, 58) / 255 * VoxelTextureFactors[(int)BlockType.SandStone];
                    blockColors[(int)BlockType.Grass] = new Vector3(0, 140, 0) / 255 * VoxelTextureFactors[(int)BlockType.Grass];
                    blockColors[(int)BlockType.Maximinium] = new Vector3(0, 140, 0) / 255 * VoxelTextureFactors[(int)BlockType.Maximinium];
                    blockColors[(int)BlockType.Metal1] = new Vector3(255, 255, 255) / 255 * VoxelTextureFactors[(int)BlockType.Metal1];
                    blockColors[(int)BlockType.Metal2] = new Vector3(115, 69, 18) / 255 * VoxelTextureFactors[(int)BlockType.Metal2];
                    blockColors[(int)BlockType.Metal3] = new Vector3(0, 119, 0) / 255 * VoxelTextureFactors[(int)BlockType.Metal3];
                    blockColors[(int)BlockType.Metal4] = new Vector3(128, 82, 20) / 255 * VoxelTextureFactors[(int)BlockType.Metal4];
                    blockColors[(int)BlockType.OreInPaint] = new Vector3(0, 0, 0) / 255 * VoxelTextureFactors[(int)BlockType.OreInPaint];
                    blockColors[(int)BlockType.Paint1] = new Vector3(255, 22, 0) / 255 * VoxelTextureFactors[(int)BlockType.Paint1];
                    // Paint2 uses only half of its texture factor. With the factor 1.48 set in
                    // LoadContent, the multiplier is Lerp(1, 1.48, 0.5) = 1.24.
                    blockColors[(int)BlockType.Paint2] = new Vector3(255, 162, 0) / 255 * MathHelper.Lerp(1, VoxelTextureFactors[(int)BlockType.Paint2], 0.5f);
                    blockColors[(int)BlockType.Paint3] = new Vector3(38, 38, 38) / 255 * VoxelTextureFactors[(int)BlockType.Paint3];
                    blockColors[(int)BlockType.Paint4] = new Vector3(136, 136, 136) / 255 * VoxelTextureFactors[(int)BlockType.Paint4];
                    blockColors[(int)BlockType.Lava] = new Vector3(255, 136, 0) / 255 * VoxelTextureFactors[(int)BlockType.Lava];
                    blockColors[(int)BlockType.Wood] = new Vector3(0, 93, 255) / 255 * VoxelTextureFactors[(int)BlockType.Wood];
                    blockColors[(int)BlockType.MaximiniumDecoration] = new Vector3(173, 6, 0) / 255 * VoxelTextureFactors[(int)BlockType.MaximiniumDecoration];
                }
                return blockColors;
            }
        }
        /// <summary>
        /// One brightness multiplier per block type index. It is uploaded to the shader and also
        /// scales BlockColors.
        /// </summary>
        static float[] VoxelTextureFactors = new float[15];

        /// <summary>
        /// Must run before Draw, because Draw uses Effect, renderFirstPass, fxaaEffect, SkyEffect
        /// and the HUD textures without null checks. The offscreen target and the screen-size
        /// parameters are sized from the viewport at this moment only.
        /// </summary>
        public static void LoadContent()
        {
            HUDoverlay = MelradexGame.ContentManager.Load<Texture2D>("UI/HUD");
            HUDhitDirection = MelradexGame.ContentManager.Load<Texture2D>("UI/HUDhitDirection");
            HUDreloadBG = MelradexGame.ContentManager.Load<Texture2D>("UI/HUDreloadBG");
            HUDreloadFG = MelradexGame.ContentManager.Load<Texture2D>("UI/HUDreloadFG");

            // Specular light is removed and ambient light set to zero, so chunk brightness comes
            // from the diffuse lights, the 0.66 emissive term and the shader's own shading tables.
            Effect = new BlockEffect(MelradexGame.Draw2D.Device);
            Effect.EnableDefaultLighting();
            Effect.VertexColorEnabled = true;
            Effect.EmissiveColor = Vector3.One * 0.66f;
            Effect.DirectionalLight0.SpecularColor = Vector3.Zero;
            Effect.DirectionalLight1.SpecularColor = Vector3.Zero;
            Effect.DirectionalLight2.SpecularColor = Vector3.Zero;
            Effect.AmbientLightColor = Vector3.Zero;

            Effect.Parameters["TankShadingRadius"].SetValue(3);
            // Builds a 16-step curve from 0.2 to 1 with an exponent of 1.5, so the low steps stay
            // dark longer. For example, i = 5 gives (5/15)^1.5 ≈ 0.192, and 0.2 + 0.8 × 0.192 ≈
            // 0.354. The ends are i = 0 → 0.2 and i = 15 → 1.
            float[] shadingRatios = new float[16];
            for (int i = 0; i < shadingRatios.Length; i++)
            {
                float ratio = (float)i / (shadingRatios.Length - 1);
                ratio = (float)Math.Pow(ratio, 1.5);
                shadingRatios[i] = MathHelper.Lerp(0.2f, 1f, ratio);
            }
            Effect.Parameters["ShadingRatios"].SetValue(shadingRatios);

            Effect.Parameters["VoxelAtlas"].SetValue(MelradexGame.ContentManager.Load<Texture2D>("UI/voxelAtlas"));
            // The four corners of one atlas cell, one third of the atlas wide and one sixteenth
            // tall.
            Effect.Parameters["VoxelUV"].SetValue(new Vector2[] {
                new Vector2(1f/3, 0f),
                new Vector2(0f, 0f),
                new Vector2(0f, 1f/16),
                new Vector2(1f/3, 1f/16),
            });
            // Horizontal atlas offset for each of the six normals. The first two normals move to
            // the second and third atlas columns, and the other four stay in the first column.
            Effect.Parameters["VoxelUVoffsetXindexedOnNormal"].SetValue(new float[] { 
                 1f / 3, 2f / 3, 
                                0, 
                                0, 
                                0,
                                0
            });

            // Fixed brightness for each of the six face normals: two faces at 1.00, two at 0.92,
            // one at 0.84 and one at 1.00.
            Effect.Parameters["VoxelShadingOfNormals"].SetValue(new float[] {
                1.00f, 1.00f, 
                0.92f, 0.92f,
                0.84f, 
                1.00f, 
            });

            // Every block type starts at a factor of 1. Only Paint2 and SandStone are overridden,
            // and these values must be set before the array is uploaded on the next lines and
            // before BlockColors is first read.
            for (int i = 0; i < VoxelTextureFactors.Length; i++)
            {
                VoxelTextureFactors[i] = 1f;
            }
            VoxelTextureFactors[(int)BlockType.Paint2] = 1.48f;
            VoxelTextureFactors[(int)BlockType.SandStone] = 1.08f;
            Effect.Parameters["VoxelTextureFactors"].SetValue(VoxelTextureFactors);

            fxaaEffect = MelradexGame.ContentManager.Load<Effect>("Effects/NVIDIA/FXAA");

            SkyEffect = MelradexGame.ContentManager.Load<Effect>("Effects/Sky");
            SkyEffect.Parameters["SCREEN_WIDTH"].SetValue(MelradexGame.ViewportSizePoint.X);
            SkyEffect.Parameters["SCREEN_HEIGHT"].SetValue(MelradexGame.ViewportSizePoint.Y);

            // The whole 3D scene is rendered into this target. The FXAA effect samples it as
            // gScreenTexture when Draw copies it to the back buffer, so both must match in size.
            renderFirstPass = Drawing3D_V2.NewRenderTarget(MelradexGame.ViewportSizePoint.X, MelradexGame.ViewportSizePoint.Y);
            fxaaEffect.Parameters["SCREEN_WIDTH"].SetValue(renderFirstPass.Width);
            fxaaEffect.Parameters["SCREEN_HEIGHT"].SetValue(renderFirstPass.Height);
            fxaaEffect.Parameters["FXAA_SCREEN_WIDTH"].SetValue(renderFirstPass.Width);
            fxaaEffect.Parameters["FXAA_SCREEN_HEIGHT"].SetValue(renderFirstPass.Height);
            fxaaEffect.Parameters["gScreenTexture"].SetValue(renderFirstPass);
        }

        /// <summary>
        /// Draws a horizontally wrapping strip: the texture is cut at a column and its two halves
        /// are swapped, so it scrolls with heading. For an input of 0.25, wrapRatio becomes 1 -
        /// 0.25 + 0.0625 = 0.8125, the first 81.25% of the texture goes to the right end of the
        /// destination, and the rest fills the left.
        /// </summary>
        private static void DrawCardinalCompass(Texture2D tex, Vector2 centerPos, Color color, float wrapRatio)
        {
            wrapRatio = 1 - wrapRatio + 0.0625f; //offset 112.5 angles degrees
            // C# % keeps the sign of the dividend, so a negative result is moved back into [0, 1).
            // This case happens when the input is above 1.0625.
            wrapRatio = wrapRatio % 1f;
            if (wrapRatio < 0)
            {
                wrapRatio += 1;
            }
            var destRect = new Rectangle((int)centerPos.X - tex.Width / 2, (int)centerPos.Y - tex.Height / 2, tex.Width, tex.Height);
            int split = (int)(destRect.Width * wrapRatio);
            //left part
            MelradexGame.Draw2D.SpriteBatch.Draw(tex, new Rectangle(destRect.X + destRect.Width - split, destRect.Y, split, destRect.Height), new Rectangle(0, 0, split, tex.Height), color);
            //right part
            destRect.Width = destRect.Width - split;
            MelradexGame.Draw2D.SpriteBatch.Draw(tex, destRect, new Rectangle(split, 0, tex.Width - split, tex.Height), color);
        }

        /// <summary>
        /// Slides the gauge texture vertically with the gun angle and shows only a window of
        /// ±height/4 around the screen's vertical centre. The range is made symmetric using the
        /// larger of |rotMin| and |rotMax|, then compressed into [0.25, 0.75]. With the values
        /// passed from Draw, absMajor = 0.4π ≈ 1.257. An angle of 0 maps to 0.5, which centres the
        /// texture on centerPos.
        /// </summary>
        private static void DrawAngleUpDown(Texture2D tex, Vector2 centerPos, Color color, float rotCurrent, float rotMin, float rotMax)
        {
            float absMajor = Math.Max(Math.Abs(rotMin), Math.Abs(rotMax));
            float ratio = (rotCurrent + absMajor) / (2 * absMajor);
            ratio = (ratio + 0.5f) / 2;
            centerPos = centerPos - new Vector2(tex.Width / 2, tex.Height) + Vector2.UnitY * ratio * tex.Height;
            var destRect = new Rectangle((int)centerPos.X, (int)centerPos.Y, tex.Width, tex.Height);
            var drawClampRect = new Rectangle(0, 0, tex.Width, tex.Height);
            //draw only on clamp screen
            int overflowUp = MelradexGame.ViewportSizePoint.Y / 2 - tex.Height / 4 - destRect.Y;
            int overflowDown = (destRect.Y + destRect.Height) - (MelradexGame.ViewportSizePoint.Y / 2 + tex.Height / 4);
            if (overflowUp > 0)
            {
                destRect.Y += overflowUp;
                destRect.Height -= overflowUp;
                drawClampRect.Y += overflowUp;
                drawClampRect.Height -= overflowUp;
            }
            if (overflowDown > 0)
            {
                destRect.Height -= overflowDown;
                drawClampRect.Height -= overflowDown;
            }
            MelradexGame.Draw2D.SpriteBatch.Draw(tex, destRect, drawClampRect, color);
        }

        /// <summary>
        /// Runs every frame. The menu and GUI pre-renders happen first, even on the splash path, so
        /// their render targets are ready before anything is drawn to the screen.
        /// </summary>
        public static void Draw(GameTime gameTime)
        {
            bool dataLoaded = MelradexGame.ContentLoadFinished && !LevelData.Loading;
            MenusBlock.PreRender(); //once every frame to let it draw at 3D res and at ~1k res
            if (MelradexGame.ContentLoadFinished)
                MenusBlock.LatePreRender();
            if (GUI.GameplayItems != null) GUI.GameplayItems.PreRender();
            if (GUI.Names != null) GUI.Names.PreRender();

            // Before content or menus exist, only the splash screen is drawn. Any exception it
            // throws goes to debug output and the debugger instead of ending the frame loop.
            if (!MelradexGame.ContentLoadFinished || GUI.Menus == null)
            {
                MelradexGame.Draw2D.Device.Clear(Color.Black);
                try
                {
                    MelradexGame.DrawSplashScreenV2(dataLoaded, 0, gameTime);
                }
                catch (Exception e)
                {
                    Utils.DebugOut(e);
                    Utils.BreakDebugger();
                }
                return;
            }

            // Stored for SetExplosionEffectParameter and WasRunningSlowlyRecently. The slow-frame
            // timestamp recorded just below is what disables the costly shader features for a
            // while after a slow frame.
            Draws.GameTimeDraw = gameTime;
            if (gameTime.IsRunningSlowly)
            {
                LastTimeWasRunningSlowly = gameTime.TotalGameTime.TotalSeconds;
            }

            if (!LevelData.Loading)
            {
                // The scene goes into the offscreen target so it can be anti-aliased in a single
                // full-screen pass later.
                MelradexGame.Draw2D.Device.SetRenderTarget(renderFirstPass);

                // The sky is drawn first with depth testing off, so it covers the whole target as
                // background. Depth testing is switched back on next, before any geometry is
                // drawn.
                DrawSkyEffect();

                MelradexGame.Draw2D.Device.DepthStencilState = DepthStencilState.Default;

                Effect.View = MelradexGame.Instance.Camera.View;
                Effect.Projection = MelradexGame.Instance.Camera.Proj;
                Effect.DiffuseColor = Vector3.One;
                Effect.Parameters["CameraPosition"].SetValue(MelradexGame.Instance.Camera.Pos);

                // Must come after the camera values are set and before DrawBlocks, because the
                // chunk shader reads the explosion parameters while drawing.
                SetExplosionEffectParameter();

                HiderBlocks.StartFrame();

                // Chunks are drawn opaque. The blend state then switches to non-premultiplied
                // alpha for the shading overlay, hidden blocks, tanks, particles and other
                // transparent passes, which all draw over the finished world depth.
                MelradexGame.Instance.GraphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.Opaque;
                MelradexGame.Draw2D.Device.RasterizerState = RasterizerState.CullClockwise;
                DrawBlocks();

                MelradexGame.Instance.GraphicsDevice.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied;
                DrawTankShadingOfWorld();
                HiderBlocks.Draw(Effect);
                SpecialBlocks.Draw(Effect);
                AvatarTank.Draw(TankPositionsClosestToCam_AsList);

                Tank.DrawAll();

                LevelData.Device.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied;
                ParticleBlocks.Draw(Effect);
                DrawAiming.Draw(Effect);

                LevelEnvironment.DrawEnvironment();

                Tank.DrawRotors();

                GUI.DrawAllInstances();

                MelradexGame.Debug_TimeRuler_BeginMark(timerulerFXAA, Color.Gold);

                // Unbinds the offscreen target so that the FXAA copy goes to the back buffer. The
                // target cannot be sampled while it is still bound.
                MelradexGame.Draw2D.Device.SetRenderTarget(null);

                MelradexGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullCounterClockwise, fxaaEffect);
                MelradexGame.Draw2D.SpriteBatch.Draw(renderFirstPass, MelradexGame.Viewport, Color.White);
                MelradexGame.Draw2D.SpriteBatch.End();

                //from now on, no fxaa, draw UI here
                MelradexGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

                //draw the hud effects before anything else ofc
                float fpsRatio = Tank.UsingFirstPersonCamRatio * (1 - GUI.Menus.TransitionGlobal) * (1 - MenusBlock.ShowingScoresRatio);
                // fpsRatio combines first-person camera use with how far the menu transition and
                // score screen are hidden. If any of these is fully active, the HUD is invisible.
                MelradexGame.Draw2D.SpriteBatch.Draw(HUDoverlay, MelradexGame.ViewportSize / 2 - new Vector2(HUDoverlay.Width, HUDoverlay.Height) / 2, Color.White * fpsRatio);

                if (HUDoverlayCardinals != null)
                {
                    // The heading is taken from the gun orientation's forward vector projected
                    // onto the XZ plane. Its angle as a fraction of a full turn drives the compass
                    // scroll.
                    Vector2 lookDir = Vector2.Normalize(new Vector2(Player.LocalPlayer.Movement.StateDisplay.orientationGuns.Forward.X, Player.LocalPlayer.Movement.StateDisplay.orientationGuns.Forward.Z));
                    float rotCurrent = Player.LocalPlayer.Movement.StateDisplay.rotationCannon;
                    const float rotMin = -MathHelper.Pi * 0.4f;
                    const float rotMax = 0.86483246f;
                    DrawCardinalCompass(HUDoverlayCardinals, MelradexGame.ViewportSize / 2 - Vector2.UnitY * 275f, Color.White * fpsRatio, (float)Melradex.MyMath.AngleRadFromVectorNorm(lookDir) / MathHelper.TwoPi);
                    DrawAngleUpDown(HUDoverlayVertical, MelradexGame.ViewportSize / 2 + Vector2.UnitX * 310f, Color.White * fpsRatio, rotCurrent, rotMin, rotMax);
                }

                // The integer part of LastLocalPlayerHitInfo is used as the frame of the hit, and
                // the fractional part as the rotation in turns. The indicator fades over 30 frames
                // as 1 - t². Fifteen frames after a hit, t = 0.5 and the alpha is 0.75.
                if (Movement.LastLocalPlayerHitInfo > 0)
                {
                    float ratio = (MelradexGame.CurrentFrame - (int)Movement.LastLocalPlayerHitInfo) / 30f;
                    if (ratio < 1)
                    {
                        ratio = 1 - (float)Math.Pow(ratio, 2);
                        MelradexGame.Draw2D.SpriteBatch.Draw(HUDhitDirection, MelradexGame.ViewportSize / 2, null, Color.White * fpsRatio * ratio,
                            (Movement.LastLocalPlayerHitInfo % 1f) * MathHelper.TwoPi,
                            new Vector2(HUDhitDirection.Width, HUDhitDirection.Height) / 2,
                            1f, SpriteEffects.None, 0
                            );
                    }
                }

                // The reload ring is drawn in three layers: a red foreground, the background, and
                // then the foreground cropped from the top. Only the part matching ReloadRatio
                // shows, filling upward. With a height of 100 and ReloadRatio 0.3, offsetY is 70
                // and only the bottom 30 pixels are redrawn in white.
                float reloadalpha = Math.Min(fpsRatio, Gun.ReloadIndicatorEnabledRatio);
                if (reloadalpha > 0)
                {
                    var drawRectReload = new Rectangle(MelradexGame.ViewportSizePoint.X / 2 - HUDreloadBG.Width / 2, MelradexGame.ViewportSizePoint.Y / 2 - HUDreloadBG.Height / 2,
                        HUDreloadBG.Width, HUDreloadBG.Height);
                    MelradexGame.Draw2D.SpriteBatch.Draw(HUDreloadFG, drawRectReload, Color.Red * reloadalpha);
                    MelradexGame.Draw2D.SpriteBatch.Draw(HUDreloadBG, drawRectReload, Color.White * reloadalpha);
                    int offsetY = drawRectReload.Height - (int)(drawRectReload.Height * Player.LocalPlayer.gun.ReloadRatio);
                    drawRectReload.Y += offsetY;
                    drawRectReload.Height -= offsetY;
                    MelradexGame.Draw2D.SpriteBatch.Draw(HUDreloadFG, drawRectReload, new Rectangle(0, offsetY, drawRectReload.Width, drawRectReload.Height), Color.White * reloadalpha);
                }

                AutoLock.Instance.Draw2D();

                DrawChopperNames2D();

                MelradexGame.Draw2D.SpriteBatch.End();
                MelradexGame.Debug_TimeRuler_EndMark(timerulerFXAA);
            }

            // This batch runs in both the loading and the playing case, so the GUI and debug text
            // are drawn even while a level loads.
            MelradexGame.Draw2D.SpriteBatch.Begin();

            MelradexGame.Debug_TimeRuler_BeginMark(timerulerGUI, Color.Red);

            GUI.Draw2D();

            MelradexGame.Debug_TimeRuler_EndMark(timerulerGUI);

            if (ScreenChoice.ChooseDebug.ShowTimeCpu)
            {
                // Setting Length to 0 empties the builder but keeps its buffer, so the counter
                // line builds without new allocations each frame. Bandwidth is divided by 1000, so
                // it shows in thousands of bytes per second.
                OnScreenCount.Length = 0;
                OnScreenCount.Append(onScreenCount_FrameTime);
                OnScreenCount.AppendNumber(frameTimePrevious);
                OnScreenCount.Append(onScreenCount_DirtyChunks);
                OnScreenCount.AppendNumber(ChunkRebuild.DirtyChunksCount);
                OnScreenCount.Append(onScreenCount_BWU);
                OnScreenCount.AppendNumber(Melradex.Networking.Utils.BytesPerSecondSent / 1000f);
                OnScreenCount.Append(onScreenCount_BWD);
                OnScreenCount.AppendNumber(Melradex.Networking.Utils.BytesPerSecondReceived / 1000f);
                MelradexGame.Draw2D.DrawStringOutlined(OnScreenCount, MelradexGame.Draw2D.FontTitle, MelradexGame.ViewportSize * new Vector2(0.35f, 0.1f), Color.Gold, 1f, 1);
            }

            MelradexGame.Draw2D.SpriteBatch.End();

            // Also drawn after loading, as the last layer, so it appears above the scene and the
            // GUI.
            MelradexGame.DrawSplashScreenV2(dataLoaded, 0, gameTime);
        }

        /// <summary>
        /// Tests a screen point against normalised regions covered by the interface. The top-left
        /// area is x &lt; 0.3125 and y &lt; 44/72 ≈ 0.611. The right 58% of the screen counts when
        /// scores are shown. The whole screen counts during a network game that is not in the
        /// Playing state.
        /// </summary>
        public static bool ObscuredByGUI(Vector2 screenPos)
        {
            float normX = screenPos.X / MelradexGame.ViewportSize.X;
            float normY = screenPos.Y / MelradexGame.ViewportSize.Y;
            if (normX < 0.3125f && normY < 44f / 72f)
                return true;
            if (NetScores.Enabled && normX > 1 - 0.58f)
                return true;
            if (NetGame.IsNetworkGame && NetGame.State != NetGame.StateT.Playing)
                return true;
            return false;
        }

        /// <summary>
        /// Reused each frame. It holds the other players' name entries sorted from farthest to
        /// nearest.
        /// </summary>
        static List<PlayerIndexAndDistance> NamesToDraw = new List<PlayerIndexAndDistance>();

        /// <summary>
        /// Distance is the player's camera distance truncated to whole units, shown as the "BLK"
        /// label. The screen positions keep the depth in Z, and Z is used to reject points behind
        /// the camera.
        /// </summary>
        private struct PlayerIndexAndDistance
        {
            public readonly int Index;
            public readonly int Distance;
            public Vector3 ScreenPosAbove;
            public Vector3 ScreenPosBelow;

            public PlayerIndexAndDistance(int index, int distance, Vector3 screenPosAbove, Vector3 screenPosBelow)
            {
                this.Index = index;
                this.Distance = distance;
                this.ScreenPosAbove = screenPosAbove;
                this.ScreenPosBelow = screenPosBelow;
            }
        }

        /// <summary>
        /// Collects enabled remote players whose above-tank point projects in front of the camera,
        /// and sorts them farthest first so nearer names are drawn over farther ones. Each name's
        /// visibility then fades toward 0 or 1 by 1/15 per frame, so a full fade takes 15 frames.
        /// </summary>
        private static void DrawChopperNames2D()
        {
            if (Updates.IsIntro)
                return;

            NamesToDraw.Clear();
            foreach (Player p in Player.Instances)
            {
                if (p.IsTheLocalPlayer)
                    continue;
                if (p.NetPlayer.Enabled)
                {
                    Vector3 posScreenAbove = Drawing3D_V2.WorldToScreenPos3D(Tank.CenterPosOf(p) + p.Movement.StateDisplay.orientationBase.Up * Tank.BoundUp / 2f);
                    if (posScreenAbove.Z < 0)
                        continue;
                    int distance = (int)Vector3.Distance(p.Movement.StateDisplay.position, MelradexGame.Instance.Camera.Pos);
                    //insertion sort of the distances
                    int indexInsert = 0;
                    // Stops at the first entry that is not farther away, so equal distances go in
                    // front of existing entries and the list stays in descending order.
                    for (; indexInsert < NamesToDraw.Count; indexInsert++)
                    {
                        if (NamesToDraw[indexInsert].Distance <= distance)
                            break;
                    }
                    NamesToDraw.Insert(Math.Min(NamesToDraw.Count, indexInsert),
                        new PlayerIndexAndDistance(p.Index, distance, posScreenAbove,
                            Drawing3D_V2.WorldToScreenPos3D(Tank.CenterPosOf(p) - p.Movement.StateDisplay.orientationBase.Up * Tank.BoundUp / 2f)));
                }
            }

            int namesDrawn = 0;
            for (int i = 0; i < NamesToDraw.Count; i++)
            {
                var n = NamesToDraw[i];
                bool isTooCloseToNameDrawn = false;
                // namesDrawn equals i here, so this loop compares the current entry only with
                // nearer entries later in the list. A farther name fades out if a nearer one sits
                // within one twentieth of the viewport width, which is 96 pixels at a width of
                // 1920.
                for (int j = NamesToDraw.Count - 1; j > namesDrawn; j--)
                {
                    if (Vector2.Distance(new Vector2(n.ScreenPosAbove.X, n.ScreenPosAbove.Y), new Vector2(NamesToDraw[j].ScreenPosAbove.X, NamesToDraw[j].ScreenPosAbove.Y)) < MelradexGame.ViewportSize.X / 20)
                    {
                        isTooCloseToNameDrawn = true;
                        break;
                    }
                }
                Player p = Player.Instances[n.Index];
                bool obscureName = AnyBlockObstructingViewToPlayer(p);
                // Dead, blocked, crowded or GUI-covered names move toward 0. All others move
                // toward 1, and clampRatio keeps the result in range.
                p.ObscuredRatio = Utils.clampRatio(p.ObscuredRatio + (1f / 15f) * (p.Movement.Dead || obscureName || isTooCloseToNameDrawn || ObscuredByGUI(new Vector2(n.ScreenPosAbove.X, n.ScreenPosAbove.Y)) ? -1 : 1));
                namesDrawn++;
                // The names texture and the flag render are both read as eight equal rows, one row
                // per player index. The flag sits 90 pixels left of the name at half scale.
                MelradexGame.Draw2D.SpriteBatch.Draw(GUI.Names.TextureForOutsideUse, new Vector2(n.ScreenPosAbove.X, n.ScreenPosAbove.Y) - Vector2.UnitY * 20, new Rectangle(0, n.Index * GUI.Names.TextureForOutsideUse.Height / 8, GUI.Names.TextureForOutsideUse.Width, GUI.Names.TextureForOutsideUse.Height / 8),
                    Color.White * p.ObscuredRatio, 0f, new Vector2(GUI.Names.TextureForOutsideUse.Width / 2, GUI.Names.TextureForOutsideUse.Height / 8 / 2), 1f, SpriteEffects.None, 0);
                MelradexGame.Draw2D.SpriteBatch.Draw(Flag.Render, new Vector2(n.ScreenPosAbove.X, n.ScreenPosAbove.Y) - Vector2.UnitX * 90 - Vector2.UnitY * 20, new Rectangle(0, n.Index * Flag.Render.Height / 8, Flag.Render.Width, Flag.Render.Height / 8),
                    Color.White * p.ObscuredRatio, 0f, new Vector2(Flag.Render.Width / 2, Flag.Render.Height / 8 / 2), 0.5f, SpriteEffects.None, 0);
                // The distance label is placed below the tank. Its numeric argument falls with the
                // cube of ObscuredRatio, so at a ratio of 0.5 it gets 0.75 × 0.125 ≈ 0.094.
                MelradexGame.Draw2D.DrawStringOutlined(n.Distance.ToString() + " BLK", MelradexGame.Draw2D.Font,
                    new Vector2(n.ScreenPosBelow.X, n.ScreenPosBelow.Y + 20), Color.White, 0.75f * (float)Math.Pow(p.ObscuredRatio, 3), 1);
            }
        }

        /// <summary>
        /// Samples points evenly along the line from the tank centre to the camera and stops at the
        /// first solid block. It skips both endpoints and uses at most 200 steps. At 50 units that
        /// is 49 samples about 1 unit apart. At 400 units they are 2 units apart. Under 2 units
        /// apart from the camera there are no samples, so the result is false.
        /// </summary>
        private static bool AnyBlockObstructingViewToPlayer(Player p)
        {
            Vector3 a = Tank.CenterPosOf(p);
            Vector3 b = MelradexGame.Instance.Camera.Pos;
            float distance = Vector3.Distance(a, b);
            int stateCount = Math.Min(200, (int)distance);
            for (int i = 1; i < stateCount; i++)
            {
                Vector3 interpos = Vector3.Lerp(a, b, (float)i / stateCount);
                if (LevelData.Current.IsSolid(new Point3D((int)interpos.X, (int)interpos.Y, (int)interpos.Z)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the bound target with one full-viewport quad and lets SkyEffect colour every
        /// pixel.
        /// </summary>
        private static void DrawSkyEffect()
        {
            MelradexGame.Draw2D.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, SkyEffect);
            MelradexGame.Draw2D.SpriteBatch.Draw(MelradexGame.Draw2D.BlankTex, MelradexGame.Draw2D.Device.Viewport.Bounds, Color.White);
            MelradexGame.Draw2D.SpriteBatch.End();
        }

        /// <summary>
        /// Sends the explosion nearest the camera to the block shader, or sets ExplosionEnabled to
        /// -1 when there is none or a slow frame was seen within the list's MaxTime. Update_Serial
        /// runs first in every case, so the list keeps ageing even while the effect is off.
        /// </summary>
        private static void SetExplosionEffectParameter()
        {
            LevelData.RecentExplosions.Update_Serial(GameTimeDraw, 1f);
            if (WasRunningSlowlyRecently(LevelData.RecentExplosions.MaxTime)) //speed optimization
            {
                Effect.Parameters["ExplosionEnabled"].SetValue(-1);
                return;
            }

            if (LevelData.RecentExplosions.Count == 0)
            {
                Effect.Parameters["ExplosionEnabled"].SetValue(-1);
                return;
            }

            int selectedIndex = -1;
            float minDist = -1;
            for (int i = 0; i < LevelData.RecentExplosions.Count; i++)
            {
                // The first entry only sets the starting minimum. Later entries replace it when
                // they are strictly closer, so on a tie the earlier index wins.
                if (selectedIndex < 0)
                {
                    selectedIndex = i;
                    Vector4 e = LevelData.RecentExplosions.Data[i];
                    minDist = Vector3.Distance(MelradexGame.Instance.Camera.Pos, new Vector3(e.X, e.Y, e.Z));
                }
                else
                {
                    Vector4 e = LevelData.RecentExplosions.Data[i];
                    float distI = Vector3.Distance(MelradexGame.Instance.Camera.Pos, new Vector3(e.X, e.Y, e.Z));
                    if (distI < minDist)
                    {
                        selectedIndex = i;
                        minDist = distI;
                    }
                }
            }
            Vector4 expl = LevelData.RecentExplosions.Data[selectedIndex];
            // The W component is scaled by 1/15 and negative values are clamped to 0. For W = 7.5:
            // linear 0.5, quadratic 1 - 0.25 = 0.75, square root ≈ 0.707, and temperature (1 -
            // 0.707) / 0.3 ≈ 0.976. Temperature stays at 1 until the square-root ratio reaches
            // 0.7.
            float linearRatio = Math.Max(0, expl.W) / 15f;
            float quadraticRatio = 1 - (float)Math.Pow(linearRatio, 2);
            linearRatio = (float)Math.Sqrt(linearRatio);
            float temperature = (linearRatio < 0.7f ? 1 : ((1 - linearRatio) / 0.3f));

            Effect.Parameters["ExplosionData"].SetValue(expl);
            Effect.Parameters["ExplosionData2"].SetValue(new Vector3(linearRatio, temperature, quadraticRatio));
            Effect.Parameters["ExplosionEnabled"].SetValue(1);
        }

        /// <summary>
        /// Each shaded tank adds up to eight chunk indices from its sampled corner points, so the
        /// list can hold at most 8 × 8 = 64 chunks.
        /// </summary>
        const int ShadedChunkPerVehicle = 8;
        static Point3D[] ChunksWithShading = new Point3D[MaxShadedTanks * ShadedChunkPerVehicle];
        /// <summary>
        /// Uploaded to the shader as TankPositions. XYZ is the position, and W is overwritten with
        /// the shadow transition value from UpdateShadowTransition.
        /// </summary>
        static Vector4[] TankPositionsClosestToCam = new Vector4[MaxShadedTanks];
        public struct TankPositionIdDistanceToCam
        {
            public Vector4 PositionAndDistanceToCam;
            public int ID;
            public bool IsNotOnScreen;

            public TankPositionIdDistanceToCam(Vector3 pos, bool isNotOnScreen, float distance, int id)
            {
                this.PositionAndDistanceToCam = new Vector4(pos, distance);
                this.ID = id;
                this.IsNotOnScreen = isNotOnScreen;
            }
        };
        /// <summary>
        /// Holds one entry per player after SetTankPositionsClosestToCam runs, and AvatarTank.Draw
        /// reads it during the frame.
        /// </summary>
        public static List<TankPositionIdDistanceToCam> TankPositionsClosestToCam_AsList = new List<TankPositionIdDistanceToCam>(Draws.MaxShadedTanks + 1);
        /// <summary>
        /// Sorts all players by camera distance, fills the shader's tank array from the first
        /// MaxShadedTanks entries, and records the chunks near those tanks for
        /// DrawTankShadingOfWorld. It reads eight list entries, so it relies on Player.MaxPlayers
        /// being at least MaxShadedTanks. It also stores each player's DistanceToCam as a side
        /// effect.
        /// </summary>
        public static void SetTankPositionsClosestToCam()
        {
            TankPositionsClosestToCam_AsList.Clear();

            // Set to 1 while loading or soon after a slow frame, otherwise to the smaller of eight
            // and the player count. Only list positions below this value get an active shadow
            // transition.
            int countOfPlayersWitShadow
                = (LevelData.Loading || WasRunningSlowlyRecently(LevelData.RecentExplosions.MaxTime)) ? //speed optimizations show no shadowing only 1 player
                1 : Math.Min(MaxShadedTanks, Player.MaxPlayers);

            for (int i = 0; i < Player.MaxPlayers; i++)
            {
                Vector3 p = Movement.AllPositions[i];
                float distance = Vector3.Distance(p, MelradexGame.Instance.Camera.Pos);
                Player.Instances[i].Movement.DistanceToCam = distance;

                TankPositionIdDistanceToCam e = new TankPositionIdDistanceToCam(p, TestTankPosIsNotOnScreen(p), distance, i);
                //insertion sort + only if not off screen and player enabled for which tanks to show shadow
                int indexInsert = 0;
                for (; indexInsert < TankPositionsClosestToCam_AsList.Count; indexInsert++)
                {
                    // An off-screen or disabled player never hits the break, so it is added at the
                    // end. On-screen enabled players go before the first entry that is not closer,
                    // which keeps them sorted nearest first at the front.
                    if (e.IsNotOnScreen || !Player.Instances[i].NetPlayer.Enabled)
                        continue;
                    if (distance <= TankPositionsClosestToCam_AsList[indexInsert].PositionAndDistanceToCam.W)
                        break;
                }
                //those who can't fit will be culled by the call to remove
                TankPositionsClosestToCam_AsList.Insert(indexInsert, e);
            }

            ChunksWithShadingCount = 0;
            for (int i = 0; i < TankPositionsClosestToCam.Length; i++)
            {
                TankPositionsClosestToCam[i] = TankPositionsClosestToCam_AsList[i].PositionAndDistanceToCam;
                Player p = Player.Instances[TankPositionsClosestToCam_AsList[i].ID];
                p.UpdateShadowTransition(i < countOfPlayersWitShadow, out TankPositionsClosestToCam[i].W); //has alpha means shading tank is enabled

                if (i < MaxShadedTanks && p.NetPlayer.Enabled)
                {
                    Matrix rot = p.Movement.StateDisplay.Orientation(Tank.IndexBase); //not the rotor orientationo
                    // Eight sample points per tank: left, right, forward and back from the base
                    // orientation, at tank height and shifted down, with the whole offset scaled
                    // by 3. Each point is turned into a chunk index, bounds-checked, and added if
                    // new until the array is full.
                    for (int j = 0; j < 8; j++)
                    {
                        Vector3 beneathChopper = p.Movement.StateDisplay.position + CornerApproximatePos(ref rot, ref j) * 3;
                        Point3D chunkIndex = Point3D.ConvertFromFloat(beneathChopper) / Block.ChunkSize;
                        if (chunkIndex.X >= 0 && chunkIndex.X < LevelData.Current.SizeOfChunkArray.X &&
                            chunkIndex.Y >= 0 && chunkIndex.Y < LevelData.Current.SizeOfChunkArray.Y &&
                            chunkIndex.Z >= 0 && chunkIndex.Z < LevelData.Current.SizeOfChunkArray.Z)
                        {
                            //test if already exist; redondant chunks will be culled in the shader
                            bool alreadyExist = false;
                            for (int k = 0; !alreadyExist && k < ChunksWithShadingCount; k++)
                            {
                                alreadyExist = ChunksWithShading[k] == chunkIndex;
                            }
                            if (!alreadyExist && ChunksWithShadingCount < ChunksWithShading.Length)
                            {
                                ChunksWithShading[ChunksWithShadingCount++] = chunkIndex;
                            }
                        }
                    }
                }
            }
            Effect.Parameters["TankPositions"].SetValue(TankPositionsClosestToCam);
            Effect.Parameters["TankShadingCount"].SetValue((countOfPlayersWitShadow)); //culled to closest to cam
        }

        /// <summary>
        /// Indices 0–3 give an orientation axis, and 4–7 give the same axis plus world Down, not
        /// the tank's own down. Because C# % keeps the sign, a negative index reaches the default
        /// branch and throws.
        /// </summary>
        static Vector3 CornerApproximatePos(ref Matrix orientation, ref int cornerIndex)
        {
            Vector3 topOrBot = cornerIndex >= 4 ? Vector3.Down : Vector3.Zero;
            switch (cornerIndex % 4)
            {
                case 0:
                    return topOrBot + orientation.Left;
                case 1:
                    return topOrBot + orientation.Right;
                case 2:
                    return topOrBot + orientation.Forward;
                case 3:
                    return topOrBot + orientation.Backward;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Draws the geometry of the chunks collected near shaded tanks again, using the
        /// TankWorldShading technique, so the tank shading is blended over the world that is
        /// already drawn. The pass is applied once for all chunks. The lock on each chunk's buffer
        /// set waits for any other code holding the same lock.
        /// </summary>
        private static void DrawTankShadingOfWorld()
        {
            if (!LevelData.ReadyForDisplay)
                return;
            Effect.CurrentTechnique = Effect.Techniques["TankWorldShading"];
            Effect.CurrentTechnique.Passes[0].Apply();
            for (int c = 0; c < ChunksWithShadingCount; c++)
            {
                Point3D cc = ChunksWithShading[c];
                Chunk ch = LevelData.Current.Chunks[cc.X, cc.Y, cc.Z];
                if (ch.Ready && !ch.Empty)
                {
                    lock (ch.VBIs)
                    {
                        ch.VBIs.Draw(false);
                    }
                }
            }
        }

        static int ChunksWithShadingCount = 0;

        /// <summary>
        /// The frame counter goes up before the readiness check, so it advances even on frames
        /// where no chunks are drawn. chronoDraw measures the time spent submitting chunks.
        /// </summary>
        private static void DrawBlocks()
        {
            currentFrameDraw++;

            if (!LevelData.ReadyForDisplay || !VertexBufferIndexed.ReadyForDisplay)
                return;

            chronoDraw.Reset();
            chronoDraw.Start();

            MelradexGame.Debug_TimeRuler_BeginMark(timerulerDRAWBLOCKS, Color.Red);

            Chunk.StartDraw(Effect);

            DrawAllChunks(MelradexGame.Instance.Camera.Frustum, MelradexGame.Instance.Camera.Pos, MelradexGame.Instance.Camera.LookDirection);

            MelradexGame.Debug_TimeRuler_EndMark(timerulerDRAWBLOCKS);

            chronoDraw.Stop();
        }

        static BoundingSphere tankSphere;
        /// <summary>
        /// Uses a sphere of twice BoundFront around the tank. The tank counts as off screen only
        /// when the sphere lies fully outside the camera frustum, so tanks that are partly visible
        /// still count as on screen.
        /// </summary>
        private static bool TestTankPosIsNotOnScreen(Vector3 tankPos)
        {
            tankSphere.Center = tankPos;
            tankSphere.Radius = Tank.BoundFront * 2;
            ContainmentType containtment;
            MelradexGame.Instance.Camera.Frustum.Contains(ref tankSphere, out containtment);
            return containtment == ContainmentType.Disjoint;
        }

        /// <summary>
        /// Ignores indices outside the chunk array, chunks that are not ready or are empty, chunks
        /// outside the frustum, and chunks already drawn this frame according to either last-drawn
        /// field. Once the on-screen vertex count is over the threshold, later chunks are drawn
        /// with the overflow flag.
        /// </summary>
        private static void DrawThisChunkIfPossible(int x, int y, int z, BoundingFrustum camFrustum)
        {
            if (x < 0 || y < 0 || z < 0 || x >= LevelData.Current.SizeOfChunkArray.X || y >= LevelData.Current.SizeOfChunkArray.Y || z >= LevelData.Current.SizeOfChunkArray.Z)
                return;
            Chunk chunk = LevelData.Current.Chunks[x, y, z];
            if (LevelData.Loading && chunk == null || !(chunk.Ready && !chunk.Empty && chunk.CullingCheckIsInside(camFrustum)))
                return;
            if (currentFrameDraw == Math.Max(chunk.LastDrawnOnFrameNoOverflow, chunk.LastDrawnOnFrameOverflow))
                return;

            float maxVerticesPerBufferMethod1 = WorldVerticesThreshold;
            bool bufferOverflow = maxVerticesPerBufferMethod1 > 0 && Chunk.onScreenVertex > maxVerticesPerBufferMethod1;
            chunk.Draw(false, currentFrameDraw, bufferOverflow, -1);
        }

        /// <summary>
        /// Always true, so the shell loops in DrawAllChunks run to completion.
        /// </summary>
        static bool NotTooLateToSillDrawBlocks
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Draws the camera's chunk, then cube shells of growing radius around it, so chunks are
        /// submitted from near to far. The camera position is clamped into the level first, so a
        /// camera outside the map starts from the nearest edge chunk.
        /// </summary>
        private static void DrawAllChunks(BoundingFrustum camFrustum, Vector3 camPos, Vector3 camLookDir)
        {
            if (LevelData.Loading)
                return;

            Point3D camPosPoint3D = Point3D.FromVector3(camPos);
            camPosPoint3D = new Point3D(
                Math.Max(0, Math.Min(LevelData.Current.Size.X - 1, camPosPoint3D.X)),
                Math.Max(0, Math.Min(LevelData.Current.Size.Y - 1, camPosPoint3D.Y)),
                Math.Max(0, Math.Min(LevelData.Current.Size.Z - 1, camPosPoint3D.Z)));
            Point3D camChunk = Chunk.ChunkID(camPosPoint3D);
            DrawThisChunkIfPossible(camChunk.X, camChunk.Y, camChunk.Z, camFrustum);
            // The largest chunk-array dimension is the radius needed to reach the far corner when
            // the camera sits in a corner chunk.
            for (int dist = 1;
                NotTooLateToSillDrawBlocks
                && dist < LevelData.Current.LongestDimensionInChunkArray; /*at most, worst case, if camera is in a perfect corner*/
                dist++)
            {
                //Y ineration are full width/depth
                for (int chunkY = Math.Max(0, camChunk.Y - dist); NotTooLateToSillDrawBlocks && chunkY <= Math.Min(LevelData.Current.SizeOfChunkArray.Y - 1, camChunk.Y + dist); chunkY++)
                {
                    // The top and bottom layers of a shell are drawn whole. The middle layers draw
                    // only the ring, meaning full Z rows at the two X edges and just the two Z
                    // edges elsewhere. At radius 1 this gives 9 + 9 + 8 = 26 chunks, the 3×3×3
                    // cube minus the centre. Layers or edges clamped away at the map bounds are
                    // never visited.
                    if (chunkY == camChunk.Y - dist || chunkY == camChunk.Y + dist)
                    {
                        //full iteration width/depth
                        for (int chunkX = Math.Max(0, camChunk.X - dist); NotTooLateToSillDrawBlocks && chunkX <= Math.Min(LevelData.Current.SizeOfChunkArray.X - 1, camChunk.X + dist); chunkX++)
                            for (int chunkZ = Math.Max(0, camChunk.Z - dist); NotTooLateToSillDrawBlocks && chunkZ <= Math.Min(LevelData.Current.SizeOfChunkArray.Z - 1, camChunk.Z + dist); chunkZ++)
                                DrawThisChunkIfPossible(chunkX, chunkY, chunkZ, camFrustum);
                    }
                    else
                    {
                        //only border iteration width/depth
                        for (int chunkX = Math.Max(0, camChunk.X - dist); NotTooLateToSillDrawBlocks && chunkX <= Math.Min(LevelData.Current.SizeOfChunkArray.X - 1, camChunk.X + dist); chunkX++)
                        {
                            // The edge test uses the unclamped X, so when the camera is near the
                            // map's low edge the clamped first column is treated as a middle
                            // column.
                            if (chunkX == camChunk.X - dist || chunkX == camChunk.X + dist)
                            {
                                //full iteration depth
                                for (int chunkZ = Math.Max(0, camChunk.Z - dist); NotTooLateToSillDrawBlocks && chunkZ <= Math.Min(LevelData.Current.SizeOfChunkArray.Z - 1, camChunk.Z + dist); chunkZ++)
                                    DrawThisChunkIfPossible(chunkX, chunkY, chunkZ, camFrustum);
                            }
                            else
                            {
                                //only border depth
                                DrawThisChunkIfPossible(chunkX, chunkY, camChunk.Z - dist, camFrustum);
                                // The Z edges are not clamped, so indices outside the array are
                                // left to the bounds check in DrawThisChunkIfPossible.
                                DrawThisChunkIfPossible(chunkX, chunkY, camChunk.Z + dist, camFrustum);
                            }
                        }
                    }
                }
            }
        }
    }
}
