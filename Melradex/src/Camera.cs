/*
 * Holds the main camera's lens and pose. Setup carries the lens values, and Camera builds its
 * projection from them once. Each Change call then rebuilds the view matrix and updates the
 * frustum in place. QuakeCam keeps only static state: the last instance created and an Enabled
 * flag that Disable clears.
 */
using Microsoft.Xna.Framework;

namespace Melradex.Camera3D
{
    /// <summary>Lens of the main camera; angles in radians.</summary>
    public class Setup
    {
        public readonly float FieldOfView, AspectRatio, NearPlane, FarPlane;

        public Setup(float fieldOfView, float fieldOfViewMaxZoom, float aspectRatio, float nearPlane, float farPlane)
        {
            FieldOfView = fieldOfView;
            AspectRatio = aspectRatio;
            NearPlane = nearPlane;
            FarPlane = farPlane;
        }
    }

    /// <summary>The main 3D camera (MelradexGame.Instance.Camera).</summary>
    public class Camera
    {
        public Vector3 Pos { get; private set; }
        public Vector3 LookDirection { get; private set; }
        public Vector3 Up { get; private set; }
        public Matrix View { get; private set; }
        public Matrix Proj { get; private set; }
        public BoundingFrustum Frustum { get; private set; }

        public Camera(Setup setup)
        {
            // Proj is fixed for the camera's life; later Change calls reuse it, so it must be set
            // before the Change call below multiplies by it.
            Proj = Matrix.CreatePerspectiveFieldOfView(setup.FieldOfView, setup.AspectRatio, setup.NearPlane, setup.FarPlane);
            Frustum = new BoundingFrustum(Proj);
            Change(Vector3.Zero, Vector3.Forward, Vector3.Up);
        }

        /// <summary>Moves the camera, keeping its up vector.</summary>
        public void Change(Vector3 pos, Vector3 lookDirection)
        {
            // Reuses the up vector from the previous call, which is Vector3.Up after construction.
            Change(pos, lookDirection, Up);
        }

        public void Change(Vector3 pos, Vector3 lookDirection, Vector3 up)
        {
            Pos = pos;
            LookDirection = Vector3.Normalize(lookDirection);
            Up = up;
            // LookDirection is unit length, so the look-at target sits one unit ahead of pos.
            View = Matrix.CreateLookAt(pos, pos + LookDirection, up);
            // The same BoundingFrustum object is updated rather than replaced, so anyone holding
            // Frustum sees the new planes.
            Frustum.Matrix = View * Proj;
        }
    }
}

namespace Melradex
{
    /// <summary>Free-fly debug camera. The game only creates it and switches it off.</summary>
    public class QuakeCam
    {
        public static QuakeCam Instance { get; private set; }
        /// <summary>While true, gameplay input and shooting are ignored.</summary>
        public static bool Enabled { get; private set; }
        public static bool YAxisInverted { get; set; }

        public QuakeCam(float fieldOfView, float nearPlane, float farPlane, float moveSpeed, float lookSpeed, bool enabled)
        {
            // Each new QuakeCam replaces Instance, and Enabled is static, so the last one created
            // decides both.
            Instance = this;
            Enabled = enabled;
        }

        public void Disable()
        {
            Enabled = false;
        }
    }
}
