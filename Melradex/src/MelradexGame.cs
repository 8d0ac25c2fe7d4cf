using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Melradex.Audio;
using Melradex.Camera3D;
using Melradex.Threading;

namespace Melradex
{
    /// <summary>
    /// Engine base of the game: window and device, the permanent-content load on a worker thread
    /// behind the splash screen, the per-frame engine updates and the static state shared by the
    /// game's files.
    /// </summary>
    public class MelradexGame : Game
    {
        public enum ID { BlockTank }

        public static MelradexGame Instance { get; private set; }
        public static InputV3 Input { get; internal set; }
        public static Drawing2D Draw2D { get; private set; }
        public static ContentManager ContentManager { get { return Instance.Content; } }
        /// <summary>Set by the permanent-content task once it has finished.</summary>
        public static volatile bool ContentLoadFinished;
        public static bool UpdateGameplay { get; set; }
        public static GameTime gameTime { get; private set; }
        public static int CurrentFrame { get; private set; }
        public static float FrameTimeSeconds { get; private set; }
        /// <summary>
        /// The device's viewport: the back buffer, or the render target set (as in XNA); other
        /// threads than the main one get the back buffer's.
        /// </summary>
        public static Rectangle Viewport { get { return Environment.CurrentManagedThreadId == mainThreadId ? Instance.GraphicsDevice.Viewport.Bounds : backBuffer; } }
        public static Vector2 ViewportSize { get { return ViewportSizePoint.ToVector2(); } }
        public static Point ViewportSizePoint { get { return Viewport.Size; } }
        public static Texture2D splashTex, splashLoadBG, splashLoadInside;
        public static bool DebugInfoOverrideSpriteBatch { get; set; }

        public Camera Camera { get; private set; }

        readonly ThreadTaskDelegate loadPermanentThings;
        static float splashShown = 1, splashBar;
        static Rectangle backBuffer;
        static int mainThreadId;
        static readonly Stopwatch frameStart = Stopwatch.StartNew();
        static readonly Stopwatch sinceLastGpuCall = Stopwatch.StartNew();
        // MonoGame's internal queue of GPU calls made by other threads, and the method running it.
        static readonly Type threading = typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading");
        static readonly Action runQueuedGpuCalls = (Action)Delegate.CreateDelegate(typeof(Action), threading.GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic));
        static readonly ICollection queuedGpuCalls = (ICollection)threading.GetField("_queuedActions", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>
        /// The four flags after fullscreen are accepted and ignored.
        /// </summary>
        protected MelradexGame(ID id, int width, string gameName, ThreadTaskDelegate loadPermanentThings, float aspect,
            bool preferMultiSampling, bool synchronizeWithVerticalRetrace, bool fullscreen, bool flagA, bool flagB, bool flagC, bool flagD, Setup setup)
        {
            Instance = this;
            new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = width,
                PreferredBackBufferHeight = (int)Math.Round(width / aspect),
                IsFullScreen = fullscreen,
                PreferMultiSampling = preferMultiSampling,
                SynchronizeWithVerticalRetrace = synchronizeWithVerticalRetrace,
                GraphicsProfile = GraphicsProfile.HiDef,
            };
            Content.RootDirectory = "Content";
            Window.Title = gameName;
            Camera = new Camera(setup);
            this.loadPermanentThings = loadPermanentThings;
        }

