/*
 * Keeps a fixed pool of projectile and particle instances and draws each one as an instanced copy
 * of a block mesh. Every instance stores only its spawn position, initial velocity, a packed
 * integer Info field and its start time. Per-type speed, gravity, lifetime, colour and scale
 * tables are filled once by LoadContent and sent to the effect, so LoadContent must run before
 * anything else here. Each frame, CopyGameTimeBeforeUpdate_Parallel advances the clock,
 * Update_Parallel compacts out dead entries and re-uploads the buffer when it changed,
 * Add_Parallel appends new instances, and Draw issues one instanced call over the last uploaded
 * count.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlockData;
using BlockShader;
using Melradex;
using Time = BlockBase.Updates.Time;

namespace BlockBase
{
    /// <summary>
    /// All state is static, so there is a single shared pool. VertexDataArray, vertexCount, dirtyVB
    /// and DrawnVertexCount must stay consistent across Add_Parallel, Update_Parallel and Draw.
    /// </summary>
    public class SpecialBlocks
    {
        /// <summary>
        /// Set whenever the CPU array differs from the GPU buffer, either by an append or by
        /// removals during compaction. It is cleared only after SetData succeeds, so a failed
        /// upload is retried on the next update.
        /// </summary>
        static bool dirtyVB = false;

        // common data
        static DynamicVertexBuffer VertexBuffer;
        /// <summary>
        /// Number of instances in the last successful upload; Draw uses this, not vertexCount, so
        /// fresh additions show only after the next Update_Parallel uploads them.
        /// </summary>
        public static int DrawnVertexCount;
        /// <summary>
        /// Equals the dynamic buffer's capacity (10000 after LoadContent) and bounds
        /// VertexDataArray.
        /// </summary>
        static int MaxCount;

        /// <summary>
        /// CPU mirror of the instance buffer; only indices below vertexCount are live.
        /// </summary>
        static Vertex[] VertexDataArray;
        public static int VertexCount { get { return vertexCount; } }
        
        /// <summary>
        /// Per-instance data bound as the second stream beside the block model's vertex buffer. The
        /// declaration lays it out as 36 bytes: two Vector3 values at offsets 0 and 12, then three
        /// floats at 24, 28 and 32.
        /// </summary>
        public struct Vertex : IVertexType
        {
            public Vector3 InitialPosition, InitialVelo;
            /// <summary>
            /// Info is an integer bitfield carried in a float. Floats hold integers exactly only up
            /// to 2^24, so every packed value must stay below 16,777,216. RandomFactor's meaning
            /// depends on the type.
            /// </summary>
            public float Info, StartTime, RandomFactor;

            /// <summary>
            /// The three tables are indexed by the Type value and have 16 slots to match the 4-bit
            /// type field. They stay all zero until LoadType fills them.
            /// </summary>
            public static readonly float[] LifeTimes = new float[16];
            public static readonly float[] Speeds = new float[16];
            public static readonly float[] Gravitys = new float[16];

            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Position, 2),
                new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 0),
                new VertexElement(28, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 2));

            /// <summary>
            /// Truncates Info to an int and keeps the low 4 bits. Example: 3 + (5 &lt;&lt; 4) + (2
            /// &lt;&lt; 8) = 595, and 595 &amp; 0xF = 3, which is MachineGunProjectile.
            /// </summary>
            public int UnpackType { get { return (int)Info & 0xF; } }

            public Vector3 ComputePositionWithGameTime(float gameTimeUnpaused)
            {
                // Time since spawn on the same clock that stamped StartTime.
                float timeSinceSpawnUnpaused = gameTimeUnpaused - StartTime;
                return ComputePositionWithElapsedTime(timeSinceSpawnUnpaused);
            }

            /// <summary>
            /// CPU-side replica of the motion for four types only. Any other type, Railgun
            /// included, throws NotSupportedException, so callers must filter by type first.
            /// </summary>
            public Vector3 ComputePositionWithElapsedTime(float time)
            {
                int type = UnpackType;

                switch ((Vertex.Type)type)
                {
                    case Vertex.Type.ParticleEmitter:
                        // For emitter particles, RandomFactor is in [0.5, 2] and scales the clock,
                        // so a factor of 2 makes the whole arc play twice as fast.
                        return ComputePositionProjWithGravity(InitialPosition, InitialVelo, time * RandomFactor, type); // RandomFactor = lifetime
                    case Vertex.Type.CannonProjectile:
                        return InitialPosition + InitialVelo * time;
                    case Vertex.Type.MachineGunProjectile:
                        // Subtracts the same half length that
                        // MachineGunInitPos_WithOffsetForwardAndRandom added forward. When Forward
                        // is a unit vector, the position at time 0 is therefore the muzzle point
                        // plus jitter.
                        return InitialPosition + InitialVelo * time - Vector3.Normalize(InitialVelo) * HalfLengthMGproj;
                    case Vertex.Type.ShotgunProjectile:
                        return InitialPosition + InitialVelo * time;
                    case Vertex.Type.RailgunProjectile:
                        throw new NotSupportedException();
                    default:
                        throw new NotSupportedException();
                }
            }

            /// <summary>
            /// The drop grows with the square of the fraction of lifetime elapsed, so it reaches
            /// Gravitys[type] exactly at the end of life. Example for the emitter: gravity 400/20 =
            /// 20 and lifetime 3, so at t = 1.5 the fraction is 0.5 and the drop is 20 × 0.25 = 5.
            /// </summary>
            public static Vector3 ComputePositionProjWithGravity(Vector3 InitialPosition, Vector3 InitialVelo, float time, int typeInteger)
            {
                Vector3 p = InitialPosition + InitialVelo * time;
                float relativeTime = time / LifeTimes[typeInteger];
                return p + Vector3.Down * (float)Math.Pow(relativeTime, 2d) * Gravitys[typeInteger];
            }
            /// <summary>
            /// Values run from 0 to 10, so they fit the 4-bit mask used by UnpackType and the
            /// 16-slot tables.
            /// </summary>
            public enum Type
            {
                CannonProjectile = 0,
                ParticleExplodingBlock = 1,
                ParticleProjTrail = 2,
                MachineGunProjectile = 3,
                BuilderProjectile = 4,
                ParticleShoot = 5,
                ParticleEmitter = 6,
                ParticleTracks = 7,
                ParticleProjTrailWhite = 8,
                ShotgunProjectile = 9,
                RailgunProjectile = 10
            }
            
            VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }
            /// <summary>
            /// Without an explicit start time, the instance is stamped with Time.CurrentTime at
            /// creation.
            /// </summary>
            private Vertex(Vector3 initialPos, Vector3 initialVelo, float info, float randomFactor) 
                : this(initialPos,initialVelo,info,randomFactor, (float)Time.CurrentTime){}

            private Vertex(Vector3 initialPos, Vector3 initialVelo, float info, float randomFactor, float startTime)
            {
                InitialPosition = initialPos;
                InitialVelo = initialVelo;
                Info = info;
                StartTime = startTime;
                RandomFactor = randomFactor;
            }

            /// <summary>
            /// The velocity is the given direction times the scaled cannon speed (2000/20 = 100). A
            /// non-unit direction changes the actual speed.
            /// </summary>
            public static Vertex NewCannonProjectile(Vector3 initialPosition, Vector3 initialDirection, float startTime, int shooterLocalIndex)
            {
                return new Vertex(initialPosition,
                    initialDirection * Speeds[(int)Vertex.Type.CannonProjectile],
                    PackInfoCollidableProjectile(Vertex.Type.CannonProjectile, shooterLocalIndex),
                    0f,
                    startTime);
            }

            public static Vertex NewBuilderProjectile(Vector3 initialPosition, Vector3 finalPosition, byte colorCode, float startTime)
            {
                // The full 3D distance to the target drives the speed; the projectile's own Speeds
                // slot is not used.
                Vector3 veloDir = finalPosition - initialPosition;
                float distHorizontalTravel = veloDir.Length();
                // Speed = distance × 4 / lifetime, so the target is reached after a quarter of the
                // 1.98 s lifetime (0.495 s). Example: 10 units gives about 20.2 units/s.
                float veloTotal = distHorizontalTravel * 4f / Vertex.LifeTimes[(int)Type.BuilderProjectile];
                return new Vertex(
                    initialPosition,
                    Vector3.Normalize(veloDir) * veloTotal,
                    PackInfoBuilderProjectile(Type.BuilderProjectile, colorCode),
                    0f,
                    startTime);
            }

            public static Vertex NewExplodingBlock(Point3D blockPos, Vector3 explosionDir, Block.Type blockType, float randomFactor, byte shading, int smallParticleCode)
            {
                // Adds an upward bias of 1 to 3 and an outward push of 0 to 0.5 on X and Z,
                // following the sign of the incoming direction. The result is then normalized, so
                // only the direction changes.
                explosionDir = Vector3.Normalize(explosionDir + new Vector3(Utils.RandomBetween(0f, 0.5f) * Math.Sign(explosionDir.X), Utils.RandomBetween(1f, 3f), Utils.RandomBetween(0f, 0.5f) * Math.Sign(explosionDir.Z)));
                // A nonzero small-particle code halves the launch speed.
                if (smallParticleCode > 0)
                    explosionDir *= 0.5f;

                // Spawns at the block's centre, half a unit in from its corner. The start time is
                // taken from the current clock.
                return new Vertex(blockPos.ToVector3 + Vector3.One * 0.5f,
                    explosionDir * Vertex.Speeds[(int)Vertex.Type.ParticleExplodingBlock],
                    PackInfoExploding(blockType, shading, smallParticleCode),
                    randomFactor);
            }
            /// <summary>
            /// The default overload scales and jitters the given velocity.
            /// </summary>
            public static Vertex NewParticleProjTrail(Vector3 pos, Vector3 velo, bool isSpecialWhite) { return NewParticleProjTrail(pos, velo, isSpecialWhite, true); }

            public static Vertex NewParticleProjTrail(Vector3 pos, Vector3 velo, bool isSpecialWhite, bool randomizeAndScaleVelocity)
            {
                if (randomizeAndScaleVelocity)
                {
                    // The trail speed is 1/20, so the given velocity is shrunk to 5%. The jitter
                    // then adds up to ±0.1 per axis.
                    velo *= Vertex.Speeds[(int)Vertex.Type.ParticleProjTrail];
                    velo += new Vector3(Utils.RandomBetween(-1f, 1f), Utils.RandomBetween(-1f, 1f), Utils.RandomBetween(-1f, 1f)) * 2f * 0.05f;
                }

                return new Vertex(pos,
                    velo,
                    PackInfo(isSpecialWhite ? Vertex.Type.ParticleProjTrailWhite : Vertex.Type.ParticleProjTrail),
                    0f);
            }
            public static Vertex NewParticleEmitter(Vector3 pos)
            {
                // Mostly upward, with up to ±0.3 sideways on X and Z, then scaled by the emitter
                // speed of 5.
                Vector3 velo = Vector3.Up + Vector3.UnitX * Utils.RandomBetween(-1f, 1f) * 0.3f + Vector3.UnitZ * Utils.RandomBetween(-1f, 1f) * 0.3f;

                return new Vertex(pos,
                    velo * Vertex.Speeds[(int)Vertex.Type.ParticleEmitter],
                    PackInfo(Vertex.Type.ParticleEmitter),
                    Utils.RandomBetween(0.5f, 2f));
            }
            private static Vector3 MachineGunInitPos_WithOffsetForwardAndRandom(Vector3 pos, Matrix veloOrientation)
            {
                // Jitter of up to ±0.015 along the orientation's Left and Up axes.
                Vector3 randomVector = (veloOrientation.Left * Utils.RandomBetween(-1f, 1f) + veloOrientation.Up * Utils.RandomBetween(-1f, 1f)) * 0.3f * 0.05f;
                // Pushes the spawn point forward by half the bullet length;
                // ComputePositionWithElapsedTime undoes this offset.
                return pos + veloOrientation.Forward * HalfLengthMGproj + randomVector;
            }

            public static Vertex NewMachineGunProjectile(Vector3 initPos, Matrix veloOrientation, float startTime, int shooterLocalIndex)
            {
                return new Vertex(MachineGunInitPos_WithOffsetForwardAndRandom(initPos, veloOrientation),
                    veloOrientation.Forward * Vertex.Speeds[(int)Vertex.Type.MachineGunProjectile],
                    PackInfoCollidableProjectile(Vertex.Type.MachineGunProjectile, shooterLocalIndex),
                    0f,
                    startTime);
            }
            public static Vertex NewShotgunProjectile(Vector3 initialPos, Vector3 initialVeloDir, float startTime, int shooterLocalIndex)
            {
                return new Vertex(initialPos, 
                    initialVeloDir * Vertex.Speeds[(int)Vertex.Type.ShotgunProjectile],
                    PackInfoCollidableProjectile(Vertex.Type.ShotgunProjectile, shooterLocalIndex),
                    0f,
                    startTime);
            }
            public static Vertex NewRailgunProjectile(Vector3 initialPos, Vector3 finalCollidingPos, float startTime, int shooterLocalIndex)
            {
                // The InitialVelo slot here holds the end point of the shot, not a velocity, which
                // matches the railgun speed of 0.
                return new Vertex(initialPos, finalCollidingPos, PackInfoCollidableProjectile(Vertex.Type.RailgunProjectile, shooterLocalIndex), 0f, startTime);
            }

            /// <summary>
            /// A random value from 0 to 15 shifted into bits 4 to 7, giving 0, 16, … 240.
            /// </summary>
            private static int RandomFactorOffseted { get { return Utils.Random.Next(16) << 4; } }
            /// <summary>
            /// Puts the type in bits 0 to 3 and, for most types, random bits in 4 to 7. Emitters
            /// get no random bits. BuilderProjectile, ParticleShoot and ParticleTracks pack their
            /// own Info and would throw here.
            /// </summary>
            private static float PackInfo(Vertex.Type type)
            {
                switch (type)
                {
                    case Vertex.Type.CannonProjectile:
                    case Vertex.Type.ParticleExplodingBlock:
                    case Vertex.Type.ParticleProjTrail:
                    case Vertex.Type.MachineGunProjectile:
                    case Vertex.Type.ParticleProjTrailWhite:
                    case Vertex.Type.ShotgunProjectile:
                    case Vertex.Type.RailgunProjectile:
                        return (int)type + RandomFactorOffseted;
                    case Vertex.Type.ParticleEmitter:
                        return (int)type;
                    default:
                        throw new NotSupportedException();
                }
            }
            private static float PackInfoCollidableProjectile(Vertex.Type type, int shooterLocalIndex)
            {
                // The shooter index goes into bits 8 and up, above the type and random bits.
                return PackInfo(type) + (shooterLocalIndex << 8);
            }
            /// <summary>
            /// Shifts away the low 8 bits, and the byte cast keeps only 8 bits. Example: 595
            /// &gt;&gt; 8 = 2.
            /// </summary>
            public byte UnpackCollidableProjectileShooterLocalIndex { get { return (byte)((int)Info >> 8); } }

            private static float PackInfoBuilderProjectile(Vertex.Type type, byte colorCode)
            {
                // Bit layout: type in bits 0 to 3, colour code from bit 4, and a random value from
                // 0 to 7 from bit 8.
                return ((int)type) + (colorCode << 4) + (Utils.Random.Next(8) << 8);
            }

            private static float PackInfoExploding(BlockData.Block.Type blockType, byte shading, int smallParticleCode)
            {
                // Bit layout: type 0–3, random 4–7, block type 8–11, small-particle code 12–15,
                // shading 16–23.
                return PackInfo(Vertex.Type.ParticleExplodingBlock) + ((int)blockType << 8) + (smallParticleCode << 12) + (shading << 16); //reflects the color and the shading
            }

            public static Vertex NewParticleShoot(Vector3 pos, Vector3 velocity)
            {
                // Info is the bare type with no random bits. RandomFactor is a value between 0.8
                // and 1.
                return new Vertex(pos, velocity, (float)Vertex.Type.ParticleShoot, MathHelper.Lerp(.8f, 1f, Utils.RandomRatio));
            }

            public static Vertex NewParticleTracks(Vector3 pos, Vector3 veloDirNotNormalized, Block.Type color)
            {
                // The velocity is always normalized and then set to the tracks speed. The colour
                // goes into the bits above the type.
                return new Vertex(pos,
                    Vector3.Normalize(veloDirNotNormalized) * Speeds[(int)Vertex.Type.ParticleTracks],
                    (float)Vertex.Type.ParticleTracks + ((int)color << 4),
                    Utils.RandomRatio);
            }
        }

        /// <summary>
        /// These three stay 0 until LoadType sets them to 1/speed.
        /// </summary>
        private static float CannonProjTimeNeededToMoveOneBlock = 0f;
        private static float MGprojTimeNeededToMoveOneBlock = 0f;
        private static float ShotgunProjTimeNeededToMoveOneBlock = 0f;

        /// <summary>
        /// Time to cross one block, as the inverse of speed. Cannon and machine gun give 1/100 =
        /// 0.01 s, and shotgun gives 1/50 = 0.02 s. Any other type throws.
        /// </summary>
        public static float ProjTimeNeededToMoveOneBlock(Vertex.Type type)
        {
            switch (type)
            {
                case Vertex.Type.CannonProjectile:
                    return CannonProjTimeNeededToMoveOneBlock;
                case Vertex.Type.MachineGunProjectile:
                    return MGprojTimeNeededToMoveOneBlock;
                case Vertex.Type.ShotgunProjectile:
                    return ShotgunProjTimeNeededToMoveOneBlock;
                default:
                    throw new NotSupportedException();
            }
        }


        public static bool CanAdd { get { return vertexCount < MaxCount; } }

        private static VertexBufferBinding[] VertexBufferBindings;
        public static ModelMeshPart BlockModel;
        static EffectTechnique SpecialBlockTechnique;
        /// <summary>
        /// This is only the starting value; LoadType for the machine gun overwrites it with half
        /// the bullet's Z scale.
        /// </summary>
        private static float HalfLengthMGproj = .4f * 0.05f;

        /// <summary>
        /// Must run before any spawn or update, because the factories read Speeds, LifeTimes and
        /// HalfLengthMGproj. The effect uploads happen only after every type has been configured.
        /// </summary>
        public static void LoadContent()
        {
            VertexBuffer = new DynamicVertexBuffer(LevelData.Device, SpecialBlocks.Vertex.VertexDeclaration, 10000, BufferUsage.WriteOnly);
            // The buffer was created for 10000 instances, so that is the pool capacity.
            MaxCount = VertexBuffer.VertexCount;
            VertexDataArray = new Vertex[MaxCount];
            vertexCount = 0;

            BlockModel = Melradex.MelradexGame.Instance.Content.Load<Model>("Models/Block").Meshes[0].MeshParts[0];

            // Pairs the cube mesh with the instance buffer. Index 1 of the result is the instance
            // stream, as the SetData below relies on.
            VertexBufferBindings = Drawing3D_V2.CreateVertexBufferBinding(BlockModel.VertexBuffer, VertexBuffer);

            SpecialBlockTechnique = Draws.Effect.Techniques["SpecialBlock"];

            // These local tables exist only to be sent to the effect. Slots for types that set no
            // colour or scale stay zero.
            Vector3[] colors = new Vector3[16];
            Vector3[] scales = new Vector3[16];

            LoadType(Vertex.Type.CannonProjectile, colors, scales);
            LoadType(Vertex.Type.ParticleExplodingBlock, colors, scales);
            LoadType(Vertex.Type.ParticleProjTrail, colors, scales);
            LoadType(Vertex.Type.ParticleProjTrailWhite, colors, scales);
            LoadType(Vertex.Type.MachineGunProjectile, colors, scales);
            LoadType(Vertex.Type.BuilderProjectile, colors, scales);
            LoadType(Vertex.Type.ParticleShoot, colors, scales);
            LoadType(Vertex.Type.ParticleTracks, colors, scales);
            LoadType(Vertex.Type.ParticleEmitter, colors, scales);
            LoadType(Vertex.Type.ShotgunProjectile, colors, scales);
            LoadType(Vertex.Type.RailgunProjectile, colors, scales);

            // Upload all configurations to the vertex shader
            {
                Draws.Effect.Parameters["ColorsSpecialBlocks"].SetValue(colors);
                Draws.Effect.Parameters["ScalesSpecialBlocks"].SetValue(scales);
                Draws.Effect.Parameters["GravitysSpecialBlocks"].SetValue(Vertex.Gravitys);
                Draws.Effect.Parameters["LifeTimesSpecialBlocks"].SetValue(Vertex.LifeTimes);
            }

            // Set one vertex so at least something is drawn at the origin, otherwise we can loose connection with the device (PCOpenGL crash)
            VertexBufferBindings[1].VertexBuffer.SetData(VertexDataArray, 0, 1);
            LevelData.Device.SetVertexBuffers(VertexBufferBindings);
            LevelData.Device.SetVertexBuffers(null);

            // The related ParticleBlocks system is loaded after this pool is ready.
            ParticleBlocks.LoadContent();
        }

        /// <summary>
        /// Configures one type's slots. Most types define values at a larger block scale and then
        /// multiply scale, speed and gravity by 1/20, which keeps speed-to-size and gravity-to-size
        /// ratios. Any type not listed throws.
        /// </summary>
        private static void LoadType(Vertex.Type type, Vector3[] colors, Vector3[] scales)
        {
            switch (type)
            {
                case Vertex.Type.CannonProjectile:
                    colors[(int)type] = Color.Red.ToVector3();
                    scales[(int)type] = Vector3.One * 2.5f;

                    Vertex.Gravitys[(int)type] = 0f;
                    Vertex.Speeds[(int)type] = 2000f;

                    // Cannon scale becomes 2.5 × 2.5 = 6.25, which is 0.3125 after the 1/20 step.
                    scales[(int)type] *= 2.5f;
                    Vertex.LifeTimes[(int)type] = 10f;

                    scales[(int)type] *= 1f / 20f;
                    Vertex.Gravitys[(int)type] *= 1f / 20f; //just to keep constant ratio before/after defining global scale
                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same before and after scaling

                    // With a scaled speed of 100, this is 0.01 s per block.
                    CannonProjTimeNeededToMoveOneBlock = 1f / Vertex.Speeds[(int)type];
                    break;

                case Vertex.Type.ParticleExplodingBlock:
                    // Exploding blocks end with speed 6 and gravity 6.5, and no colour entry is
                    // set.
                    Vertex.LifeTimes[(int)type] = 1.2f;
                    Vertex.Gravitys[(int)type] = 130f;
                    Vertex.Speeds[(int)type] = 120f;

                    scales[(int)type] = Vector3.One * 1f;

                    Vertex.Gravitys[(int)type] *= 1f / 20f;
                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same
                    break;

                case Vertex.Type.ParticleEmitter:
                    // Emitter particles end with speed 5 and gravity 20, and no colour or scale is
                    // set.
                    Vertex.LifeTimes[(int)type] = 3f;
                    Vertex.Gravitys[(int)type] = 400f;
                    Vertex.Speeds[(int)type] = 100f;

                    Vertex.Gravitys[(int)type] *= 1f / 20f;
                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same

                    break;

                case Vertex.Type.ParticleProjTrail:
                // Both trail variants share one configuration. The final speed of 0.05 is the
                // multiplier applied in NewParticleProjTrail.
                case Vertex.Type.ParticleProjTrailWhite:
                    colors[(int)type] = Color.Red.ToVector3();
                    Vertex.LifeTimes[(int)type] = 0.35f;
                    Vertex.Gravitys[(int)type] = 0f;
                    Vertex.Speeds[(int)type] = 1f;

                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same
                    break;

                case Vertex.Type.MachineGunProjectile:
                    colors[(int)type] = Color.White.ToVector3();
                    Vertex.LifeTimes[(int)type] = 5f;
                    Vertex.Gravitys[(int)type] = 0f;
                    Vertex.Speeds[(int)type] = 2000f;
                    // The Z length equals one frame of travel. At 60 fps, 2000/60 is about 33.3,
                    // giving (-0.45, 0.45, 33.3). After the 1/20 step that becomes (-0.0225,
                    // 0.0225, 1.667), matching the scaled speed of 100 × 1/60.
                    scales[(int)type] = (-Vector3.Forward * Vertex.Speeds[(int)type] * (float)Melradex.MelradexGame.Instance.TargetElapsedTime.TotalSeconds + (Vector3.Left + Vector3.Up) * .45f); // 30 pixels to cover at 60 fps, but at lowest FPS (low FPS game freeze tool), it can cross the level in one frame. the scale is chosen to make at least 16 pixels per bullet in width.
                    scales[(int)type] *= 1f / 20f; // block scale decreased from 1.5 m to 7.5 cm, so 20 times smaller. velo / block scale must be conserved and speed must be the same...
                    Vertex.Gravitys[(int)type] *= 1f / 20f; //just to keep constant ratio before/after defining global scale
                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same before and after scaling

                    // Half of 1.667 is about 0.83. Machine gun spawn and position code read this,
                    // so it must be set before any are created.
                    HalfLengthMGproj = Math.Abs(scales[(int)type].Z) / 2f;
                    MGprojTimeNeededToMoveOneBlock = 1f / Vertex.Speeds[(int)type];

                    break;
                
                case Vertex.Type.ShotgunProjectile:
                    // Shotgun values are set directly with no 1/20 step. Gravity stays at the
                    // array default of 0, and the scale is 0.25.
                    Vertex.LifeTimes[(int)type] = 1f;
                    Vertex.Speeds[(int)type] = 50f;
                    scales[(int)type] = Vector3.One * 5f * 0.05f;

                    ShotgunProjTimeNeededToMoveOneBlock = 1f / Vertex.Speeds[(int)type];
                    break;

                case Vertex.Type.RailgunProjectile:
                    Vertex.LifeTimes[(int)type] = 0.5f;
                    // Speed is 0 because the railgun vertex stores its end point instead of a
                    // velocity.
                    Vertex.Speeds[(int)type] = 0f;
                    scales[(int)type] = Vector3.One * 0.05f * 1.33f;
                    break;

                case Vertex.Type.BuilderProjectile:
                    // No speed is set, because NewBuilderProjectile computes velocity from the
                    // distance and this lifetime.
                    Vertex.LifeTimes[(int)type] = 1.98f;
                    Vertex.Gravitys[(int)type] = 0f;

                    scales[(int)type] = Vector3.One * 1.2f;
                    break;

                case Vertex.Type.ParticleShoot:
                    Vertex.LifeTimes[(int)type] = 0.5f;
                    // The final value is 1, though NewParticleShoot uses the caller's velocity as
                    // given.
                    Vertex.Speeds[(int)type] = 20f;

                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same
                    break;

                case Vertex.Type.ParticleTracks:
                    scales[(int)type] = Vector3.One * 1f;
                    // Ends with scale 0.05, gravity 0.15 and speed 1.
                    Vertex.LifeTimes[(int)type] = 0.3f; // 18 frames to cover the entire stop.
                    Vertex.Gravitys[(int)type] = 3f;
                    Vertex.Speeds[(int)type] = 20f;

                    scales[(int)type] *= 1f / 20f;
                    Vertex.Gravitys[(int)type] *= 1f / 20f; //just to keep constant ratio before/after defining global scale
                    Vertex.Speeds[(int)type] *= 1f / 20f; //keep ratio vel / scale or gravity / scale same before and after scaling

                    break;

                default:
                    throw new NotSupportedException();
            }
            
        }

        /// <summary>
        /// Empties the pool by count only. The GPU buffer is left as it was, but nothing is drawn
        /// because DrawnVertexCount is 0.
        /// </summary>
        public static void Reset_Serial()
        {
            vertexCount = 0;
            DrawnVertexCount = 0;
        }

        public static double GameTimeUnpaused = 0d;
        /// <summary>
        /// Shifts the clock before reading the new time, so Update_Parallel can tell whether time
        /// advanced.
        /// </summary>
        public static void CopyGameTimeBeforeUpdate_Parallel()
        {
            GameTimeUnpausedPrevious = GameTimeUnpaused;
            GameTimeUnpaused = Time.CurrentTime;
        }

        public static double GameTimeUnpausedPrevious = 0d;

        private static readonly string timerulerDraw = "D SPECIALS";
        private static readonly string timerulerUpdateData = "U SPECIALS";
        private static readonly string timerulerSetData = "SETDATA SPECIALS";
        public static void Update_Parallel()
        {
            // When time has not advanced (for example while paused), nothing is updated, expired
            // or uploaded this frame.
            if (GameTimeUnpaused <= GameTimeUnpausedPrevious)
                return;

            MelradexGame.Debug_TimeRuler_BeginMark(1, timerulerUpdateData, Color.Goldenrod);

            // n is the write index for in-place compaction. Live entries keep their relative
            // order.
            int n = 0;
            for (int i = 0; i < vertexCount; i++)
            {
                // Every effect dies while a level is loading; otherwise the projectile update
                // decides early death, and lifetime expiry is checked after it.
                bool loading = LoadScreen.Transition > 0f || NetGame.IsNetworkGame && NetGame.State == NetGame.StateT.Loading;
                bool dead;

                Vertex.Type type = (Vertex.Type)VertexDataArray[i].UnpackType;
                Projectile.UpdateThisProjectile_Parallel(type, ref VertexDataArray[i], out dead);
                dead |= loading;

                // Expiry uses the clock captured for this update. Example: a cannon shot started
                // at 5.0 with lifetime 10 dies once the clock passes 15.0.
                if (!dead)
                    dead |= GameTimeUnpaused - VertexDataArray[i].StartTime > Vertex.LifeTimes[(int)type];

                if (!dead)
                {
                    // A copy is needed only after an earlier entry has died and left a gap.
                    if (n != i)
                        VertexDataArray[n] = VertexDataArray[i];
                    n++;
                }
            }

            // Any removal marks the buffer dirty. Changes the projectile update makes through ref,
            // with no removal or add, do not trigger an upload by themselves.
            dirtyVB |= vertexCount != n;
            if (dirtyVB)
                vertexCount = n;

            MelradexGame.Debug_TimeRuler_EndMark(1, timerulerUpdateData);

            MelradexGame.Debug_TimeRuler_BeginMark(1, timerulerSetData, Color.Red);
            if (dirtyVB)
            {
                // With nothing alive, no upload is made and Draw is skipped through a zero count.
                // dirtyVB stays set.
                if (vertexCount > 0)
                {
                    try
                    {

                        // Discard replaces the whole buffer contents with the live prefix.
                        VertexBuffer.SetData(VertexDataArray, 0, vertexCount, SetDataOptions.Discard);
                        DrawnVertexCount = vertexCount;
                        // If SetData throws, the flag stays set and DrawnVertexCount keeps the
                        // previous count, so the old upload is drawn and the upload is retried
                        // next update.
                        dirtyVB = false;
                    }
                    catch (Exception) { } // Graphics device crach during update rarely
                }
                else
                    DrawnVertexCount = 0;
            }

            MelradexGame.Debug_TimeRuler_EndMark(1, timerulerSetData);
        }
        static int vertexCount;
        /// <summary>
        /// Appends at the end of the live range. When the pool is full, the vertex is dropped and
        /// the debugger break helper is called.
        /// </summary>
        public static void Add_Parallel(Vertex vertex)
        {
            if (CanAdd)
            {
                VertexDataArray[vertexCount++] = vertex;
                dirtyVB = true;
            }
            else
                Utils.BreakDebugger();
        }

        public static void Draw(Effect Effect)
        {
            // gets deleted frequently
            Effect.Parameters["TimeUnpaused"].SetValue((float)Time.CurrentTime);

            // A zero count returns after only the time parameter has been set.
            int count = DrawnVertexCount;
            if (count == 0)
                return;

            MelradexGame.Debug_TimeRuler_BeginMark(timerulerDraw, Color.Gold);

            LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;

            Effect.CurrentTechnique = SpecialBlockTechnique;
            // The pass is applied before the index and vertex buffers are bound.
            Effect.CurrentTechnique.Passes[0].Apply();
            
            LevelData.Device.Indices = BlockModel.IndexBuffer;

            try
            {
                LevelData.Device.SetVertexBuffers(VertexBufferBindings);
                // Draws the cube's 36 vertices and 12 triangles once per uploaded instance.
                LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12, count);
            }
            catch (Exception) { } // Graphics device crach during update rarely

            MelradexGame.Debug_TimeRuler_EndMark(timerulerDraw);
        }
    }
}
