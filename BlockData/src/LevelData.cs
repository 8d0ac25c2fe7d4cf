/*
 * Holds one voxel level as a grid of block columns plus a 3D array of chunks, and drives
 * background loading of levels. ReadTask runs as an endless loop on its own thread. Each
 * Load_SetThreadedEvent call stores an index and wakes ReadTask, which loads "Levels/L<index>"
 * through ContentManagerLevel. That load reaches the LevelData constructor, which reads the
 * header, publishes the new level as Current and calls the static ReadCallback to read the rest.
 * LoadContent must run first, because it installs ReadCallback, Device and ContentManagerLevel.
 * RecentExplosions keeps short-lived blast positions so shading near them can be recomputed.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace BlockData
{
    public class LevelData
    {
        public delegate void ReadCB();
        public delegate void BuildMessageCallback(string message);

        public const int ThreadAffinityDraw = 1; //main thread affinity for the rest of the game, including display
        public const int ThreadAffinityRead = 3;//thread 3 for level loading/saving(reader and 1st builder)
        public const int ThreadAffinityUpdate = 3;//SUPER IMPORTANT!!! Level has shared state with player
        public const int ThreadAffinityRebuild1 = 4;
        public const int ThreadAffinityRebuild2 = 5;
        public const int THREADS_COUNT = 4;
        
        public static LevelData Current;
        /// <summary>
        /// True only when a level is current and that level has flagged its world data as ready.
        /// </summary>
        public static bool ReadyForDisplay
        {
            get
            {
                return Current != null && Current.worldDataReady;
            }
        }
        private static bool loading;
        /// <summary>
        /// Also true while no level exists, including after a non-level read reset Current to null,
        /// so callers keep waiting.
        /// </summary>
        public static bool Loading
        {
            get
            {
                return Current == null || loading;
            }
        }//property

        /// <summary>
        /// Level index that ReadTask loads when woken; it stays -1 until the first request.
        /// </summary>
        static int DeferredLevelIndexToLoad = -1;
        /// <summary>
        /// Auto-reset, so each wait releases ReadTask once; several Set calls made before ReadTask
        /// waits collapse into one load of the last stored index.
        /// </summary>
        static AutoResetEvent ReadEvent = new AutoResetEvent(false);

        public static readonly object ReLoadLock=new object();

        public readonly Point3D Size;
        /// <summary>
        /// Indexed [x, z]; each Column holds the blocks along Y for that ground position.
        /// </summary>
        readonly Column[,] data;
        public readonly Point3D SizeOfChunkArray; //3 coords with chunks sizes

        public readonly int ChunkCount;
        public readonly int InitialVertexCount;
        /// <summary>
        /// Largest of the three chunk-array dimensions.
        /// </summary>
        public readonly int LongestDimensionInChunkArray;


        public readonly Chunk[,,] Chunks;
        public Column[,] Data
        {
            get { return data; }
        }//property

        public static readonly int BlastRadius = 4;
        public static readonly int ImplosionRadius = 1;

        /// <summary>
        /// Reach of a blast on shading is the blast radius plus the ambient-occlusion sampling
        /// radius, since occlusion at a block depends on blocks that far away.
        /// </summary>
        public static readonly int MaxDistanceFromExplosionForRecomputeShading = Block.Shading.AmbientInfluenceRadius /*AO needs positions*/ + BlastRadius;
        public static readonly int MaxDistanceFromImplosionForRecomputeShading = Block.Shading.AmbientInfluenceRadius /*AO needs positions*/ + ImplosionRadius;

        /// <summary>
        /// Downward reach is longer because blocks below a blast also lose or gain sun rays through
        /// the opened space.
        /// </summary>
        public static readonly int MaxDistanceYFromExplosionForSunRayInfluence = Block.Shading.SunInfluenceRadius + BlastRadius;//sunray needs shading recompute with ao, so it gets used
        public static readonly int MaxDistanceYFromImplosionForSunRayInfluence = Block.Shading.SunInfluenceRadius + ImplosionRadius;

        public class RecentExplosions
        {
            public static readonly float MaxTime = 0.500f; 
            /// <summary>
            /// (int)(0.5 / 0.0333) = (int)15.015 = 15 frames of life at one update per frame.
            /// </summary>
            public static readonly int MaxFrames = (int)(MaxTime / 0.0333f); 
            public static readonly int MaxFramesImplosions = 30;
            public static int Count;
            public static int CountImplosions;
            public static Vector4[] Data;
            /// <summary>
            /// For both arrays, W is the age in frames; -1 marks a slot that was never used.
            /// </summary>
            public static Vector4[] DataImplosions;//x,y,z -> position, w-> time /MAX_TIME iteration
            /// <summary>
            /// Must run before any Add or Update call, since it creates both fixed six-slot arrays
            /// and resets both counts.
            /// </summary>
            public static void Load()
            {
                Data = new Vector4[6];
                DataImplosions = new Vector4[Data.Length];

                Count = 0;
                CountImplosions = 0;

                for (int i = 0; i < Data.Length; i++)
                {
                    Data[i] = new Vector4(Vector3.Zero, -1);
                    DataImplosions[i] = new Vector4(Vector3.Zero, -1);
                }
            }//method

            /// <summary>
            /// Records a blast at the block's centre with an initial age of 0.001. The guard stops
            /// adding once Count reaches 5, so at most five of the six slots are ever filled and
            /// further blasts in the same window are dropped.
            /// </summary>
            public static void AddExplosion_Parallel(Point3D blockCenter)
            {
                if (Count >= Data.Length - 1)
                    return;

                lock (Data)
                    Data[Count++] = new Vector4(blockCenter.ToVector3 + Vector3.One * 0.5f, 0.001f);
            }//method

            public static void AddImplosion_Parallel(Point3D blockCenter)
            {
                if (CountImplosions >= DataImplosions.Length - 1)
                    return;

                // Locks the Data array, the same object the explosion list uses, so
                // Update_Serial's single lock covers both lists.
                lock (Data)
                    DataImplosions[CountImplosions++] = new Vector4(blockCenter.ToVector3 + Vector3.One * 0.5f, 0.001f);
            }//method

            /// <summary>
            /// Ages every entry by slowMoFactor frames and compacts the survivors to the front in
            /// their original order. At factor 1 an explosion added with age 0.001 survives 14
            /// updates (age 14.001) and is dropped on the 15th (15.001 is not below 15).
            /// </summary>
            public static void Update_Serial(GameTime gameTime, float slowMoFactor)
            {
                lock (Data)
                {
                    int lastNonExpiredExplosions=0;
                    for (int i = 0; i < Count; i++)
                    {
                        Data[i].W += 1 * slowMoFactor; //dt = 33.33fp/s
                        if (Data[i].W < MaxFrames)
                            Data[lastNonExpiredExplosions++] = Data[i];
                    }
                    Count = lastNonExpiredExplosions;

                    lastNonExpiredExplosions = 0;
                    for (int i = 0; i < CountImplosions; i++)
                    {
                        DataImplosions[i].W += 1 * slowMoFactor; //dt = 33.33fp/s
                        if (DataImplosions[i].W < MaxFramesImplosions)
                            DataImplosions[lastNonExpiredExplosions++] = DataImplosions[i];
                    }
                    CountImplosions = lastNonExpiredExplosions;
                }
            }//method

            /// <summary>
            /// True if the block lies inside the shading-recompute box of any live explosion or
            /// implosion. The horizontal reach is the same in X and Z. Vertically, blocks at or
            /// above a blast use the shading reach, and blocks below it use the longer sun-ray
            /// reach.
            /// </summary>
            public static bool CloseEnoughForRecomputeShading(Point3D block)//tests all recent explosions
            {
                for (int i = 0; i < LevelData.RecentExplosions.Count; i++)
                {
                    Vector4 explosion = LevelData.RecentExplosions.Data[i];//blockCenter.ToVector3 + Vector3.One * 0.5f
                    // Casting the stored centre (block + 0.5) to int recovers the block coordinate
                    // for non-negative positions, so the offset is measured in whole blocks.
                    Point3D testedToExplosionLocationAbsolute = new Point3D(block.X - (int)explosion.X, block.Y - (int)explosion.Y, block.Z - (int)explosion.Z);
                    if (Math.Abs(testedToExplosionLocationAbsolute.X) < MaxDistanceFromExplosionForRecomputeShading && //only segments that are close
                        Math.Abs(testedToExplosionLocationAbsolute.Z) < MaxDistanceFromExplosionForRecomputeShading)
                    {
                        // Example: with the blast at block (10, 5, 10), block (11, 7, 10) gives
                        // offset (1, 2, 0) and passes this test when both 1 and 2 are below
                        // MaxDistanceFromExplosionForRecomputeShading.
                        if (testedToExplosionLocationAbsolute.Y >= 0 && testedToExplosionLocationAbsolute.Y < MaxDistanceFromExplosionForRecomputeShading)
                            return true;

                        if (testedToExplosionLocationAbsolute.Y < 0 && testedToExplosionLocationAbsolute.Y > -MaxDistanceYFromExplosionForSunRayInfluence)
                            return true;
                    }
                }//for each explosion

                for (int i = 0; i < LevelData.RecentExplosions.CountImplosions; i++)
                {
                    Vector4 explosion = LevelData.RecentExplosions.DataImplosions[i];//blockCenter.ToVector3 + Vector3.One * 0.5f
                    Point3D testedToExplosionLocationAbsolute = new Point3D(block.X - (int)explosion.X, block.Y - (int)explosion.Y, block.Z - (int)explosion.Z);
                    if (Math.Abs(testedToExplosionLocationAbsolute.X) < MaxDistanceFromImplosionForRecomputeShading && //only segments that are close
                        Math.Abs(testedToExplosionLocationAbsolute.Z) < MaxDistanceFromImplosionForRecomputeShading)
                    {
                        // Implosions use a symmetric vertical test with their smaller reach; the
                        // following check extends it downward for sun rays.
                        if (Math.Abs(testedToExplosionLocationAbsolute.Y) < MaxDistanceFromImplosionForRecomputeShading)
                            return true;

                        if (testedToExplosionLocationAbsolute.Y < 0 && testedToExplosionLocationAbsolute.Y > -MaxDistanceYFromImplosionForSunRayInfluence)
                            return true;
                    }
                }//for each explosion

                return false;
            }//method

        }//class

        public Microsoft.Xna.Framework.Content.ContentReader input;

        /// <summary>
        /// Header order must match the writer: three Int32 for size (X, Y, Z), one Int32 initial
        /// vertex count, then three Int32 for the chunk-array size. The static ReadCallback reads
        /// everything after that.
        /// </summary>
        public LevelData(ContentReader input)
        {
            this.input = input;
            Size = new Point3D(input.ReadInt32(), input.ReadInt32(), input.ReadInt32());//size
            // Only the outer column grid is created here, sized X by Z.
            data = new Column[Size.X, Size.Z];
            worldDataReady = false;

            InitialVertexCount = input.ReadInt32();
            SizeOfChunkArray = new Point3D(input.ReadInt32(), input.ReadInt32(), input.ReadInt32());
            LongestDimensionInChunkArray = Math.Max(Math.Max(SizeOfChunkArray.X, SizeOfChunkArray.Y),
                SizeOfChunkArray.Z);
            Chunks = new Chunk[SizeOfChunkArray.X, SizeOfChunkArray.Y, SizeOfChunkArray.Z];
            ChunkCount = SizeOfChunkArray.X * SizeOfChunkArray.Y * SizeOfChunkArray.Z;


            // Current already points at this half-built level when ReadCallback runs, so any code
            // it reaches through Current sees the new level.
            Current = this;//before Read to avoid loops in dependency rebuild
            ReadCallback();
            // Reads flagged as non-level still run the whole read, but leave no current level
            // behind.
            if (LevelReader.ReadingNonLevel)             
                Current = null;
        }//constructor

        /// <summary>
        /// Can be called from any thread; the actual load happens later on the thread running
        /// ReadTask.
        /// </summary>
        public static void Load_SetThreadedEvent(int newIndex)
        {
            DeferredLevelIndexToLoad = newIndex;
            ReadEvent.Set();
        } 

        public bool IsInside(Point3D block)
        {
            return IsInside(block.X, block.Y, block.Z);
        }

        /// <summary>
        /// Bounds are half-open: 0 &lt;= coordinate &lt; Size on each axis.
        /// </summary>
        public bool IsInside(int blockX, int blockY, int blockZ)
        {
            return blockX >= 0 && blockY >= 0 && blockZ >= 0 && blockX < Size.X && blockY < Size.Y && blockZ < Size.Z;
        }

        public Block.Type Get(Point3D block)
        {
            return Get(block.X, block.Y, block.Z);
        }

        public Block.Type Get(int x, int y, int z)
        {
            // Anything outside the level reads as Empty, so out-of-range lookups count as not
            // solid.
            if (!IsInside(x, y, z)) return Block.Type.Empty; 

            return data[x, z].Get(y);
        }

        public void Set(Point3D block, Block.Type newType)
        {
            // Writes outside the level are silently ignored.
            if (IsInside(block)) data[block.X, block.Z].Set(block.Y, newType);
        }

        public void Set(int x, int y, int z, Block.Type newType)
        {
            if (IsInside(x, y, z)) data[x, z].Set(y, newType);
        }

        /// <summary>
        /// Marches from startPosFloat in unit steps along the direction and returns the 1-based
        /// step at which the first solid cell of Current is hit, or AmbientInfluenceRadius if none
        /// is hit. Example: from (0.5, 0.5, 0.5) along +X, step 1 samples (1.5, 0.5, 0.5) = cell
        /// (1, 0, 0); if that cell is solid the result is 1. Requires Current to be set.
        /// </summary>
        public static void ComputeAmbientOcclusionLength(Vector3 startPosFloat, ref Vector3 directionNormalized, out int ambientOcclusionDistance)
        {
            startPosFloat += directionNormalized;//avoid test on self
            int blockX = (int)startPosFloat.X;
            int blockY = (int)startPosFloat.Y;
            int blockZ = (int)startPosFloat.Z;

            // Sentinel that cannot match a cell inside the level, so the first sampled cell is
            // always tested.
            int prevBlockX = -100; //borders between 2 cells break iteration (neighbord BDA problem)
            int prevBlockY = -100;
            int prevBlockZ = -100;
            for (int i = 1; i <= Block.Shading.AmbientInfluenceRadius; i++)
            {
                // A diagonal step can land in the same cell twice after truncation; the repeat is
                // skipped, but the step counter still advances.
                if(prevBlockX != blockX || prevBlockY != blockY || prevBlockZ != blockZ)
                if (Current.IsSolid(blockX, blockY, blockZ))
                {
                    ambientOcclusionDistance = i;
                    return;
                }
                prevBlockX = blockX; prevBlockY = blockY; prevBlockZ = blockZ;
                startPosFloat += directionNormalized;
                blockX = (int)startPosFloat.X;
                blockY = (int)startPosFloat.Y;
                blockZ = (int)startPosFloat.Z;
            }
            ambientOcclusionDistance = Block.Shading.AmbientInfluenceRadius; 
        }//method

        public bool IsSolid(Point3D p, out Block.Type type)
        {
            type = Get(p);
            return type != Block.Type.Empty;
        }

        public bool IsSolid(Point3D p)
        {
            return Get(p) != Block.Type.Empty;
        }

        public bool IsSolid(int x, int y, int z)
        {
            return Get(x, y, z) != Block.Type.Empty;
        }

        /// <summary>
        /// Scans a cube of side 2n+1 around (X, Y, Z) in the given model, centre included, and
        /// stops at the first non-solid cell. n = 1 checks up to 27 cells, and n = 0 checks only
        /// the centre.
        /// </summary>
        public static bool AnyEmptyInNeighborhood(VoxelModel vModel, int X, int Y, int Z, int neighborhoodLength)
        {
            for (int x = -neighborhoodLength; x <= neighborhoodLength; x++)
                for (int y = -neighborhoodLength; y <= neighborhoodLength; y++)
                    for (int z = -neighborhoodLength; z <= neighborhoodLength; z++)
                        if (!vModel.IsSolid(X + x, Y + y, Z + z))
                            return true;
            return false;
        }//method

        public static Point3D BlockIndexFromFloatPosition(Vector3 position)
        {
            return Point3D.ConvertFromFloat(position);
        }

        public delegate void callback();
        /// <summary>
        /// Installs the static hooks the loader depends on: the read callback, graphics device,
        /// level content manager, start-read callback and chunk build callbacks. It also
        /// precomputes block shading and materials and resets the explosion tracker.
        /// </summary>
        public static void LoadContent(Game game, Effect Effect, 
            DirectionalLight dirLight0, DirectionalLight dirLight1, DirectionalLight dirLight2,
            Vector3 diffuseColor, Vector3 emissiveColor, Vector3[] blockColors, callback startReadLevelCB,
            Chunk.RegisterDirtyChunkCB registerDirtyChunkCB, Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopyCB newChunkThreadedCB_ReadAndLaunchParallelCopy,
            ReadCB readCB, int dirtyBlocksPerChunkListInitialCount, int builderMaxAddedBlocksPerShoot)
        {
            Block.Shading.PreCompute();
            ReadCallback = readCB;
            Block.PreCompute(Effect, dirLight0, dirLight1, dirLight2, 
                diffuseColor, emissiveColor, blockColors);
            Device = game.GraphicsDevice;
            // A separate manager sharing the game's services and root, so unloading it after each
            // level releases only level content.
            ContentManagerLevel = new ContentManager(game.Content.ServiceProvider, game.Content.RootDirectory);
            StartReadLevelCB = startReadLevelCB;
            Chunk.LoadContentRuntime(Effect, registerDirtyChunkCB, 
                newChunkThreadedCB_ReadAndLaunchParallelCopy, //builds threaded
                dirtyBlocksPerChunkListInitialCount,
                builderMaxAddedBlocksPerShoot);

            LevelData.RecentExplosions.Load();
        }//method

        public bool worldDataReady = false;//original reader task may be runing in a different thread
        public static ReadCB ReadCallback;
        public BuildMessageCallback buildMessageCB;

        public static GraphicsDevice Device;
        public static ContentManager ContentManagerLevel;
        public static callback StartReadLevelCB;
        public static string LoadString="";
        public static float ProgressRatio=0;

        /// <summary>
        /// Never returns; it must run on a dedicated thread. Loading stays true from the moment a
        /// request is picked up until the final chunk build call and the garbage collection have
        /// run.
        /// </summary>
        public static void ReadTask()
        {
            while (true)
            {
                ReadEvent.WaitOne();

                loading = true;
                try
                {
                    // The "0" format gives plain digits, so index 7 loads "Levels/L7"; the content
                    // pipeline hands the data to LevelReader, which builds the LevelData. Unload
                    // then drops the manager's cached copy, while the new level stays reachable
                    // through Current.
                    ContentManagerLevel.Load<LevelData>("Levels/L" + DeferredLevelIndexToLoad.ToString("0"));
                    ContentManagerLevel.Unload();
                }
                catch (Exception ex)
                {
                    Console.Write(ex);
                    // A single retry. A second failure is written out too, and the loop waits for
                    // the next level.
                    try
                    {
                        ContentManagerLevel.Load<LevelData>("Levels/L" + DeferredLevelIndexToLoad.ToString("0")); //BLOCKABLE MAYBE RETRY
                        ContentManagerLevel.Unload();
                    }
                    catch (Exception retryEx)
                    {
                        Console.Write(retryEx);
                    }
                }
                if (Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy != null)//last call for final builds when dirty vertex not copied
                    Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy(null, null, -1);
                // Forces a full collection after each load, on this loader thread.
                System.GC.Collect();
                loading = false;
            }
        }//method

        /// <summary>
        /// Sums vertices over ready chunks only. Null or unready chunks add 0, and the loops read a
        /// local copy of the Chunks reference.
        /// </summary>
        public int VertexCount
        {
            get
            {
                int sum = 0;
                if (Chunks != null)
                {
                    Chunk c; Chunk[,,] chnks = Chunks;
                    int uEnd0 = chnks.GetUpperBound(0); int uEnd1 = chnks.GetUpperBound(1); int uEnd2 = chnks.GetUpperBound(2);
                    for (int xx = chnks.GetLowerBound(0); xx <= uEnd0; xx++)
                        for (int yy = chnks.GetLowerBound(1); yy <= uEnd1; yy++)
                            for (int zz = chnks.GetLowerBound(2); zz <= uEnd2; zz++)
                            {
                                c = chnks[xx, yy, zz];
                                if (c != null && c.Ready)
                                    sum += c.VertexCount;
                            }
                }
                return sum;
            }//get
        }//property

        /// <summary>
        /// Same walk as VertexCount, summing each ready chunk's SizeVertexBuffer.
        /// </summary>
        public int SizeVertexBuffer
        {
            get
            {
                int sum = 0;
                if (Chunks != null)
                {
                    Chunk c; Chunk[,,] chnks = Chunks;
                    int uEnd0 = chnks.GetUpperBound(0); int uEnd1 = chnks.GetUpperBound(1); int uEnd2 = chnks.GetUpperBound(2);
                    for (int xx = chnks.GetLowerBound(0); xx <= uEnd0; xx++)
                        for (int yy = chnks.GetLowerBound(1); yy <= uEnd1; yy++)
                            for (int zz = chnks.GetLowerBound(2); zz <= uEnd2; zz++)
                            {
                                c = chnks[xx, yy, zz];
                                if (c != null && c.Ready)
                                    sum += c.SizeVertexBuffer;
                            }
                }
                return sum;
            }//get
        }//property

        /// <summary>
        /// Same walk again, summing the reserved buffer size of ready chunks.
        /// </summary>
        public int SizeVertexBufferReserved
        {
            get
            {
                int sum = 0;
                if (Chunks != null)
                {
                    Chunk c;
                    Chunk[,,] chnks = Chunks;
                    int uEnd0 = chnks.GetUpperBound(0); int uEnd1 = chnks.GetUpperBound(1); int uEnd2 = chnks.GetUpperBound(2);
                    for (int xx = chnks.GetLowerBound(0); xx <= uEnd0; xx++)
                        for (int yy = chnks.GetLowerBound(1); yy <= uEnd1; yy++)
                            for (int zz = chnks.GetLowerBound(2); zz <= uEnd2; zz++)
                            {
                                c = chnks[xx, yy, zz];

                                if (c != null && c.Ready)
                                    sum += c.SizeVertexBufferReserved;
                            }
                }
                return sum;
            }//get
        }//property
    }
}
