using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    public static class Drawing3D_V2
    {
        /// <summary>A colour target with a depth buffer, cleared each time it is set, as XNA's default usage does; what is drawn once stays until then.</summary>
        public static RenderTarget2D NewRenderTarget(int width, int height)
        {
            return NewRenderTarget(width, height, 0);
        }

        public static RenderTarget2D NewRenderTarget(int width, int height, int multiSampleCount)
        {
            return new RenderTarget2D(MelradexGame.Draw2D.Device, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, multiSampleCount, RenderTargetUsage.DiscardContents);
        }

        public static Vector2 WorldToScreenPos(Vector3 position)
        {
            Vector3 p = WorldToScreenPos3D(position);
            return new Vector2(p.X, p.Y);
        }

        /// <summary>Pixel position through the main camera; Z is the view depth, negative behind it.</summary>
        public static Vector3 WorldToScreenPos3D(Vector3 position)
        {
            Camera3D.Camera camera = MelradexGame.Instance.Camera;
            Vector4 clip = Vector4.Transform(new Vector4(position, 1), camera.View * camera.Proj);
            Vector2 size = MelradexGame.ViewportSize;
            return new Vector3((clip.X / clip.W + 1) / 2 * size.X, (1 - clip.Y / clip.W) / 2 * size.Y, clip.W);
        }

        /// <summary>Geometry stream plus an instance stream advancing once per instance.</summary>
        public static VertexBufferBinding[] CreateVertexBufferBinding(VertexBuffer geometry, VertexBuffer instances)
        {
            return new[] { new VertexBufferBinding(geometry, 0, 0), new VertexBufferBinding(instances, 0, 1) };
        }

        public static ModelMeshPart FindMesh_CheckOnlyOnePart(Model model, string meshName)
        {
            ModelMesh mesh = model.Meshes[meshName];
            Debug.Assert(mesh.MeshParts.Count == 1, meshName + " must have exactly one part");
            return mesh.MeshParts[0];
        }
    }

    /// <summary>
    /// An object updated by the engine every frame. Instances register themselves when created.
    /// </summary>
    public class ObjDrawUpdateWithTransition
    {
        static readonly List<ObjDrawUpdateWithTransition> instances = new List<ObjDrawUpdateWithTransition>();

        public bool Shown { get; set; }

        /// <summary>The arguments are accepted and ignored: nothing reads a transition.</summary>
        public ObjDrawUpdateWithTransition(float transitionSpeed, bool flagA, bool flagB, bool flagC)
        {
            lock (instances)
                instances.Add(this);
        }

        public virtual void Update(GameTime gameTime) { }

        public static void UpdateAll(GameTime gameTime)
        {
            lock (instances)
                foreach (ObjDrawUpdateWithTransition o in instances)
                    o.Update(gameTime);
        }
    }

    /// <summary>Objects drawn into their own render target before each frame; the game has none.</summary>
    public static class ObjDrawUpdateWithTransition_UsingRenderTarget
    {
        public static void PreRenderAll(GameTime gameTime) { }
    }

    public partial class Debug3D
    {
        /// <summary>Base of the debug line shapes; the game draws none.</summary>
        public class LineList
        {
        }
    }
}

namespace MelradexDataTypes
{
    /// <summary>Bounding box of a model mesh, attached by the content pipeline as the mesh's Tag.</summary>
    public class BoundingBoxes
    {
        public BoundingBox BBoxTransformed { get; set; }
    }

    /// <summary>Reads a BoundingBoxes: Vector3 min, Vector3 max.</summary>
    public class BoundingBoxesReader : ContentTypeReader<BoundingBoxes>
    {
        protected override BoundingBoxes Read(ContentReader input, BoundingBoxes existingInstance)
        {
            return new BoundingBoxes { BBoxTransformed = new BoundingBox(input.ReadVector3(), input.ReadVector3()) };
        }
    }
}

// Namespaces the game imports without using a type from them.
namespace Melradex.Data
{
    /// <summary>Keeps the namespace Melradex.Data in the assembly.</summary>
    public static class NamespaceMarker { }
}

namespace Melradex.GamerServices
{
    /// <summary>Keeps the namespace Melradex.GamerServices in the assembly.</summary>
    public static class NamespaceMarker { }
}
