using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BlockData
{
    /// <summary>
    /// One render and rebuild cell of Block.ChunkSize blocks. The blocks stay in the level's columns:
    /// a chunk holds the vertex buffer drawn (VBIs), the one being filled (VBIs_Updated) and the block
    /// changes waiting for its next rebuild.
    /// </summary>
    public class Chunk
    {
        public delegate void RegisterDirtyChunkCB(Chunk chunk);
        public delegate void NewChunkThreadedCB_ReadAndLaunchParallelCopyCB(ContentReader input, Chunk chunk, int vertexToRead);

        public static NewChunkThreadedCB_ReadAndLaunchParallelCopyCB NewChunkThreadedCB_ReadAndLaunchParallelCopy;
        static RegisterDirtyChunkCB registerDirtyChunk;
        static int dirtyBlocksListInitialCount, addedBlocksListInitialCount;

        /// <summary>
        /// One builder per rebuild thread; [0] also reads the levels.
        /// </summary>
        public static VertexDataIndexed[] RuntimeBuilders;
        /// <summary>
        /// Vertices drawn this frame.
        /// </summary>
        public static int onScreenVertex;
        static int rowVertexCount;

        public readonly Point3D PositionInt; // first block, in blocks
        public readonly Vector3 Position; // center
        readonly BoundingBox box;
        public readonly int FirstReadVertexCount;

        public VertexBufferIndexed VBIs, VBIs_Updated;
        public bool Ready, Empty = true;
        public int LastDrawnOnFrameNoOverflow = -1, LastDrawnOnFrameOverflow = -1;
        /// <summary>
        /// The first list is also the lock of both.
        /// </summary>
        public readonly List<Block.BlockAndColor> RemovedBlocksSinceRebuildLaunch, AddedBlocksSinceRebuildLaunch;

        /// <summary>
        /// Reads its header from the level: int32 chunk index X, Y, Z, then the vertex count that follows
        /// in the level's vertex rows.
        /// </summary>
        public Chunk(ContentReader input)
        {
            PositionInt = new Point3D(input.ReadInt32() * Block.ChunkSize.X, input.ReadInt32() * Block.ChunkSize.Y, input.ReadInt32() * Block.ChunkSize.Z);
            FirstReadVertexCount = input.ReadInt32();
            Position = PositionInt.ToVector3 + Block.ChunkSize.ToVector3 / 2;
            box = new BoundingBox(PositionInt.ToVector3, (PositionInt + Block.ChunkSize).ToVector3);
            RemovedBlocksSinceRebuildLaunch = new List<Block.BlockAndColor>(dirtyBlocksListInitialCount);
            AddedBlocksSinceRebuildLaunch = new List<Block.BlockAndColor>(addedBlocksListInitialCount);
        }//constructor

        public static void LoadContentRuntime(Effect effect, RegisterDirtyChunkCB registerDirtyChunkCB,
            NewChunkThreadedCB_ReadAndLaunchParallelCopyCB newChunkThreadedCB_ReadAndLaunchParallelCopy,
            int dirtyBlocksPerChunkListInitialCount, int builderMaxAddedBlocksPerShoot)
        {
            VertexData.IsRuntime = true;
            registerDirtyChunk = registerDirtyChunkCB;
            NewChunkThreadedCB_ReadAndLaunchParallelCopy = newChunkThreadedCB_ReadAndLaunchParallelCopy;
            dirtyBlocksListInitialCount = dirtyBlocksPerChunkListInitialCount;
            addedBlocksListInitialCount = builderMaxAddedBlocksPerShoot;
        }//method

        public static void LoadContentRuntime_Finalize(int builderCount)
        {
            RuntimeBuilders = new VertexDataIndexed[builderCount];
            for (int i = 0; i < builderCount; i++)
                RuntimeBuilders[i] = new VertexDataIndexed(VertexDataIndexed.MaxIndex16bitValue);
        }//method

        /// <summary>
        /// Called when a level starts: chunks read without baked vertices are handed to the dirty
        /// chunk callback when one is set.
        /// </summary>
        public static void Reset_Serial()
        {
            onScreenVertex = 0;
            if (registerDirtyChunk != null)
                foreach (Chunk c in LevelData.Current.Chunks)
                    if (c.FirstReadVertexCount == 0)
                        registerDirtyChunk(c);
        }//method

        public static Point3D ChunkID(Point3D block)
        {
            return block / Block.ChunkSize;
        }

        public static bool IsNotInSameChunk(ref Point3D block, Chunk chunk)
        {
            Point3D p = block - chunk.PositionInt;
            return p.X < 0 || p.Y < 0 || p.Z < 0 || p.X >= Block.ChunkSize.X || p.Y >= Block.ChunkSize.Y || p.Z >= Block.ChunkSize.Z;
        }

        /// <summary>
        /// Before ReadDisplayData_Row: makes the buffers, and room in the reading builder for the
        /// row of chunks along Z.
        /// </summary>
        public void Allocate_FirstRead()
        {
            VertexData builder = RuntimeBuilders[0];
            VBIs = new VertexBufferIndexed(builder, 0);
            VBIs_Updated = new VertexBufferIndexed(builder, 0);
            rowVertexCount = PositionInt.Z == 0 ? FirstReadVertexCount : rowVertexCount + FirstReadVertexCount;
            builder.AllocateAtLeast(rowVertexCount);
        }//method

        public void SwitchVBI()
        {
            VertexBufferIndexed drawn = VBIs;
            lock (drawn)
            {
                VBIs = VBIs_Updated;
                VBIs_Updated = drawn;
            }
            Empty = VBIs.Empty;
            Ready = true;
        }//method

        public int VertexCount { get { return VBIs == null ? 0 : VBIs.VertexCount; } }
        public int SizeVertexBuffer { get { return VBIs == null ? 0 : VBIs.VertexSize; } }
        public int SizeVertexBufferReserved { get { return Reserved(VBIs) + Reserved(VBIs_Updated); } }
        public int SizeCPU
        {
            get { return (RemovedBlocksSinceRebuildLaunch.Capacity + AddedBlocksSinceRebuildLaunch.Capacity) * Unsafe.SizeOf<Block.BlockAndColor>(); }
        }

        static int Reserved(VertexBufferIndexed v)
        {
            return v == null || v.VB == null ? 0 : v.VB.VertexCount * v.VB.VertexDeclaration.VertexStride;
        }

        public void AddDirtyBlock_Parallel(Block.BlockAndColor removedBlock)
        {
            lock (RemovedBlocksSinceRebuildLaunch)
                RemovedBlocksSinceRebuildLaunch.Add(removedBlock);
        }

        public void AddDirtyNewBlock_Parallel(Block.BlockAndColor addedBlock)
        {
            lock (RemovedBlocksSinceRebuildLaunch)
                AddedBlocksSinceRebuildLaunch.Add(addedBlock);
        }

        public bool CullingCheckIsInside(BoundingFrustum frustum)
        {
            return frustum.Intersects(box);
        }

        /// <summary>
        /// Chunk technique and the shared index buffer, once per frame before the chunks draw.
        /// </summary>
        public static void StartDraw(Effect effect)
        {
            onScreenVertex = 0;
            effect.CurrentTechnique = effect.Techniques["Chunk"];
            effect.CurrentTechnique.Passes[0].Apply();
            LevelData.Device.Indices = VertexBufferIndexed.IB;
        }//method

        public void Draw(bool debug, int currentFrame, bool bufferOverflow, int unused)
        {
            if (bufferOverflow)
                LastDrawnOnFrameOverflow = currentFrame;
            else
                LastDrawnOnFrameNoOverflow = currentFrame;
            VertexBufferIndexed drawn = VBIs;
            lock (drawn)
                drawn.Draw(debug);
            onScreenVertex += drawn.VertexCount;
        }//method

        public void DisposeGraphicResources()
        {
            Ready = false;
            if (VBIs != null)
                VBIs.DisposeGraphicResources();
            if (VBIs_Updated != null)
                VBIs_Updated.DisposeGraphicResources();
        }//method
    }//class
}//namespace
