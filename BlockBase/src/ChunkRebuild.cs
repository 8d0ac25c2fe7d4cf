#region File Description
/*
 * Contains most of the algorithms to add or remove blocks/colors to a chunk
 * 
 */
#endregion



#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Melradex.Threading;
using BlockData;
using Melradex;
#endregion

namespace BlockBase
{
    /// <summary>
    /// Static class that contains the rebuild thread entry point, the list of chunks waiting for rebuild and related
    /// </summary>
    public partial class ChunkRebuild
    {
        /// <summary>
        /// Priority used for block edits queued by AddDirtyChunk_Parallel. Only entries with this
        /// value change the progress counters when Update_Serial launches them. Shading neighbours
        /// are queued with 0 and full rebuilds with 2, so neither is counted.
        /// </summary>
        private const int PrioNormal = 1;

        /// <summary>
        /// Queue of chunks waiting for a rebuild, shared by the threads that add work and the main
        /// thread that serves it. Every access in this class is wrapped in lock (DirtyChunks).
        /// Update_Serial always takes entry 0, so inserting at the front is how a chunk jumps the
        /// queue.
        /// </summary>
        private static List<DirtyChunk> DirtyChunks;
        /// <summary>
        /// Raised only when AddDirtyChunk_Parallel queues a new chunk. Lowered only when
        /// Update_Serial launches an entry whose Priority equals PrioNormal.
        /// </summary>
        public static int DirtyChunksCount_NotCountingShadingChangeOnly = 0;
        /// <summary>
        /// Peak of the counter above since it last reached zero. Together they give a progress
        /// ratio for a burst of edits. It drops back to 0 when the counter reaches 0 in
        /// Update_Serial, or in Reset_Serial.
        /// </summary>
        public static int MaxDirtyChunksCount_NotCountingShadingChangeOnly = 0;
        public static int DirtyChunksCount { get { lock (DirtyChunks) { return DirtyChunks.Count; } } }
        /// <summary>
        /// Fraction of the current burst still waiting. For example, 5 remaining out of a peak of
        /// 20 gives 0.25. Math.Max(1, ...) keeps the divisor at least 1, so an idle queue with both
        /// values 0 gives 0 instead of dividing by zero.
        /// </summary>
        public static float RatioProgress_NotCountingShadingChangeOnly => (DirtyChunksCount_NotCountingShadingChangeOnly) / (float)Math.Max(1, MaxDirtyChunksCount_NotCountingShadingChangeOnly);
        public struct DirtyChunk
        {
            public readonly Point3D chunkIndex;
            /// <summary>
            /// Looked up on every read from LevelData.Current, so the entry resolves against
            /// whatever level is loaded at that moment, using its stored index.
            /// </summary>
            public BlockData.Chunk Chunk => BlockData.LevelData.Current.Chunks[chunkIndex.X, chunkIndex.Y, chunkIndex.Z];
            public int Priority;
            public readonly RebuildMode RebuildMode;
            public readonly float DistanceToCam;
            /// <summary>
            /// Lowest priority goes first (0=high)
            /// </summary>
            /// <param name="newPrio"></param>
            public void ChangePriority(int newPrio)
            {
                Priority = newPrio;
            }
            public DirtyChunk(Point3D chunkIndex, float distanceToCam, int priority, RebuildMode rebuildMode)
            {
                this.chunkIndex = chunkIndex;
                DistanceToCam = distanceToCam;
                Priority = priority;
                RebuildMode = rebuildMode;
            }
        }
        /// <summary>
        /// Incremental patches the chunk's existing vertex data with the blocks removed and added
        /// since the last launch. Full recompiles the whole chunk through PanicFullRebuildOnFail.
        /// </summary>
        public enum RebuildMode { Incremental = 0, Full = 1 } 

        #region other thread params

        /// <summary>
        /// Generic rebuild thread object, contains the per thread rebuild parameters and related code
        /// </summary>
        public class RebuildThread
        {
            /// <summary>
            /// Filled with exactly two workers by LoadContent. The array is also the lock object
            /// that serializes the GPU read throttle in Rebuild_Parallel across both workers.
            /// </summary>
            public static ChunkRebuild.RebuildThread[] Threads;
            private readonly int ID;

            #region per thread rebuild parameters