        /// <summary>True when the command line holds -fullscreen, --fullscreen or /fullscreen.</summary>
        protected static bool ArgumentsHasFullscreen(string[] args)
        {
            return args.Any(a => a.TrimStart('-', '/').Equals("fullscreen", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Runs the game; a crash is printed to stderr and ends the process with code 1.</summary>
        public static void CrashCatcher(MelradexGame game)
        {
            try
            {
                using (game)
                    game.Run();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("CRASH: " + e);
                Environment.Exit(1);
            }
        }

        protected override void LoadContent()
        {
            backBuffer = GraphicsDevice.Viewport.Bounds;
            mainThreadId = Environment.CurrentManagedThreadId;
            FrameTimeSeconds = (float)TargetElapsedTime.TotalSeconds;
            Draw2D = new Drawing2D(GraphicsDevice, Content);
            splashTex = Content.Load<Texture2D>("Splash/Splash");
            splashLoadBG = Content.Load<Texture2D>("Splash/LoadBG");
            splashLoadInside = Content.Load<Texture2D>("Splash/LoadInside");
            base.LoadContent();
        }

        /// <summary>Starts the permanent-content load once Initialize has fully returned.</summary>
        protected override void BeginRun()
        {
            base.BeginRun();
            new ManagedThread(0).AddTask(new ThreadTask(loadPermanentThings));
        }

        /// <summary>
        /// Runs the GPU calls that worker threads have queued for the main thread, for a main thread
        /// that must wait for such a worker.
        /// </summary>
        public static void RunQueuedGpuCalls()
        {
            runQueuedGpuCalls();
        }

        /// <summary>
        /// DesktopGL runs the GPU calls of worker threads (loaders, chunk rebuilds) on this thread
        /// once per loop only, each worker waiting meanwhile; so the time left before the next
        /// fixed-step frame is spent running them as they come rather than sleeping. A worker
        /// that has just made one soon makes the next, so the wait is short for 2 ms after a call.
        /// </summary>
        protected override void EndDraw()
        {
            base.EndDraw();
            while (frameStart.Elapsed < TargetElapsedTime - TimeSpan.FromMilliseconds(2))
                if (queuedGpuCalls.Count > 0)
                {
                    runQueuedGpuCalls();
                    sinceLastGpuCall.Restart();
                }
                else if (sinceLastGpuCall.ElapsedMilliseconds < 2)
                    System.Threading.Thread.Yield();
                else
                    System.Threading.Thread.Sleep(1);
        }

        /// <summary>Engine part of the frame; the game calls it only once the content is loaded.</summary>
        protected override void Update(GameTime gameTime)
        {
            if (GUI.Menus != null)
                GUI.UpdateAllInstances();
            ObjDrawUpdateWithTransition.UpdateAll(gameTime);
            Networking.Utils.Update();
            GamerServicesDispatcher.Update();
            SongsXACT.Update();
            base.Update(gameTime);
        }

        public static void StartOfFrame(GameTime gameTime)
        {
            MelradexGame.gameTime = gameTime;
            frameStart.Restart();
            FrameTimeSeconds = (float)Instance.TargetElapsedTime.TotalSeconds;
            CurrentFrame++;
        }

        /// <summary>0 to 1 and back once per period, following a cosine.</summary>
        public static float PulsingRatioSmooth(GameTime gameTime, float period)
        {
            return 0.5f - 0.5f * (float)Math.Cos(gameTime.TotalGameTime.TotalSeconds / period * MathHelper.TwoPi);
        }

        /// <summary>True once the splash screen has nearly faded out.</summary>
        public static bool SplashAlmostFinished { get { return splashShown < 0.25f; } }

        /// <summary>
        /// Splash logo and load bar over black, with its own Begin/End. The bar nears 60% while the
        /// permanent content loads, 90% while the first level loads and fills once the data is
        /// loaded; the screen then fades out over half a second once the menus exist.
        /// </summary>
        public static void DrawSplashScreenV2(bool dataLoaded, int barOffsetX, GameTime gameTime)
        {
            if (splashShown <= 0)
                return;
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            float target = dataLoaded ? 1 : ContentLoadFinished ? 0.9f : 0.6f;
            splashBar += (target - splashBar) * Math.Min(1, seconds * 3);
            if (dataLoaded && GUI.Menus != null && splashBar > 0.98f)
                splashShown = Math.Max(0, splashShown - seconds * 2);

            SpriteBatch sb = Draw2D.SpriteBatch;
            Point center = Viewport.Center;
            float scale = Viewport.Width / 1920f;
            Rectangle bar = new Rectangle(center.X + barOffsetX - (int)(splashLoadBG.Width * scale / 2), center.Y + (int)(Viewport.Height * 0.3f - splashLoadBG.Height * scale / 2),
                (int)(splashLoadBG.Width * scale), (int)(splashLoadBG.Height * scale));
            sb.Begin();
            sb.Draw(Draw2D.BlankTex, Viewport, Color.Black * splashShown);
            sb.Draw(splashTex, new Vector2(center.X - splashTex.Width / 2, center.Y - splashTex.Height / 2 - Viewport.Height / 10), Color.White * splashShown);
            sb.Draw(splashLoadInside, new Rectangle(bar.X, bar.Y, (int)(bar.Width * splashBar), bar.Height),
                new Rectangle(0, 0, (int)(splashLoadInside.Width * splashBar), splashLoadInside.Height), Color.White * splashShown);
            sb.Draw(splashLoadBG, bar, Color.White * splashShown);
            sb.End();
        }

        // Profiler marks of the time ruler (bar 1 is the parallel thread, 2 + ID the rebuild
        // threads). Nothing displays a ruler here, so the marks record nothing.
        public static void Debug_TimeRuler_BeginMark(string name, Color color) { }
        public static void Debug_TimeRuler_BeginMark(int bar, string name, Color color) { }
        public static void Debug_TimeRuler_EndMark(string name) { }
        public static void Debug_TimeRuler_EndMark(int bar, string name) { }
    }

    /// <summary>The shared 2D kit: device, sprite batch, fonts and a white pixel.</summary>
    public class Drawing2D
    {
        public readonly GraphicsDevice Device;
        public readonly SpriteBatch SpriteBatch;
        public readonly SpriteFont Font, FontTitle;
        public readonly Texture2D BlankTex;

        public Drawing2D(GraphicsDevice device, ContentManager content)
        {
            Device = device;
            SpriteBatch = new SpriteBatch(device);
            Font = content.Load<SpriteFont>("Fonts/Font");
            FontTitle = content.Load<SpriteFont>("Fonts/FontTitle");
            BlankTex = new Texture2D(device, 1, 1);
            BlankTex.SetData(new[] { Color.White });
        }

        /// <summary>Text over a black outline of the given width, inside the current Begin/End.</summary>
        public void DrawStringOutlined(StringBuilder text, SpriteFont font, Vector2 position, Color color, float scale, int outline)
        {
            Color black = Color.Black * (color.A / 255f);
            for (int x = -outline; x <= outline; x++)
                for (int y = -outline; y <= outline; y++)
                    if (x != 0 || y != 0)
                        SpriteBatch.DrawString(font, text, position + new Vector2(x, y), black, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
            SpriteBatch.DrawString(font, text, position, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        public void DrawStringOutlined(string text, SpriteFont font, Vector2 position, Color color, float scale, int outline)
        {
            DrawStringOutlined(new StringBuilder(text), font, position, color, scale, outline);
        }
    }
}
