namespace BlockBase
{
    using System;
    using System.Collections.Generic;
    using Melradex;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Net;

    /// <summary>
    /// A column of choices drawn in the panel of one menu, with a cursor framing the chosen row.
    /// The menu itself only holds the title; the stick moves the cursor here and MenusBlock reads
    /// Selection when A is pressed.
    /// </summary>
    public class ScreenChoice
    {
        public const int LevelCount = 3;

        public static List<ScreenChoice> Instances = new List<ScreenChoice>();

        public static readonly LevelChoice ChooseLevel = new LevelChoice();
        public static readonly BotsChoice ChooseBots = new BotsChoice();
        public static readonly SessionChoice ChooseSession = new SessionChoice();
        public static readonly DebugChoice ChooseDebug = new DebugChoice();

        public MenusBlock.Cursor Cursor;
        public int Selection;
        public bool UpToDate;

        protected readonly int Rows;
        protected MenusBlock.PanelCustom Panel;

        private int menuID;

        /// <summary>
        /// The row the cursor is at, moving toward Selection.
        /// </summary>
        private float position;

        protected ScreenChoice(int rows)
        {
            this.Rows = rows;
        }

        /// <summary>
        /// How many rows can be chosen, from the first one.
        /// </summary>
        protected virtual int Count
        {
            get { return this.Rows; }
        }

        /// <summary>
        /// Loads the level thumbnails, creates the in-game GUIs, then builds every menu. Runs after
        /// Draws.LoadContent (the menus set BlockEffect parameters) and before NetCallbacks.LoadContent
        /// (the player list is sized on the menu background).
        /// </summary>
        public static void LoadContent()
        {
            ChooseLevel.Thumbs = new Texture2D[LevelCount];
            for (int i = 0; i < LevelCount; i++)
            {
                ChooseLevel.Thumbs[i] = MelradexGame.ContentManager.Load<Texture2D>("UI/LevelThumb" + i);
            }

            Texture2D cell = MelradexGame.ContentManager.Load<Texture2D>("UI/gunBG");
            GUI.CellPixels = new Vector2(cell.Width, cell.Height);

            GUI.GameplayItems = new Notification();
            GUI.Names = new NameTags();

            LoadScreen.LoadContent();
            MenusBlock.PreLoad();
        }

        /// <summary>
        /// Creates the menu's panel, sized in widths of the button background (1.3 x 1.35 gives
        /// 520 x 540 pixels with a 400 pixel wide background), and the cursor framing one row.
        /// </summary>
        public void PreLoad(int menuID, Vector2 size)
        {
            this.menuID = menuID;
            this.Panel = new MenusBlock.PanelCustom(
                menuID,
                (int)(size.X * MenusBlock.Background.Width),
                (int)(size.Y * MenusBlock.Background.Width),
                this.Render);

            int cursorID;
            this.Cursor = new MenusBlock.Cursor(
                out cursorID,
                (this.Panel.EndWorld.X - this.Panel.StartWorld.X) * 0.9f,
                (this.Panel.StartWorld.Y - this.Panel.EndWorld.Y) / this.Rows * 0.9f,
                true);

            Instances.Add(this);
        }

        public static void HandleInputAllInstances(int menuID, Vector2 dir)
        {
            foreach (ScreenChoice sc in Instances)
            {
                // One row per push: the cursor must have reached the chosen row before it moves on.
                if (sc.menuID == menuID && Math.Abs(dir.Y) > 0.75f && Math.Abs(sc.position - sc.Selection) < 0.1f)
                {
                    sc.Selection = Math.Max(0, Math.Min(sc.Count - 1, sc.Selection - Math.Sign(dir.Y)));
                }
            }
        }

        public static void BuildVertices(List<GUI.Vertex> vertices)
        {
            foreach (ScreenChoice sc in Instances)
            {
                // The cursor runs from the centre of the first row to the centre of the last one.
                Vector3 start = sc.Panel.StartWorld;
                Vector3 end = sc.Panel.EndWorld;
                new GUI.Item(
                    vertices,
                    sc.Cursor.ID,
                    sc.Cursor.uvStart,
                    sc.Cursor.uvEnd,
                    new Vector3((start.X + end.X) / 2, MathHelper.Lerp(start.Y, end.Y, 0.5f / sc.Rows), 0),
                    new Vector3((start.X + end.X) / 2, MathHelper.Lerp(start.Y, end.Y, 1 - (0.5f / sc.Rows)), 0),
                    sc.Cursor.WidthWorldSpace,
                    sc.Cursor.HeightWorldSpace);
            }
        }

