/*
 * Holds one player's weapon state: which of five gun types is selected, with an animated switch,
 * per-gun cooldowns, and a two-stage firing pipeline. Shoot_Serial sends held-fire input to a
 * per-type Shoot method that checks the cooldown and marks that gun's DeferredShoot as wanted.
 * UpdateSerial then calls Compute on every slot to capture the muzzle pose and time, and
 * FireWantedInput_Parallel later consumes one wanted slot per call, spawning projectiles and
 * registering them with NetSend. StartFrame clears the per-frame firing flags that the Shoot
 * methods set and UpdateSerial reads for its fades. The static LoadContent builds the builder
 * pattern and the aiming-marker vertex buffers shared by all guns.
 */
namespace BlockBase
{
    using System;
    using System.Collections.Generic;
    using BlockData;
    using Melradex;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Each instance belongs to one player; the static members are shared by every player.
    /// </summary>
    public class Gun
    {
        /// <summary>
        /// A struct kept in private fields of Gun; Want and Compute are called directly on those
        /// fields, so their changes persist, whereas calling them on a local copy would change only
        /// the copy.
        /// </summary>
        public struct DeferredShoot
        {
            /// <summary>
            /// A new slot starts neither wanted nor computed, with a zero position and an identity
            /// orientation.
            /// </summary>
            public DeferredShoot(Type GunType, Player Player)
            {
                this.GunType = GunType;
                this.Player = Player;
                this.Wanted = false;
                this.Computed = false;
                this.Position = Vector3.Zero;
                this.FinalPos = Vector3.Zero;
                this.Orientation = Matrix.Identity;
                this.Time = 0f;
                this.ColorCode = 0;
            }
            public readonly Type GunType;
            public readonly Player Player;
            public bool Wanted; // if set to true, will be caught and replaced (false) at next FireWantedInput
            public bool Computed; // true if Position and Orientation are set to correct values
            public Vector3 Position;
            /// <summary>
            /// Set only for Builder shots, to the centre of the target block.
            /// </summary>
            public Vector3 FinalPos;
            public Matrix Orientation;
            /// <summary>
            /// The game clock at the latest Compute, not at the moment Want was called.
            /// </summary>
            public float Time;
            /// <summary>
            /// Builder only: the block type of the solid neighbour found when the target was
            /// chosen.
            /// </summary>
            public byte ColorCode;

            /// <summary>
            /// Does nothing while a shot is already pending, so holding fire cannot queue a second
            /// shot or replay the sound before FireWantedInput_Parallel consumes the first. Mortar,
            /// Shotgun and Railgun play a sound here; MG and Builder play none.
            /// </summary>
            public void Want()
            {
                if (Wanted)
                    return;
                Wanted = true;
                Computed = false;
                switch (GunType)
                {
                    case Gun.Type.Mortar:
                        BlockAudio.PlaySFX(BlockAudio.SFXid.FireRocket, Player);
                        break;
                    case Gun.Type.Shotgun:
                        BlockAudio.PlaySFX(BlockAudio.SFXid.Shotgun, Player);
                        break;
                    case Gun.Type.Railgun:
                        BlockAudio.PlaySFX(BlockAudio.SFXid.Laser, Player);
                        break;
                }
            }

