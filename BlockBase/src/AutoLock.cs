/*
 * Picks and holds a lock-on target among the other players while the left shoulder button is held,
 * and draws a spinning red icon over that player. Each frame, Update builds the gun's orientation
 * frame from the local player's cannon. It drops the current lock if the target has become invalid
 * or the button is released. It then scans every player for the valid one closest to the aim line
 * and locks onto it only when no lock is shown and the button is held. SkipThisEnemy holds the
 * validity rules both checks share, and Draw2D reads the Shown and LockedOnPlayer state that
 * Update sets.
 */
using System;
using System.Linq;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melradex.DebugTools;

namespace BlockBase
{
    public class AutoLock : ObjDrawUpdateWithTransition
    {
        public static AutoLock Instance;
        
        readonly Texture2D Icon;
        /// <summary>
        /// Frame when a lock was dropped because its target became invalid; it starts far negative
        /// so the 20-frame wait in Update can't block the first lock.
        /// </summary>
        private int LastFrameWasLockedOnADeadPlayer = -1000;
        public int FirstFrameForThisLock = -1000;
        public Player LockedOnPlayer;

        public AutoLock() : base(0.2f, false, true, false)
        {
            // Each construction overwrites the static Instance, so the last AutoLock built is the
            // one reachable from it.
            Instance = this;
            Icon = MelradexGame.ContentManager.Load<Texture2D>("UI/AutoLockIcon");
        }
        public override void Update(GameTime gameTime)
        {
            // While input is disabled the icon is hidden, but LockedOnPlayer is left as it is.
            if (Input.GameplayInputDisabled)
            {
                Shown = false;
                return;
            }
            Vector3 posTopOfCanonWhenUp = Player.LocalPlayer.Movement.CannonExitPos, 
                forwardVector = Player.LocalPlayer.Movement.StateDisplay.orientationGuns.Forward,
                upVector = Player.LocalPlayer.Movement.StateDisplay.orientationGuns.Up,
                leftVector = Player.LocalPlayer.Movement.StateDisplay.orientationGuns.Left,
                posAhead = posTopOfCanonWhenUp + forwardVector;
            // Plane through the cannon exit spanned by the left and up vectors, so its normal lies
            // along the gun's forward axis; SkipThisEnemy rejects players on its negative side.
            Plane cutOffPlane = new Plane(posTopOfCanonWhenUp, posTopOfCanonWhenUp + leftVector, posTopOfCanonWhenUp + upVector);

            // Losing a valid target records the frame, which blocks a new lock for 20 frames.
            if (Shown && LockedOnPlayer != null && SkipThisEnemy(LockedOnPlayer, Tank.CenterPosOf(LockedOnPlayer), cutOffPlane))
            {
                LastFrameWasLockedOnADeadPlayer = MelradexGame.CurrentFrame;
                LockedOnPlayer = null;
                Shown = false;
            }

            // locking on a target is indicated by the pressing of a button
            bool buttonPressed = MelradexGame.Input.isPressedV3(Buttons.LeftShoulder);
            // Releasing the button drops the lock with no waiting period.
            if (Shown && !buttonPressed)
            {
                LockedOnPlayer = null;
                Shown = false;
            }

            // A value of -1 means no candidate has been found yet.
            float mindistance = -1;
            Player whosClosestToTheMiddle = null;
            foreach (Player enemy in Player.Instances)
            {
                Vector3 enemyPos = Tank.CenterPosOf(enemy);
                if (SkipThisEnemy(enemy, enemyPos, cutOffPlane)) continue;

                float distanceFromTheMiddleV = MyMath.DistanceVertexPlane_MyEquation(enemyPos, new Plane(posTopOfCanonWhenUp, posAhead, posTopOfCanonWhenUp + upVector));
                float distanceFromTheMiddleH = MyMath.DistanceVertexPlane_MyEquation(enemyPos, new Plane(posTopOfCanonWhenUp, posAhead, posTopOfCanonWhenUp + leftVector));
                // The distances to two planes through the aim line combine like the sides of a
                // right triangle, so 3 and 4 give 5.
                float distanceFromTheMiddle = (float)Math.Sqrt(distanceFromTheMiddleV * distanceFromTheMiddleV + distanceFromTheMiddleH * distanceFromTheMiddleH);
                if (mindistance < 0 || distanceFromTheMiddle < mindistance)
                {
                    mindistance = distanceFromTheMiddle;
                    whosClosestToTheMiddle = enemy;
                }
            }
            // A new lock starts only when none is shown, so the lock stays on one player while the
            // button is held even if someone else gets nearer the middle.
            if (!Shown)
                if (buttonPressed)
                {
                    // For example, if the target was lost at frame 500, frames up to 520 can't
                    // lock and frame 521 can.
                    if (whosClosestToTheMiddle != null && MelradexGame.CurrentFrame - LastFrameWasLockedOnADeadPlayer > 20)
                    {
                        LockedOnPlayer = whosClosestToTheMiddle;
                        FirstFrameForThisLock = MelradexGame.CurrentFrame;
                        Shown = true;
                    }
                }
        }

        private bool SkipThisEnemy(Player enemy, Vector3 enemyPos, Plane cutOffPlane)
        {
            if (enemy.IsTheLocalPlayer) return true;// ignore self
            if (!enemy.NetPlayer.Enabled) return true;// ignore someone who's not playing
            if (enemy.Movement.Dead) return true;// ignore the dead
            if (enemy.ObscuredRatio < .3f) return true;// can't aim at whatIf ur invisible
            if (MyMath.DistanceVertexPlane_MyEquation_Signed_NotNormalized(enemyPos, cutOffPlane) < 0) return true;// ignore behind us
            if (MelradexGame.Instance.Camera.Frustum.Contains(enemyPos) == ContainmentType.Disjoint) return true;// ignore not visible

            return false;
        }

        public void Draw2D()
        {
            if (!Shown) return;
            Vector2 pos = Drawing3D_V2.WorldToScreenPos(Tank.CenterPosOf(LockedOnPlayer));
            // The icon is centred on the target, and its rotation in radians equals the total game
            // seconds, so it turns one radian per second.
            MelradexGame.Draw2D.SpriteBatch.Draw(Icon, pos, null, Color.Red, (float)MelradexGame.gameTime.TotalGameTime.TotalSeconds, new Vector2(Icon.Width / 2, Icon.Height / 2), 1, SpriteEffects.None, 0);
        }
    }
}