            /// <summary>
            /// Chunk to rebuild (eg find internal visible faces, set new coordinates, indicate if the chunk is empty, etc)
            /// </summary>
            public BlockData.Chunk ChunkToRebuild;
            /// <summary>
            /// Frame at which the current rebuild was launched. It is handed by ref to
            /// HiderBlocks.DiscardRemovedBlocks once the new data is uploaded.
            /// </summary>
            int RebuildLaunchFrame = 0;
            /// <summary>
            /// Blocks that were removed between the two last rebuild_parallel calls.
            /// </summary>
            public List<Block.BlockAndColor> RemovedBlocks;
            /// <summary>
            /// Blocks added to the chunk since the previous launch, copied in by
            /// LaunchRebuild_Serial. They are cleared after upload or when the fallback rebuild
            /// fails.
            /// </summary>
            public List<Block.BlockAndColor> AddedBlocks;

            /// <summary>
            /// Signalled once per launch by LaunchRebuild_Serial. Being auto-reset, each Set
            /// releases exactly one pass of WaitLoop.
            /// </summary>
            System.Threading.AutoResetEvent ResetEvent;
            /// <summary>
            /// The rebuilding thread is finished, data can be uploaded to the GPU
            /// </summary>
            public bool NewDataReady;
            #endregion

            /// <summary>
            /// Per-thread scratch list of normal codes telling CheckBlock_InTheseDirections which
            /// faces of a block to examine. It is cleared and refilled for each block.
            /// </summary>
            BlockData.ListOfNormalCodes normalsToCheckForNewBlock = new ListOfNormalCodes();
            /// <summary>
            /// Vertex builder for this worker, taken from Chunk.RuntimeBuilders[ID] on the first
            /// launch. The worker holds a lock on it for the whole rebuild.
            /// </summary>
            BlockData.VertexDataIndexed MyBuilder;
            /// <summary>
            /// List capacities are sized from the largest explosion and build counts per shot, so a
            /// single shot's changes normally fit without growing. The last step starts a
            /// ManagedThread numbered 4 + ID running WaitLoop, which blocks until the first launch.
            /// </summary>
            public RebuildThread(int id)
            {
                ID = id;
                ResetEvent = new System.Threading.AutoResetEvent(false);
                NewDataReady = false;
                RemovedBlocks = new List<Block.BlockAndColor>(Projectile.MaxBlocksExplodedCountPerShoot * 8);
                AddedBlocks = new List<Block.BlockAndColor>(Gun.BuilderMaxAddedBlocksPerShoot * 4);
                timerulerREBUILD = "REBUILD" + ID;
                timerulerCOPY = "COPY " + ID;
                timerulerREADFROMGPU = "READ GPU " + ID;
                faceInfo = new BlockData.FaceInfo();
                new ManagedThread(4 + ID).AddTask(new ThreadTask(WaitLoop));
            }
            /// <summary>
            /// When true, the GPU read throttle in Rebuild_Parallel stops spinning, so a world
            /// reset is not held up waiting for frames.
            /// </summary>
            public static bool ResettingWorld = false;
            /// <summary>
            /// Must run before ChunkRebuild.Update_Serial or Reset_Serial, since both iterate
            /// Threads.
            /// </summary>
            public static void LoadContent()
            {
                Threads = new ChunkRebuild.RebuildThread[2];
                Threads[0] = new ChunkRebuild.RebuildThread(0);
                Threads[1] = new ChunkRebuild.RebuildThread(1);
            }