            /// <summary>
            /// Has no effect unless a shot is pending, but it refreshes pose and time on every call
            /// until the shot is consumed, so the shot leaves from the latest muzzle pose.
            /// </summary>
            public void Compute()
            {
                if (!Wanted)
                    return;
                Orientation = Player.Movement.StateSimulation.Orientation(Tank.IndexCannon);
                Position = Player.Movement.StateSimulation.ComputeCannonExitPosForFiring;
                Time = (float)(Updates.Time.CurrentTime);
                switch (GunType)
                {
                    // The builder aims at the centre of the selected cell and starts one unit
                    // ahead of the muzzle; colour and distance are also stored on the gun, with
                    // the distance measured from that advanced start.
                    case Type.Builder:
                        FinalPos = Player.gun.BuilderSelectedBlock + Vector3.One * 0.5f;
                        Position += Orientation.Forward * 1f;
                        ColorCode = Player.gun.BuilderSelectedColor;
                        Player.gun.PreviousBuildShotColor = ColorCode;
                        Player.gun.PreviousBuilderShotDistance = Vector3.Distance(FinalPos, Position);
                        // Falls through to the MG case only to set Computed.
                        goto case Type.MG;
                    case Type.Mortar:
                    case Type.Shotgun:
                        // The forward push works out to 0.7 × 0.05 / 0.15 ≈ 0.233 units.
                        Position += Orientation.Forward * 0.7f * 0.05f / 0.15f; // 0.7f * cannonLength in TanksBase/Player.cs
                        goto case Type.MG;
                    case Type.MG:
                    case Type.Railgun:
                        Computed = true;
                        break;
                    default:
                        // Reached only for a value outside the five enum members, such as a cast
                        // integer.
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Switch cycles through these by integer value, so the member order is the cycling order.
        /// </summary>
        public enum Type
        {
            Mortar,MG,Shotgun,Railgun,Builder
        }

        public Type type;
        public Type previous;

        private readonly Player player;
        /// <summary>
        /// Must equal the number of Type members, because Switch wraps with modulo NbGuns.
        /// </summary>
        public const int NbGuns = 5;
        /// <summary>
        /// Static, so the selected damage value is shared by all players.
        /// </summary>
        public class MGdamage
        {
            private static readonly int[] values = { 5, 7, 10,3 };

            public static int Index = 0;
            public static int Value
            {
                get { return values[Index]; }
            }
            public static void Switch()
            {
                // Cycles the index 0→1→2→3→0; from 3, (3+1) % 4 gives 0, so the value goes 3 back
                // to 5.
                Index = (++Index) % values.Length;
            }
        }

        /// <summary>
        /// The rate-of-fire constants are minimum intervals between shots, compared against
        /// Updates.Time differences; a shot needs strictly more than the interval.
        /// </summary>
        public const float RateOfFireBuilder = 0.35f;
        public const float RateOfFireCannon = 0.5f;

        /// <summary>
        /// Sets the pellet count per shotgun shot and the size of shotgunOffsets.
        /// </summary>
        public const int ShotgunProjPerShoot = 8;
        public const int ShotgunDamage = 50;
        public const float RateOfFireShotgun = 0.75f;

        public const float RateOfFireRailgun = 2f;

        /// <summary>
        /// The builder search steps one unit at a time, so at most 100 cells along the barrel are
        /// tried.
        /// </summary>
        public const float BuilderMaxLen = 100.0f;

        /// <summary>
        /// Reused for every shotgun shot; RandomizeShotgunOffsets overwrites all entries.
        /// </summary>
        public Vector3[] shotgunOffsets = new Vector3[Gun.ShotgunProjPerShoot];

        /// <summary>
        /// Switch progress from 0 to 1; UpdateSerial adds 1/8 per call, so a switch takes eight
        /// updates, during which Switch and Shoot_Serial do nothing.
        /// </summary>
        private float transition = 1f;

        /// <summary>
        /// Muzzle poses of the local player's MG over the last three updates, index 0 newest; null
        /// means no MG shot was pending in that update.
        /// </summary>
        public Matrix?[] LocalMGshotsMostRecentFirst = new Matrix?[3];
        /// <summary>
        /// Fades between 0 and 1 in steps of 0.15 depending on whether a builder target exists.
        /// </summary>
        public float CanFireBuilderTransition = 0;
        public Vector3 BuilderSelectedBlock;
        public byte BuilderSelectedColor = 0;
        /// <summary>
        /// Null when the Builder isn't selected or no free cell was found along the barrel.
        /// </summary>
        public float? BuilderSelectedBlockDistance = null;
        public byte PreviousBuildShotColor;
        public float PreviousBuilderShotDistance;

        /// <summary>
        /// One pending-shot slot per gun type, each built in the constructor with its type and this
        /// player.
        /// </summary>
        private DeferredShoot DeferredWantShootCannon;
		private DeferredShoot DeferredWantShootMachineGun;
        private DeferredShoot DeferredWantShootBuilder;
        private DeferredShoot DeferredWantShootShotgun;
		private DeferredShoot DeferredWantShootRailgun;



		/// <summary>
		/// Static resources created in LoadContent and shared by every Gun.
		/// </summary>
		public static Texture2D BGtex;
        public static Vector3[] BuilderBlocksItem;
        public static VertexBuffer BuilderAimingBlocksVB;
        public static VertexBuffer CannonAimingBlocksVB;
        /// <summary>
        /// Number of cells in the builder pattern, counted in LoadContent.
        /// </summary>
        public static int BuilderMaxAddedBlocksPerShoot;
        /// <summary>
        /// Static, so all players share it, but only the local player's UpdateSerial moves it.
        /// </summary>
        public static float ReloadIndicatorEnabledRatio = 0f;

        public float DisplayMachineGunRayTransition;
        public float DisplayBuilderBlockTransition;

        public float IsFiringAnyGunTransition;
        public float WantsToFireAnyGunTransition;

        public bool IsFiringMachineGun;
        public bool IsFiringCannon;
        public bool IsFiringBuilder;
        public bool WantsToFireAnyGun;

        /// <summary>
        /// Fraction of the cooldown elapsed for Shotgun and Railgun, clamped to 0..1; other guns
        /// report 1. Example: 0.375 after a shotgun shot, 0.375 / 0.75 = 0.5.
        /// </summary>
        public float ReloadRatio
        {
            get
            {
                float ratio = 1f;
                switch (type)
                {
                    case Type.Shotgun:
                        ratio = Updates.Time.TimeSince(LastShootTimeShotgun) / RateOfFireShotgun;
                        break;
                    case Type.Railgun:
                        ratio = Updates.Time.TimeSince(LastShootTimeRailgun) / RateOfFireRailgun;
                        break;
                }
                return Melradex.Utils.clampRatio(ratio);
            }
        }

        /// <summary>
        /// Time of the last accepted shot per gun; Reset_Serial sets these far in the past (-1000)
        /// for cannon, shotgun and railgun so the first shot passes the cooldown at once.
        /// </summary>
        public float LastShootTimeCannon;
        public float LastShootTimeBuilder;
		public float LastShootTimeShotgun;
		public float LastShootTimeRailgun;


        /// <summary>
        /// Must run before any builder shot, since FireBuilderInput_Parallel iterates
        /// BuilderBlocksItem. It scans a cube of side 2R+1, R being LevelData.ImplosionRadius, and
        /// keeps the cells that IsInsideBuilderRadius accepts; as that method stands only the
        /// origin qualifies, so the pattern holds one offset and the count is 1.
        /// </summary>
        public static void LoadContent()
        {
            BGtex = Melradex.MelradexGame.ContentManager.Load<Texture2D>("UI/gunBG");

            List<Vector3> buider = new List<Vector3>();
            List<Projectile.VertexRay> allVertexData = new List<Projectile.VertexRay>();
            Gun.BuilderMaxAddedBlocksPerShoot = 0;

            for (int i = -LevelData.ImplosionRadius; i <= LevelData.ImplosionRadius; i++)
            {
                for (int j = -LevelData.ImplosionRadius; j <= LevelData.ImplosionRadius; j++)
                {
                    for (int k = -LevelData.ImplosionRadius; k <= LevelData.ImplosionRadius; k++)
                    {
                        Point3D point = new Point3D(i, j, k);
                        if (IsInsideBuilderRadius(point))
                        {
                            Gun.BuilderMaxAddedBlocksPerShoot++;
                            Vector3 v = new Vector3(i, j, k);
                            buider.Add(v);
                            // Face positions use the cell centre, while BuilderBlocksItem keeps
                            // the cell corner.
                            v += Vector3.One * 0.5f;
                            // A face is skipped when the neighbour across it is also in the
                            // pattern, so only the outer shell is drawn. Taking absolute values
                            // mirrors the neighbour into the positive octant, which relies on the
                            // pattern being symmetric; for the single origin cell every neighbour
                            // is nonzero, so all six faces are added.
                            for (byte normal = 0; normal < 6; normal++)
                            {
                                Point3D normalP3 = (new Point3D(i, j, k) + VertexData.normalsP3[normal]);
                                normalP3 = new Point3D(Math.Abs(normalP3.X), Math.Abs(normalP3.Y), Math.Abs(normalP3.Z));
                                if (normalP3.X <= LevelData.ImplosionRadius && normalP3.Y <= LevelData.ImplosionRadius && normalP3.Z <= LevelData.ImplosionRadius && IsInsideBuilderRadius(normalP3))
                                    continue;
                                    AddAimingBlockFace(allVertexData, v, Vector3.One, normal);
                            }
                        }
                    }
                }
            }
            Gun.BuilderBlocksItem = buider.ToArray();
            Gun.BuilderAimingBlocksVB = new VertexBuffer(MelradexGame.Draw2D.Device, Projectile.VertexRay.VertexDeclaration, allVertexData.Count, BufferUsage.WriteOnly);
            Gun.BuilderAimingBlocksVB.SetData<Projectile.VertexRay>(allVertexData.ToArray());

            /*Cannonballs aiming blocks*/allVertexData.Clear();
            Vector3 v2 = Vector3.Zero;
            AddAimingBlockFace(allVertexData, v2, Vector3.One * 0.05f, 0);
            AddAimingBlockFace(allVertexData, v2, Vector3.One * 0.05f, 1);
            AddAimingBlockFace(allVertexData, v2, Vector3.One * 0.05f, 2);
            AddAimingBlockFace(allVertexData, v2, Vector3.One * 0.05f, 3);
            AddAimingBlockFace(allVertexData, v2, Vector3.One * 0.05f, 4);
            AddAimingBlockFace(allVertexData, v2, Vector3.One * 0.05f, 5);

            // For each of the six normals, another tiny cube placed BlastRadius − 1 units out
            // along that normal.
            for (byte normal = 0; normal < 6; normal++)
            {
                Vector3 normalsV3In = VertexData.normalsV3[normal];
                AddAimingBlockFace(allVertexData, normalsV3In * (LevelData.BlastRadius - 1), Vector3.One * 0.05f, 0);
                AddAimingBlockFace(allVertexData, normalsV3In * (LevelData.BlastRadius - 1), Vector3.One * 0.05f, 1);
                AddAimingBlockFace(allVertexData, normalsV3In * (LevelData.BlastRadius - 1), Vector3.One * 0.05f, 2);
                AddAimingBlockFace(allVertexData, normalsV3In * (LevelData.BlastRadius - 1), Vector3.One * 0.05f, 3);
                AddAimingBlockFace(allVertexData, normalsV3In * (LevelData.BlastRadius - 1), Vector3.One * 0.05f, 4);
                AddAimingBlockFace(allVertexData, normalsV3In * (LevelData.BlastRadius - 1), Vector3.One * 0.05f, 5);
                // For even normal indices only, a long thin box centred on the origin is also
                // added, stretched along that normal. Its cross-section comes from the normals two
                // and four steps further in VertexData.normalsV3, scaled by 0.05 × 0.2; its length
                // factor is (BlastRadius − 1) × 2 − 1, giving 5 if BlastRadius were 4.
                if (normal % 2 == 0)
                {
                    Vector3 n4 = (VertexData.normalsV3[(normal + 2) % 6] + VertexData.normalsV3[(normal + 4) % 6]) * 0.05f;
                    AddAimingBlockFace(allVertexData, Vector3.Zero, n4 * 0.2f + normalsV3In * ((LevelData.BlastRadius - 1) * 2 - 1), 0);
                    AddAimingBlockFace(allVertexData, Vector3.Zero, n4 * 0.2f + normalsV3In * ((LevelData.BlastRadius - 1) * 2 - 1), 1);
                    AddAimingBlockFace(allVertexData, Vector3.Zero, n4 * 0.2f + normalsV3In * ((LevelData.BlastRadius - 1) * 2 - 1), 2);
                    AddAimingBlockFace(allVertexData, Vector3.Zero, n4 * 0.2f + normalsV3In * ((LevelData.BlastRadius - 1) * 2 - 1), 3);
                    AddAimingBlockFace(allVertexData, Vector3.Zero, n4 * 0.2f + normalsV3In * ((LevelData.BlastRadius - 1) * 2 - 1), 4);
                    AddAimingBlockFace(allVertexData, Vector3.Zero, n4 * 0.2f + normalsV3In * ((LevelData.BlastRadius - 1) * 2 - 1), 5);
                }
            }
            Gun.CannonAimingBlocksVB = new VertexBuffer(MelradexGame.Draw2D.Device, Projectile.VertexRay.VertexDeclaration, allVertexData.Count, BufferUsage.WriteOnly);
            Gun.CannonAimingBlocksVB.SetData<Projectile.VertexRay>(allVertexData.ToArray());
        }

        /// <summary>
        /// True only for the zero offset.
        /// </summary>
        private static bool IsInsideBuilderRadius(Point3D signedDifference)
        {
            return signedDifference == Point3D.Zero;
        }

        /// <summary>
        /// Appends one quad as two triangles (six vertices) for the face on the side given by
        /// normal. Corners are offset + scale × (n ± n2 ± n4), with the scale applied per component
        /// and each axis vector pre-scaled by 0.55, so a unit scale gives a face 1.1 wide that sits
        /// just outside a unit block.
        /// </summary>
        private static void AddAimingBlockFace(List<Projectile.VertexRay> aimingBlocksVD, Vector3 offset, Vector3 scale, byte normal)
        {
            float blockScale = 0.55f;
            Vector3 normalsV3In = VertexData.normalsV3[normal] * blockScale;
            Vector3 n2 = VertexData.normalsV3[(normal + 2) % 6] * blockScale;
            Vector3 n4 = VertexData.normalsV3[(normal + 4) % 6] * blockScale;

            Vector3 blockUpUpRight = offset + (scale * (normalsV3In + n2 + n4));
            Vector3 blockUpDownRight = offset + (scale * (normalsV3In + n2 - n4));
            Vector3 blockDownDownRight = offset + (scale * (normalsV3In - n2 - n4));
            Vector3 blockDownUpRight = offset + (scale * (normalsV3In - n2 + n4));

            // Each face gets a grey level between 0.9 and 1.0 from Lerp of RandomRatio, so
            // adjacent faces shade slightly differently.
            Vector3 randomColor = Vector3.One * MathHelper.Lerp(0.9f, 1.0f, Melradex.Utils.RandomRatio);

            // Odd normals list the same corners in reverse winding, which decides which side of
            // the triangle is treated as the front when back-face culling is on.
            if (normal % 2 == 0)
            {
                aimingBlocksVD.Add(new Projectile.VertexRay(blockUpUpRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockDownDownRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockUpDownRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockDownDownRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockUpUpRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockDownUpRight, randomColor));
            }
            else
            {
                aimingBlocksVD.Add(new Projectile.VertexRay(blockUpUpRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockUpDownRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockDownDownRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockDownDownRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockDownUpRight, randomColor));
                aimingBlocksVD.Add(new Projectile.VertexRay(blockUpUpRight, randomColor));
            }
        }

        /// <summary>
        /// Timing fields start at their default of zero here; Reset_Serial sets the starting
        /// values.
        /// </summary>
        public Gun(Player player)
        {
            this.player = player;

            DeferredWantShootCannon = new DeferredShoot(Type.Mortar, player);
            DeferredWantShootMachineGun = new DeferredShoot(Type.MG, player);
            DeferredWantShootBuilder = new DeferredShoot(Type.Builder, player);
            DeferredWantShootShotgun = new DeferredShoot(Type.Shotgun, player);
            DeferredWantShootRailgun = new DeferredShoot(Type.Railgun, player);
        }

        /// <summary>
        /// Sets previous to -1, which matches no Type, so Transition shows only the current gun.
        /// Setting transition to 0 makes the gun animate in and blocks switching and firing for
        /// eight updates.
        /// </summary>
        public void Reset_Serial()
        {
            LastShootTimeCannon = -1000;
            LastShootTimeBuilder = 0;
			LastShootTimeShotgun = -1000;
			LastShootTimeRailgun = -1000;

			DeferredWantShootShotgun.Wanted = false;
            DeferredWantShootRailgun.Wanted = false;

            DisplayMachineGunRayTransition = 0f;
            DisplayBuilderBlockTransition = 0f;

            IsFiringAnyGunTransition = 0f;
            WantsToFireAnyGunTransition = 0f;

            DeferredWantShootCannon.Wanted = false;
            DeferredWantShootMachineGun.Wanted = false;
            DeferredWantShootBuilder.Wanted = false;

            this.transition = 0f;

            this.previous = (Gun.Type)(-1);

            for (int i = 0; i < LocalMGshotsMostRecentFirst.Length; i++)
            {
                LocalMGshotsMostRecentFirst[i] = null;
            }
        }

        /// <summary>This switches the currently available gun. Will do nothing when already transitioning.</summary>
        /// <param name="sens">Switch next (true) or previous (false) gun.</param>
        public void Switch(bool sens)
        {
            // Switching is ignored while a level is loading.
            if (LevelData.Loading)
            {
                return;
            }

            if (this.transition < 1f)
            {
                // We do not allow to interrupt transition
                return;
            }

            // Remembered so Transition can fade the old gun out while the new one fades in.
            previous = this.type;
            do
            {
                // Adding NbGuns before the modulo keeps the result non-negative: from Mortar (0)
                // going back gives (0 − 1 + 5) % 5 = 4, Builder, which is never allowed, so the
                // loop steps on to Railgun (3). The loop ends because Mortar is always allowed.
                type = (Type)(((int)type + (sens ? 1 : -1) + Gun.NbGuns) % Gun.NbGuns);
            } while (ChoiceNotAllowedWithCurrentLoadout);
            
            transition = 0f;
        }

        /// <summary>
        /// By precedence this reads (not Mortar and not the loadout choice) or Builder: Mortar is
        /// always allowed, the loadout gun is allowed unless it is the Builder, and the Builder is
        /// always rejected.
        /// </summary>
        public bool ChoiceNotAllowedWithCurrentLoadout => type != Gun.Type.Mortar && type != player.LoadOutChoice || type == Gun.Type.Builder;

        /// <summary>
        /// The reload indicator uses this gun's own player, while the local-player check and
        /// builder search further down use the player argument.
        /// </summary>
        public void UpdateSerial(Player player)
        {
            if (this.transition < 1f && !LevelData.Loading)
            {
                // Eight additions of 1/8 reach exactly 1, releasing the switch and firing locks.
                this.transition += 1f / 8f;
            }
			
            if (this.player.IsTheLocalPlayer)
            {
                // Rises by 0.2 per update while reloading and falls when ready, so a full swing
                // takes five updates.
                Gun.ReloadIndicatorEnabledRatio += 0.2f * (ReloadRatio >= 1f ? -1 : 1);
                Gun.ReloadIndicatorEnabledRatio = Melradex.Utils.clampRatio(Gun.ReloadIndicatorEnabledRatio);
            }

            // Slots are shifted oldest first; shifting in the other order would copy slot 0 into
            // both older slots.
            LocalMGshotsMostRecentFirst[2] = LocalMGshotsMostRecentFirst[1]; // must do first
            LocalMGshotsMostRecentFirst[1] = LocalMGshotsMostRecentFirst[0]; // must do second
            if (!DeferredWantShootMachineGun.Wanted)
            {
                LocalMGshotsMostRecentFirst[0] = null;
            }
            else
            {
                // Reads the local player's pose, not this gun's player, and stores the firing exit
                // position in the matrix translation.
                Matrix Orientation = Player.LocalPlayer.Movement.StateSimulation.orientationGuns;
                Orientation.Translation = Player.LocalPlayer.Movement.StateSimulation.ComputeCannonExitPosForFiring;
                LocalMGshotsMostRecentFirst[0] = Orientation;
            }

            // Runs for every player before the local-only return below, so every pending shot gets
            // a fresh pose and time; slots that aren't wanted are left untouched.
            DeferredWantShootCannon.Compute();
            DeferredWantShootMachineGun.Compute();
            DeferredWantShootBuilder.Compute();
            DeferredWantShootShotgun.Compute();
            DeferredWantShootRailgun.Compute();

            // Everything after this drives the local player's aiming aids and fades.
            if (!player.IsTheLocalPlayer)
                return;
            if (type == Type.Builder)
            {
                BuilderSelectedBlockDistance = null;
                Matrix Orientation = player.Movement.StateSimulation.Orientation(Tank.IndexCannon);
                Vector3 posExitPos = player.Movement.CannonExitPos;
                // Marches from the cannon exit in whole-unit steps and stops at the first free
                // cell touching a solid one; if none is found within BuilderMaxLen, the distance
                // stays null and ShootBuilder refuses to fire.
                for (int i = 1; i <= Gun.BuilderMaxLen; i++)
                {
                    Point3D nextPoint = Point3D.FromVector3(posExitPos + Orientation.Forward * i);
                    Block.Type fullType;
                    if (Gun.BuilderPosAvailable(nextPoint, Orientation.Forward, out fullType))
                    {
                        // The new block takes the type of the solid neighbour it attaches to.
                        BuilderSelectedColor = (byte)fullType;
                        BuilderSelectedBlockDistance = i;
                        BuilderSelectedBlock = nextPoint.ToVector3;
                        break;
                    }
                }
            }
            else
            {
                BuilderSelectedBlockDistance = null;
            }

            CanFireBuilderTransition += 0.15f * (!BuilderSelectedBlockDistance.HasValue ? -1 : 1);
            CanFireBuilderTransition = Melradex.Utils.clampRatio(CanFireBuilderTransition);

            // The MG aim ray shows while the MG could fire but isn't firing, fading by 0.25 per
            // update.
            DisplayMachineGunRayTransition = Melradex.Utils.clampRatio(DisplayMachineGunRayTransition + (CanFireMachineGun && !IsFiringMachineGun ? 0.25f : -0.25f));
            // The builder target marker vanishes at once during the builder cooldown and fades
            // back in at 0.1 per update.
            DisplayBuilderBlockTransition = Melradex.Utils.clampRatio(DisplayBuilderBlockTransition + (HasBeenFiringBuilder ? -1f : 0.1f));

            IsFiringAnyGunTransition = Melradex.Utils.clampRatio(IsFiringAnyGunTransition + 0.1f * (IsFiringAnyGun ? 1 : -1));
            WantsToFireAnyGunTransition = Melradex.Utils.clampRatio(WantsToFireAnyGunTransition + 0.1f * (WantsToFireAnyGun ? 1 : -1));
        }

        /// <summary>
        /// A cell qualifies if it lies inside the level, is not solid, and one of seven neighbours
        /// toward the direction of travel is solid. The neighbours are the sign steps on each axis
        /// and their sums. Example: forward (0.6, −0.8, 0) gives steps +X and −Y and a zero Z step,
        /// so +X, −Y and +X−Y are checked and the Z variants repeat them. Because ||
        /// short-circuits, fullType keeps the type of the first solid neighbour found.
        /// </summary>
        private static bool BuilderPosAvailable(Point3D pointTested, Vector3 orientationForward, out Block.Type fullType)
        {
            Point3D p1 = Point3D.UnitX * Math.Sign(orientationForward.X);
            Point3D p2 = Point3D.UnitY * Math.Sign(orientationForward.Y);
            Point3D p3 = Point3D.UnitZ * Math.Sign(orientationForward.Z);
            fullType = BlockData.Block.Type.None;
            return LevelData.Current.IsInside(pointTested) 
                && !LevelData.Current.IsSolid(pointTested)
                && (Gun.IsSolidForBuilder(pointTested + p1, out fullType) || Gun.IsSolidForBuilder(pointTested + p2, out fullType) || Gun.IsSolidForBuilder(pointTested + p1 + p2, out fullType)
                || Gun.IsSolidForBuilder(pointTested + p3, out fullType) || Gun.IsSolidForBuilder(pointTested + p3 + p1, out fullType) || Gun.IsSolidForBuilder(pointTested + p3 + p2, out fullType) || Gun.IsSolidForBuilder(pointTested + p3 + p1 + p2, out fullType));
        }

        /// <summary>
        /// Linear search of the pending-block list; returns the index of a pending block at that
        /// cell, or -1.
        /// </summary>
        public static int NotYetCommited(Point3D pointTested)
        {
            for (int i = 0; i < Projectile.CreatedBlocksNotYetCommited.Count; i++)
                if (Projectile.CreatedBlocksNotYetCommited[i].Position == pointTested)
                    return i;
            return -1;
        }

        /// <summary>
        /// Cells below Y = 0 count as Barrier blocks, so the builder can attach to the floor.
        /// </summary>
        private static bool IsSolidForBuilder(Point3D pointTested, out Block.Type fullType)
        {
            if (pointTested.Y < 0) // We do not forget about the ground!
            {
                fullType = BlockData.Block.Type.Barrier;
                return true;
            }
            if (LevelData.Current.IsSolid(pointTested, out fullType))
                return true;
            fullType = BlockData.Block.Type.None;
            return false;
        }

        /* Some properties */
        private bool IsFiringAnyGun {
            // Only the cannon, MG and builder set these flags; shotgun and railgun shots set none
            // of them.
            get
            {
                return IsFiringCannon || IsFiringMachineGun || IsFiringBuilder;
            }
        }
        /// <summary>
        /// True during the builder cooldown after the last accepted builder shot.
        /// </summary>
        public bool HasBeenFiringBuilder
        {
            get
            {
                return (Updates.Time.TimeSince(this.LastShootTimeBuilder) < Gun.RateOfFireBuilder);
            }
        }
        public bool HasBeenFiringCannon
        {
            get
            {
                return (Updates.Time.TimeSince(this.LastShootTimeCannon) < Gun.RateOfFireCannon);
            }
        }
        /// <summary>
        /// The MG has no cooldown; only level loading blocks it.
        /// </summary>
        private bool CanFireMachineGun
        {
            get {
                return !LevelData.Loading;
            }
        }
        /// <summary>
        /// Clears the per-frame flags so they only reflect input that Shoot_Serial sees again in
        /// the current frame.
        /// </summary>
        public void StartFrame()
        {
            IsFiringMachineGun = false;
            IsFiringCannon = false;
            IsFiringBuilder = false;
            WantsToFireAnyGun = false;
        }

        /// <summary>
        /// Acts only when the movement reports it is not a network prediction. At most one pending
        /// shot is fired per call, in the fixed order MG, cannon, builder, shotgun, railgun; the
        /// rest stay pending for later calls. It reads the pose that Compute stored, so
        /// UpdateSerial must run between Want and this call.
        /// </summary>
        public void FireWantedInput_Parallel()
        {
            if (!player.Movement.IsNotNetworkPrediction)
                return;

            if(DeferredWantShootMachineGun.Wanted)
            {
                DeferredWantShootMachineGun.Wanted = false;
                // The MG projectile is only spawned locally; no NetSend registration is made for
                // it here.
                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewMachineGunProjectile(DeferredWantShootMachineGun.Position, DeferredWantShootMachineGun.Orientation, DeferredWantShootMachineGun.Time, player.Index));
                return;
            }
            
            if(DeferredWantShootCannon.Wanted)
            {
                DeferredWantShootCannon.Wanted = false;
                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewCannonProjectile(DeferredWantShootCannon.Position, DeferredWantShootCannon.Orientation.Forward, DeferredWantShootCannon.Time, player.Index));
                NetSend.RegisterLocalProjectile_Parallel(SpecialBlocks.Vertex.Type.CannonProjectile, DeferredWantShootCannon.Position, DeferredWantShootCannon.Orientation.Forward, DeferredWantShootCannon.Time);
                GenerateCannonShootParticles(DeferredWantShootCannon.Position);
                return;
            }

            if(DeferredWantShootBuilder.Wanted)
            {
                // The implosion is recorded at the target cell before any blocks are queued.
                LevelData.RecentExplosions.AddImplosion_Parallel(Point3D.FromVector3(DeferredWantShootBuilder.FinalPos));//for QueueForAdding/QueueForRemoving
                Vector3 finalPos = DeferredWantShootBuilder.FinalPos;
                Vector3 position = DeferredWantShootBuilder.Position;
                // Unlike the other guns, the pending flag is cleared only after the blocks are
                // queued.
                FireBuilderInput_Parallel(position, finalPos, DeferredWantShootBuilder.Time, (Block.Type)DeferredWantShootBuilder.ColorCode);
                DeferredWantShootBuilder.Wanted = false;
                NetSend.RegisterLocalProjectile_Parallel(SpecialBlocks.Vertex.Type.BuilderProjectile, position, finalPos, DeferredWantShootBuilder.Time);
                return;
            }

            if (DeferredWantShootShotgun.Wanted)
            {
                DeferredWantShootShotgun.Wanted = false;

                // Each pellet flies along the normalised sum of the barrel direction and its own
                // random offset; only the plain barrel direction is sent to NetSend.
                RandomizeShotgunOffsets();
                foreach (Vector3 shotgunOffset in shotgunOffsets)
                {
                    SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewShotgunProjectile(DeferredWantShootShotgun.Position, Vector3.Normalize(DeferredWantShootShotgun.Orientation.Forward + shotgunOffset), DeferredWantShootShotgun.Time, player.Index));
                }

                NetSend.RegisterLocalProjectile_Parallel(SpecialBlocks.Vertex.Type.ShotgunProjectile, DeferredWantShootShotgun.Position, DeferredWantShootShotgun.Orientation.Forward, DeferredWantShootShotgun.Time);
                return;
            }

