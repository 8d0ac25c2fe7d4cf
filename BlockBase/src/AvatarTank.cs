/*
 * Gives each player an avatar model posed from two shared precomputed animations and draws the
 * avatars each frame. The constructor fills 71 identity bone transforms and builds a random avatar
 * at once for any non-local player. BuildAvatarCB stores a height-adjusted base transform and
 * creates the renderer. When its argument is not null, it reads the gamer's avatar from
 * BuildAvatarAsyncObject, which must hold the pending request. The static Draw walks the given
 * tank list and skips disabled players and renderers that aren't ready. It poses arm bones from
 * the hands animation and all other bones from the body animation.
 */
using System.Collections.Generic;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace BlockBase
{
    public class AvatarTank
    {
        readonly Player player;
        AvatarRenderer render;
        float height;
        Matrix TransformForSimilarHeight;
        List<Matrix> finalBoneTransforms;
        private static AvatarAnimationPrecomputed animPrecomputedBody;
        private static AvatarAnimationPrecomputed animPrecomputedHands;
        public System.IAsyncResult BuildAvatarAsyncObject;

        

        public AvatarTank(Player player)
        {
            this.player = player;
            // Only the hands field is tested, but both statics are assigned together, so both
            // exist after the first construction.
            if (animPrecomputedHands == null)
            {
                animPrecomputedBody = new AvatarAnimationPrecomputed(AvatarAnimationPreset.FemaleLaugh, true, AvatarAnimationPrecomputed.SpacialRange.AllButArms);
                animPrecomputedHands = AvatarAnimationPrecomputed.ArmsBentDoingThingsWithHands;
            }
            // The list is pre-filled so that Draw can assign each of the 71 bones by index.
            finalBoneTransforms = new List<Matrix>(71);
            for (int i = 0; i < 71; i++) finalBoneTransforms.Add(Matrix.Identity);
            if (!player.IsTheLocalPlayer)
                BuildAvatarCB(null);
        }

        public void BuildAvatarCB(IAsyncResult asyncResult)
        {
            try
            {
                AvatarDescription avatarDesc;
                if (asyncResult == null)
                    avatarDesc = AvatarDescription.CreateRandom();
                else
                    avatarDesc = AvatarDescription.EndGetFromGamer(BuildAvatarAsyncObject);
                // An invalid description leaves render null, and Draw then skips this avatar.
                if (!avatarDesc.IsValid) return;
                height = avatarDesc.Height;
                // Moves the model down by its height times the length of the initial transform's
                // forward vector; for example, height 1.5 and length 2 give 3 units.
                TransformForSimilarHeight = Tank.AvatarInitialTransform * Matrix.CreateTranslation(Vector3.Down * height * Tank.AvatarInitialTransform.Forward.Length());
                render = new AvatarRenderer(avatarDesc, false);
            }
            catch (Exception e)
            {
                // A failure is logged and breaks into the debugger, and render keeps its previous
                // value.
                Utils.DebugOut(e);
                Utils.BreakDebugger();
            }
            
        }


        public static void Draw(List<Draws.TankPositionIdDistanceToCam> tankPositionsClosestToCam)
        {
            if (!BlockData.LevelData.ReadyForDisplay) return;

            MelradexGame.Debug_TimeRuler_BeginMark("D AVATARS", Color.DeepPink);
            // Frame count derived from game time; for example, 10 seconds at 1/60 second per frame
            // gives 600.
            int commonAnim = (int)(Updates.Time.CurrentTime / MelradexGame.Instance.TargetElapsedTime.TotalSeconds);
            foreach (Draws.TankPositionIdDistanceToCam t in tankPositionsClosestToCam)
                try
                {
                    Player player = Player.Instances[t.ID];
                    if (!player.NetPlayer.Enabled) continue;
                    AvatarTank avatar = player.Avatar;
                    if (avatar.render != null && avatar.render.State == AvatarRendererState.Ready)
                    {
                        Matrix orientationBase = avatar.player.Movement.StateDisplay.orientationBase;
                        Matrix futurePose = avatar.TransformForSimilarHeight * orientationBase * Matrix.CreateTranslation(avatar.player.Movement.StateDisplay.position);
                        avatar.render.View = MelradexGame.Instance.Camera.View;
                        avatar.render.Projection = MelradexGame.Instance.Camera.Proj;
                        avatar.render.LightColor = Vector3.One * .7f;
                        avatar.render.LightDirection = Vector3.Normalize(orientationBase.Down * .5f + orientationBase.Backward);
                        avatar.render.World = futurePose;
                        // Staggers each player's animation phase by Index/MaxPlayers of the body
                        // clip, multiplying before dividing; for example, 240 frames, index 3 and
                        // 8 players give 90.
                        int elapsedFrames = commonAnim + animPrecomputedBody.NbFrames * avatar.player.Index / Player.MaxPlayers;
                        for (int i = 0; i < 71; i++)
                            if (AvatarAnimationPrecomputed.BoneInRange(i, AvatarAnimationPrecomputed.SpacialRange.OnlyArms))
                                avatar.finalBoneTransforms[i] = animPrecomputedHands.BoneTransform(elapsedFrames, i);
                            else
                                avatar.finalBoneTransforms[i] = animPrecomputedBody.BoneTransform(elapsedFrames, i);

                        avatar.render.Draw(avatar.finalBoneTransforms, animPrecomputedBody.Expression(elapsedFrames));
                    }
                }
                catch (Exception e)
                {
                    Utils.DebugOut(e);
                    Utils.BreakDebugger();
                }
            MelradexGame.Debug_TimeRuler_EndMark("D AVATARS");

        }
    }
}