        public static void Update(Vector3[] transitions, List<MenusBlock.Menu> menus)
        {
            foreach (ScreenChoice sc in Instances)
            {
                // About as fast as a menu button's highlight, so a held stick steps at the same pace.
                sc.position += MathHelper.Clamp(sc.Selection - sc.position, -0.15f, 0.15f);
                transitions[sc.Cursor.ID].X = sc.position / (sc.Rows - 1);
                transitions[sc.Cursor.ID].Y = sc.Count > 0 ? Math.Min(sc.Panel.Transitions[0].Y, menus[sc.menuID].TransitionMenu) : 0;
            }

            ChooseSession.ShowFoundSessions();
        }

        public static void OnEnabled(int menuID)
        {
            foreach (ScreenChoice sc in Instances)
            {
                if (sc.menuID == menuID)
                {
                    // Redrawn when shown: the values or the sessions may have changed.
                    sc.UpToDate = false;
                    sc.Selection = Math.Max(0, Math.Min(sc.Count - 1, sc.Selection));
                }
            }
        }

        private void Render()
        {
            int height = this.Panel.Texture.Height / this.Rows;
            for (int i = 0; i < this.Rows; i++)
            {
                this.RenderRow(i, new Rectangle(0, i * height, this.Panel.Texture.Width, height));
            }

            this.UpToDate = true;
        }

        protected virtual void RenderRow(int row, Rectangle rect)
        {
            MenusBlock.DrawStringOutlined(this.Label(row), MelradexGame.Draw2D.Font, new Vector2(rect.Center.X, rect.Center.Y), Color.White, 1f, 2);
        }

        protected virtual string Label(int row)
        {
            return "";
        }

        public class LevelChoice : ScreenChoice
        {
            /// <summary>
            /// One thumbnail per level, also shown by the load screen.
            /// </summary>
            public Texture2D[] Thumbs;

            /// <summary>
            /// Where each thumbnail is in the panel's render target (MenusBlock.LevelThumbsSource).
            /// </summary>
            public Rectangle[] ThumbSourceRects = new Rectangle[LevelCount];

            public LevelChoice()
                : base(LevelCount)
            {
            }

            protected override void RenderRow(int row, Rectangle rect)
            {
                Texture2D thumb = this.Thumbs[row];
                this.ThumbSourceRects[row] = new Rectangle(rect.Center.X - (thumb.Width / 2), rect.Center.Y - (thumb.Height / 2), thumb.Width, thumb.Height);
                MenusBlock.SB.Draw(thumb, this.ThumbSourceRects[row], Color.White);
                base.RenderRow(row, rect);
            }

            protected override string Label(int row)
            {
                return "LEVEL " + (row + 1);
            }
        }

        public class BotsChoice : ScreenChoice
        {
            public BotsChoice()
                : base(7)
            {
            }

            protected override string Label(int row)
            {
                return (row + 1) + (row == 0 ? " BOT" : " BOTS");
            }
        }

        public class SessionChoice : ScreenChoice
        {
            /// <summary>
            /// Up to date until a search starts, so a failed create never shows an empty list.
            /// </summary>
            public SessionChoice()
                : base(8)
            {
                this.UpToDate = true;
            }

            public int SessionChosenIndex
            {
                get { return this.Selection; }
            }

            protected override int Count
            {
                get { return Math.Min(this.Rows, Melradex.Networking.Utils.AvailableSessions.Count); }
            }

            public bool NotSelectable(int index)
            {
                return index >= this.Count;
            }

            protected override string Label(int row)
            {
                if (row >= this.Count)
                {
                    return row == 0 ? "NO GAME FOUND" : "";
                }

                AvailableNetworkSession session = Melradex.Networking.Utils.AvailableSessions[row];
                return Utils.SafeNetName(session.HostGamertag) + "   " + session.CurrentGamerCount + "/" + (session.CurrentGamerCount + session.OpenPublicGamerSlots);
            }

            /// <summary>
            /// A search (started from the multiplayer menu, which marks the list out of date) that
            /// ends without a session replaces LOADING with its results.
            /// </summary>
            internal void ShowFoundSessions()
            {
                if (!this.UpToDate
                    && MenusBlock.IsLoadingMultiplayer
                    && Melradex.Networking.Utils.CanCallNewRequest
                    && !Melradex.Networking.Utils.SessionOK)
                {
                    MenusBlock.ChangeMenu(MenusBlock.IDchooseSession);
                }
            }
        }

