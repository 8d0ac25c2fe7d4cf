/*
 * Holds one vehicle's physical and aiming state (position, velocity, base and turret orientation,
 * turret and cannon angles) and advances it by one step per Update call. Update reads the input
 * fields of the linked Movement, turns the turret and cannon (by player input or by auto-lock
 * aiming), builds a velocity, limits and damps it in UpdateVelocityRobot, then moves the position
 * in IntegrateVelocity with voxel bounces and soft level borders. While the vehicle is dead it
 * follows a separate path that tips and spins the base and drives the local camera. Lerp blends
 * two states for display, and both Lerp and Update finish by rebuilding the turret and gun
 * matrices from the base through ComputeMatrixOtherThanBase.
 */
using System;
using Microsoft.Xna.Framework;
using Melradex;
using BlockData;
using System.Collections.Generic;
using Vertex = BlockBase.SpecialBlocks.Vertex;

namespace BlockBase
{
	public struct MovementState
	{
		/// <summary>
		/// World position, moved by IntegrateVelocity adding velocity once per Update, so velocity
		/// is in units per step.
		/// </summary>
		public Vector3 position;//Always updated
		public Vector3 velocity;//By the local player (input), not by the prediction
        /// <summary>
        /// Length of velocity saved after the velocity is limited in Update; Lerp blends it
        /// separately so an interpolated velocity keeps a plausible speed.
        /// </summary>
        public float VeloLen;

        public Vector2 TracksRatios;

		/// <summary>
		/// Turret and gun matrices are derived from this one plus rotationTurret and rotationCannon
		/// by ComputeMatrixOtherThanBase, so only the base matrix and the two angles need to be
		/// blended or reset.
		/// </summary>
		public Matrix orientationBase;//Direction and Normal(Up)
		public Matrix orientationTurret;
		public Matrix orientationGuns;

		public float rotationTurret;
		public float rotationCannon;

        /// <summary>
        /// Last velocities (up to 8) of a player that is not the local one, appended in Update;
        /// created lazily because a struct field starts out null.
        /// </summary>
        private List<Vector3> previousVelos;
        /// <summary>
        /// Sums the stored velocities to get a mean direction, then gives it the length of the
        /// newest one, e.g. stored (1,0,0) and (0,0,1) with the newest of length 1 yield about
        /// (0.707,0,0.707); returns zero if nothing is stored or the sum cancels out.
        /// </summary>
        private Vector3 BotAverageVelocity
        {
            get
            {
                if (previousVelos == null) previousVelos = new List<Vector3>();
                Vector3 averageDirection = Vector3.Zero;
                if (previousVelos.Count == 0) { return averageDirection; }
                foreach (Vector3 velo in previousVelos)
                {
                    averageDirection += velo;
                }
                float norme = averageDirection.Length();
                if (norme <= 0) { return averageDirection; }
                return averageDirection / norme * previousVelos[previousVelos.Count - 1].Length();
            }
        }

        public float RobotRecoil;

		/// <summary>
		/// Interpolates the display state; since Lerp returns a + (b - a) * amount, amount 0 gives
		/// stateSimu and 1 gives statePrevious.
		/// </summary>
		public void Lerp(ref MovementState stateSimu, ref MovementState statePrevious, float amount)
		{
			Vector3.Lerp(ref stateSimu.position, ref statePrevious.position, amount, out this.position);
			Vector3.Lerp(ref stateSimu.velocity, ref statePrevious.velocity, amount, out this.velocity);
            // Blending two velocities that point different ways shortens the result, e.g. (1,0,0)
            // and (0,0,1) at 0.5 give length 0.707; the vector is rescaled below to the blended
            // VeloLen of 1 so the speed does not dip.
            this.VeloLen = MathHelper.Lerp(stateSimu.VeloLen, statePrevious.VeloLen, amount);
            if (this.VeloLen > 0)
            {
                float velolen = this.velocity.Length();
                if (velolen > 0 && velolen != this.VeloLen)
                {
                    this.velocity = this.velocity / velolen * this.VeloLen;
                }
            }

			// The turret angle wraps at 2π and needs the angle-aware blend; the cannon angle is
			// clamped to a range, so a plain lerp is enough.
			this.rotationTurret = Utils.LerpAngle(stateSimu.rotationTurret, statePrevious.rotationTurret, amount);
			this.rotationCannon = MathHelper.Lerp(stateSimu.rotationCannon, statePrevious.rotationCannon, amount);

			// An element-wise matrix blend shrinks the axes, so each axis is renormalized
			// afterwards; the axes are not made orthogonal again.
			Matrix.Lerp(ref stateSimu.orientationBase, ref statePrevious.orientationBase, amount, out this.orientationBase);
			this.orientationBase.Forward = Vector3.Normalize(this.orientationBase.Forward);
			this.orientationBase.Up = Vector3.Normalize(this.orientationBase.Up);
			this.orientationBase.Left = Vector3.Normalize(this.orientationBase.Left);
			DebugCheckOrientationMatrix(ref this.orientationBase);

			// Turret and gun matrices are rebuilt from the blended base and angles rather than
			// blended on their own.
			ComputeMatrixOtherThanBase();
		}

