using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    /// <summary>
    /// Retained-mode GUI: a texture (atlas or panel surface) and the quads (Items) built once from
    /// it when the instance is created. Each item ID has a transition: X is the selection, or the
    /// place along a moving item's track, and Y the visibility, both 0..1. The quads are drawn in
    /// the 3D pass with BlockEffect's GUI technique, the transitions applied on the CPU each frame.
    /// GUI world space is fixed to the screen: 32 units high, 16:9, y up, origin bottom left.
    /// </summary>
    public class GUI
    {
        private static readonly Vector2 screenWorld = new Vector2(32f * 16 / 9, 32);

        /// <summary>
        /// Atlas pixels per world unit, so a 400 x 39 cell is 16.7 x 1.625 units (the cursor heights
        /// MenusBlock gives), about one screen pixel per atlas pixel at 720 lines.
        /// </summary>
        private const float pixelsPerUnit = 24;

        private static readonly List<GUI> instances = new List<GUI>();
        private static Effect effect;

        /// <summary>
        /// Pixel size of one cell of the menu atlas (the button background). Menu rows are one cell
        /// and panel scales count cells; the game sets it before it builds its GUIs.
        /// </summary>
        public static Vector2 CellPixels;

        public static GUI Menus;
        public static GameplayGUI GameplayItems;
        public static GameplayGUI Names;

        public float transitionSpeedGlobal;
        public float transitionGlobal;

        private readonly string technique;
        private readonly bool transitionsFollowGlobal;
        private readonly Item[] items;
        private readonly Vertex[] builtVertices;
        private readonly Vertex[] frameVertices;

        /// <summary>
        /// Builds the quads at once (BuildVertices is called here, once per instance). With
        /// transitionsFollowGlobal, as for panels, every item's visibility follows Enabled.
        /// </summary>
        public GUI(Texture2D texture, string technique, float transitionSpeed, bool transitionsFollowGlobal)
        {
            Texture = texture;
            this.technique = technique;
            transitionSpeedGlobal = transitionSpeed;
            this.transitionsFollowGlobal = transitionsFollowGlobal;

            lock (instances)
            {
                Item.Built.Clear();
                builtVertices = BuildVertices().ToArray();
                items = Item.Built.ToArray();
                instances.Add(this);
            }

            frameVertices = new Vertex[builtVertices.Length];
            int count = 0;
            foreach (Item item in items)
            {
                count = Math.Max(count, item.ID + 1);
            }

            Transitions = new Vector3[count];
        }

        public bool Enabled { get; set; }

        public Texture2D Texture { get; private set; }

        public Vector3[] Transitions { get; private set; }

        public float TransitionGlobal
        {
            get { return transitionGlobal; }
        }

        public virtual void Update()
        {
            bool enabled = Enabled;
            UpdateTransition(ref enabled, ref transitionGlobal, ref transitionSpeedGlobal);

            if (transitionsFollowGlobal)
            {
                for (int i = 0; i < Transitions.Length; i++)
                {
                    Transitions[i].Y = transitionGlobal;
                }
            }
        }

        public virtual List<Vertex> BuildVertices()
        {
            return new List<Vertex>();
        }

        /// <summary>Redraws cached textures, outside any SpriteBatch.Begin.</summary>
        public virtual void PreRender()
        {
        }

        /// <summary>The instance's part of the 2D pass, inside the shared SpriteBatch's Begin/End.</summary>
        protected virtual void DrawOverlay()
        {
        }

        /// <summary>Moves value by speed toward 1 if target, else toward 0, within 0..1.</summary>
        public static void UpdateTransition(ref bool target, ref float value, ref float speed)
        {
            value = MathHelper.Clamp(value + (target ? speed : -speed), 0, 1);
        }

        public static void LoadContent()
        {
            effect = BlockShader.BlockEffect.Instance;
        }

        public static void UpdateAllInstances()
        {
            for (int i = 0; i < instances.Count; i++)
            {
                instances[i].Update();
            }
        }

        public static void Draw2D()
        {
            for (int i = 0; i < instances.Count; i++)
            {
                instances[i].DrawOverlay();
            }
        }

        public static void DrawAllInstances()
        {
            GraphicsDevice device = MelradexGame.Draw2D.Device;
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullNone;
            effect.Parameters["GUITransform"].SetValue(Matrix.CreateOrthographicOffCenter(0, screenWorld.X, 0, screenWorld.Y, -1, 1));

            foreach (GUI gui in instances)
            {
                gui.Draw(device);
            }
        }

        private void Draw(GraphicsDevice device)
        {
            if (Texture == null || items.Length == 0 || transitionGlobal <= 0)
            {
                return;
            }

            foreach (Item item in items)
            {
                item.Place(builtVertices, frameVertices, Transitions[item.ID], transitionGlobal);
            }

            effect.CurrentTechnique = effect.Techniques[technique];
            effect.Parameters["GUITexture"].SetValue(Texture);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.SamplerStates[0] = SamplerState.LinearClamp;
                device.DrawUserPrimitives(PrimitiveType.TriangleList, frameVertices, 0, frameVertices.Length / 3);
            }
        }

        /// <summary>Same layout as VertexPositionColorTexture.</summary>
        public struct Vertex : IVertexType
        {
            public Vector3 Position;
            public Color Color;
            public Vector2 TextureCoordinate;

            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

            public Vertex(Vector3 position, Vector2 textureCoordinate)
            {
                Position = position;
                Color = Color.White;
                TextureCoordinate = textureCoordinate;
            }

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }
        }

        /// <summary>
        /// One quad (two triangles) of the atlas region uvStart..uvEnd, appended to the list. Its
        /// corners are kept in LastCreatedItemStart (top left) and LastCreatedItemEnd (bottom right).
        /// </summary>
        public class Item
        {
            public static Vector3 LastCreatedItemStart;
            public static Vector3 LastCreatedItemEnd;

            internal static readonly List<Item> Built = new List<Item>();

            internal readonly int ID;
            private readonly bool isRow;
            private readonly bool moves;
            private readonly Vector3 start;
            private readonly Vector3 end;
            private readonly float halfWidth;
            private readonly float maxX;
            private int first;

            /// <summary>A menu row: one cell, its top left corner at (x, y) in ratios of the screen.</summary>
            public Item(List<Vertex> vertices, int id, Vector2 uvStart, Vector2 uvEnd, float x, float y)
            {
                ID = id;
                isRow = true;
                Add(vertices, uvStart, uvEnd, new Vector3(x * screenWorld.X, y * screenWorld.Y, 0), CellPixels / pixelsPerUnit);
            }

            /// <summary>
            /// A panel of scale cells, placed at ratioX, ratioY of the room the screen leaves around it
            /// (0 against the left or bottom edge, 1 against the right or top edge), moved by offset.
            /// </summary>
            public Item(List<Vertex> vertices, int id, Vector2 uvStart, Vector2 uvEnd, float ratioX, float ratioY, Vector3 offset, Vector3 scale)
            {
                ID = id;
                Vector2 size = new Vector2(scale.X, scale.Y) * CellPixels / pixelsPerUnit;
                Add(vertices, uvStart, uvEnd, offset + new Vector3(ratioX * (screenWorld.X - size.X), ratioY * (screenWorld.Y - size.Y) + size.Y, 0), size);
            }

            /// <summary>
            /// A cursor of width x height world units centred at the point between start (X = 0) and
            /// end (X = 1); its right edge stays at or left of maxX.
            /// </summary>
            public Item(List<Vertex> vertices, int id, Vector2 uvStart, Vector2 uvEnd, Vector3 start, Vector3 end, float width, float height, float maxX)
            {
                ID = id;
                moves = true;
                this.start = start;
                this.end = end;
                halfWidth = width / 2;
                this.maxX = maxX;
                Add(vertices, uvStart, uvEnd, start + new Vector3(-halfWidth, height / 2, 0), new Vector2(width, height));
            }

            public Item(List<Vertex> vertices, int id, Vector2 uvStart, Vector2 uvEnd, Vector3 start, Vector3 end, float width, float height)
                : this(vertices, id, uvStart, uvEnd, start, end, width, height, float.MaxValue)
            {
            }

            private void Add(List<Vertex> vertices, Vector2 uvStart, Vector2 uvEnd, Vector3 topLeft, Vector2 size)
            {
                LastCreatedItemStart = topLeft;
                LastCreatedItemEnd = topLeft + new Vector3(size.X, -size.Y, 0);
                first = vertices.Count;

                Vertex a = new Vertex(topLeft, uvStart);
                Vertex b = new Vertex(new Vector3(LastCreatedItemEnd.X, topLeft.Y, 0), new Vector2(uvEnd.X, uvStart.Y));
                Vertex c = new Vertex(LastCreatedItemEnd, uvEnd);
                Vertex d = new Vertex(new Vector3(topLeft.X, LastCreatedItemEnd.Y, 0), new Vector2(uvStart.X, uvEnd.Y));
                vertices.AddRange(new Vertex[] { a, b, c, c, d, a });
                Built.Add(this);
            }

            /// <summary>
            /// Copies the quad into this frame's vertices: faded by visibility and the global
            /// transition; a menu row slides in from the left, is dimmed unless selected and moves
            /// right when selected; a moving item goes along its track.
            /// </summary>
            internal void Place(Vertex[] built, Vertex[] frame, Vector3 transition, float global)
            {
                float alpha = transition.Y * global;
                float light = 1;
                Vector3 move = Vector3.Zero;

                if (isRow)
                {
                    light = 0.7f + 0.3f * transition.X;
                    move.X = transition.X * 0.5f - (1 - transition.Y) * 2;
                }
                else if (moves)
                {
                    move = Vector3.Lerp(start, end, transition.X) - start;
                    move.X = Math.Min(move.X, maxX - halfWidth - start.X);
                }

                Color color = new Color(new Vector4(light * alpha, light * alpha, light * alpha, alpha));
                for (int i = first; i < first + 6; i++)
                {
                    frame[i] = built[i];
                    frame[i].Position += move;
                    frame[i].Color = color;
                }
            }
        }

        /// <summary>
        /// Base of the game's in-game GUIs, drawn outside the 3D pass: the player names
        /// (TextureForOutsideUse holds one row per player, redrawn in PreRender once
        /// ReadyToPreRender is set) and the gameplay items such as the notification.
        /// </summary>
        public class GameplayGUI : GUI
        {
            /// <summary>Where a notification is drawn in its render target.</summary>
            public static Rectangle NotificationDestRect = new Rectangle(0, 0, 400, 80);

            public Texture2D TextureForOutsideUse;
            public bool ReadyToPreRender = true;

            public GameplayGUI()
                : base(null, null, 0, false)
            {
            }
        }
    }
}
