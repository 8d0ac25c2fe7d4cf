using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melradex;
using BlockData;

namespace BlockBase
{
    /// <summary>
    /// Draws the water around and under the level: a plane just below the height where vehicles
    /// drown, reaching far past the level's edges.
    /// </summary>
    public class LevelEnvironment
    {
        const float Margin = 4096f;
        const float WaterHeight = Movement.WaterDeathThreshold - 0.05f;

        static BasicEffect Effect;
        static readonly VertexPositionColor[] Water = new VertexPositionColor[4];

        /// <summary>
        /// False from the start of a world change until the new level's water is built.
        /// </summary>
        public static bool WaterDitheredReady;

        public static void LoadContent()
        {
            Effect = new BasicEffect(LevelData.Device) { VertexColorEnabled = true };
        }

        /// <summary>
        /// Called once the new level is loaded: sizes the water to it.
        /// </summary>
        public static void Reset_Serial()
        {
            Point3D size = LevelData.Current.Size;
            Color color = new Color(Draws.WaterCol);
            Water[0] = new VertexPositionColor(new Vector3(-Margin, WaterHeight, -Margin), color);
            Water[1] = new VertexPositionColor(new Vector3(size.X + Margin, WaterHeight, -Margin), color);
            Water[2] = new VertexPositionColor(new Vector3(-Margin, WaterHeight, size.Z + Margin), color);
            Water[3] = new VertexPositionColor(new Vector3(size.X + Margin, WaterHeight, size.Z + Margin), color);
            WaterDitheredReady = true;
        }

        public static void DrawEnvironment()
        {
            if (!WaterDitheredReady)
                return;

            Effect.View = MelradexGame.Instance.Camera.View;
            Effect.Projection = MelradexGame.Instance.Camera.Proj;
            LevelData.Device.RasterizerState = RasterizerState.CullNone;
            Effect.CurrentTechnique.Passes[0].Apply();
            LevelData.Device.DrawUserPrimitives(PrimitiveType.TriangleStrip, Water, 0, 2);
        }
    }
}