        public static void DebugCheckOrientationMatrix(ref Matrix orientation)
        {
            return;
        }

        /// <summary>
        /// position is set first because DefaultOrientation reads it to face the level centre.
        /// </summary>
        public void Reset_Serial(Vector3 initPos)
        {
            position = initPos;
            velocity = Vector3.Zero;
            VeloLen = 0;
            orientationBase = DefaultOrientation;

            orientationTurret = this.orientationBase;
            orientationGuns = this.orientationBase;

            rotationTurret = 0;
            rotationCannon = 0;
            TracksRatios = Vector2.Zero;
            fuel = 1;

            LastFrameWithLittleLateralInput = 0;
        }

        /// <summary>
        /// Outside the intro, yaws the base to face the level centre on the XZ plane; if the
        /// direction is NaN (e.g. standing exactly at the centre, where a zero vector is
        /// normalized) or anything throws, falls back to a fixed quarter turn for the local player
        /// and a random yaw for others.
        /// </summary>
        private Matrix DefaultOrientation
        {
            get
            {
                try
                {
                    if (!Updates.IsIntro)
                    {
                        Matrix res = Matrix.CreateRotationY(-MathHelper.PiOver2 - (float)Melradex.MyMath.AngleRadFromVectorNorm(Vector2.Normalize(new Vector2(LevelData.Current.Size.X / 2 - position.X, LevelData.Current.Size.Z / 2 - position.Z))));
                        if (float.IsNaN(res.Forward.X) 
                            || float.IsNaN(res.Left.X) 
                            || float.IsNaN(res.Up.X)) throw new Exception();
                        return res;
                    }
                }
                catch (Exception) { }

                if (movement.player.IsTheLocalPlayer) return Matrix.CreateRotationY(MathHelper.PiOver4);
                return Matrix.CreateRotationY(MathHelper.TwoPi * Utils.RandomRatio);
            }
        }