            public static bool AnyThreadWorking { get { foreach (var th in Threads) { if (th.Busy) { return true; } } return false; } }
            /// <summary>
            /// True while this thread is working on rebuilding a chunk
            /// </summary>
            public bool Busy { get { return ChunkToRebuild != null; } }
            /// <summary>
            /// Called by main thread. Switch thread on and copy new data to rebuild
            /// </summary>
            /// <param name="chunkToRebuild"></param>
            public void LaunchRebuild_Serial(BlockData.Chunk chunkToRebuild, RebuildMode rebuildMode)
            {
                // Order matters here. The mode, builder, chunk and launch frame are all set, and
                // the pending block lists are copied, before ResetEvent.Set wakes the worker. The
                // worker therefore sees a complete job. ChunkToRebuild becoming non-null is also
                // what makes Busy true for the main thread.
                this.rebuildMode = rebuildMode;
                if(MyBuilder == null)
                    MyBuilder = BlockData.Chunk.RuntimeBuilders[ID];
                this.ChunkToRebuild = chunkToRebuild;
                RebuildLaunchFrame = MelradexGame.CurrentFrame;
                // Both pending lists on the chunk are drained and cleared under one lock. Edits
                // arriving after this point stay on the chunk and are picked up by the next
                // launch. Items are appended, so anything left in RemovedBlocks or AddedBlocks is
                // kept.
                lock (ChunkToRebuild.RemovedBlocksSinceRebuildLaunch) //lock needed on the get data method (could not work as high priority target...)
                {
                    //Copy removed blocks
                    foreach (var rb in ChunkToRebuild.RemovedBlocksSinceRebuildLaunch)
                        RemovedBlocks.Add(rb);
                    ChunkToRebuild.RemovedBlocksSinceRebuildLaunch.Clear();
                    //Copy added blocks
                    foreach (var rb in ChunkToRebuild.AddedBlocksSinceRebuildLaunch)
                        AddedBlocks.Add(rb);
                    ChunkToRebuild.AddedBlocksSinceRebuildLaunch.Clear();
                }
                ResetEvent.Set();

            }
            /// <summary>
            /// Shared by both workers. It is set to true before each incremental pass and passed by
            /// ref to CheckBlock_InTheseDirections.
            /// </summary>
            static bool RunTimeOnlyCountVertex = false;
            /// <summary>
            /// Frame of the most recent GPU read by either worker. It is read and written only
            /// inside lock (Threads).
            /// </summary>
            static int LastCallGetDataOnFrame = -1;
            /// <summary>
            /// Thread main loop.
            /// </summary>
            public void WaitLoop()
            {
                // Each iteration waits for one launch, then rebuilds while holding the builder.
                // Any exception is routed to a full recompile, so a failed incremental pass still
                // produces data and releases the thread.
                while (true)
                {
                    ResetEvent.WaitOne();
                    try
                    {
                        lock (MyBuilder)
                            Rebuild_Parallel();
                    }
                    catch (Exception ex)
                    {
                        Utils.BreakDebugger(ex);
                        PanicFullRebuildOnFail();
                    }
                }
            }

            /// <summary>
            /// Recompiles the whole chunk and uploads it. Rebuild_Parallel also uses it as the
            /// normal path for RebuildMode.Full. If compiling or uploading throws, the pending
            /// block lists are dropped and ChunkToRebuild is set to null, so Busy turns false and
            /// Update_Serial can hand this worker new work.
            /// </summary>
            private void PanicFullRebuildOnFail()
            {
                try
                {
                    MyBuilder.Compile(ChunkToRebuild, false, faceInfo);
                    NewDataReady = true;
                    CopyNewDataIfAvailable_Parallel();
                }
                catch (Exception ex)
                {
                    Utils.BreakDebugger(ex);
                    RemovedBlocks.Clear();
                    AddedBlocks.Clear();
                    NewDataReady = false;
                    ChunkToRebuild = null;
                }
            }
            /// <summary>
            /// Scratch coordinates reused for every block visited during an incremental rebuild.
            /// </summary>
            BlockData.Point3D removedBlockPosInChunk;
            BlockData.Point3D removedBlockTemp;
            BlockData.Point3D chunkMaxPos;
            BlockData.Point3D neighborInMyChunk;