        /// <summary>
        /// The developer's switches; A flips the chosen one.
        /// </summary>
        public class DebugChoice : ScreenChoice
        {
            public bool ShowTimeCpu;
            public bool ShowClockDiff;
            public bool ShowRemoteVersion;

            public DebugChoice()
                : base(5)
            {
            }

            public void TriggerAction()
            {
                switch (this.Selection)
                {
                    case 0: this.ShowTimeCpu = !this.ShowTimeCpu; break;
                    case 1: this.ShowClockDiff = !this.ShowClockDiff; break;
                    case 2: this.ShowRemoteVersion = !this.ShowRemoteVersion; break;
                    case 3: NetGame.FrameBetweenPackets.Switch(); break;
                    default: Gun.MGdamage.Switch(); break;
                }

                this.UpToDate = false;
            }

            protected override string Label(int row)
            {
                switch (row)
                {
                    case 0: return "TIME CPU " + OnOff(this.ShowTimeCpu);
                    case 1: return "CLOCK DIFF " + OnOff(this.ShowClockDiff);
                    case 2: return "REMOTE VERSION " + OnOff(this.ShowRemoteVersion);
                    case 3: return "PACKET EVERY " + (NetGame.FrameBetweenPackets.IsAutomatic ? "AUTO" : NetGame.FrameBetweenPackets.Value + " FRAMES");
                    default: return "MG DAMAGE " + Gun.MGdamage.Value;
                }
            }

            private static string OnOff(bool value)
            {
                return value ? "ON" : "OFF";
            }
        }

        /// <summary>
        /// The join, leave or kill notice, drawn by NetNotifications into TextureForOutsideUse and
        /// shown at the top left while it fades. Its part of the 2D pass also runs the load screen,
        /// which covers everything else.
        /// </summary>
        private class Notification : GUI.GameplayGUI
        {
            private readonly Texture2D iconDeath = MelradexGame.ContentManager.Load<Texture2D>("UI/AutoLockIcon");

            public Notification()
            {
                this.TextureForOutsideUse = Melradex.Drawing3D_V2.NewRenderTarget(NotificationDestRect.Width, NotificationDestRect.Height);
            }

            public override void Update()
            {
                NetNotifications.Update();
            }

            public override void PreRender()
            {
                NetNotifications.PreRender((RenderTarget2D)this.TextureForOutsideUse, this.iconDeath);
            }

            protected override void DrawOverlay()
            {
                MelradexGame.Draw2D.SpriteBatch.Draw(this.TextureForOutsideUse, new Vector2(20, 20), Color.White * NetNotifications.Transition);
                LoadScreen.Draw2D();
            }
        }

        /// <summary>
        /// The names drawn above the other players: one row per player slot, redrawn when the level
        /// or the player list changes.
        /// </summary>
        private class NameTags : GUI.GameplayGUI
        {
            private const int RowHeight = 32;

            public NameTags()
            {
                this.TextureForOutsideUse = Melradex.Drawing3D_V2.NewRenderTarget(320, RowHeight * Player.MaxPlayers);
            }

            public override void PreRender()
            {
                if (!this.ReadyToPreRender || !MelradexGame.ContentLoadFinished)
                {
                    return;
                }

                this.ReadyToPreRender = false;
                MelradexGame.Draw2D.Device.SetRenderTarget((RenderTarget2D)this.TextureForOutsideUse);
                MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                MenusBlock.SB.Begin();

                foreach (Player p in Player.Instances)
                {
                    string name = p.NetPlayer.NetGamer != null ? Utils.SafeNetName(p.NetPlayer.NetGamer.Gamertag)
                        : p.IsTheLocalPlayer ? Player.LocalPlayerGamerTag : Bot.Name(p.Index);
                    MenusBlock.DrawStringOutlined(name, MelradexGame.Draw2D.Font, new Vector2(this.TextureForOutsideUse.Width / 2, (RowHeight * p.Index) + (RowHeight / 2)), Color.White, 1f, 2);
                }

                MenusBlock.SB.End();
                MelradexGame.Draw2D.Device.SetRenderTarget(null);
            }
        }
    }
}
