using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlockData;

namespace BlockBase
{
    /// <summary>
    /// Covers the visible blocks removed from a chunk until the rebuild of that chunk is uploaded.
    /// A block on a chunk border is registered with each chunk it dirties; once one of them is
    /// rebuilt, the other's old mesh still lacks the faces that the removal exposed. Each block is
    /// drawn as a cube a bit smaller than a block, hidden inside an old mesh that still holds the
    /// block, and filling the hole otherwise. A rebuild holds the blocks taken from the chunk's
    /// waiting list when it was launched; those still waiting are kept for the next one.
    /// </summary>
    public class HiderBlocks
    {
        struct RemovedBlock
        {
            public Block.BlockAndColor Block;
            public Chunk Chunk;
        }

        /// <summary>
        /// Filled by the parallel update, emptied by the rebuild threads: only used under its own lock,
        /// taken inside the lock of the chunk's waiting list when both are needed.
        /// </summary>
        static readonly List<RemovedBlock> Registered = new List<RemovedBlock>();
        /// <summary>
        /// Copy of Registered taken at the start of each drawn frame.
        /// </summary>
        static readonly List<RemovedBlock> ToDraw = new List<RemovedBlock>();
        static readonly Matrix Scale = Matrix.CreateScale(0.98f);
        static EffectTechnique Technique;

        public static void LoadContent()
        {
            Technique = Draws.Effect.Techniques["AimingRay"];
        }

        public static void Reset_Serial()
        {
            lock (Registered)
                Registered.Clear();
            ToDraw.Clear();
        }

        /// <summary>
        /// Called just after the block joined the chunk's waiting list; a launch that has taken it
        /// since then already rebuilds it.
        /// </summary>
        public static void RegisterRemovedBlock(ref Block.BlockAndColor block, Chunk chunk)
        {
            Point3D position = block.Position;
            lock (chunk.RemovedBlocksSinceRebuildLaunch)
                if (chunk.RemovedBlocksSinceRebuildLaunch.Exists(b => b.Position == position))
                    lock (Registered)
                        Registered.Add(new RemovedBlock { Block = block, Chunk = chunk });
        }

        /// <summary>
        /// Called once the rebuilt mesh of the chunk is uploaded: the chunk's blocks no longer
        /// waiting were in it (the launch frame is not needed).
        /// </summary>
        public static void DiscardRemovedBlocks(Chunk chunk, ref int rebuildLaunchFrame)
        {
            List<Block.BlockAndColor> waiting = chunk.RemovedBlocksSinceRebuildLaunch;
            lock (waiting)
                lock (Registered)
                    Registered.RemoveAll(r => ReferenceEquals(r.Chunk, chunk) && !waiting.Exists(b => b.Position == r.Block.Position));
        }

        public static void StartFrame()
        {
            ToDraw.Clear();
            lock (Registered)
                ToDraw.AddRange(Registered);
        }

        public static void Draw(Effect Effect)
        {
            if (ToDraw.Count == 0)
                return;

            LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
            Effect.CurrentTechnique = Technique;
            LevelData.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer);
            LevelData.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
            Effect.Parameters["Alpha"].SetValue(1f);
            foreach (var removed in ToDraw)
            {
                Effect.Parameters["AimingRayColor"].SetValue(Draws.BlockColors[(int)removed.Block.ColorCode]);
                Effect.Parameters["World"].SetValue(Scale * Matrix.CreateTranslation(removed.Block.Position.ToVector3 + Vector3.One * .5f));
                Effect.CurrentTechnique.Passes[0].Apply();
                LevelData.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12);// cube
            }
        }
    }
}