            if (DeferredWantShootRailgun.Wanted)
            {
                DeferredWantShootRailgun.Wanted = false;

                Vector3 p1 = DeferredWantShootRailgun.Position;
                Vector3 p1Direction = DeferredWantShootRailgun.Orientation.Forward;
                Vector3 p2 = p1 + p1Direction;

                // Samples every third unit of Forward, from 1 to 397. On the first solid sample p2
                // steps back three units to the previous free sample, unless that was the first
                // sample (i = 1), where there is nothing to step back to. Example: solid first at
                // i = 10 gives p2 = p1 + 7 × Forward. With no hit, p2 stays at p1 + 397 × Forward.
                for (int i = 1; i < 400; i += 3)
                {
                    p2 = p1 + (i * p1Direction);
                    if (LevelData.Current.IsSolid(Point3D.ConvertFromFloat(p2)))
                    {
                        if (i <= 3)
                            break; // No precedent
                        p2 -= 3 * p1Direction;
                        break;
                    }
                }

                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewRailgunProjectile(p1, p2, DeferredWantShootRailgun.Time, player.Index));
                // The network registration passes 0 as the time, while the local projectile uses
                // the shot time.
                NetSend.RegisterLocalProjectile_Parallel(SpecialBlocks.Vertex.Type.RailgunProjectile, p1, p2, 0);