            /// <summary>
            /// Block type passed to CheckBlock_InTheseDirections. Despite the name, it also carries
            /// the color code of added blocks and the type of in-chunk neighbours.
            /// </summary>
            byte removedBlockType;
            readonly string timerulerREBUILD;
            readonly string timerulerCOPY;
            readonly string timerulerREADFROMGPU;
            BlockData.FaceInfo faceInfo;
            private ChunkRebuild.RebuildMode rebuildMode;
            /// <summary>
            /// Rebuilding thread method
            /// </summary>
            private void Rebuild_Parallel() //Not Serial (use of listofnormalcodes)
            {
                // The vertex count is read before anything else. A chunk with no vertices has
                // nothing on the GPU, so both the throttle and the GPU read are skipped, and the
                // face-copy loop below runs zero times.
                int vertexCount = ChunkToRebuild.VertexCount;
                if (vertexCount > 0)
                {
                    // Spins inside lock (Threads) until at least two frames have passed since
                    // either worker last read from the GPU. For example, with a last read at frame
                    // 100, the worker spins through frame 101 and proceeds at frame 102, recording
                    // 102. Holding the lock makes the other worker wait its turn instead of
                    // reading in the same frame.
                    lock (Threads)
                    {
                        while (MelradexGame.CurrentFrame - LastCallGetDataOnFrame <= 1 && !ResettingWorld) ; //Force to only get GPU data once every two frames to the trade-off speed/gpu stalling is optimal for current machine
                        LastCallGetDataOnFrame = MelradexGame.CurrentFrame;
                    }
                }
                BlockData.BakedVertex.RandomReset();
                switch (rebuildMode)
                {
                    case RebuildMode.Incremental:
                        if (vertexCount > 0)
                            try
                            {
                                // If reading back the existing vertices fails, the chunk is fully
                                // recompiled instead. The break then leaves the switch so the
                                // incremental steps never run on missing data.
                                MyBuilder.GetDataFromGPU(ChunkToRebuild);
                            }
                            catch (Exception ex)
                            {
                                Utils.DebugOut(ex);
                                Utils.BreakDebugger();
                                PanicFullRebuildOnFail();
                                MelradexGame.Debug_TimeRuler_EndMark(2 + ID, timerulerREBUILD);

                                break;
                            }
                        // The builder's vertex count is reset so the surviving faces below are
                        // written again from index 0.
                        RunTimeOnlyCountVertex = true;
                        MyBuilder.ResetVertexCount();
                        //Copy VertexData into the newData
                        //Unbakes visible removed faces
                        for (var i = 0; i < vertexCount; i += MyBuilder.VertexPerFace)
                        {
                            faceInfo.IndexOfFirstVertex = i;
                            MyBuilder.VertexData.UnbakeFaceInfo(faceInfo);
                            if (faceInfo.StillVisible)
                            {
                                MyBuilder.ReArrangeFace(faceInfo);
                                MyBuilder.EndAddFace();
                            }
                        }
                        //Add completely exposed faces for removed blocks
                        chunkMaxPos.X = ChunkToRebuild.PositionInt.X + Block.ChunkSize.X - 1;
                        chunkMaxPos.Y = ChunkToRebuild.PositionInt.Y + Block.ChunkSize.Y - 1;
                        chunkMaxPos.Z = ChunkToRebuild.PositionInt.Z + Block.ChunkSize.Z - 1;
                        for (var i = 0; i < RemovedBlocks.Count; i++)
                        {
                            normalsToCheckForNewBlock.Clear();
                            //Remove first blocks from local chunk array
                            removedBlockTemp = RemovedBlocks[i].Position;
                            // A removal queued on this chunk but lying in a neighbour chunk
                            // exposes one face of the adjacent block inside this chunk. Clamping
                            // the position into the chunk bounds finds that block. For example,
                            // with X 32..47, a removal at X 48 gives neighbour X 47 and normal
                            // (1,0,0). Only that direction is checked, using the neighbour's type
                            // from the level data.
                            if (BlockData.Chunk.IsNotInSameChunk(ref removedBlockTemp, ChunkToRebuild)) //Removed block is in a neighbor chunk
                            {
                                neighborInMyChunk.X = Math.Max(ChunkToRebuild.PositionInt.X, Math.Min(chunkMaxPos.X, removedBlockTemp.X));
                                neighborInMyChunk.Y = Math.Max(ChunkToRebuild.PositionInt.Y, Math.Min(chunkMaxPos.Y, removedBlockTemp.Y));
                                neighborInMyChunk.Z = Math.Max(ChunkToRebuild.PositionInt.Z, Math.Min(chunkMaxPos.Z, removedBlockTemp.Z));
                                removedBlockType = (byte)LevelData.Current.Get(neighborInMyChunk);
                                normalsToCheckForNewBlock.Add(Block.Vertex.CodeFromNormal(removedBlockTemp - neighborInMyChunk));
                                removedBlockPosInChunk.X = neighborInMyChunk.X - ChunkToRebuild.PositionInt.X;
                                removedBlockPosInChunk.Y = neighborInMyChunk.Y - ChunkToRebuild.PositionInt.Y;
                                removedBlockPosInChunk.Z = neighborInMyChunk.Z - ChunkToRebuild.PositionInt.Z;

                                removedBlockTemp.X = neighborInMyChunk.X;
                                removedBlockTemp.Y = neighborInMyChunk.Y;
                                removedBlockTemp.Z = neighborInMyChunk.Z;
                            }
                            else
                            {
                                // For a removal inside this chunk, codes 3, 1 and 5 are always
                                // checked. Codes 2, 0 and 4 are checked only when the block is not
                                // on the chunk's maximum X, Y or Z face respectively.
                                removedBlockType = 15; //Remove associated vertex data
                                removedBlockPosInChunk.X = removedBlockTemp.X - ChunkToRebuild.PositionInt.X;
                                removedBlockPosInChunk.Y = removedBlockTemp.Y - ChunkToRebuild.PositionInt.Y;
                                removedBlockPosInChunk.Z = removedBlockTemp.Z - ChunkToRebuild.PositionInt.Z;
                                normalsToCheckForNewBlock.Add(3);
                                normalsToCheckForNewBlock.Add(1);
                                normalsToCheckForNewBlock.Add(5);
                                if (removedBlockTemp.X != chunkMaxPos.X)
                                    normalsToCheckForNewBlock.Add(2);
                                if (removedBlockTemp.Y != chunkMaxPos.Y)
                                    normalsToCheckForNewBlock.Add(0);
                                if (removedBlockTemp.Z != chunkMaxPos.Z)
                                    normalsToCheckForNewBlock.Add(4);
                            }



                            // Called with both the chunk-local and world position and the
                            // direction list. The builder adds whatever faces those directions now
                            // require.
                            MyBuilder.CheckBlock_InTheseDirections(ChunkToRebuild, ref removedBlockPosInChunk, ref removedBlockTemp, ref removedBlockType, normalsToCheckForNewBlock, ref RunTimeOnlyCountVertex, faceInfo);
                        }
                        //Add faces needed for added blocks
                        normalsToCheckForNewBlock.Clear();
                        normalsToCheckForNewBlock.Add(3);
                        normalsToCheckForNewBlock.Add(1);
                        normalsToCheckForNewBlock.Add(5);

                        for (var r = 0; r < AddedBlocks.Count; r++)
                        {
                            // The new block's color code is used as its type.
                            removedBlockType = (byte)AddedBlocks[r].ColorCode;
                            removedBlockTemp.X = AddedBlocks[r].Position.X;
                            removedBlockTemp.Y = AddedBlocks[r].Position.Y;
                            removedBlockTemp.Z = AddedBlocks[r].Position.Z;
                            removedBlockPosInChunk.X = removedBlockTemp.X - ChunkToRebuild.PositionInt.X;
                            removedBlockPosInChunk.Y = removedBlockTemp.Y - ChunkToRebuild.PositionInt.Y;
                            removedBlockPosInChunk.Z = removedBlockTemp.Z - ChunkToRebuild.PositionInt.Z;
                            MyBuilder.CheckBlock_InTheseDirections(ChunkToRebuild, ref removedBlockPosInChunk, ref removedBlockTemp, ref removedBlockType, normalsToCheckForNewBlock, ref RunTimeOnlyCountVertex, faceInfo);
                            // For each listed direction, the block on the opposite side of the new
                            // block (its position minus the normal) is rechecked with its own type
                            // from the level data. This happens only when that block lies in this
                            // chunk. Entries equal to 6 are skipped.
                            foreach (var normalCode in normalsToCheckForNewBlock.Data)
                            {
                                if (normalCode == 6)
                                    continue;
                                removedBlockTemp.X = AddedBlocks[r].Position.X - BlockData.VertexData.normalsP3[normalCode].X;
                                removedBlockTemp.Y = AddedBlocks[r].Position.Y - BlockData.VertexData.normalsP3[normalCode].Y;
                                removedBlockTemp.Z = AddedBlocks[r].Position.Z - BlockData.VertexData.normalsP3[normalCode].Z;
                                if (!BlockData.Chunk.IsNotInSameChunk(ref removedBlockTemp, ChunkToRebuild))
                                {
                                    removedBlockType = (byte)LevelData.Current.Get(removedBlockTemp);
                                    removedBlockPosInChunk.X = removedBlockTemp.X - ChunkToRebuild.PositionInt.X;
                                    removedBlockPosInChunk.Y = removedBlockTemp.Y - ChunkToRebuild.PositionInt.Y;
                                    removedBlockPosInChunk.Z = removedBlockTemp.Z - ChunkToRebuild.PositionInt.Z;
                                    MyBuilder.CheckBlock_InTheseDirections(ChunkToRebuild, ref removedBlockPosInChunk, ref removedBlockTemp, ref removedBlockType, normalsToCheckForNewBlock, ref RunTimeOnlyCountVertex, faceInfo);
                                }
                            }
                        }

                        //Signal completion
                        NewDataReady = true;
                        // Uploads the result and releases the worker. The return skips the code
                        // after the switch.
                        CopyNewDataIfAvailable_Parallel();
                        return;
                    // A full rebuild ignores RemovedBlocks and AddedBlocks for building.
                    // PanicFullRebuildOnFail clears them after uploading.
                    case RebuildMode.Full:
                        PanicFullRebuildOnFail();
                        break;
                    default:
                        break;
                }
                return;
            }
            /// <summary>
            /// Copy new data to the corresponding DynamicVertexBuffer if available (lock needed on the builder and this method around to avoid GPU to access it)
            /// </summary>
            public void CopyNewDataIfAvailable_Parallel()
            {
                {
                    // After the upload, the chunk switches buffers and hider blocks registered up
                    // to the launch frame are discarded. Clearing ChunkToRebuild comes last, so
                    // Busy stays true until every other step has finished.
                    MyBuilder.SendDataToGPU(ChunkToRebuild);
                    ChunkToRebuild.SwitchVBI();
                    HiderBlocks.DiscardRemovedBlocks(ChunkToRebuild, ref RebuildLaunchFrame);
                    RemovedBlocks.Clear();
                    AddedBlocks.Clear();
                    NewDataReady = false;
                    ChunkToRebuild = null;
                }
            }
        }
        #endregion
        /// <summary>
        /// Init DirtyChunks
        /// </summary>
        public static void LoadContent()
        {
            // Must run before any method that locks DirtyChunks, since locking a null list throws.
            DirtyChunks = new List<DirtyChunk>(40);
        }
        /// <summary>
        /// To be called after world gen to rebuild all chunks
        /// </summary>
        /// <param name="chunkToRebuild"></param>
        public static void AddThisDirtyForFullRebuild(Point3D chunkToRebuild)
        {
            // Appended at the back with priority 2, so it is not counted in the progress counters.
            // Unlike AddDirtyChunk_Parallel, it does not check whether the chunk is already
            // queued.
            lock (DirtyChunks)
                DirtyChunks.Add(new DirtyChunk(chunkToRebuild, 0, 2, RebuildMode.Full));
        }
        /// <summary>
        /// Add the chunk and its eventual neighboors to the dirty Chunks
        /// </summary>
        /// <param name="blockToAdd"></param>
        public static void AddBlock_Parallel(Block.BlockAndColor blockToAdd)
        {
            // The level data must already hold the change. An add whose position is not solid is
            // ignored, as is a removal whose position is still solid. The chunk index is integer
            // division, e.g. (35,10,3) / (16,16,16) gives (2,0,0). Neighbour chunks are only
            // considered in the +X, +Y and +Z directions.
            if (!BlockData.LevelData.Current.IsSolid(blockToAdd.Position))
                return;
            Point3D chunk = blockToAdd.Position / Block.ChunkSize;
            AddDirtyChunk_Parallel(chunk, blockToAdd, true);
            CheckChunkIsDirty_Parallel(blockToAdd, true, chunk, Point3D.UnitX);
            CheckChunkIsDirty_Parallel(blockToAdd, true, chunk, Point3D.UnitY);
            CheckChunkIsDirty_Parallel(blockToAdd, true, chunk, Point3D.UnitZ);
        }
        /// <summary>
        /// Add the chunk and its eventual neighboors to the dirty Chunks
        /// </summary>
        /// <param name="blockToRemove"></param>
        public static void RemoveBlock_Parallel(Block.BlockAndColor blockToRemove)
        {
            // Mirror of AddBlock_Parallel. A removal whose position is still solid in the level
            // data is ignored.
            if (BlockData.LevelData.Current.IsSolid(blockToRemove.Position))
                return;
            Point3D chunk = blockToRemove.Position / Block.ChunkSize;
            AddDirtyChunk_Parallel(chunk, blockToRemove, false);
            CheckChunkIsDirty_Parallel(blockToRemove, false, chunk, Point3D.UnitX);
            CheckChunkIsDirty_Parallel(blockToRemove, false, chunk, Point3D.UnitY);
            CheckChunkIsDirty_Parallel(blockToRemove, false, chunk, Point3D.UnitZ);
        }
        /// <summary>
        /// Nothing happens if the chunk is empty. Otherwise it samples four diagonal corners, at
        /// plus or minus AmbientInfluenceRadius in X and Z. The top layer is raised by
        /// AmbientInfluenceRadius, and each lower layer is one chunk height further down, reaching
        /// SunInfluenceRadius / ChunkSize.Y layers below. For example, 32 / 16 gives layers 0, -1
        /// and -2, so 12 samples. Each sample inside the level queues its chunk once, with priority
        /// 0, unless it is the source chunk.
        /// </summary>
        private static void AddNeighborChunksNeedingShadingRecompute(Point3D chunk, Point3D position)
        {
            if (LevelData.Current.Chunks[chunk.X, chunk.Y, chunk.Z].Empty)
                return;
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    for (int y = 0; y >= -Block.Shading.SunInfluenceRadius / Block.ChunkSize.Y; y--)
                    {
                        Point3D pos = Point3D.UnitX * x * BlockData.Block.Shading.AmbientInfluenceRadius + Point3D.UnitZ * z * BlockData.Block.Shading.AmbientInfluenceRadius
                            + Point3D.UnitY * (y < 0 ? y * Block.ChunkSize.Y : BlockData.Block.Shading.AmbientInfluenceRadius);
                        pos += position;
                        if (BlockData.LevelData.Current.IsInside(pos))
                        {
                            Point3D ch = pos / Block.ChunkSize;
                            lock (DirtyChunks)
                                if (ch != chunk && DirtyChunksContains_Parallel(ch) < 0)
                                    DirtyChunks.Add(new DirtyChunk(ch, 0, 0, RebuildMode.Incremental));
                        }
                    }
        }