		/// <summary>
		/// Maps a mesh part index to its matrix; any index other than the base, high turret or guns
		/// throws NotSupportedException.
		/// </summary>
		public Matrix Orientation(int partIndex)
		{
			switch (partIndex)
			{
				case Tank.IndexBase:
					return this.orientationBase;
				case (int)Updates.MeshIdentifier.TurretHigh:
					return this.orientationTurret;
				case (int)Updates.MeshIdentifier.Guns:
					return this.orientationGuns;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Post-multiplying by a Y rotation turns the base about the world vertical axis by amount
		/// radians.
		/// </summary>
		private void RotateBase(Vector3 axis, float amount)
		{
			this.orientationBase *= Matrix.CreateRotationY(amount);
			DebugCheckOrientationMatrix(ref this.orientationBase);
		}

		private void RotateTurret(float amount)
		{
			// Adding 2π before the modulo keeps the result in [0, 2π) for steps above -2π, e.g.
			// angle 0.1 with step -0.3 gives (0.1 - 0.3 + 6.283) % 6.283 = 5.983.
			this.rotationTurret = (this.rotationTurret + amount + MathHelper.TwoPi) % MathHelper.TwoPi;
		}

		private void RotateCannon(float amount)
		{
            // A NaN step (e.g. from a failed auto-lock direction) is dropped so the clamp below
            // never stores NaN.
            if (float.IsNaN(amount)) return;
			this.rotationCannon = MathHelper.Clamp(this.rotationCannon + amount, Movement.RotationCannonMin, Movement.RotationCannonMax);
		}

        /// <summary>
        /// Full step with world collisions; any exception is caught and passed to
        /// Utils.BreakDebugger instead of reaching the caller.
        /// </summary>
        public void Update(bool isStateSimu)
        {
            try
            {
                Update(isStateSimu, true);
            }
            catch (Exception ex)
            {
                Utils.BreakDebugger(ex);
            }
        }

        /// <summary>
        /// Static, so one value is shared by every MovementState; holds the last frame on which
        /// auto-lock steered the local turret.
        /// </summary>
        static int LastFrameHadAutoLock = -1;
        public void Update(bool isStateSimu, bool computeCollisionWithWorld)
        {
            // Kept so the frame's displacement (position - initPos) can be applied to the death
            // camera below.
            Vector3 initPos = this.position;

            if (movement.Dead)
            {
                // Moves the base's up axis 10% toward world up each step, then rebuilds left and
                // forward by cross products so the three axes stay orthonormal.
                orientationBase.Up = Vector3.Normalize(Vector3.Lerp(orientationBase.Up, Vector3.Up, 0.1f));
                orientationBase.Left = Vector3.Normalize(Vector3.Cross(orientationBase.Up, orientationBase.Forward));
                orientationBase.Forward = Vector3.Normalize(Vector3.Cross(orientationBase.Left, orientationBase.Up));

                if (isStateSimu)
                {
                    //we can't use Time.TimeSince(movement.DeathTime) > 0.5f , because it changes a part of the time we are in the past and it shv up the result
                    bool isRotatingToGround = !movement.hasDeadTouchedGround;
                    // Only the simulation state changes the spin speed: it grows by 0.04 per step
                    // until the wreck touches ground, then shrinks, bounded by Utils.clampRatio.
                    movement.deathRotateSpeed = Utils.clampRatio(movement.deathRotateSpeed + 0.04f * (isRotatingToGround ? 1 : -1));
                }

                // The yaw per step is 0.45 times the spin speed, e.g. speed 1 turns the base 0.45
                // rad per step.
                RotateBase(Vector3.Up, movement.deathRotateSpeed * 0.45f);

                // Ground contact is also set by a bounce on an upward-facing normal in
                // IntegrateVelocity; once true it stays true here because of the |=.
                movement.hasDeadTouchedGround |= position.Y < 1;

                UpdateVelocityRobot(false, isStateSimu);
                IntegrateVelocity(isStateSimu, true);

                // Floor for the wreck's height, applied after integration so it cannot sink below
                // 0.9.
                position.Y = Math.Max(position.Y, 0.9f);


                if (movement.player.IsTheLocalPlayer)
                {
                    if (isStateSimu)
                    {

                    float t;
                    bool killedByAPlayer;
                    Vector3 cameraPos;
                    Vector3 cameraLook;

                        killedByAPlayer = false;
                        cameraPos = MelradexGame.Instance.Camera.Pos;
                        cameraLook = MelradexGame.Instance.Camera.LookDirection;
                        // If the killer is known and its network player is enabled, the camera
                        // turns toward the killer; otherwise it turns toward the wreck.
                        if (movement.DeathKillerLocalIndex != null)
                        {
                            Player killer = Player.Instances[movement.DeathKillerLocalIndex.Value];
                            if (killer.NetPlayer.Enabled)
                            {
                                cameraLook = Vector3.Normalize(killer.Movement.StateDisplay.position - MelradexGame.Instance.Camera.Pos);
                                killedByAPlayer = true;
                            }
                        }
                        if (!killedByAPlayer)
                        {
                            cameraLook = Vector3.Normalize(position - cameraPos);
                        }

                        // Carries the camera along with this step's movement of the wreck.
                        cameraPos += position - initPos;


                        // For the first 0.5 s after death the camera is pulled behind and above
                        // the turret with an ease curve, e.g. 0.25 s gives t = 0.5, which
                        // SmoothStep leaves at 0.5.
                        t = Updates.Time.TimeSince(movement.DeathTime) / 0.5f;
                        if (t < 1)
                        {

                            t = MathHelper.SmoothStep(0, 1, t);
                            cameraPos += (movement.StateDisplay.orientationTurret.Backward + Vector3.Up * .5f) * Tank.BoundUp * 0.12f * t;
                        }

                        //limit effect when near obstacle
                        Point3D proposedCameraPoint = Point3D.ConvertFromFloat(position - initPos);
                        // The camera moves only if its voxel is empty, it is above height 10, and
                        // the neighbouring voxels in the direction of this step's movement are
                        // empty too; the look direction then eases 10% toward the target.
                        Point3D camPoint = Point3D.ConvertFromFloat(cameraPos);
                        if (!LevelData.Current.IsSolid(camPoint) && camPoint.Y > 10
                            && !LevelData.Current.IsSolid(camPoint + Point3D.UnitX * Math.Sign(proposedCameraPoint.X))
                            && !LevelData.Current.IsSolid(camPoint + Point3D.UnitY * Math.Sign(proposedCameraPoint.Y))
                            && !LevelData.Current.IsSolid(camPoint + Point3D.UnitZ * Math.Sign(proposedCameraPoint.Z)))
                        {
                            MelradexGame.Instance.Camera.Change(cameraPos, Vector3.Lerp(MelradexGame.Instance.Camera.LookDirection, cameraLook, 0.1f));
                        }
                    }
                }
                return;
            }

            // Network prediction states skip the water kill so only a real state triggers it.
            if (position.Y < Movement.WaterDeathThreshold && movement.IsNotNetworkPrediction) { movement.KilledByWater(); return; }

            float speedFactor = Movement.LookSpeedDefault;
            // Records the last frame with small sideways look input, so holding a strong turn
            // makes alphaSharpTurnByAdding reach 1 after 30 frames.
            if (System.Math.Abs(movement.inputLook.X) < 0.7f) LastFrameWithLittleLateralInput = MelradexGame.CurrentFrame;
            float alphaSharpTurnByAdding = Utils.clampRatio((MelradexGame.CurrentFrame - LastFrameWithLittleLateralInput) / 30f);
            Vector2 lateralMove = movement.inputLook;
            // Squaring while keeping the sign gives finer control near the centre, e.g. input -0.5
            // becomes -0.25.
            lateralMove.X = (float)Math.Pow(lateralMove.X, 2) * Math.Sign(lateralMove.X);
            lateralMove.Y = (float)Math.Pow(lateralMove.Y, 2) * Math.Sign(lateralMove.Y);
            // A held sharp turn raises the gain to at most 2.5x, e.g. 15 frames of strong input
            // give 1 + 0.5 * 1.5 = 1.75.
            lateralMove *= (1 + alphaSharpTurnByAdding * 1.5f);
            float maxForLateralMove = 1.5f;
            float lenLateralMove = lateralMove.Length();
            // Limits the look vector to length 1.5, e.g. length 2 is scaled by 0.75.
            if (lenLateralMove > maxForLateralMove) lateralMove *= maxForLateralMove / lenLateralMove;


            if (!movement.player.IsTheLocalPlayer)
            {
                // History for BotAverageVelocity, which auto-lock reads to lead a target.
                if (previousVelos == null) previousVelos = new List<Vector3>();
                previousVelos.Add(velocity);
                while (previousVelos.Count > 8) previousVelos.RemoveAt(0);
            }

            //use autolock if activated
            if (movement.player.IsTheLocalPlayer && AutoLock.Instance.Shown)
            {
                // Auto-lock steers the local turret on top of normal look input, which is still
                // applied below.
                LastFrameHadAutoLock = MelradexGame.CurrentFrame;
                Vector3 lockedPos = Tank.CenterPosOf(AutoLock.Instance.LockedOnPlayer);
                Vector3 cannonExitPos = movement.CannonExitPos;
                if (movement.player.gun.type != Gun.Type.Railgun)
                {                
                    float dist = Vector3.Distance(lockedPos, cannonExitPos);

                    if (movement.player.gun.type == Gun.Type.Shotgun)
                    {
                        //limit shotgun anticipation to visible distance
                        dist = Math.Min(dist, Vertex.Speeds[(int)Updates.MeshIdentifier.GunShotgunBullet] * Vertex.LifeTimes[(int)Updates.MeshIdentifier.GunShotgunBullet]);
                    }

                    // Leads the target: its average per-step velocity divided by the frame time
                    // gives a per-second rate, scaled by distance over projectile speed; the
                    // railgun skips this lead and the shotgun distance is first capped at bullet
                    // speed times lifetime.
                    lockedPos += AutoLock.Instance.LockedOnPlayer.Movement.StateSimulation.BotAverageVelocity / MelradexGame.FrameTimeSeconds * dist / Bot.ProjectileSpeed(Player.LocalPlayer.gun.type);
                }
                // Direction to the target in the guns' local frame; a NaN result (target at the
                // cannon exit) becomes zero so no turn is made.
                Vector3 target = Vector3.Normalize(Vector3.Transform(lockedPos - cannonExitPos, Matrix.Invert(orientationGuns)));
				if (float.IsNaN(target.X) || float.IsNaN(target.Y) || float.IsNaN(target.Z)) target = Vector3.Zero;
				// Turns each component into an angle scaled to [-1, 1], e.g. 0.5 gives asin(0.5) /
				// (π/2) = 1/3.
				target.X = (float)Math.Asin(Math.Abs(target.X)) / MathHelper.PiOver2 * Math.Sign(target.X);
                target.Y = (float)Math.Asin(Math.Abs(target.Y)) / MathHelper.PiOver2 * Math.Sign(target.Y);
                Vector2 autolock = new Vector2(target.X, target.Y);
                float autoLockSpeed = 1.7f;

                // The auto-lock turn rate ramps linearly from 0 to 1.7 over the first 20 frames of
                // a lock.
                autoLockSpeed *= Math.Min(1, (MelradexGame.CurrentFrame - AutoLock.Instance.FirstFrameForThisLock) / 20f);

                RotateTurret(-autolock.X * autoLockSpeed);
                RotateCannon(autolock.Y * autoLockSpeed);
            }

			float lookSensitivity = MenusBlock.RenderCallbacks.Options.LookSensitivity;
			// With the slider squared, the factor is Lerp(0.5, 2, s²), e.g. slider 0.5 gives
			// 0.875; other players use a fixed 0.5, giving 0.875 as well.
			lookSensitivity *= lookSensitivity;//we want a linear change when using the slider in options 
			if (!movement.player.IsTheLocalPlayer) lookSensitivity = 0.5f; //another robot we see (we want to look at it)
			speedFactor *= MathHelper.Lerp(0.5f, 2f, lookSensitivity);
			RotateTurret(-lateralMove.X * speedFactor);
			RotateCannon(lateralMove.Y * speedFactor);
			
			Matrix m = this.orientationGuns;
			// Movement is relative to the guns' horizontal heading, not the base.
			Vector3 move = m.Forward * movement.inputMove.Y * Movement.MoveSpeed + m.Right * movement.inputMove.X * Movement.MoveSpeed;
			move *= 5f;
			
			// Altitude input adds 0.06 per step at full press; UpdateVelocityRobot then limits and
			// damps the vertical speed.
			if (movement.inputAltitudeDown > 0) velocity.Y -= 0.06f * movement.inputAltitudeDown;
			if (movement.inputAltitudeUp > 0) velocity.Y += 0.06f * movement.inputAltitudeUp;
			
			velocity += move;
            // Acceleration counts only if the move vector is longer than 0.001, which switches off
            // horizontal drag for this step.
            UpdateVelocityRobot(move.Length() > 0.001f, isStateSimu);
            this.VeloLen = this.velocity.Length();
            IntegrateVelocity(isStateSimu, computeCollisionWithWorld);

			// Synchro Turret on Base for turning
			Vector3 turretDirection = Vector3.Normalize(new Vector3(orientationTurret.Forward.X, 0, orientationTurret.Forward.Z));
            // The base turns toward the turret by 0.175 times the turret's sideways component, and
            // the turret angle is turned back by the same amount, so the base catches up with the
            // turret.
            float turretAndBaseCorrectionratio = Vector3.Dot(turretDirection, this.orientationBase.Left) * 0.175f;
			RotateBase(Vector3.Up, turretAndBaseCorrectionratio);
			RotateTurret(-turretAndBaseCorrectionratio);

            {
                // Tilts the base up axis toward the horizontal motion, up to half way at speed
                // 0.7, e.g. speed 0.35 aims at a quarter tilt; each step closes 20% of the gap,
                // and the axes are then rebuilt orthonormal.
                Vector3 horizontalVelocity = new Vector3(this.velocity.X, 0, this.velocity.Z);
                float horizontalVeloLen = horizontalVelocity.Length();
                Vector3 velo = horizontalVeloLen > 0 ? Vector3.Normalize(horizontalVelocity) : Vector3.Up;
                velo = Vector3.Lerp(Vector3.Up, Vector3.Lerp(Vector3.Up, velo, horizontalVeloLen / 0.7f), 0.5f);
                this.orientationBase.Up = Vector3.Normalize(Vector3.Lerp(this.orientationBase.Up, velo, 0.2f));
                this.orientationBase.Left = Vector3.Normalize(Vector3.Cross(this.orientationBase.Up, this.orientationBase.Forward));
                this.orientationBase.Forward = Vector3.Normalize(Vector3.Cross(this.orientationBase.Left, this.orientationBase.Up));
            }

            ComputeMatrixOtherThanBase();
        }

        /// <summary>
        /// Limits and damps velocity before IntegrateVelocity uses it.
        /// </summary>
        private void UpdateVelocityRobot(bool isAccelerating, bool isStateSimu)
        {
            Vector2 horizontalVelocity = new Vector2(velocity.X, velocity.Z);
            float horizontalSpeed = horizontalVelocity.Length();
            // Horizontal speed above MaxVeloLen is rescaled to exactly 0.693; below MinVelo it is
            // zeroed; otherwise it is multiplied by 0.93 per step when not accelerating (0.99 for
            // a falling wreck).
            if (horizontalSpeed > Movement.MaxVeloLen) {
                horizontalVelocity *= 0.693f / horizontalSpeed;
            } else if (horizontalSpeed < Movement.MinVelo) {
                horizontalVelocity = Vector2.Zero;
            } else {
                if (!isAccelerating)
                    horizontalVelocity *= movement.Dead && !movement.hasDeadTouchedGround ? 0.99f : 0.93f;
            }

            velocity.X = horizontalVelocity.X;
            velocity.Z = horizontalVelocity.Y;

            float altitudeSpeed = Math.Abs(velocity.Y);
            // Vertical speed above 0.7 is rescaled to 0.693 and tiny values are zeroed, like the
            // horizontal part.
            if (altitudeSpeed > 0.7f)
            {
                velocity.Y *= 0.693f / altitudeSpeed;
            }
            else if (altitudeSpeed < Movement.MinVelo)
            {
                velocity.Y = 0;
            }

            // With no altitude input above 0.1, vertical speed decays by 7% per step.
            if (movement.inputAltitudeDown < 0.1f && movement.inputAltitudeUp < 0.1f)
            {
                velocity.Y *= 0.93f;
            }

            // Gravity acts only on a wreck that has not yet touched ground.
            if (movement.Dead && !movement.hasDeadTouchedGround) velocity.Y -= Movement.Gravity;
        }

        private void IntegrateVelocity(bool isStateSimu, bool computeCollisionWorld)
        {
            if (computeCollisionWorld)
            {
                Tank.CollisionVertex collisionVertex;
                Vector3 vecVertex;
                Vector3 positionVertex;
                Vector3 normal;

                // Each collision vertex is placed by the base axes; it is tested only when the
                // vehicle is nearly still (speed below 0.035) or moving toward that vertex's side.
                foreach (Tank.CollisionVertex vertex in Tank.CollisionVertices)
                {
                    collisionVertex = vertex;

                    vecVertex = this.orientationBase.Right * collisionVertex.Offset.X
                        + this.orientationBase.Up * collisionVertex.Offset.Y
                        + this.orientationBase.Backward * collisionVertex.Offset.Z;
                    positionVertex = position + vecVertex;

                    if (velocity.Length() < 0.035f || Vector3.Dot(velocity, vecVertex) > 0)
                    {
                        if (LevelData.Current.IsSolid(Point3D.ConvertFromFloat(positionVertex)))
                        {
                            // Bounce
                            normal = Vector3.Transform(collisionVertex.Normal, this.orientationBase);
                            // A hit replaces the whole velocity with the vertex normal in world
                            // space, at 55% of the speed but at least 0.07, e.g. speed 0.4 becomes
                            // 0.22 and speed 0.1 becomes 0.07.
                            velocity = normal * Math.Max(0.07f, velocity.Length() * 0.55f);
                            if (normal.Y > 0 && movement.Dead) movement.hasDeadTouchedGround = true;
                        }
                    }
                }
            }
            const float reductionWallZone = 30;
            const float smoothRadius = 100;
            // Soft walls 30 units outside the level: the top border slows motion over 30 units and
            // the side borders over 100 units, after which position is advanced by the final
            // velocity.
            ClampBorders(Vector3.UnitY, 1, LevelData.Current.Size.Y + reductionWallZone, reductionWallZone);
            ClampBorders(Vector3.UnitX, 1, LevelData.Current.Size.X + reductionWallZone, smoothRadius);
            ClampBorders(Vector3.UnitX, -1, -reductionWallZone, smoothRadius);
            ClampBorders(Vector3.UnitZ, 1, LevelData.Current.Size.Z + reductionWallZone, smoothRadius);
            ClampBorders(Vector3.UnitZ, -1, -reductionWallZone, smoothRadius);
            
            // Add the velo
            position += velocity;
        }

        /// <param name="direction">Normal of the plan on which the border stop the speed</param>
        private void ClampBorders(Vector3 direction, int sens, float threshold, float smoothRange)
        {
            // get coordinate on axis related to yawDirection
            float currentPos = direction.Y > 0 ? position.Y : (direction.X > 0 ? position.X : position.Z);

            // check if we're on the side of the cube related to 'sign'
            if (sens > 0 ? currentPos > threshold : currentPos < threshold)
            {
                // Only the component along the border's axis is read and changed, and only while
                // moving outward past the threshold.
                float relatedVelocity = direction.Y > 0 ? velocity.Y : (direction.X > 0 ? velocity.X : velocity.Z);

                // check if we're actually continuing to move outside the cube (e.g. follow the yawDirection), if so, then cancel the movement outside the cube
                if (sens > 0 ? relatedVelocity > 0 : relatedVelocity < 0)
                {
                    // Fraction of the outward speed kept, e.g. threshold plus 40 with range 100
                    // gives (100 - 40) / 100 = 0.6; at 100 past the threshold it reaches 0.
                    float decelerationRatio = (threshold + smoothRange * sens - currentPos) / smoothRange;
                    decelerationRatio *= Math.Sign(decelerationRatio);
                    float value = relatedVelocity * Math.Max(0, decelerationRatio);

                    // (One - direction) keeps the other two axes and replaces only this axis with
                    // the reduced value.
                    velocity = velocity * (Vector3.One - direction) + direction * value;
                }
            }
        }

        /// <summary>
        /// With row-vector matrices the left factor acts first: the turret spins around the base's
        /// own up axis, and the guns pitch on a matrix built only from the turret's flattened
        /// heading, so base tilt does not reach the guns.
        /// </summary>
        public void ComputeMatrixOtherThanBase()
        {
            // Turret which can rotate in parallel of the base
            orientationTurret = Matrix.CreateRotationY(rotationTurret) * this.orientationBase;//the increasement in matrix order of calcul is because we want previous calcul to be applicated on new vectors
            
            // Canon which can rotate
            orientationGuns = Matrix.CreateRotationX(rotationCannon) * Player.OrientationFromDirNotUp(Vector3.Normalize(new Vector3(orientationTurret.Forward.X,0,orientationTurret.Forward.Z)));
        }

        #region others

        /// <summary>
        /// Set to 1 by Reset_Serial and exposed read-only through Fuel.
        /// </summary>
        private float fuel;
        public float Fuel { get { return this.fuel; } }

        /// <summary>
        /// Speed on the XZ plane only, ignoring vertical motion.
        /// </summary>
        public float Velo2DLen { get { return new Vector2(this.velocity.X, this.velocity.Z).Length(); } } //used for fuel disturbance

        public Vector3 ComputeCannonExitPosForFiring { get { return movement.CannonExitPos; } }

        /// <summary>
        /// Owning Movement, providing inputs, death flags and the player; Update and the fallback
        /// in DefaultOrientation read it, so it must be assigned first.
        /// </summary>
        public Movement movement;

        /// <summary>
        /// Frame number compared with CurrentFrame for the sharp-turn gain; Reset_Serial sets it to
        /// 0.
        /// </summary>
        private int LastFrameWithLittleLateralInput;

        #endregion
    }


}