                return;
            }
        }
        /// <summary>
        /// Each component is Lerp between −1 and 1 driven by RandomRatio, then the vector is scaled
        /// by 0.02, giving a small spread around the barrel direction.
        /// </summary>
        public void RandomizeShotgunOffsets()
        {
            for (int i = 0; i < Gun.ShotgunProjPerShoot; i++)
            {
                shotgunOffsets[i].X = MathHelper.Lerp(-1.0f, 1.0f, Melradex.Utils.RandomRatio);
                shotgunOffsets[i].Y = MathHelper.Lerp(-1.0f, 1.0f, Melradex.Utils.RandomRatio);
                shotgunOffsets[i].Z = MathHelper.Lerp(-1.0f, 1.0f, Melradex.Utils.RandomRatio);
                shotgunOffsets[i] *= 0.02f;
            }
        }
        /// <summary>
        /// Skipped for the local player. It emits particles in a ring around the barrel by rotating
        /// the gun's right vector about its forward axis in steps of 2π/30. Each particle starts
        /// slightly out from the exit point and pushed forward along the barrel, and moves outward
        /// at the ParticleShoot speed plus four times the tank's velocity.
        /// </summary>
        public void GenerateCannonShootParticles(Vector3 cannonExitPos)
        {
            if (player.IsTheLocalPlayer)
                return;

            Vector3 rt = player.Movement.StateDisplay.orientationGuns.Right;
            float inc = MathHelper.TwoPi / 30f;
            for (float i = 0; i < MathHelper.TwoPi; i += inc)
            {
                Vector3 rd = Vector3.Transform(rt, Matrix.CreateFromAxisAngle(player.Movement.StateDisplay.orientationGuns.Forward, i));
                ParticleBlocks.Add_Parallel(SpecialBlocks.Vertex.NewParticleShoot(cannonExitPos + (rd * 1f * 0.05f) // Cannon Dynamic scaling in TankBase/Tank.cs
                    + (player.Movement.StateDisplay.orientationGuns.Forward * Tank.BoundUp * 0.3f) // ~ 0.3f * cannonLength in TankBase/AnimationCloset.cs
                    , (rd * SpecialBlocks.Vertex.Speeds[(int)SpecialBlocks.Vertex.Type.ParticleShoot]) + (player.Movement.StateDisplay.velocity * 4.0f)));
            }
            // Stamping the cannon time for a remote tank lets the recoil and HasBeenFiringCannon
            // properties react to its shots too.
            if (NetGame.IsNetworkGame && !player.IsTheLocalPlayer)
                LastShootTimeCannon = (float)Updates.Time.CurrentTime;
        }