        /// <summary>
        /// Debug string of queued priorities separated by "/", with a line break after every 50
        /// entries. It enumerates without the lock and returns "" if enumeration throws.
        /// </summary>
        public static string CheckSortingWorks
        {
            get
            {
                try
                {
                    string outp = "";
                    int k = 0;
                    foreach (var li in DirtyChunks)
                    {
                        outp += li.Priority + "/";
                        if (++k % 50 == 0) outp += "\n";

                    }
                    return outp;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// A chunk is queued at most once, under the lock. New entries within 100 units of the
        /// camera go to the front of the queue and the rest to the back. Outside the lock the block
        /// itself is recorded on the chunk, and visible removed blocks are also registered with
        /// HiderBlocks.
        /// </summary>
        private static void AddDirtyChunk_Parallel(Point3D chunkIndex, Block.BlockAndColor blockToActOn, bool isAddRatherThanRemove)
        {

            lock (DirtyChunks)
            {
                var i = DirtyChunksContains_Parallel(chunkIndex);
                if (i < 0)
                {
                    DirtyChunksCount_NotCountingShadingChangeOnly++;
                    MaxDirtyChunksCount_NotCountingShadingChangeOnly = Math.Max(MaxDirtyChunksCount_NotCountingShadingChangeOnly, DirtyChunksCount_NotCountingShadingChangeOnly);
                    var ch = BlockData.LevelData.Current.Chunks[chunkIndex.X, chunkIndex.Y, chunkIndex.Z];
                    bool insertInPill = (Vector3.Distance(Melradex.MelradexGame.Instance.Camera.Pos, ch.Position) < 100f);
                    if (insertInPill)
                        DirtyChunks.Insert(0, new DirtyChunk(chunkIndex, 0, PrioNormal, RebuildMode.Incremental));
                    else
                        DirtyChunks.Add(new DirtyChunk(chunkIndex, 0, PrioNormal, RebuildMode.Incremental));
                }
            }
            Chunk ch1 = LevelData.Current.Chunks[chunkIndex.X, chunkIndex.Y, chunkIndex.Z];
            if (isAddRatherThanRemove)
                ch1.AddDirtyNewBlock_Parallel(blockToActOn);
            else
            {
                ch1.AddDirtyBlock_Parallel(blockToActOn);
                if (blockToActOn.IsVisible)
                    HiderBlocks.RegisterRemovedBlock(ref blockToActOn, ch1);
            }
        }
        /// <summary>
        /// Linear scan returning the queue index or -1. Callers must already hold lock
        /// (DirtyChunks).
        /// </summary>
        private static int DirtyChunksContains_Parallel(Point3D chunkIndex)
        {
            for (int i = 0; i < DirtyChunks.Count; i++)
                if (DirtyChunks[i].chunkIndex == chunkIndex)
                    return i;
            return -1;

        }
        /// <summary>
        /// Check if this block is on a new chunk and add it to the list of dirty chunks to recompute
        /// </summary>
        /// <param name="chunk"></param>
        /// <param name="chunkOffset"></param>
        private static void CheckChunkIsDirty_Parallel(Block.BlockAndColor blockJustChanged, bool isAddRatherThanRemove, Point3D chunk, Point3D chunkOffset)
        {
            // (pos + 1) % size == 0 means the block is the last one in its chunk along that axis,
            // e.g. X 15 with size 16. Each call carries one unit offset, so only that axis is
            // tested. The IsInside check stops a chunk beyond the level edge from being indexed.
            // The neighbour is always recorded through the removal path, even for an added block.
            bool mayBeDirty = false;
            if (chunkOffset.X > 0 && (blockJustChanged.Position.X + 1) % Block.ChunkSize.X == 0)
                mayBeDirty = true;
            else if (chunkOffset.Y > 0 && (blockJustChanged.Position.Y + 1) % Block.ChunkSize.Y == 0)
                mayBeDirty = true;
            else if (chunkOffset.Z > 0 && (blockJustChanged.Position.Z + 1) % Block.ChunkSize.Z == 0)
                mayBeDirty = true;
            if (mayBeDirty)
            {
                Point3D posToCheck = blockJustChanged.Position + chunkOffset;
                if (LevelData.Current.IsInside(posToCheck))
                    AddDirtyChunk_Parallel(chunk + chunkOffset, blockJustChanged, false);
            }
        }
        /// <summary>
        /// Called when entering a new level
        /// </summary>
        public static void Reset_Serial()
        {
            // Clears the queue and counters under the lock. Each worker is detached from its
            // chunk, so Busy reads false afterwards.
            lock (DirtyChunks)
            {
                DirtyChunks.Clear();
                DirtyChunksCount_NotCountingShadingChangeOnly = 0;
                MaxDirtyChunksCount_NotCountingShadingChangeOnly = 0;
                foreach (var th in ChunkRebuild.RebuildThread.Threads)
                {
                    th.ChunkToRebuild = null;
                    th.NewDataReady = false;
                }
            }
        }
        /// <summary>
        /// Main method of the main thread. Called 30 (or 25 if reduced/stabled framerate) times per second to start rebuilding of chunks on secondary thread(s)
        /// </summary>
        public static void Update_Serial()
        {
            // Workers are visited from last to first. An idle worker takes the head of the queue
            // only if no other worker holds that chunk. Otherwise the head stays in place and that
            // worker remains idle until the next update. The head is removed only after it has
            // been launched.
            if (Updates.WorkingOnCheckDirtyChunks)
                return; //Only do this when main update is not running...
            lock (DirtyChunks)
            {
                for (var i = ChunkRebuild.RebuildThread.Threads.Length - 1; i >= 0; i--)
                    if (DirtyChunks.Count > 0 && !ChunkRebuild.RebuildThread.Threads[i].Busy)
                    {
                        var dirty = DirtyChunks[0];
                        if (NotBeingRebuildByOtherThread(dirty.Chunk))
                        {
                            ChunkRebuild.RebuildThread.Threads[i].LaunchRebuild_Serial(DirtyChunks[0].Chunk, DirtyChunks[0].RebuildMode);
                            if (DirtyChunks[0].Priority == PrioNormal)
                            {
                                DirtyChunksCount_NotCountingShadingChangeOnly--;
                                if (DirtyChunksCount_NotCountingShadingChangeOnly == 0)
                                    MaxDirtyChunksCount_NotCountingShadingChangeOnly = 0;
                            }
                            DirtyChunks.RemoveAt(0);
                        }
                    }
            }
        }
        /// <summary>
        /// Called when choosing which chunk to rebuild first. Stops two rebuild for the same chunk on the two rebuilding threads
        /// </summary>
        /// <param name="chunk"></param>
        /// <returns></returns>
        private static bool NotBeingRebuildByOtherThread(BlockData.Chunk chunk)
        {
            // Compares by reference, so only the exact chunk object held by a worker blocks a
            // second launch.
            foreach (var ch in ChunkRebuild.RebuildThread.Threads)
                if (ReferenceEquals(ch.ChunkToRebuild, chunk))
                    return false;
            return true;
        }
    }
}
