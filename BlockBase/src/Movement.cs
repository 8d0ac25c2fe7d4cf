/*
 * Holds one player's vehicle movement: three MovementState copies (simulation, previous, display),
 * health and death timing, stick input, and camera placement for the local player. Update serves
 * local, bot and offline players: it records a fresh death, separates overlapping vehicles, picks
 * the input source, then advances StateSimulation and copies it into StateDisplay. UpdateRemote
 * advances networked remote players and blends in StatePrevious while currentSmoothing decays, and
 * ApplyPrediction steps the simulation ahead to cover latency. Projectile hits arrive through
 * CheckCollisionProjectile_Parallel, which only lowers health; Update then notices health at or
 * below zero while deathTime is still negative. Static fields share the local player's hit and
 * kill frames with the audio and camera shake.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

using BlockData;

using Melradex;

using RenderCallbacks = BlockBase.MenusBlock.RenderCallbacks;

namespace BlockBase
{
	//
	// Unless specified otherwise, all methods below are client-deterministic on remote clients.
	// When "deterministic", each remote client can compute updates independently from one another, via predictions.
	//
	public class Movement
	{
		public const float Gravity = 0.05f;
		public const float LookSpeedDefault = 0.05f;
		/// <summary>
		/// The railgun allows a lower factor (0.2) than other guns (0.45).
		/// </summary>
		public float MinLowSensitivityFactor
		{
			get
			{
				if(player.gun.type == Gun.Type.Railgun)
					return 0.2f;
				
				return 0.45f;
			}
		}

		public const float MoveSpeed = 0.010000001f;
		/// <summary>
		/// MaxVeloUp, MaxVeloDown and MaxVeloLen all evaluate to 0.7, and MinVelo to 0.0064.
		/// </summary>
		public const float MinVelo = 0.0001f * 64;
		public const float MaxVeloUp = 0.0002f * 3500;
		public const float MaxVeloDown = 0.0002f * 3500;

		public const float WaterDeathThreshold = 1f;

        public const float RotationCannonMax = 0.86483246f;
		/// <summary>
		/// -0.4π, about -1.257 radians.
		/// </summary>
		public const float RotationCannonMin = -(float)Math.PI * 0.4f;

		public const float MaxVeloLen = 0.0002f * 3500;

        /// <summary>
        /// All three states get a back-reference to this Movement in the constructor.
        /// </summary>
        public MovementState StatePrevious;
        public MovementState StateDisplay;
        public MovementState StateSimulation;
        /// <summary>
        /// UpdateRemote lowers this by 0.25 per call. Starting at 1, it gives blended updates at
        /// 0.75, 0.5 and 0.25, then snaps to the plain simulation.
        /// </summary>
        public float currentSmoothing = 0f;

        public readonly Player player;

        /// <summary>
        /// Displacement measured by the previous UpdateNonSynchronizedState call, used to derive
        /// Acceleration.
        /// </summary>
        private Vector3 previousRealVelo = Vector3.Zero;

        public Vector3 CannonExitPos;
		public Vector3 CannonStartPos;

        public Vector3 Acceleration;

		public static bool MoveWithRightThumbStick = false;

		public float DistanceToCam;
		/// <summary>
		/// Indexed by player index. Written by Update and UpdateRemote, or set to
		/// Tank.NotEnabledPos for disabled remote players.
		/// </summary>
		public static Vector3[] AllPositions = new Vector3[Player.MaxPlayers];

		public const int MaxHealth = 100;

        public Vector2 inputLook = Vector2.Zero;
        public Vector2 inputMove = Vector2.Zero;
        public float inputTriggers = 0;
		public float inputAltitudeUp = 0;
		public float inputAltitudeDown = 0;

        int health;
        public float deathRotateSpeed;
        /// <summary>
        /// A negative value means the death has not yet been recorded by Update.
        /// </summary>
        double deathTime;
		Vector3 deathTurretDirection = Vector3.Zero;

        public bool hasDeadTouchedGround = false;

        public Byte? DeathKillerLocalIndex = null;

		/// <summary>
		/// Holds a frame number, set one second of frames after the kill.
		/// </summary>
		public int DeadDeferredLaunchParticles = 0;

        public static bool BotEnabled = true;
        public static bool BotFireEnabled = true;
		/// <summary>
		/// Static, so all instances share one value. It is the smoothed blend between the safe and
		/// the close camera offsets.
		/// </summary>
		static float CamAvailableRatio = 1;

        public static int LastFrameLocalPlayerWasHitByNonLethalProj;
        public static int LastFrameLocalPlayerHitAnyoneWithMG;
        public static int LastFrameLocalPlayerKilledAnyone;
        /// <summary>
        /// The integer part is the hit frame; the fraction is the hit direction as a share of a
        /// full turn.
        /// </summary>
        public static float LastLocalPlayerHitInfo;

		public static BoundingSphere Collision_ProjectileRobot;
		public static BoundingSphere Collision_ProjectileRobot_Railgun;
        static Ray CollisionProjectileRay = new Ray();

		public static float OneFrameInSeconds;

		public static void LoadContent()
		{
			// ApplyPrediction steps by this amount, so this must be set first.
			OneFrameInSeconds = (float)MelradexGame.Instance.TargetElapsedTime.TotalSeconds;
		}

		/// <summary>
		/// Returns 1 while no spawn time is recorded (negative). Otherwise it is seconds since
		/// spawn divided by 2, so 1 s gives 0.5, and it passes 1 after 2 s.
		/// </summary>
		public static float RobotSpawnCamRatio
		{
			get
			{
				if(Bot.LocalPlayerLatestSpawnTime < 0)
					return 1f;

				return Updates.Time.TimeSince(Bot.LocalPlayerLatestSpawnTime) / 2f;
			}
		}

        public Movement(Player player)
        {
            this.player = player;
            this.StateSimulation.movement = this;
            this.StatePrevious.movement = this;
            this.StateDisplay.movement = this;
        }

		//
		// General
		//
		public void Reset_Serial()
		{
			// The static counters and camera ratio belong to the local player, so only that player
			// resets them. Recording the spawn time starts the spawn camera sweep.
			if(player.IsTheLocalPlayer)
			{
				CamAvailableRatio = 1;

                LastFrameLocalPlayerWasHitByNonLethalProj = -1;
                LastFrameLocalPlayerHitAnyoneWithMG = -1;
				Bot.LocalPlayerLatestSpawnTime = Updates.Time.CurrentTime;

                LastLocalPlayerHitInfo = -1;
			}

			Vector3 position = Player.InitPos(player.Index, 0);
            StateSimulation.Reset_Serial(position);
            // Copying the fresh state into both other states keeps display and smoothing from
            // blending with the old position.
            StatePrevious = StateSimulation;
            StateDisplay = StateSimulation;

            ResetDeathState();

            inputLook = Vector2.Zero;
            inputMove = Vector2.Zero;
			inputAltitudeUp = 0;
			inputAltitudeDown = 0;
            inputTriggers = 0;

			if(player.IsTheLocalPlayer)
				SetCamera(false, Vector3.Zero);

			deathRotateSpeed = 0;
			hasDeadTouchedGround = false;
        }

        public int Health
        {
            get { return health; }
        }

        public bool Dead
        {
            get { return health <= 0; }
        }

        public double DeathTime
        {
            get { return deathTime; }
        }

        public double DeathTimeConfirmed
        {
            get { return (deathTime < 0) ? deathTime : deathTime + 1; }
        }

        public Vector3 DeathTurretDirection
        {
            get { return deathTurretDirection; }
        }

        public bool DeadLongEnoughToRespawn
        {
            get
            {
                return (deathTime >= 0 && (Updates.Time.TimeSince(deathTime) > DeadTimeBeforeAllowRespawn));
            }
        }

        public bool DeadButNotLongEnoughToRespawn
        {
            get
            {
                return (deathTime >= 0 && !DeadLongEnoughToRespawn);
            }
        }

        public void ResetDeathState()
        {
            health = MaxHealth;
            deathTime = -1;
            DeadDeferredLaunchParticles = 0;
            DeathKillerLocalIndex = null;
            
            // Networked remote players drop smoothing so they do not blend from a pre-death state.
            if(player.NetPlayer.Enabled && !player.IsTheLocalPlayer)
				currentSmoothing = 0;

			// -1000 keeps the "within N frames" checks false.
			if(player.IsTheLocalPlayer)
                LastFrameLocalPlayerKilledAnyone = -1000;
        }

        //
		// Collision
		//
		public const float DeadTimeBeforeAllowRespawn = 5;

		public bool IsNotNetworkPrediction
		{
			get
			{
				// True when damage is decided here: offline, during the intro, or for the local
				// player. Predicted remote players still register hits and positions but lose no
				// health from machine-gun, railgun or shotgun rounds.
				return !NetGame.IsNetworkGame || Updates.IsIntro || player.IsTheLocalPlayer;
			}
		}

		public bool CheckCollisionProjectile_Parallel(SpecialBlocks.Vertex.Type type, ref SpecialBlocks.Vertex projectileVertex, Vector3 posStartOfFrame, Vector3 translationNorm, float translationLength, out Vector3 posCollision)
		{
            // No hits during the local intro, before the local loadout is chosen, on the dead, or
            // on disabled players.
            if ((Updates.IsIntro && player.IsTheLocalPlayer)
                || (player.IsTheLocalPlayer && !player.LoadOutIsChosen)
				|| Dead
				|| !player.NetPlayer.Enabled)
			{
				posCollision = Vector3.Zero;
				return false;
			}

			CollisionProjectileRay.Position = posStartOfFrame;
			CollisionProjectileRay.Direction = translationNorm;
			// The sphere is centred on the display state, so hits match what is drawn.
			Collision_ProjectileRobot.Center = Tank.CollSpherePosOf(ref StateDisplay);
            Collision_ProjectileRobot_Railgun.Center = Collision_ProjectileRobot.Center;
			float? distance;
            if (type == SpecialBlocks.Vertex.Type.RailgunProjectile)
                Collision_ProjectileRobot_Railgun.Intersects(ref CollisionProjectileRay, out distance);
            else
                Collision_ProjectileRobot.Intersects(ref CollisionProjectileRay, out distance);

			// Counts only hits within this frame's travel. For example, with translationLength 2,
			// an intersection at 2.5 is left for a later frame.
			if(distance != null && distance.Value >= 0 && distance.Value <= translationLength)
			{
				Byte killer = projectileVertex.UnpackCollidableProjectileShooterLocalIndex;
				
				// A shooter's own projectiles pass through it.
				if(((byte)player.Index) != killer)
				{
					if(player.IsTheLocalPlayer && !Projectile.KillsInOneHit(type))
					{
						// The direction toward the shooter is the reversed initial velocity in the
						// XZ plane. Its angle to the turret's forward is wrapped into [0, 2π), so
						// a quarter turn on frame 100 stores 100.25.
						Vector2 towardsProj = new Vector2(projectileVertex.InitialVelo.X, projectileVertex.InitialVelo.Z) * -1;
                        float length = towardsProj.Length();
                        if (length > 0)
                        {
                            double ang = MyMath.AngleRadBetweenVectors(towardsProj / length, Vector2.Normalize(new Vector2(player.Movement.StateDisplay.orientationTurret.Forward.X, player.Movement.StateDisplay.orientationTurret.Forward.Z)));
                            if (ang < 0)
                                ang += MathHelper.TwoPi;
                            LastLocalPlayerHitInfo = MelradexGame.CurrentFrame + (float)(ang / MathHelper.TwoPi);
                        }

                        LastFrameLocalPlayerWasHitByNonLethalProj = MelradexGame.CurrentFrame;
					}
                    
					if(killer >= 0 && killer < Player.MaxPlayers && Player.Instances[killer].IsTheLocalPlayer)
					{
                        LastFrameLocalPlayerHitAnyoneWithMG = MelradexGame.CurrentFrame;
					}
	                
					int futureHealth = health;
					
					// Multiplying before dividing keeps the integer 2/3 from truncating to zero.
					// For example, a value of 10 deducts 6.
					if(type == SpecialBlocks.Vertex.Type.MachineGunProjectile)
					{
						posCollision = posStartOfFrame + translationNorm * distance.Value;
	
						if(IsNotNetworkPrediction)
							futureHealth -= Gun.MGdamage.Value * 2/3;
					}
                    else if (type == SpecialBlocks.Vertex.Type.RailgunProjectile)
                    {
                        posCollision = posStartOfFrame + translationNorm * distance.Value;

                        if (IsNotNetworkPrediction)
                            futureHealth -= 49;

                        // Railgun hits also run the machine-gun impact handling at the hit cell.
                        BlockBase.Projectile.HandleMachineGunProjectileCollision_Parallel(BlockData.Point3D.ConvertFromFloat(posCollision), 3, translationNorm);
                    }
                    else if (type == SpecialBlocks.Vertex.Type.ShotgunProjectile)
                    {
                        posCollision = posStartOfFrame + translationNorm * distance.Value;
                        
                        if (IsNotNetworkPrediction)
                            futureHealth -= 50;
                    }
					else
					{
						// Any other projectile type kills outright, and the collision point is the
						// vehicle position.
						posCollision = this.StateSimulation.position;
						futureHealth = 0;
					
						if(Player.Instances[killer].IsTheLocalPlayer)
                            LastFrameLocalPlayerKilledAnyone = MelradexGame.CurrentFrame;
					}
				
					// Offline games credit the kill here, and a local killer hears the kill sound.
					if(futureHealth <= 0)
					{
						futureHealth = 0;
	
						DeathKillerLocalIndex = projectileVertex.UnpackCollidableProjectileShooterLocalIndex;
						
						if(!NetGame.IsNetworkGame)
						{
							Player.Instances[DeathKillerLocalIndex.Value].NetPlayer.RegisterKill();

							if(Player.Instances[DeathKillerLocalIndex.Value].IsTheLocalPlayer)
								BlockAudio.PlaySFX(BlockAudio.SFXid.Kaching, Player.LocalPlayer);
						}
					}
	
					// Returns true for every hit from another shooter, even when prediction leaves
					// health unchanged.
					health = futureHealth;
	
					return true;
				}
			}
			
			posCollision = Vector3.Zero;
			return false;
		}

		/// <summary>
		/// Each other enabled vehicle closer than the collision radius adds a push of 5% of that
		/// radius along the separation direction. Exactly coincident vehicles are skipped because
		/// the direction is undefined.
		/// </summary>
		private void RepositionImpulse()
		{
			if(Updates.IsIntro && player.IsTheLocalPlayer)
				return;

			Vector3 shove = Vector3.Zero;

			foreach(Player otherPlayer in Player.Instances)
			{
				if(otherPlayer.Index != player.Index && otherPlayer.NetPlayer.Enabled)
				{
					Vector3 diff = StateSimulation.position - otherPlayer.Movement.StateSimulation.position;
					float distance = diff.Length();

					if(distance > 0 && distance < Tank.Collision_VehicleVehicle_SphereRadius)
					{
						shove += Vector3.Normalize(diff) * Tank.Collision_VehicleVehicle_SphereRadius * 0.05f;
					}
				}
			}

			StateSimulation.position += shove;
            // The push goes into velocity as well as position, so the separation carries into the
            // next simulation step.
            StateSimulation.velocity += shove;
		}

		//
		// Death
		//
		public void KilledByWater()
		{
			// Only health changes here; the next Update stamps the death time and applies the kill
			// state.
			health = 0;
		}

        public void KilledDetectedRemotely(float timeOfDeath)
        {
            health = 0;
            deathTime = timeOfDeath;
            SetKillState();
        }

        public void SetRemoteSpawnState()
        {
            // Parks the vehicle far above the level, dead. A non-negative deathTime keeps Update
            // from treating this as a new death.
            StateSimulation.position = Vector3.Up * 10 * 1000f * 1000f;
            health = 0;
            deathTime = 0.1f;
            player.LoadOutIsChosen = false;
        }

        void SetKillState()
        {
			// LoadOutIsChosen stays true only during the intro.
			player.LoadOutIsChosen = Updates.IsIntro;
			// Number of frames in one second. For example, with 1/60 s frames, particles launch 60
			// frames later.
			DeadDeferredLaunchParticles = MelradexGame.CurrentFrame + (int)(1 / MelradexGame.FrameTimeSeconds);

            if(player.IsTheLocalPlayer)
                BlockAudio.PlaySFX(BlockAudio.SFXid.ExplosionTank, player);

			// Turret direction points mostly up, with random X and Z in ±0.3.
			deathTurretDirection = new Vector3(MathHelper.Lerp(-1, 1, Utils.RandomRatio) * 0.3f, 1, MathHelper.Lerp(-1, 1, Utils.RandomRatio) * 0.3f);
        }

        //
        // Update
        //
        public void Update(bool useAlternateCamera)
        {
            // First Update after health reaches zero. A local networked player acknowledges the
            // death, and offline games count it directly.
            if(Dead && deathTime < 0)
            {
                deathTime = Updates.Time.CurrentTime;
                SetKillState();
                

                if(NetGame.IsNetworkGame)
                {
                    if(player.IsTheLocalPlayer)
                        NetSend.Send(NetCallbacks.MessageID.ACKdeath);
                }
                else
                {
					player.NetPlayer.RegisterDeath();
                }
            }

            RepositionImpulse();

            if (player.IsTheLocalPlayer)
            {
                // While the quake camera, menus or disabled input is active, the local player's
                // input is zeroed.
                bool OutsideGame = Melradex.QuakeCam.Enabled || GUI.Menus.Enabled || Input.GameplayInputDisabled;

				if(!OutsideGame)
                {
					if(!MoveWithRightThumbStick)
					{
	                    inputMove = InputV3.StickLeft;
	                    inputLook = InputV3.StickRight;
					}
					else
					{
	                    inputMove = InputV3.StickRight;
	                    inputLook = InputV3.StickLeft;
					}

					// Difference of the two trigger axes, so pressing both cancels out.
					inputTriggers = InputV3.Triggers.Y - InputV3.Triggers.X;

					InputV3.DeadZoneRemoval(ref inputMove);
					InputV3.DeadZoneRemoval(ref inputLook);
					
					if(RenderCallbacks.Options.YaxisInverted)
						inputLook.Y *= -1;
                }
                else
                {
                    inputLook = Vector2.Zero;
                    inputMove = Vector2.Zero;
                    inputTriggers = 0;
					inputAltitudeUp = 0;
					inputAltitudeDown = 0;
                }
            }

			// Are we a bot?
			bool isBot = !LevelData.Loading;
            // Bots exist only outside level loading, offline or in the intro, and never as the
            // local player.
            isBot &= !NetGame.IsNetworkGame || Updates.IsIntro;
            isBot &= !player.IsTheLocalPlayer;

            // Not a bot during intro
            if (isBot && Updates.IsIntro && player.IsTheLocalPlayer)
                isBot = false;


            // Local bot may die and respawn
            if (isBot)
            {
                player.Bot.UpdateBotInput();

                // Bots respawn themselves once dead for more than DeadTimeBeforeAllowRespawn
                // seconds.
                if (DeadLongEnoughToRespawn)
                {
                    Reset_Serial();
                }
            }
			// Single-player remote network ghosts don't play
			else if(!NetGame.IsNetworkGame && !player.IsTheLocalPlayer)
			{
				// Offline non-local players only reach here while the level is loading, because
				// otherwise they are bots.
				inputLook = Vector2.Zero;
				inputMove = Vector2.Zero;
				inputTriggers = 0;
				inputAltitudeUp = 0;
				inputAltitudeDown = 0;
			}

			// Outside the Playing and HostIsAlone states, networked vehicles get no input.
			if(NetGame.IsNetworkGame && NetGame.State != NetGame.StateT.Playing && NetGame.State != NetGame.StateT.HostIsAlone)
			{
                inputLook = Vector2.Zero;
                inputMove = Vector2.Zero;
                inputTriggers = 0;
                inputAltitudeUp = 0;
                inputAltitudeDown = 0;
			}
            
			// Only authoritative players are simulated here; networked remote players are not
			// advanced by this method.
			if(Updates.IsIntro || !NetGame.IsNetworkGame || player.IsTheLocalPlayer)
			{
                Vector3 posStartOfFrame = this.StateSimulation.position;
				StateSimulation.Update(true);
				StateDisplay = StateSimulation;
                AllPositions[player.Index] = StateDisplay.position;
                // Dead vehicles keep their last cannon positions and camera.
                if(!Dead)
					UpdateNonSynchronizedState(posStartOfFrame, useAlternateCamera);
			}
        }

        public void UpdateRemote()
        {
            // Disabled remote players are parked at a fixed position and not simulated.
            if (!player.NetPlayer.Enabled)
            {
                AllPositions[player.Index] = Tank.NotEnabledPos;
                return;
            }

			const float magicNumberOfSlerps = 0.25f;
			
			Vector3 posStartOfFrame = this.StateSimulation.position;

			currentSmoothing -= magicNumberOfSlerps;
			if(currentSmoothing < 0)
				currentSmoothing = 0;
            
			StateSimulation.Update(true);
			
			if(currentSmoothing > 0)
			{
				// The previous state is advanced only while it still contributes to the blend.
				StatePrevious.Update(false);
			}
			
			if(currentSmoothing > 0)
				StateDisplay.Lerp(ref StateSimulation, ref StatePrevious, currentSmoothing);
			else
				StateDisplay = StateSimulation;
            
            AllPositions[player.Index] = StateDisplay.position;
			// Passing true keeps remote players from moving the camera.
			UpdateNonSynchronizedState(posStartOfFrame, true);
        }

        public void ApplyPrediction(float latencySeconds)
        {
			// Latency is capped at 0.5 s and consumed in whole frames. For example, 0.04 s with
			// 1/60 s frames gives two steps and drops the leftover 0.0067 s.
			latencySeconds = Math.Min(500f / 1000, latencySeconds);
			
			for (; latencySeconds >= OneFrameInSeconds; latencySeconds -= OneFrameInSeconds)
			{
				StateSimulation.Update(true);
			}
        }

        public void UpdateNonSynchronizedState(Vector3 posStartOfFrame, bool useAlternateCamera)
        {
            // The cannon start follows the body orientation; the exit point extends along the
            // guns' forward by the cannon length.
            this.CannonStartPos = StateDisplay.position + Vector3.Transform(Tank.ChopperCannonStartPos, StateDisplay.orientationBase);
           
            #region cannon exit pos
            this.CannonExitPos = this.CannonStartPos;
			this.CannonExitPos += this.StateDisplay.orientationGuns.Forward * Tank.ChopperCannonLength;
            #endregion

            Vector3 realVelo = StateDisplay.position - posStartOfFrame;

            // Subtracts the previous frame's measured displacement from the current velocity.
            this.Acceleration = this.StateDisplay.velocity - this.previousRealVelo;
            this.previousRealVelo = realVelo;
			
            if(player.IsTheLocalPlayer && !useAlternateCamera)
                SetCamera(true, realVelo);
        }

		/// <summary>
		/// Tests the cell and one neighbour per axis, stepped against the sign of offsetDir. A zero
		/// component re-tests the same cell.
		/// </summary>
		private static bool CamPosAvailable(Vector3 newPos, Vector3 offsetDir)
		{
			Point3D camPointCoord = Point3D.ConvertFromFloat(newPos);
            
			return 		!LevelData.Current.IsSolid(camPointCoord)
					&&	!LevelData.Current.IsSolid(camPointCoord - Point3D.UnitX * Math.Sign(offsetDir.X))
					&&	!LevelData.Current.IsSolid(camPointCoord - Point3D.UnitY * Math.Sign(offsetDir.Y))
					&&	!LevelData.Current.IsSolid(camPointCoord - Point3D.UnitZ * Math.Sign(offsetDir.Z));
		}
		
        private void SetCamera(bool smoothLerp, Vector3 realVelo)
        {
			if(Updates.IsIntro)
				return;
			
			// Steps bestM by 1/16 from the safe offset (0) toward the close offset (1) and stops
			// at the first blocked sample. If the sample at 2/16 is blocked, bestM stays 2/16; if
			// every sample is free, bestM becomes 1.
			const int step = 16;
            
            Matrix m = this.StateDisplay.orientationGuns;

            Vector3 candFor = m.Forward;
			Vector3 candPos;

            Vector3 discreteCamPosBase = this.StateDisplay.position;
			
			Vector3 BigCamSafe = this.StateDisplay.orientationBase.Up * Tank.ChopperCameraOffsetSafe.Y + this.StateDisplay.orientationBase.Right * Tank.ChopperCameraOffsetSafe.X + this.StateDisplay.orientationBase.Backward * Tank.ChopperCameraOffsetSafe.Z;

            Vector3 SmallCam = m.Up * Tank.ChopperCameraOffset.Y + m.Backward * Tank.ChopperCameraOffset.Z;

            Vector3 camOffsetRaw = BigCamSafe - SmallCam;
            
            Vector3 candUp = Vector3.Up;
			
			float bestM = 0;
			
			bool atLeastOne = false;
			
			do
            {
                candPos = discreteCamPosBase + Vector3.Lerp(BigCamSafe, SmallCam, bestM);
				
				atLeastOne = CamPosAvailable(candPos, camOffsetRaw);

                if(atLeastOne)
					bestM += 1f / step;
            }
			while(atLeastOne && bestM <= 1f);

            if(atLeastOne)
                bestM = 1;
            
            // Try to see if smoother alternatives exist at 1
            if(!atLeastOne && bestM < 1f / (step * 2))
            {
                if(CamPosAvailable(discreteCamPosBase + Vector3.Lerp(BigCamSafe, SmallCam, 1), camOffsetRaw))
                    bestM = 1;
            }
            
            // Moves 45% of the way toward the new target per call, so sudden obstructions ease in.
            CamAvailableRatio = MathHelper.Lerp(CamAvailableRatio, bestM, 0.45f);
            candPos = discreteCamPosBase + Vector3.Lerp(BigCamSafe, SmallCam, CamAvailableRatio);

			float robotCamRatio = RobotSpawnCamRatio;
			
            // Squared ratio: 1 s after spawn, 0.5 becomes 0.25. Within 2 s of spawning, the camera
            // swings half a turn around the vehicle from its front and smooth-steps into the
            // normal view.
            robotCamRatio = (float)Math.Pow(RobotSpawnCamRatio, 2);

			if(robotCamRatio > 0 && robotCamRatio < 1)
			{
                Vector3 camTowardsBackRel = Vector3.Transform(Vector3.Forward * 13f / 3.28f * 0.05f / 0.05f, Matrix.CreateRotationY((float)Math.PI * robotCamRatio));
                Vector3 camTowardsBehindRatio = StateDisplay.position + StateDisplay.orientationBase.Up * Tank.BoundUp * 3f + StateDisplay.orientationBase.Forward * -camTowardsBackRel.Z + StateDisplay.orientationBase.Right * camTowardsBackRel.X;

                Vector3 HbackResized = Vector3.Normalize(StateDisplay.position - camTowardsBehindRatio);
                
                candPos = Vector3.SmoothStep(camTowardsBehindRatio, candPos, robotCamRatio);
                candFor = Vector3.SmoothStep(HbackResized, candFor, robotCamRatio);
			}

            // For 5 frames after a non-lethal hit, the camera is shaken by up to ±0.05 per axis.
            MelradexGame.Instance.Camera.Change(MelradexGame.CurrentFrame - LastFrameLocalPlayerWasHitByNonLethalProj < 5 ? candPos + new Vector3(Utils.RandomBetween(-1, 1), Utils.RandomBetween(-1, 1), Utils.RandomBetween(-1, 1)) * 1f * 0.05f : candPos, candFor, candUp);
        }

		Vector3 ComputeMortarProjEndPos
		{
			get
			{
                // Raises the correction by 0.2 per try until it reaches 3 or the predicted end
                // falls below y = 0 or into a solid cell. That is at most 15 tries, and the last
                // end point is returned.
                float projCorrectDegre = 0f;
                Vector3 projEnd;
                Vector3 mortarProjVelo = this.StateDisplay.orientationGuns.Forward * SpecialBlocks.Vertex.Speeds[(int)SpecialBlocks.Vertex.Type.CannonProjectile];//missing move speed. only accurate at halt exit position.

                do
                {
                    projEnd = SpecialBlocks.Vertex.ComputePositionProjWithGravity(CannonExitPos, mortarProjVelo, projCorrectDegre, (int)SpecialBlocks.Vertex.Type.CannonProjectile);
                    projCorrectDegre += 0.2f;

                } while (projCorrectDegre < 3 && (projEnd.Y > 0 && !BlockData.LevelData.Current.IsSolid((int)projEnd.X, (int)projEnd.Y, (int)projEnd.Z)));
				
				return projEnd;
			}
		}

        public List<Vector3> BonesTooMuchInsideBlockRejectDirs = new List<Vector3>();
    }
}