        /// <summary>
        /// When the target cell already holds a pending block, the target is pulled back toward the
        /// shooter by ImplosionRadius units and re-centred on a cell. Each pattern cell that is
        /// free, inside the level and not pending gets a builder projectile and is appended to the
        /// pending list, so a later shot before the commit cannot claim it again.
        /// </summary>
        public static void FireBuilderInput_Parallel(Vector3 startPos, Vector3 finalPosCenter, float time, Block.Type color)
        {
            if(NotYetCommited(Point3D.ConvertFromFloat(finalPosCenter)) >= 0)
            {
                //relative position
                Vector3 heading = finalPosCenter - startPos;
                finalPosCenter = Point3D.ConvertFromFloat(finalPosCenter - Vector3.Normalize(heading) * LevelData.ImplosionRadius).ToVector3 + Vector3.One * 0.5f;
            }
            foreach (Vector3 v in BuilderBlocksItem)
            {
                Vector3 endPos = finalPosCenter + v;
                Point3D finalPos = Point3D.ConvertFromFloat(endPos);
                if (LevelData.Current.IsSolid(finalPos) || !LevelData.Current.IsInside(finalPos) || NotYetCommited(finalPos) >= 0)
                    continue;
                Block.BlockAndColor newBlockToCommit = new Block.BlockAndColor(finalPos, color, 0, 0, false);
                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewBuilderProjectile(startPos, endPos, (byte)color, time)); // costs little as is_solid must be called anyway
                Projectile.CreatedBlocksNotYetCommited.Add(newBlockToCommit);
            }
        }

        /// <summary>
        /// Fire what is possible (gun, and cannon if it has been already fired for more than 0.5f seconds).
        /// </summary>
        public void Shoot_Serial()
        {
            // Firing needs a loaded level, a living player, an enabled network player and a
            // finished gun switch.
            if (LevelData.Loading)
                return;
            if (this.player.Movement.Dead)
                return;
            if (!this.player.NetPlayer.Enabled)
                return;
            if (this.transition < 1f)
            {
                return;
            }
            // Set even when the chosen gun then refuses because of its cooldown.
            this.WantsToFireAnyGun = true;
            switch (type)
            {
                case Type.Mortar:
                    ShootCannon();
                    break;
                case Type.MG:
                    ShootMachineGun();
                    break;
                case Type.Builder:
                    ShootBuilder();
                    break;
                case Type.Shotgun:
                    ShootShotgun();
                    break;
                case Type.Railgun:
                    ShootRailgun();
                    break;
            }
        }

        /// <summary>
        /// A triangle pulse over the 0.33 recoil duration: it rises to 0.15 at the midpoint and
        /// falls back, and is 0 at both ends. Example: 0.0825 after the shot, the fraction is 0.25
        /// and the result 0.25 × 2 × 0.15 = 0.075.
        /// </summary>
        public float RecoilRatioShotgun
        {
            get
            {
                float timeSinceShoot = Updates.Time.TimeSince(LastShootTimeShotgun);
                float RecoilPosturePercentage = timeSinceShoot / CannonFireRotationImpulseDuration;
                if (RecoilPosturePercentage > 0 && RecoilPosturePercentage < 1)
                {
                    return ((RecoilPosturePercentage < 0.5) ? RecoilPosturePercentage * 2 : 1 - (RecoilPosturePercentage - 0.5f) * 2) * 0.15f;
                }
                return 0;
            }
        }

        /// <summary>
        /// Same triangle pulse for the cannon, except that the endpoints 0 and 1 are included.
        /// Example: fraction 0.75 gives (1 − 0.25 × 2) × 0.15 = 0.075.
        /// </summary>
        public float CannonFireRotationImpulse
        {
            get
            {
                float timeSinceShoot = Updates.Time.TimeSince(LastShootTimeCannon);
                float RecoilPosturePercentage = timeSinceShoot / CannonFireRotationImpulseDuration;
                if (RecoilPosturePercentage < 0 || RecoilPosturePercentage > 1)
                {
                    return 0;
                }
                return ((RecoilPosturePercentage < 0.5f) ? RecoilPosturePercentage * 2.0f : 1.0f - (RecoilPosturePercentage - 0.5f) * 2.0f) * 0.15f;
            }
        }
        public bool CurrentlyCannonFireRotationImpulse { get { return Updates.Time.TimeSince(LastShootTimeCannon) < CannonFireRotationImpulseDuration; } }
        private const float CannonFireRotationImpulseDuration = 0.33f;

        /// <summary>
        /// IsFiringCannon is set whenever the button is held, even during the cooldown; the stamped
        /// time gates the next shot, while the projectile's time comes later from Compute.
        /// </summary>
        private void ShootCannon()
        {
            float now = (float)Updates.Time.CurrentTime;
            IsFiringCannon = true;
            if (now - this.LastShootTimeCannon > Gun.RateOfFireCannon)
            {
                this.LastShootTimeCannon = now;
                DeferredWantShootCannon.Want();
            }
        }
        /// <summary>
        /// Called on every held frame; Want ignores repeats while a round is pending, so at most
        /// one MG round is queued per consume.
        /// </summary>
        private void ShootMachineGun()
        {
            if (CanFireMachineGun)
            {
                DeferredWantShootMachineGun.Want();
                IsFiringMachineGun = true;
            }
        }
        /// <summary>
        /// Same cooldown scheme as the cannon, but no firing flag is set.
        /// </summary>
        private void ShootShotgun()
        {
            float now = (float)Updates.Time.CurrentTime;
            if (now - this.LastShootTimeShotgun > Gun.RateOfFireShotgun)
            {
                this.LastShootTimeShotgun = now;
                DeferredWantShootShotgun.Want();
            }
        }
        private void ShootRailgun()
        {
            float now = (float)Updates.Time.CurrentTime;
            if (now - this.LastShootTimeRailgun > Gun.RateOfFireRailgun)
            {
                this.LastShootTimeRailgun = now;
                DeferredWantShootRailgun.Want();
            }
        }
        /// <summary>
        /// Without a target, neither the firing flag nor the cooldown changes.
        /// </summary>
        private void ShootBuilder()
        {
            if (!BuilderSelectedBlockDistance.HasValue)
                return;
            IsFiringBuilder = true;
            float now = (float)Updates.Time.CurrentTime;
            if (now - this.LastShootTimeBuilder > Gun.RateOfFireBuilder)
            {
                this.LastShootTimeBuilder = now;
                DeferredWantShootBuilder.Want();
            }
        }

        /* This is for display purpose only */
        public float Transition(Type g)
        {
            return MathHelper.SmoothStep(0f, 1f, (type == g ? this.transition : (previous == g ? 1f - this.transition : 0f)));
        }
    }
}
