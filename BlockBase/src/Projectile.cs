/*
 * Handles projectile behaviour for the block world: per-update movement, collision with players
 * and solid blocks, and the effects of each hit. LoadContent must run first, because it builds the
 * sphere of offsets that a cannon explosion clears and sizes the visibility scratch array to
 * match. UpdateThisProjectile_Parallel dispatches on projectile type. Builder projectiles place a
 * block once, emitters only leave a trail, and the collidable types go through
 * UpdateCollidableProjectile_Parallel. That method steps the projectile in whole-block increments,
 * tests players first and then blocks, and spawns particles or a cannon explosion. Removed blocks
 * are queued in Updates.BlocksDetectedExplodedToRemove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlockData;
using Melradex;

namespace BlockBase
{
    public class Projectile
    {
        /// <summary>
        /// One flag per entry of SurroundingOffsets, refilled on every cannon explosion.
        /// </summary>
        static bool[] SurroundingWasVisible;
        static BlockData.Point3D[] SurroundingOffsets;
        /// <summary>
        /// Static scratch point reused by both explosion passes rather than a local.
        /// </summary>
        static BlockData.Point3D explodedNeighbor;

        /// <summary>
        /// Equals the number of offsets in the blast sphere, since each offset can remove at most
        /// one block.
        /// </summary>
        public static int MaxBlocksExplodedCountPerShoot { get { return SurroundingOffsets.Length; } }

        public struct VertexRay : IVertexType
        {
            public Vector3 Position;
            public Vector3 Color;
            public VertexRay(Vector3 position) : this(position, Vector3.One) { }
            public VertexRay(Vector3 position, Vector3 color)
            {
                Position = position;
                Color = color;
            }
            /// <summary>
            /// Position occupies the first three floats and Color starts at byte 12, right after
            /// it.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector3, VertexElementUsage.Color, 0)
            );
            VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }
        }

        /// <summary>
        /// For LevelData.BlastRadius 2 the cube spans -3..3 on each axis, and only offsets strictly
        /// shorter than 2 are kept: the origin, 6 axis neighbours at 1, 12 at √2 and 8 at √3,
        /// giving 27 entries; (2,0,0) at exactly 2 is excluded.
        /// </summary>
        public static void LoadContent(Effect Effect)
        {
            #region Initializes SurroundingOffsets
            int explRadius = LevelData.BlastRadius;
            List<Point3D> offsetsList = new List<Point3D>();
            List<Point3D> offsetsShellList = new List<Point3D>();
            offsetsList.Clear();
            for (int x = -explRadius - 1; x <= explRadius + 1; x++)
            {
                for (int y = -explRadius - 1; y <= explRadius + 1; y++)
                {
                    for (int z = -explRadius - 1; z <= explRadius + 1; z++)
                    {
                        Point3D pos = new Point3D(x, y, z);
                        float dist = pos.ToVector3.Length();
                        if (dist < explRadius)
                            offsetsList.Add(pos);
                        if ((int)dist == explRadius)
                            offsetsShellList.Add(pos);
                    }
                }
            }
            SurroundingOffsets = offsetsList.ToArray();
            SurroundingWasVisible = new bool[SurroundingOffsets.Length];
            #endregion

            DrawAiming.CannonRayLeft = new VertexRay[100];
            DrawAiming.CannonRayUp = new VertexRay[DrawAiming.CannonRayLeft.Length];
        }

        /// <summary>
        /// The list must exist before any builder projectile lands, because landing removes entries
        /// from it.
        /// </summary>
        public static void LoadContent_Finalize()
        {
            CreatedBlocksNotYetCommited = new List<Block.BlockAndColor>(Gun.BuilderMaxAddedBlocksPerShoot * 4);
        }

        static BlockData.FaceInfo faceInfoThreadParallel = new BlockData.FaceInfo();
        public static List<BlockData.Block.BlockAndColor> CreatedBlocksNotYetCommited;

        /// <summary>
        /// Only the cannon kills in one hit; an unlisted type throws instead of returning false.
        /// </summary>
        public static bool KillsInOneHit(SpecialBlocks.Vertex.Type type)
        {
            switch (type)
            {
                case SpecialBlocks.Vertex.Type.CannonProjectile:
                    return true;
                case SpecialBlocks.Vertex.Type.RailgunProjectile:
                    return false;
                case SpecialBlocks.Vertex.Type.MachineGunProjectile:
                    return false;
                case SpecialBlocks.Vertex.Type.ShotgunProjectile:
                    return false;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Spawns 10 air-typed debris particles thrown back along -veloDir; smallParticleCode picks
        /// the particle variant, and callers pass 1, 2 or 3.
        /// </summary>
        public static void HandleMachineGunProjectileCollision_Parallel(Point3D blockExplosionCenter, int smallParticleCode, Vector3 veloDir)
        {
            for (int i = 0; i < 10; i++)
                ParticleBlocks.Add_Parallel(SpecialBlocks.Vertex.NewExplodingBlock(blockExplosionCenter, -veloDir, Block.Type.Air, Block.VertexBaking.GetRandom(Utils.Random), 0, smallParticleCode));
        }

        /// <summary>
        /// Samples lighting 4 units back along the flight direction and one block up, so the sample
        /// point tends to lie in the open air the projectile came through rather than inside the
        /// struck block.
        /// </summary>
        private static void FindShadingNear_Parallel(Point3D center, Vector3 veloDir, out byte shading)
        {
            center += Point3D.FromVector3(veloDir * -4f);
            center.Y++;
            Block.Shading.AddSunRayInfluence_QuickApproximation(ref center, out shading, faceInfoThreadParallel);
        }

        /// <summary>
        /// Plays the sound, records the explosion, then removes every non-air block inside the
        /// blast sphere, emitting debris particles only when the blast is near the camera or
        /// particle load allows, and it is inside the view frustum.
        /// </summary>
        public static void HandleCannonProjectileCollision_Parallel(Point3D blockExplosionCenter, Vector3 veloDir)
        {
            BlockAudio.PlaySFX(BlockAudio.SFXid.ExplosionRocket, blockExplosionCenter.ToVector3);
            LevelData.RecentExplosions.AddExplosion_Parallel(blockExplosionCenter);

            // Exploded blocks are appended to this per-frame list; it must not be
            // modified elsewhere while parallel updates run.
            var newExplodedBlocksActuallyExactlyExplodedAndNew = Updates.BlocksDetectedExplodedToRemove;
            bool ExplodedBlocksAreVisible = (Vector3.Distance(blockExplosionCenter.ToVector3, Melradex.MelradexGame.Instance.Camera.Pos) < 100f || ParticleBlocks.LoadLowEnoughForExplodingBlocks) && Melradex.MelradexGame.Instance.Camera.Frustum.Contains(blockExplosionCenter.ToVector3) != ContainmentType.Disjoint;
            byte shading;
            // Below the ground plane there is no sun sample, so the fixed bottom shading is used.
            if (blockExplosionCenter.Y < 0)
            {
                shading = Block.Shading.Bottom;
            }
            else
                FindShadingNear_Parallel(blockExplosionCenter, veloDir, out shading);

            // All visibility flags are computed before any block is cleared, so they reflect the
            // world as it was before this explosion and are not affected by neighbours removed in
            // the second pass.
            for (int i = 0; i < SurroundingOffsets.Length; i++)
            {
                explodedNeighbor = SurroundingOffsets[i];
                explodedNeighbor.X += blockExplosionCenter.X;
                explodedNeighbor.Y += blockExplosionCenter.Y;
                explodedNeighbor.Z += blockExplosionCenter.Z;
                IsProbablyVisible(ref explodedNeighbor, out SurroundingWasVisible[i]);
            }
            for (int i = 0; i < SurroundingOffsets.Length; i++)
            {
                explodedNeighbor = SurroundingOffsets[i];
                explodedNeighbor.X += blockExplosionCenter.X;
                explodedNeighbor.Y += blockExplosionCenter.Y;
                explodedNeighbor.Z += blockExplosionCenter.Z;
                // Offsets below Y 0 count as ground: they produce debris with air type, but they
                // are never recorded or written to the level.
                bool ground = explodedNeighbor.Y < 0;
                Block.Type explodedType = ground ? Block.Type.Air : LevelData.Current.Get(explodedNeighbor);
                if (ground || explodedType != Block.Type.Air)
                {
                    int vertexBakingIndex = Block.VertexBaking.GetRandom(Utils.Random);
                    
                    if (ExplodedBlocksAreVisible)
                        ParticleBlocks.Add_Parallel(SpecialBlocks.Vertex.NewExplodingBlock(explodedNeighbor, -veloDir, explodedType, vertexBakingIndex, shading, 0));

                    if (ground)
                        continue;

                    // The recorded entry keeps the original type, shading and visibility so the
                    // removal can be processed later, and the level cell is set to air only
                    // afterwards.
                    newExplodedBlocksActuallyExactlyExplodedAndNew.Add(new Block.BlockAndColor(explodedNeighbor, explodedType, shading, vertexBakingIndex, SurroundingWasVisible[i]));

                    LevelData.Current.Set(explodedNeighbor, Block.Type.Air);
                }
            }            
        }

        /// <summary>
        /// Treats a block as visible if it sits on the first or last layer of a chunk on any axis;
        /// with a chunk size of 16, X 0, 15, 16 and 31 qualify. Otherwise it is visible when any of
        /// its six face neighbours is not solid.
        /// </summary>
        private static void IsProbablyVisible(ref BlockData.Point3D explodedNeighbor, out bool result)
        {
            // FRAME CULLING
            if (explodedNeighbor.X % Block.ChunkSize.X == 0 ||
                (explodedNeighbor.X + 1) % Block.ChunkSize.X == 0 ||
                explodedNeighbor.Y % Block.ChunkSize.Y == 0 ||
                (explodedNeighbor.Y + 1) % Block.ChunkSize.Y == 0 ||
                explodedNeighbor.Z % Block.ChunkSize.Z == 0 ||
                (explodedNeighbor.Z + 1) % Block.ChunkSize.Z == 0)
            {
                result = true;
                return;
            }

            // PROBABLE VISIBILITY (WHERE ENEMIES MAY BE HIDDEN)
            result = !LevelData.Current.IsSolid(explodedNeighbor.X + 1, explodedNeighbor.Y, explodedNeighbor.Z) ||
                !LevelData.Current.IsSolid(explodedNeighbor.X - 1, explodedNeighbor.Y, explodedNeighbor.Z) ||
                !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y + 1, explodedNeighbor.Z) ||
                !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y - 1, explodedNeighbor.Z) ||
                !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y, explodedNeighbor.Z + 1) ||
                !LevelData.Current.IsSolid(explodedNeighbor.X, explodedNeighbor.Y, explodedNeighbor.Z - 1);
        }

        /// <summary>
        /// Exactly four types take the collision path; everything else, including builder
        /// projectiles and emitters, returns false.
        /// </summary>
        public static bool IsCollidable(SpecialBlocks.Vertex.Type projType)
        {
            switch (projType)
            {
                case SpecialBlocks.Vertex.Type.ShotgunProjectile:
                case SpecialBlocks.Vertex.Type.RailgunProjectile:
                case SpecialBlocks.Vertex.Type.CannonProjectile:
                case SpecialBlocks.Vertex.Type.MachineGunProjectile:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// hits blocks and dies there, or runs timeOut and dies
        /// </summary>
        public static void UpdateThisProjectile_Parallel(SpecialBlocks.Vertex.Type type, ref SpecialBlocks.Vertex projectileVertex, out bool dead)
        {
#region Aerodrop things
            // A builder projectile lands once a quarter of its lifetime has passed. Info packs the
            // block type in bits 4–7 and a state from bit 11 up, so Info 53 gives type 3 and state
            // 0, meaning the block has not been placed yet.
            if (type == SpecialBlocks.Vertex.Type.BuilderProjectile)
            {
                if (SpecialBlocks.GameTimeUnpaused - projectileVertex.StartTime > SpecialBlocks.Vertex.LifeTimes[(int)SpecialBlocks.Vertex.Type.BuilderProjectile] / 4f)
                {
                    int v = (int)projectileVertex.Info;
                    int state = v >> 11;
                    if (state == 0)
                    {
                        // The landing point is extrapolated linearly from the initial position and
                        // velocity at the quarter-lifetime mark.
                        Vector3 position = projectileVertex.InitialPosition + projectileVertex.InitialVelo * SpecialBlocks.Vertex.LifeTimes[(int)SpecialBlocks.Vertex.Type.BuilderProjectile] / 4f;
                        Point3D landingPos = Point3D.FromVector3(position);
                        Block.Type lastBuiltType = (Block.Type)((v >> 4) & 15);
                        LevelData.Current.Set(landingPos, lastBuiltType);
                        // The placed block is now committed, so its pending entry is removed; a
                        // negative index means no entry was found.
                        int toRemove = Gun.NotYetCommited(landingPos);
                        if (toRemove < 0)
                        {
                            System.Console.WriteLine("IMPOSSIBLE"); // see Gun directly updating entry
                        }
                        else
                            CreatedBlocksNotYetCommited.RemoveAt(toRemove);
                        // Advancing the state field means later updates read a nonzero state and
                        // skip the landing.
                        projectileVertex.Info += Block.PowersOf2[11];
                        ChunkRebuild.AddBlock_Parallel(new Block.BlockAndColor(landingPos, lastBuiltType, 0, 0, false));
                    }
                }
                // Builder projectiles never report death from here, so their lifetime is ended
                // elsewhere.
                dead = false;
                return;
            }
#endregion

            // An emitter only lays a six-particle trail between its previous and current
            // positions, and is never killed here.
            if (type == SpecialBlocks.Vertex.Type.ParticleEmitter)
            {
                // draw particle emitter
                Vector3 previousPos = projectileVertex.ComputePositionWithGameTime((float)SpecialBlocks.GameTimeUnpausedPrevious);
                Vector3 newPos = projectileVertex.ComputePositionWithGameTime((float)SpecialBlocks.GameTimeUnpaused);
                Vector3 translation = newPos - previousPos;
                                
                // Add actual particles
                AddParticlesProjTrail(5, previousPos, newPos, translation, false);

                dead = false;
                return;
            }

            {
                // A type reaching here that is not collidable breaks into the debugger in debug
                // use and stays alive.
                if (!IsCollidable(type))
                {
                    Utils.BreakDebugger();
                    dead = false;
                    return;
                }
                {
                    UpdateCollidableProjectile_Parallel(type, ref projectileVertex, (float)SpecialBlocks.GameTimeUnpausedPrevious, (float)SpecialBlocks.GameTimeUnpaused, out dead);
                }
            }
        }

        /// <summary>
        /// dies after first collision. gameTimePrevious and gameTimeCurrent are passed rather than getting their values from the xna classes for thread-ism and speed reasons
        /// </summary>
        public static void UpdateCollidableProjectile_Parallel(SpecialBlocks.Vertex.Type type, ref SpecialBlocks.Vertex projectileVertex, float gameTimePreviousParameter, float gameTimeCurrentParameter, out bool dead)
        {
            // Clamping to StartTime keeps elapsed time non-negative for a projectile created
            // during this frame, and equal times mean nothing moved.
            if (gameTimePreviousParameter < projectileVertex.StartTime)
                gameTimePreviousParameter = projectileVertex.StartTime;
            if (gameTimePreviousParameter >= gameTimeCurrentParameter)
            {
                dead = false;
                return;
            }

            Vector3 collisionPos; // return value for procedures called
            // For the railgun, InitialVelo is used as the ray end point, not a velocity. Impact
            // particles are spawned there on every update, and players are tested only during
            // roughly the first 1.5 frames. It never dies here.
            if (type == SpecialBlocks.Vertex.Type.RailgunProjectile)
            {
                // randomly well placed cool visual
                var veloDirSmall = Vector3.Normalize(projectileVertex.InitialVelo - projectileVertex.InitialPosition);
                HandleMachineGunProjectileCollision_Parallel(BlockData.Point3D.ConvertFromFloat(projectileVertex.InitialVelo), 1, veloDirSmall);

                if (Updates.Time.TimeSince(projectileVertex.StartTime) < Melradex.MelradexGame.FrameTimeSeconds * 1.5f)
                {
                    var railTranslation = projectileVertex.InitialVelo - projectileVertex.InitialPosition;
                    var railNorm = railTranslation.Length();
                    if (railNorm > 0)
                    {
                        railTranslation /= railNorm;
                        foreach (Player player in Player.Instances)
                            player.Movement.CheckCollisionProjectile_Parallel(SpecialBlocks.Vertex.Type.RailgunProjectile, ref projectileVertex, projectileVertex.InitialPosition, railTranslation, railNorm, out collisionPos);
                    }
                }

                dead = false;
                return;
            }

            // Times are quantised to whole block steps. With 0.01 s per block, a previous elapsed
            // time of 0.034 and a current one of 0.051, the indices are 3 and 5 and the segment
            // runs from the positions at 0.03 to 0.05. The end index is forced at least one past
            // the start, so the segment is never empty.
            int posStartOfFrameFirstBlockIndex = (int)((gameTimePreviousParameter - projectileVertex.StartTime) / SpecialBlocks.ProjTimeNeededToMoveOneBlock(type));
            int posEndOfFrameFirstBlockIndex = Math.Max(posStartOfFrameFirstBlockIndex + 1, (int)((gameTimeCurrentParameter - projectileVertex.StartTime) / SpecialBlocks.ProjTimeNeededToMoveOneBlock(type)));
            Vector3 posStartOfFrame = projectileVertex.ComputePositionWithElapsedTime(posStartOfFrameFirstBlockIndex * SpecialBlocks.ProjTimeNeededToMoveOneBlock(type));
            Vector3 posEndOfFrame = projectileVertex.ComputePositionWithElapsedTime(posEndOfFrameFirstBlockIndex * SpecialBlocks.ProjTimeNeededToMoveOneBlock(type));
            Vector3 translation = posEndOfFrame - posStartOfFrame;
            float norm = translation.Length();
            if (norm <= 0)
            {
                dead = false;
                return;
            }
            // Guards on the normalised direction; a NaN direction is abandoned for this update
            // with the projectile left alive.
            try
            {
                translation /= norm;
            }
            catch (Exception)
            {
                Utils.BreakDebugger();
                dead = false;
                return;
            }
            if (float.IsNaN(translation.X))
            {
                Utils.BreakDebugger();
                dead = false;
                return;
            }

            // Players are tested before blocks, so a projectile that reaches a player and a wall
            // in the same frame hits the player.
            foreach (Player player in Player.Instances)
            {
                if (player.Movement.CheckCollisionProjectile_Parallel(type, ref projectileVertex, posStartOfFrame, translation, norm, out collisionPos))
                {
                    dead = true;
                    if (type == SpecialBlocks.Vertex.Type.MachineGunProjectile)
                        HandleMachineGunProjectileCollision_Parallel(BlockData.Point3D.ConvertFromFloat(collisionPos), 3, translation);
                    else if (type == SpecialBlocks.Vertex.Type.CannonProjectile && NetGame.IsNetworkGame)
                        dead = false;                    
                    return;
                }
            }
            {
                // Samples every block step from the start index through one step past the end
                // index, so 3..5 scans steps 3 to 6. This gives a one-block lookahead beyond the
                // frame's segment.
                for (int i = posStartOfFrameFirstBlockIndex + 0; i <= posEndOfFrameFirstBlockIndex + 1; i++)
                {
                    Vector3 position = projectileVertex.ComputePositionWithElapsedTime(i * SpecialBlocks.ProjTimeNeededToMoveOneBlock(type));
                    Point3D intPos = Point3D.FromVector3(position);
                    if (intPos.Y < 0 || LevelData.Current.IsSolid(intPos))
                    {
                        switch (type)
                        {
                            case SpecialBlocks.Vertex.Type.CannonProjectile:
                                {
                                    HandleCannonProjectileCollision_Parallel(intPos, translation);
                                }
                                break;

                            case SpecialBlocks.Vertex.Type.MachineGunProjectile:
                            case SpecialBlocks.Vertex.Type.ShotgunProjectile:
                                {
                                    // Water or air under the hit gives particle code 2, anything
                                    // else 1; a shotgun hit repeats the burst 4 times, giving 40
                                    // particles against 10 for a machine gun.
                                    int smallParticleCode = (LevelData.Current.Get(intPos) == Block.Type.Water || LevelData.Current.Get(intPos) == Block.Type.Air ? 2 : 1);
                                    for (int j = 0; j < (type == SpecialBlocks.Vertex.Type.ShotgunProjectile ? 4 : 1); j++)
                                        HandleMachineGunProjectileCollision_Parallel(intPos, smallParticleCode, translation);
                                }
                                break;

                            // Railgun never reaches this switch, so any other type here throws.
                            default:
                                throw new NotSupportedException();
                        }
                        dead = true;
                        return;
                    }
                }
                dead = false;
                // A cannon starts leaving an 11-particle trail only after 0.1 s of flight.
                if (type == SpecialBlocks.Vertex.Type.CannonProjectile && gameTimeCurrentParameter - projectileVertex.StartTime > 0.1f)
                    AddParticlesProjTrail(10, posStartOfFrame, posEndOfFrame, translation, false);
            }
        }

        /// <summary>
        /// Emits trailPerFrame+1 particles at lerp amounts 0, -1/n … -1, running from the start
        /// position back by one full segment length. With n 5 that is amounts 0, -0.2 … -1.0. Each
        /// particle drifts at 5% of the translation.
        /// </summary>
        public static void AddParticlesProjTrail(int trailPerFrame, Vector3 posStartOfFrame, Vector3 posEndOfFrame, Vector3 posTranslation, bool isSpecialWhite)
        {
            for (int i = 0; i < trailPerFrame + 1; i++)
            {
                ParticleBlocks.Add_Parallel(SpecialBlocks.Vertex.NewParticleProjTrail(Vector3.Lerp(posStartOfFrame, posEndOfFrame, -i / (float)trailPerFrame), posTranslation * 0.05f, isSpecialWhite));
            }
        }
    }
}
