#define PC

using System;
using BlockShader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melradex;
using System.Linq;
using Microsoft.Xna.Framework.Net;
#if PC
using Microsoft.Xna.Framework.Storage;
#endif
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
#if PC
#endif
using System.Xml.Serialization;
using BlockData;
#if XBOX
#endif

namespace BlockBase
{
    public class DrawAiming
    {
        private static readonly string timerulerStr = "D AIMING";
        private static readonly Vector3 MachineGunRayPreScale = (Vector3.UnitX + Vector3.UnitY) * 1;
        private static readonly Matrix MachineGunRayPreTransform = Matrix.CreateTranslation(-Vector3.UnitZ * .5f);

        public static Projectile.VertexRay[] CannonRayLeft, CannonRayUp;
        public static Vector3? CannonEndPos;
        

        public static void Draw(Effect Effect)
        {
            if (!BlockData.LevelData.ReadyForDisplay) return;
            if (Player.LocalPlayer.Movement.Dead) return;
            if (Updates.IsIntro) return;
            if (LoadScreen.Enabled) return;
            if (NetGame.IsNetworkGame && !NetGame.IsPlaying) return;
            MelradexGame.Debug_TimeRuler_BeginMark(timerulerStr, Color.LightPink);

            BlockData.LevelData.Device.RasterizerState = RasterizerState.CullNone;
            Effect.CurrentTechnique = Effect.Techniques["AimingRay"];
            MelradexGame.Draw2D.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer);
            MelradexGame.Draw2D.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;


            float AimingRayRatio = Math.Max(   Math.Max(   Math.Max(Player.LocalPlayer.gun.Transition(Gun.Type.MG), Player.LocalPlayer.gun.Transition(Gun.Type.Mortar)), Player.LocalPlayer.gun.Transition(Gun.Type.Railgun)), Player.LocalPlayer.gun.Transition(Gun.Type.Shotgun));
            if (AimingRayRatio > 0)
            {


                Player player = Player.LocalPlayer;

                Matrix worldHandle = player.Movement.StateDisplay.Orientation(Tank.IndexCannon);
                Vector3 from = player.Movement.CannonExitPos;
                int rayLength = 1;
                for (; rayLength < 100; rayLength++)
                {
                    Point3D cursor = Point3D.FromVector3(from + worldHandle.Forward * rayLength);
                    if (BlockData.LevelData.Current.IsSolid(cursor))
                    {
                        rayLength--;
                        break;
                    }
                }

                if (rayLength > 0)
                {
                    Effect.Parameters["Alpha"].SetValue(AimingRayRatio * .8f);
                    Effect.Parameters["AimingRayColor"].SetValue(Vector3.UnitX);

                    if (rayLength >= 100) rayLength *= 2;
                    Vector3 rayCenterPos = from + worldHandle.Forward * rayLength;
                    if (rayLength < 100)
                        rayCenterPos = Point3D.FromVector3(rayCenterPos).ToVector3 + Vector3.One * .5f;// move its center so it's centered in a voxelized space

                    Matrix world = Matrix.CreateTranslation(rayCenterPos);

                    Effect.Parameters["World"].SetValue(world);
                    Effect.CurrentTechnique.Passes[0].Apply();
                    MelradexGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12);// cube
                    


                    world = MachineGunRayPreTransform * Matrix.CreateScale(MachineGunRayPreScale.X * 0.05f, MachineGunRayPreScale.Y * 0.05f, rayLength) * worldHandle * Matrix.CreateTranslation(from);
                    Effect.Parameters["World"].SetValue(world);
                    
                    Effect.CurrentTechnique.Passes[0].Apply();
                    MelradexGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12);// cube
                }
            }
            MelradexGame.Debug_TimeRuler_EndMark(timerulerStr);
        }
    }
}
