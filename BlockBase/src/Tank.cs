/*
 * Builds a helicopter vehicle model at load time and draws one copy of it per player slot with
 * hardware instancing. LoadContent reads helper meshes' bounding boxes into static positions,
 * radii and collision points. It then copies the listed meshes' triangles into one shared vertex
 * and index buffer (TankPart) and builds a separate rotor buffer; every vertex carries a part
 * index and a baked ambient factor. Each frame, DrawAll has each player's Tank write its position,
 * rotations, lock-on flag and death data into the shared Instances array, uploads it and issues
 * one instanced draw. DrawRotors reuses the same instance data to draw the rotors in two passes.
 * LoadContent must run before any draw, UpdateIsUsingFirstPersonCam or UsingFirstPersonCamRatio,
 * since those use the Instances array and the buffers it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MelradexDataTypes;
using Melradex;

namespace BlockBase
{
    /// <summary>
    /// Class that defines the tank's geometry and how to render it
    /// </summary>
    public class Tank
    {
        // Public field(s)

        /// <summary>
        /// Scale from the original .x model
        /// </summary>
        public const float GlobalPlayerScale = 1f / 20;
        /// <summary>
        /// Robot part indices; RobotIndexArmGarn0 (32) and RobotIndexCanopy (22) pick special
        /// shading rules in VertexModel.ComputeAmbientShading, where they are compared with the
        /// part index modulo 100.
        /// </summary>
        private const int RobotPartLeg = 0;
        private const int RobotPartLegPlug = 1;
        private const int RobotPartTorso = 2;
        private const int RobotPartArm = 3;
        private const int RobotIndexFeet = 1;
        private const int RobotIndexRotuleC = 3;
        private const int RobotIndexLegBC = 4;
        private const int RobotIndexRotuleB = 6;
        private const int RobotIndexLegAB = 7;
        private const int RobotIndexRotuleA = 8;
        private const int RobotIndexLegsPlug = 11;
        private const int RobotIndexTorsoPlug = 13;
        private const int RobotIndexLegsPlug2 = 14;
        private const int RobotIndexCockpit = 21;
        private const int RobotIndexCanopy = 22;
        private const int RobotIndexTopGarn0 = 23;
        private const int RobotIndexAntenna = 24;
        private const int RobotIndexArmPlug = 25;
        private const int RobotIndexArmRotule = 26;
        private const int RobotIndexGrillsPlug = 27;
        private const int RobotIndexGrills = 28;
        private const int RobotIndexFlag = 29;
        private const int RobotIndexArm = 31;
        private const int RobotIndexArmGarn0 = 32;
        private const int RobotIndexArmGarn1 = 33;
        public const float ScaleFromModel = 1f;
        public const float RobotDeathAnimDuration = 1f;
        /// <summary>
        /// Vehicle part indices: IndexBase is passed to StateDisplay.Orientation in RegisterDraw,
        /// the four wheel indices are the part indices AddWheels writes, and IndexFlag (20) is the
        /// threshold above which ComputeAmbientShading darkens downward faces.
        /// </summary>
        public const int IndexBaseDarker = 0;
        public const int IndexBase = 1;
        public const int IndexBaseNoColor = 2;
        public const int IndexWheelFL = 3;
        public const int IndexWheelFR = 4;
        public const int IndexWheelRL = 5;
        public const int IndexWheelRR = 6;
        public const int IndexTurret = 16;
        public const int IndexCannon = 17;
        public const int IndexCannonStart = 18;
        public const int IndexCannonEnd = 19;
        public const int IndexFlag = 20;
        public const int IndexFlagPole = 21;
        public const int IndexAntenna = 22;
        public const int IndexFlagSupportLeft = 24;
        public const int IndexFlagSupportRight = 25;
        public const int IndexTurretControls = 26;
        public const int IndexTurretControlsNoColor = 27;
        public const int IndexTurretControlsGlass = 28;
        public const int IndexTurretSupport = 29;
        /// <summary>
        /// Chopper part indices stored in each vertex's PartIndex; LoadContent passes the literals
        /// 2, 3, 4, 5 and 8, which equal Color0 to Color3 and Gun, and RotatingMain (1) is the part
        /// that ComputeAmbientShading treats as rotating.
        /// </summary>
        private const int ChopperPartIndex_Uncolored = 0;
        private const int ChopperPartIndex_RotatingMain = 1;
        private const int ChopperPartIndex_Color0 = 2;
        private const int ChopperPartIndex_Color1 = 3;
        private const int ChopperPartIndex_Color2 = 4;
        private const int ChopperPartIndex_Color3 = 5;
        private const int ChopperPartIndex_Chair = 6;
        private const int ChopperPartIndex_Gun= 8;
        /// <summary>
        /// Number of copies of the rotor blade mesh, spaced evenly at 2π/count around the main
        /// rotor center (with 2, at 0 and π); the same count is sent to the shader as
        /// ChopperMainRotorPaleCount.
        /// </summary>
        private const int rotorPaleCount = 2;
        /// <summary>
        /// Shader technique picked once in LoadContent and made current by DrawAll and by each
        /// rotor draw.
        /// </summary>
        static EffectTechnique technique;
        /// <summary>
        /// BoundLeft, BoundFront and BoundUp are the X, Z and Y of BASE_BOX's scaled max corner;
        /// ScaleIndependantFactor is BoundFront divided by 3.9174, so it equals 1 when BoundFront
        /// is exactly 3.9174.
        /// </summary>
        public static float BoundLeft, BoundFront, BoundUp, BoundTurretUp,
            ScaleIndependantFactor;
        /// <summary>
        /// Set in LoadContent to twice the projectile collision radius, e.g. 2 when that radius is
        /// 1.
        /// </summary>
        public static float Collision_VehicleVehicle_SphereRadius;
        public static float CannonStartHeight, CannonLength, CannonStartInForward;
        public static float FlagMinHeight, FlagPoleLength;
        /// <summary>
        /// Scaled BASE_BOX box; every vertex built by CreateVBIforPart expresses its position as a
        /// 0..1 ratio inside it, so it has to be set before any part is built.
        /// </summary>
        static BoundingBox BoxBase;
        /// <summary>
        /// Set by AddWheels from the unscaled front-left wheel box center (only ScaleFromModel,
        /// which is 1, is applied) and also sent to the shader.
        /// </summary>
        public static Vector3 WheelInitialOffset;
        public static Vector3 FlagInitialOffset;
        /// <summary>
        /// Scales by 0.35, then moves to the center of the Z_AVATAR_POS helper box.
        /// </summary>
        public static Matrix AvatarInitialTransform;
        /// <summary>
        /// Per-instance stream with one VertexVehicle per player slot (Player.MaxPlayers entries),
        /// indexed by player.Index and bound as the second stream next to each mesh buffer.
        /// </summary>
        private static DynamicVertexBuffer InstancesVB;
        /// <summary>
        /// CPU copy of the instance data; RegisterDraw and UpdateIsUsingFirstPersonCam write into
        /// it, and DrawAll or DrawRotors upload it.
        /// </summary>
        private static VertexVehicle[] Instances;
        /// <summary>
        /// Pairs the shared mesh buffer with InstancesVB for the instanced draw in DrawAll.
        /// </summary>
        private static VertexBufferBinding[] VertexBufferBinding;
        /// <summary>
        /// Four per-player color arrays that SendNewColors uploads as cockpit, ears, arms and feet,
        /// in that index order (0 to 3).
        /// </summary>
        public static readonly Vector3[][] RobotAllColors = new Vector3[][]
        {
            new Vector3[Player.MaxPlayers], new Vector3[Player.MaxPlayers], new Vector3[Player.MaxPlayers], new Vector3[Player.MaxPlayers],
        };
        /// <summary>
        /// Palette from which LoadContent picks random colors for rows 0 and 2 of RobotAllColors.
        /// </summary>
        private static readonly Vector3[] BotRandomColors = new Vector3[]
        {
            Color.White.ToVector3(),
            Color.White.ToVector3() * MenusBlock.Garage.MaxBlack,
            Color.Red.ToVector3(),
            Color.Orange.ToVector3(),
            MenusBlock.Garage.ColorByRatioStatic(11f / 14).ToVector3(),
            Color.Gold.ToVector3(),
            Color.ForestGreen.ToVector3(),
            Color.Brown.ToVector3(),
        };
        /// <summary>
        /// Sent as ChopperMainRotorSpeed and used to offset the time of the second rotor pass by
        /// π/RotorSpeed, about 0.0327 with 96.
        /// </summary>
        public static float RotorSpeed = 96;
        private static VertexBufferBinding[] RotorVBbindings;
        private static VertexBuffer RotorVB;
        private static IndexBuffer RotorIB;
        /// <summary>
        /// Chopper reference points, each the center of a helper mesh's scaled bounding box; they
        /// stay zero until LoadContent fills them.
        /// </summary>
        public static Vector3 ChopperCameraOffset = Vector3.Zero;
        public static Vector3 ChopperCameraOffsetSafe = Vector3.Zero;
        public static Vector3 ChopperRotorMainCenter = Vector3.Zero;
        public static Vector3 ChopperRotorTailCenter = Vector3.Zero;
        public static Vector3 ChopperCannonStartPos = Vector3.Zero;
        public static Vector3 ChopperCenterPos = Vector3.Zero;
        public static Vector3 ChopperCollSpherePos = Vector3.Zero;
        public static float ChopperCannonLength = 0;
        /// <summary>
        /// Maps the main rotor onto the tail: translate the main center to the origin, rotate −90°
        /// about Z, scale by 0.18, then move to the tail center; with XNA row vectors the factors
        /// apply left to right.
        /// </summary>
        private static Matrix ChopperRotorTailTransform;
        /// <summary>
        /// Collision probe points built in LoadContent, each with a scaled offset and a normal.
        /// </summary>
        public static CollisionVertex[] CollisionVertices;
        /// <summary>
        /// Static factor that every vertex constructor call multiplies into its ambient shading;
        /// LoadContent changes it between groups of parts, and it keeps its last value (1, set
        /// while the rotor blades are built) afterwards.
        /// </summary>
        private static float AdditionalAmbientShading = 1;
        // Private instance field(s)

        private readonly Player player;

        // Method(s)

        public static void SendNewColors()
        {
            // Uploads all four color rows; the row-to-parameter mapping here is what ties each
            // RobotAllColors index to a body region.
            Draws.Effect.Parameters["RobotColorsCockpit"].SetValue(RobotAllColors[0]);
            Draws.Effect.Parameters["RobotColorsEars"].SetValue(RobotAllColors[1]);
            Draws.Effect.Parameters["RobotColorsArms"].SetValue(RobotAllColors[2]);
            Draws.Effect.Parameters["RobotColorsFeet"].SetValue(RobotAllColors[3]);
        }

        /// <summary>
        /// Maps a 0..255 byte to a 0..1 ratio (e.g. 128 gives about 0.502) and stores the matching
        /// garage color at playerIndex; only the RobotAllColors rows reach the shader through
        /// SendNewColors, and playerIndex must be within colorPart.
        /// </summary>
        public static void SetCustomColorAndSendNewColors(int playerIndex, Vector3[] colorPart, byte newColor)
        {
            float Ratio = newColor / 255f;
            colorPart[playerIndex] = MenusBlock.Garage.ColorByRatioStatic(Ratio).ToVector3();
            SendNewColors();
        }
        
        /// <summary>
        /// Returns true when any ratio already in the list lies within 0.10 of the new one, e.g.
        /// 0.45 against 0.52 (gap 0.07); an empty list gives false.
        /// </summary>
        private static bool RandomColorAlreadyChosen(float ratio, List<float> randomColors)
        {
            foreach (float r in randomColors)
                if (Math.Abs(ratio - r) < 0.10f)
                    return true;
            return false;
        }

        /// <summary>
        /// Center of a helper mesh's scaled box, found by taking ratio 0.5 on every axis.
        /// </summary>
        private static Vector3 CenterOfBoundingBox(Model model, string meshName)
        {
            return RatioInBoundingBox(model, meshName, Vector3.One * 0.5f);
        }

        /// <summary>
        /// Interpolates each axis separately between the box corners: ratio 0 gives Min, 1 gives
        /// Max, and 0.25 on X in a box from −2 to 4 gives −0.5.
        /// </summary>
        private static Vector3 RatioInBoundingBox(Model model, string meshName, Vector3 ratioFromMinToMax)
        {
            var bbox = BBoxOfMeshWithScaleApplied(model, meshName);
            return new Vector3(
                MathHelper.Lerp(bbox.Min.X, bbox.Max.X, ratioFromMinToMax.X),
                MathHelper.Lerp(bbox.Min.Y, bbox.Max.Y, ratioFromMinToMax.Y),
                MathHelper.Lerp(bbox.Min.Z, bbox.Max.Z, ratioFromMinToMax.Z)
                );
        }

        /// <summary>
        /// Reads the precomputed transformed box that the mesh's Tag holds and scales both corners
        /// by 1/20, e.g. Max.X 40 becomes 2; the mesh name must exist and its Tag must be a
        /// BoundingBoxes, or the lookup or the cast fails.
        /// </summary>
        static BoundingBox BBoxOfMeshWithScaleApplied(Model model, string meshName)
        {
            BoundingBox bbox = ((MelradexDataTypes.BoundingBoxes)model.Meshes[meshName].Tag).BBoxTransformed;
            return new BoundingBox(bbox.Min * GlobalPlayerScale, bbox.Max * GlobalPlayerScale);
        }

        /// <summary>
        /// One-time setup that needs the graphics device and shader. The steps run in this order
        /// because later ones read fields set by earlier ones: colors, flag, technique, model load,
        /// instance buffer, source arrays, target arrays, helper measurements, mesh parts, rotor,
        /// shader parameters, GPU upload and release of the source buffers.
        /// </summary>
        public static void LoadContent()
        {
            Draws.Effect.Parameters["MaxPlayers"].SetValue(Player.MaxPlayers);
            // Rows 0 and 2 get random palette colors, row 1 is white, and row 3 copies row 2;
            // ascending i fills row 2 before row 3 reads it, so feet always match arms.
            for (int i = 0; i < RobotAllColors.Length; i++)
                for (int j = 0; j < Player.MaxPlayers; j++)
                    RobotAllColors[i][j] = i == 3 ? RobotAllColors[2][j] : i == 1 ? Color.White.ToVector3() : BotRandomColors[Utils.Random.Next(BotRandomColors.Length)];
            Flag.LoadContent();
            technique = Draws.Effect.Techniques[BlockData.Player.ShaderTechnique];
            Model model = Melradex.MelradexGame.ContentManager.Load<Model>(@"Models/chopper1");
            // Normal computation is turned on for the part extraction; CreateChopperRotorPales
            // later turns it off, and it stays off.
            ModelAmbientOcclusion.ComputeNormals = true;

            // One instance slot per possible player, rewritten every frame, hence the dynamic
            // write-only buffer.
            InstancesVB = new DynamicVertexBuffer(
                BlockData.LevelData.Device, 
                VertexVehicle.VertexDeclaration, 
                Player.MaxPlayers, 
                BufferUsage.WriteOnly);
            // Each slot starts with its own player index stored in the W component (see
            // VertexVehicle's constructor).
            Instances = new VertexVehicle[InstancesVB.VertexCount];
            for (int i = 0; i < Instances.Length; i++)
                Instances[i] = new VertexVehicle(i);
            // These arrays are read from the first mesh part only, yet every CreateVBIforPart call
            // hands them to ExtractFaceInfoFromVB together with its own mesh part.
            ushort[] allIndices = new ushort[model.Meshes[0].MeshParts[0].IndexBuffer.IndexCount];
            model.Meshes[0].MeshParts[0].IndexBuffer.GetData<ushort>(allIndices);
            VertexPositionNormal[] allVertices = new VertexPositionNormal[model.Meshes[0].MeshParts[0].VertexBuffer.VertexCount];
            model.Meshes[0].MeshParts[0].VertexBuffer.GetData<VertexPositionNormal>(allVertices);
            VertexModel[] newVertices; ushort[] newIndices;
            // Sizes the target arrays for all non-helper meshes before any part is written.
            AllocateVBI(model, out newVertices, out newIndices);
            // Running write position in the target arrays; each CreateVBIforPart call returns the
            // position after the slots it filled.
            int indexOffset = 0;

            //Base boxes
            ModelMesh baseBox = model.Meshes["BASE_BOX"];
            // The box is scaled in place so that the bounds below and every later vertex use model
            // units times 1/20.
            BoxBase = ((MelradexDataTypes.BoundingBoxes)baseBox.Tag).BBoxTransformed;
            BoxBase.Min *= GlobalPlayerScale;
            BoxBase.Max *= GlobalPlayerScale;
            // With ScaleFromModel at 1, a scaled Max.X of 2 gives BoundLeft 2.
            BoundLeft = BoxBase.Max.X * ScaleFromModel;
            BoundFront = BoxBase.Max.Z * ScaleFromModel;
            BoundUp = BoxBase.Max.Y * ScaleFromModel;
            // The projectile radius is the scaled Max.X of Z_COLL_SPHERE; the vehicle-vehicle
            // radius is twice that and the railgun radius three quarters of it, so radius 1 gives
            // 2 and 1.5.
            Movement.Collision_ProjectileRobot.Radius = BBoxOfMeshWithScaleApplied(model, "Z_COLL_SPHERE").Max.X;
            Collision_VehicleVehicle_SphereRadius = Movement.Collision_ProjectileRobot.Radius * 2;
            Movement.Collision_ProjectileRobot_Railgun.Radius = Collision_VehicleVehicle_SphereRadius * 3f / 4;
            ScaleIndependantFactor = BoundFront / 3.9174f;
            // Names are drawn at 1.14 times the vehicle height, e.g. 2.28 for BoundUp 2.
            Draws.Effect.Parameters["NamesHeight"].SetValue(BoundUp * 1.14f);

            ChopperCollSpherePos = CenterOfBoundingBox(model, "Z_COLL_SPHERE");
            // ChopperCenterPos must be set here, before the CollisionVertices array below, because
            // the two-argument CollisionVertex constructor aims its normal at it.
            ChopperCenterPos = CenterOfBoundingBox(model, "Z_CENTER_POS");
            ChopperCannonStartPos = CenterOfBoundingBox(model, "GUNMOUNT");
            var gunBox = BBoxOfMeshWithScaleApplied(model, "GUN");
            // Cannon length is the Z extent of the scaled GUN box.
            ChopperCannonLength = Math.Abs(gunBox.Min.Z - gunBox.Max.Z);
            ChopperCameraOffset = CenterOfBoundingBox(model, "Z_CAM_POS3");
            ChopperCameraOffsetSafe = CenterOfBoundingBox(model, "Z_CAM_POS_SAFE");
            // X is dropped: Z comes from ROTOR_BASE and Y from the blade helper, e.g. (1,2,3) and
            // (4,5,6) combine to (0,5,3).
            ChopperRotorMainCenter =
                CenterOfBoundingBox(model, "ROTOR_BASE") * Vector3.UnitZ
                + CenterOfBoundingBox(model, "Z_ROTORPALE_TRANSP") * Vector3.UnitY;
            ChopperRotorTailCenter = CenterOfBoundingBox(model, "Z_ROTOR_TAIL_POS");
            float ZscaleTail = 0.18f;
            // Needs ChopperRotorMainCenter and ChopperRotorTailCenter, so both are computed above
            // this line.
            ChopperRotorTailTransform =
                Matrix.CreateTranslation(-ChopperRotorMainCenter)
                * Matrix.CreateRotationZ(-MathHelper.Pi/2)
                * Matrix.CreateScale(ZscaleTail)
                * Matrix.CreateTranslation(ChopperRotorTailCenter);

            // Probes without an explicit normal point toward ChopperCenterPos; the bottom probes
            // all use straight up.
            CollisionVertices = new CollisionVertex[]
            {
                new CollisionVertex(model, "Z_COLLISION_TOP"),

                new CollisionVertex(model, "Z_COLLISION_TAIL1"),
                new CollisionVertex(model, "Z_COLLISION_TAIL2"),

                new CollisionVertex(model, "Z_COLLISION_ROTOR1"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR2"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR3"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR4"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR5"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR6"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR7"),
                new CollisionVertex(model, "Z_COLLISION_ROTOR8"),

                new CollisionVertex(model, "Z_COLLISION_BOTTOM1", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM2", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM3", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM4", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM5", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM6", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM7", Vector3.Up),
                new CollisionVertex(model, "Z_COLLISION_BOTTOM8", Vector3.Up),
            };

            AvatarInitialTransform =
                Matrix.CreateScale(0.35f)
                * Matrix.CreateTranslation(CenterOfBoundingBox(model, "Z_AVATAR_POS"));
            
            // Each AdditionalAmbientShading assignment applies to every CreateVBIforPart call
            // until the next assignment, so reordering these calls changes part shading.
            AdditionalAmbientShading = 0.2f;
            // Part index 0 is ChopperPartIndex_Uncolored.
            indexOffset = CreateVBIforPart(model, "BLACK_MIRROR", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            indexOffset = CreateVBIforPart(model, "BLACK_MIRROR_2", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            indexOffset = CreateVBIforPart(model, "ROTOR_BASE_TAIL", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);

            AdditionalAmbientShading = 0.2f;
            indexOffset = CreateVBIforPart(model, "INSIDE", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);

            AdditionalAmbientShading = 1;
            indexOffset = CreateVBIforPart(model, "CHAIR", allIndices, allVertices, newIndices, newVertices, ChopperPartIndex_Chair, indexOffset);
            // The literals 2 and 3 here, and 5 and 4 below, equal the ChopperPartIndex_Color
            // constants.
            indexOffset = CreateVBIforPart(model, "CHASSIS_MIRROR", allIndices, allVertices, newIndices, newVertices, 2, indexOffset);
            indexOffset = CreateVBIforPart(model, "CHASSIS_TAIL", allIndices, allVertices, newIndices, newVertices, 3, indexOffset);

            AdditionalAmbientShading = 0.6f;
            indexOffset = CreateVBIforPart(model, "CONSOLES_GRAY", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            AdditionalAmbientShading = 0.2f;
            indexOffset = CreateVBIforPart(model, "CONSOLES_BLACK", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            AdditionalAmbientShading = 1;
            indexOffset = CreateVBIforPart(model, "COCKPIT", allIndices, allVertices, newIndices, newVertices, 5, indexOffset);
            indexOffset = CreateVBIforPart(model, "OUTBOARD_MOTORS", allIndices, allVertices, newIndices, newVertices, 4, indexOffset);

            AdditionalAmbientShading = 0.6f;
            indexOffset = CreateVBIforPart(model, "GRAYLIGHT", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);


            // TURBINE and ROTOR_BASE still use the 0.6 factor set above GRAYLIGHT.
            indexOffset = CreateVBIforPart(model, "TURBINE", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            indexOffset = CreateVBIforPart(model, "ROTOR_BASE", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            AdditionalAmbientShading = 1;
            indexOffset = CreateVBIforPart(model, "TAIL_THING", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            indexOffset = CreateVBIforPart(model, "TAIL_THING_2", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);

            indexOffset = CreateVBIforPart(model, "WHITE", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);
            indexOffset = CreateVBIforPart(model, "WHITE_MIRROR", allIndices, allVertices, newIndices, newVertices, 0, indexOffset);

            AdditionalAmbientShading = 0.3f;
            // Part index 8 equals ChopperPartIndex_Gun.
            indexOffset = CreateVBIforPart(model, "GUN", allIndices, allVertices, newIndices, newVertices, 8, indexOffset);
            AdditionalAmbientShading = 0.2f;
            indexOffset = CreateVBIforPart(model, "GUN2", allIndices, allVertices, newIndices, newVertices, 8, indexOffset);
            AdditionalAmbientShading = 1;
            indexOffset = CreateVBIforPart(model, "GUNMOUNT", allIndices, allVertices, newIndices, newVertices, 8, indexOffset);

            // Must follow the ChopperRotorMainCenter assignment, which it rotates around; it also
            // leaves AdditionalAmbientShading at 1 and ComputeNormals off.
            CreateChopperRotorPales(model, "Z_ROTORPALE_TRANSP");
            Draws.Effect.Parameters["ChopperRotorMainCenter"].SetValue(ChopperRotorMainCenter);
            // Recomputes the same value already stored in ChopperRotorTailCenter.
            Draws.Effect.Parameters["ChopperRotorTailCenter"].SetValue(CenterOfBoundingBox(model, "Z_ROTOR_TAIL_POS"));
            Draws.Effect.Parameters["ChopperMainRotorPaleCount"].SetValue(rotorPaleCount);
            Draws.Effect.Parameters["ChopperCannonStartPos"].SetValue(ChopperCannonStartPos);
            Draws.Effect.Parameters["GlobalPlayerScale"].SetValue(GlobalPlayerScale);
            // Indices are 16-bit and each index equals its vertex slot, so the target vertex count
            // has to stay within 65536.
            TankPart.VB = new VertexBuffer(BlockData.LevelData.Device, VertexModel.VertexDeclaration, newVertices.Length, BufferUsage.WriteOnly);
            TankPart.IB = new IndexBuffer(BlockData.LevelData.Device, IndexElementSize.SixteenBits, newIndices.Length, BufferUsage.WriteOnly);
            TankPart.VB.SetData<VertexModel>(newVertices);
            TankPart.IB.SetData<ushort>(newIndices);
            VertexBufferBinding = Drawing3D_V2.CreateVertexBufferBinding(TankPart.VB, InstancesVB);
            // The source buffers are released once their data has been copied into the CPU arrays
            // and the new GPU buffers.
            model.Meshes[0].MeshParts[0].VertexBuffer.Dispose();
            model.Meshes[0].MeshParts[0].IndexBuffer.Dispose();
        }

        /// <summary>
        /// Bundles a mesh name with the part index and shading factor used when building the rotor
        /// blades.
        /// </summary>
        private struct MeshNameAndIndex
        {
            public readonly string Name;
            public readonly int MeshIndex;
            public readonly float Shading;
            public MeshNameAndIndex(string name, int meshIndex, float shading)
            {
                Name = name;
                MeshIndex = meshIndex;
                Shading = shading;
            }
        }

        /// <summary>
        /// Reads the blade mesh and emits rotorPaleCount copies, each with its own rotation around
        /// ChopperRotorMainCenter. Indices run 0, 1, 2, 3… so every triangle has its own three
        /// vertices. The result goes into RotorVB and RotorIB, bound together with the shared
        /// InstancesVB.
        /// </summary>
        private static void CreateChopperRotorPales(Model model, string meshName)
        {
            MeshNameAndIndex mi = new MeshNameAndIndex(meshName, ChopperPartIndex_RotatingMain, 1f);
            ModelMesh mesh = model.Meshes[mi.Name];
            ModelMeshPart meshPart = mesh.MeshParts[0];
            Matrix localTransform = mesh.ParentBone.Transform;

            ushort[] indices = new ushort[meshPart.IndexBuffer.IndexCount];
            VertexPositionNormal[] totalVertices = new VertexPositionNormal[meshPart.VertexBuffer.VertexCount];
            meshPart.IndexBuffer.GetData<ushort>(indices);
            meshPart.VertexBuffer.GetData<VertexPositionNormal>(totalVertices);

            // skipping bounding boxes


            List<ushort> newIndices = new List<ushort>();
            List<VertexModel> newVertices = new List<VertexModel>();
            // Next free vertex slot; it grows by 3 per triangle across all copies.
            int baseIndex = 0;
            AdditionalAmbientShading = mi.Shading;
            // Turned off before extraction; it stays off after this method returns.
            ModelAmbientOcclusion.ComputeNormals = false;
            bool mirrorX = false;
            for (int h = 0; h < rotorPaleCount; h++)
            {
                // Rotation angle for copy h is 2πh/rotorPaleCount, i.e. 0 and π for two blades.
                Matrix transform = Melradex.MyMath.MatrixRotationYCenter(ChopperRotorMainCenter, MathHelper.TwoPi * h / rotorPaleCount);
                for (int i = 0; i < meshPart.PrimitiveCount; i++)
                {
                    // Start index of triangle i in the source index array, passed by reference to
                    // the extractor.
                    int _index0 = i * 3;
                    newIndices.Add((ushort)baseIndex);
                    newIndices.Add((ushort)(baseIndex + 1));
                    newIndices.Add((ushort)(baseIndex + 2));

                    Vector3 x, y, z, normal, normal2, normal3;
                    ModelAmbientOcclusion.ExtractFaceInfoFromVB(meshPart, ref localTransform, 1f, indices, totalVertices, 
                        ref _index0, ref mirrorX, out x, out y, out z, out normal, out normal2, out normal3);
                    // For rotor vertices the Normal field carries RotorVertexColorInverse's value
                    // rather than a surface normal. The VertexModel constructor scales the
                    // position by 1/20 before applying the rotation, so the rotation works in the
                    // same scaled space as ChopperRotorMainCenter.
                    newVertices.Add(new VertexModel(x, RotorVertexColorInverse(x), default(BoundingBox), default(BoundingBox), mi.MeshIndex, AdditionalAmbientShading, transform, ComputeChopperInfo(meshName, x)));
                    newVertices.Add(new VertexModel(y, RotorVertexColorInverse(y), default(BoundingBox), default(BoundingBox), mi.MeshIndex, AdditionalAmbientShading, transform, ComputeChopperInfo(meshName, y)));
                    newVertices.Add(new VertexModel(z, RotorVertexColorInverse(z), default(BoundingBox), default(BoundingBox), mi.MeshIndex, AdditionalAmbientShading, transform, ComputeChopperInfo(meshName, z)));

                    baseIndex += 3;
                }
            }
            // Buffer sizes come from what was actually added, e.g. 2 blades of 40 triangles give
            // 240 vertices and 240 indices.
            RotorVB = new VertexBuffer(BlockData.LevelData.Device, VertexModel.VertexDeclaration, newVertices.Count, BufferUsage.WriteOnly);
            RotorIB = new IndexBuffer(BlockData.LevelData.Device, IndexElementSize.SixteenBits, newIndices.Count, BufferUsage.WriteOnly);
            RotorVB.SetData<VertexModel>(newVertices.ToArray());
            RotorIB.SetData<ushort>(newIndices.ToArray());
            RotorVBbindings = Drawing3D_V2.CreateVertexBufferBinding(RotorVB, InstancesVB);
        }

        /// <summary>
        /// Computes the camera position in the local player's vehicle frame. If the camera is below
        /// the main rotor's height, the main rotor is drawn before the tail rotor; otherwise the
        /// tail rotor comes first.
        /// </summary>
        public static void DrawRotors()
        {
            // Multiplying by the inverse base orientation turns the camera offset from world axes
            // into vehicle axes, so Y is height along the vehicle's up direction.
            if (Vector3.Transform(MelradexGame.Instance.Camera.Pos - Player.LocalPlayer.Movement.StateDisplay.position,
                    Matrix.Invert(Player.LocalPlayer.Movement.StateDisplay.orientationBase)).Y
                < ChopperRotorMainCenter.Y)
            {
                DrawRotors(Matrix.Identity);
                DrawRotors(ChopperRotorTailTransform);
            }
            else
            {
                DrawRotors(ChopperRotorTailTransform); 
                DrawRotors(Matrix.Identity); 
            }
        }

        /// <summary>
        /// Draws every instance's rotor twice with the given rotor transform. The first pass is at
        /// half alpha at the current time; the second is opaque with the time shifted by
        /// π/RotorSpeed. The first and last instance slots are swapped for these draws and swapped
        /// back at the end. Nothing happens while the level is not ready.
        /// </summary>
        private static void DrawRotors(Matrix rotorTransform)
        {
            if (!BlockData.LevelData.ReadyForDisplay)
                return;
            // Swaps slot 0 with the last slot before upload; the swap is undone at the end so that
            // slots still match player indices for RegisterDraw and the first-person camera ratio.
            VertexVehicle first = Instances[0];
            Instances[0] = Instances[Instances.Length - 1];
            Instances[Instances.Length - 1] = first;
            BlockData.LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
            // NoOverwrite upload of the swapped array to the shared instance buffer.
            InstancesVB.SetData<VertexVehicle>(Instances, 0, Instances.Length, SetDataOptions.NoOverwrite);
            Draws.Effect.CurrentTechnique = technique;
            BlockData.LevelData.Device.Indices = RotorIB;
            BlockData.LevelData.Device.SetVertexBuffers(RotorVBbindings);
            // Identity draws the main rotor in place; ChopperRotorTailTransform moves it onto the
            // tail.
            Draws.Effect.Parameters["ChopperRotorTransform"].SetValue(rotorTransform);
            Draws.Effect.Parameters["ChopperMainRotorSpeed"].SetValue(RotorSpeed);
            Draws.Effect.Parameters["TimeUnpaused"].SetValue((float)Updates.Time.CurrentTime);
            Draws.Effect.Parameters["ChopperAlpha"].SetValue(.5f);
            Draws.Effect.CurrentTechnique.Passes[0].Apply();
            // Primitive count is IndexCount/3, drawn once per player slot.
            BlockData.LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, RotorVB.VertexCount, 0, RotorIB.IndexCount / 3, Instances.Length);
            BlockData.LevelData.Device.SetVertexBuffer(null);
            // Uploads the same swapped array again before the second pass.
            InstancesVB.SetData<VertexVehicle>(Instances, 0, Instances.Length, SetDataOptions.NoOverwrite);
            BlockData.LevelData.Device.SetVertexBuffers(RotorVBbindings);
            // The second pass is shifted in time by π/RotorSpeed, about 0.0327 at speed 96.
            Draws.Effect.Parameters["TimeUnpaused"].SetValue((float)Updates.Time.CurrentTime + ((float)Math.PI / RotorSpeed));
            Draws.Effect.Parameters["ChopperAlpha"].SetValue(1);
            Draws.Effect.CurrentTechnique.Passes[0].Apply();
            BlockData.LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, RotorVB.VertexCount, 0, RotorIB.IndexCount / 3, Instances.Length);
            BlockData.LevelData.Device.SetVertexBuffer(null);
            // Restores the original slot order.
            first = Instances[0];
            Instances[0] = Instances[Instances.Length - 1];
            Instances[Instances.Length - 1] = first;
        }

        /// <summary>
        /// Works on unscaled model coordinates. It measures the X-Z distance from (0, 15.14387);
        /// beyond 38 it returns one minus gold, otherwise (1,1,1). For example, a vertex at X 0, Z
        /// 60 is 44.86 away and gets the inverted gold.
        /// </summary>
        private static Vector3 RotorVertexColorInverse(Vector3 vertex)
        {
            float dist = Vector2.Distance(new Vector2(vertex.X, vertex.Z), Vector2.UnitY * 15.14387f);
            if (dist > 38)
                return Vector3.One - Color.Gold.ToVector3();
            return Vector3.One;
        }

        /// <summary>
        /// Returns extra per-vertex data in X only. ROTOR_TRANSP gets 0.5. For the blade mesh the
        /// tests below run in order and the first match wins; any other mesh gets zero. Inputs are
        /// unscaled model coordinates.
        /// </summary>
        private static Vector4 ComputeChopperInfo(string meshName, Vector3 vertex)
        {
            if (meshName == "ROTOR_TRANSP")
            {
                return Vector4.UnitX * 0.5f;
            }
            else if (meshName == "Z_ROTORPALE_TRANSP")
            {
                // Points near X 0 and Z 15 get 0; points near X 0 but farther than 2 from Z 15 get
                // 1; an exact gap of 2 falls through to the later tests.
                if (Math.Abs(vertex.X) < 2 && Math.Abs(vertex.Z - 15) < 2)
                    return Vector4.UnitX * 0;
                if (Math.Abs(vertex.X) < 2 && Math.Abs(vertex.Z - 15) > 2)
                    return Vector4.UnitX * 1;
                if (Math.Abs(vertex.Z - 15.14f) < 0.1f)
                    return Vector4.UnitX * 1;
                if (Math.Abs(vertex.Z - 17.26f) < 0.4f || Math.Abs(vertex.Z - 19.38f) < 0.4f)
                    return Vector4.UnitX * 0;
                // Example: X 10, Z 25 with a rotor center at Z 15 in model units gives (25−15)/35
                // ≈ 0.286, asin ≈ 0.29, then clampRatio; Lerp(0,1,t) returns t.
                return Vector4.UnitX * MathHelper.Lerp(0, 1, Utils.clampRatio(RotorPaleVertexRatio(vertex.Z)));
            }
            return Vector4.Zero;
        }

        private static float RotorPaleVertexRatio(float vertexZ)
        {
            // Dividing the center's Z by GlobalPlayerScale puts it back in unscaled model units to
            // match the vertex; the argument is passed through clampRatio before Asin.
            return (float)Math.Asin(Utils.clampRatio((vertexZ - ChopperRotorMainCenter.Z/GlobalPlayerScale) / 35));
        }

        /// <summary>
        /// Only ROTOR_TRANSP is double-sided. AllocateVBI doubles its triangle count, and
        /// CreateVBIforPart writes a second copy of it with reversed winding.
        /// </summary>
        private static bool IsDoubleSided(string meshName)
        {
            if (meshName == "ROTOR_TRANSP")
                return true;
            return false;
        }

        /// <summary>
        /// Uses only the Y and Z of ChopperCenterPos, along the display orientation's Up and
        /// Backward; e.g. (0,1,2) gives position + Up·1 + Backward·2, and X is ignored.
        /// </summary>
        public static Vector3 CenterPosOf(Player p)
        {
            return
                p.Movement.StateDisplay.position +
                p.Movement.StateDisplay.orientationBase.Up * ChopperCenterPos.Y +
                p.Movement.StateDisplay.orientationBase.Backward * ChopperCenterPos.Z;
        }

        /// <summary>
        /// Same construction for the collision sphere, taken from a movement state passed by
        /// reference.
        /// </summary>
        public static Vector3 CollSpherePosOf(ref MovementState p)
        {
            return
                p.position +
                p.orientationBase.Up * ChopperCollSpherePos.Y +
                p.orientationBase.Backward * ChopperCollSpherePos.Z;
        }

        /// <summary>
        /// Counts the first part's triangles of each mesh. BASE_BOX and names starting with "Z_"
        /// count as 0, and double-sided meshes count twice. Vertices get 3 slots per triangle, and
        /// the index array has the same length because indices are not shared; a mesh name shorter
        /// than two characters makes Substring throw.
        /// </summary>
        private static void AllocateVBI(Model model, out VertexModel[] newVertices, out ushort[] newIndices)
        {
            int triangleCount = 0;
            foreach (ModelMesh mesh in model.Meshes)
            {
                int primitiveCount = mesh.MeshParts[0].PrimitiveCount;
                if (mesh.Name == "BASE_BOX" || mesh.Name.Substring(0, 2) == "Z_")//just a bounding box or a helper mesh
                    primitiveCount = 0;
                if (IsDoubleSided(mesh.Name))
                    primitiveCount *= 2;
                triangleCount += primitiveCount;
            }
            newVertices = new VertexModel[triangleCount * 3];
            newIndices = new ushort[newVertices.Length];
        }

        /// <summary>
        /// Stores the front-left wheel box center as the shared wheel offset. It then writes that
        /// one wheel mesh four times, tagged with part indices 3 to 6, advancing the write offset
        /// each time.
        /// </summary>
        private static int AddWheels(Model model, ushort[] allIndices, VertexPositionNormal[] allVertices, ushort[] newIndices, VertexModel[] newVertices, int indexOffset)
        {
            // we have to get them otherwise the initial wheels position is flawed
            string initialWheelName = "WHEEL_FRONTLEFT";
            ModelMesh wheelTemplateMesh = model.Meshes[initialWheelName];
            var wheelBBox = ((MelradexDataTypes.BoundingBoxes)wheelTemplateMesh.Tag).BBoxTransformed;
            WheelInitialOffset = (wheelBBox.Min + wheelBBox.Max) / 2f * ScaleFromModel;
            Draws.Effect.Parameters["TankWheelInitialOffset"].SetValue(WheelInitialOffset);
            foreach (int i in new int[]{
                IndexWheelFL,
                IndexWheelFR,
                IndexWheelRL,
                IndexWheelRR})
                indexOffset = CreateVBIforPart(model, initialWheelName, allIndices, allVertices, newIndices, newVertices, i, indexOffset);
            return indexOffset;
        }

        /// <summary>
        /// Defaults mirrorX to false.
        /// </summary>
        private static int CreateVBIforPart(Model model, string meshName, ushort[] allIndices, VertexPositionNormal[] allVertices, ushort[] newIndices, VertexModel[] newVertices, int indexPart, int indexOffset)
        {
            return CreateVBIforPart(
                model, 
                meshName, 
                allIndices, 
                allVertices, 
                newIndices, 
                newVertices, 
                indexPart, 
                indexOffset 
                , false
                );
        }

        /// <summary>
        /// Defaults the additional transform to none.
        /// </summary>
        private static int CreateVBIforPart(Model model, string meshName, ushort[] allIndices, VertexPositionNormal[] allVertices, ushort[] newIndices, VertexModel[] newVertices, int indexPart, int indexOffset, bool mirrorX)
        {
            return CreateVBIforPart(model, meshName, allIndices, allVertices, newIndices, newVertices, indexPart, indexOffset, mirrorX, null);
        }

        /// <summary>
        /// Appends one mesh's triangles at indexOffset. Each index equals its own slot, and flat
        /// normals are written unless MeshIsRoundNeedsSmoothShading says otherwise. The return
        /// value is the first free slot after the mesh. A double-sided mesh fills two copies: with
        /// offset 100 and 10 triangles, pass 0 writes 100–129, pass 1 moves to 130 and writes
        /// 130–159, and 160 is returned.
        /// </summary>
        private static int CreateVBIforPart(Model model, string meshName, ushort[] allIndices, VertexPositionNormal[] allVertices, ushort[] newIndices, VertexModel[] newVertices, int indexPart, int indexOffset, bool mirrorX, Matrix? additionalTransform)
        {
            ModelMeshPart meshPart = Drawing3D_V2.FindMesh_CheckOnlyOnePart(model, meshName);
            ModelMesh mesh = model.Meshes[meshName];
            Matrix localTransform = mesh.ParentBone.Transform;
            // Added to every position; it is zero here.
            Vector3 offset = Vector3.Zero;// maybe only for wheels is this needed

            // only needed for chopper's rotor but will cost nothing to leave it here
            var bbox = ((MelradexDataTypes.BoundingBoxes)mesh.Tag).BBoxTransformed;
            bbox.Min = bbox.Min * GlobalPlayerScale; bbox.Max = bbox.Max * GlobalPlayerScale;


            bool doubleSided = IsDoubleSided(meshName);

            for (int pass = 0; pass <= (doubleSided ? 1 : 0); pass++)
            {
                if (pass == 1)
                    indexOffset += (meshPart.PrimitiveCount * 3);
                for (int i = 0; i < meshPart.PrimitiveCount; i++)
                {
                    int _index0 = i * 3;
                    // The cast to ushort means slots above 65535 would wrap.
                    newIndices[indexOffset + _index0] = (ushort)(indexOffset + _index0);
                    // On the back pass the second and third indices swap, giving opposite winding
                    // so the back face survives CullCounterClockwise.
                    newIndices[indexOffset + _index0 + 1] = (ushort)(indexOffset + _index0 + ((pass == 1) ? 2 : 1));
                    newIndices[indexOffset + _index0 + 2] = (ushort)(indexOffset + _index0 + ((pass == 1) ? 1 : 2)); //readjust 1 and 2 if StartIndex odd

                    Vector3 x, y, z, normal, normal2, normal3;
                    ModelAmbientOcclusion.ExtractFaceInfoFromVB(
                        meshPart,
                        ref localTransform,
                        1f,
                        allIndices,
                        allVertices,
                        ref _index0,
                        ref mirrorX,
                        out x,
                        out y,
                        out z,
                        out normal,
                        out normal2,
                        out normal3);
                    // That check returns false for every input, so every triangle gets a flat
                    // normal.
                    if (!MeshIsRoundNeedsSmoothShading(indexPart, meshName))
                    {
                        // Face normal from the triangle's plane with X and Z negated, flipped
                        // again for the back pass and for mirroring; when both apply, the two
                        // flips cancel.
                        Vector3 totalNormal = new Plane(x, z, y).Normal * new Vector3(-1, 1, -1);
                        if (pass == 1)
                            totalNormal *= -1;
                        if (mirrorX)
                            totalNormal *= -1;
                        normal = normal2 = normal3 = totalNormal;
                    }
                    // With mirrorX, the y and z vertices go to swapped slots (2 and 1), which
                    // reverses the winding of mirrored triangles.
                    newVertices[indexOffset + _index0] =
                        new VertexModel(
                            x + offset,
                            normal,
                            BoxBase,
                            bbox,
                            indexPart,
                            AdditionalAmbientShading,  
                            additionalTransform, 
                            ComputeChopperInfo(meshName, x)
                            );
                    newVertices[indexOffset + _index0 + (mirrorX ? 2 : 1)] =
                        new VertexModel(
                            y + offset,
                            normal2,
                            BoxBase,
                            bbox,
                            indexPart,
                            AdditionalAmbientShading,
                            additionalTransform,
                            ComputeChopperInfo(meshName, y)
                            );
                    newVertices[indexOffset + _index0 + (mirrorX ? 1 : 2)] =
                        new VertexModel(
                            z + offset,
                            normal3,
                            BoxBase,
                            bbox,
                            indexPart,
                            AdditionalAmbientShading,
                            additionalTransform,
                            ComputeChopperInfo(meshName, z)
                            );
                }
            }
            // Adds one copy's worth of slots; for double-sided meshes the other copy was already
            // added at the start of pass 1.
            return indexOffset + meshPart.PrimitiveCount * 3;
        }

        /// <summary>
        /// Returns false for every input.
        /// </summary>
        private static bool MeshIsRoundNeedsSmoothShading(int indexPart, string meshName)
        {
            return false;
        }

        /// <summary>
        /// Draws a translucent red unit cube over the block that contains pos, using the shared
        /// block model's 36 vertices and 12 triangles.
        /// </summary>
        private static void DrawDebugBlock(Vector3 pos)
        {
            BlockData.LevelData.Device.SetVertexBuffer(SpecialBlocks.BlockModel.VertexBuffer);
            BlockData.LevelData.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
            Draws.Effect.CurrentTechnique = Draws.Effect.Techniques["AimingRay"];
            Draws.Effect.Parameters["Alpha"].SetValue(0.4f);
            // Snaps to the block grid and centers the cube, e.g. block index (3,1,−1) gives
            // (3.5,1.5,−0.5).
            pos = BlockData.LevelData.BlockIndexFromFloatPosition(pos).ToVector3 + Vector3.One * 0.5f;
            Draws.Effect.Parameters["World"].SetValue(Matrix.CreateTranslation(pos));
            Draws.Effect.Parameters["AimingRayColor"].SetValue(Color.Red.ToVector3());
            Draws.Effect.CurrentTechnique.Passes[0].Apply();
            MelradexGame.Draw2D.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12);
        }

        /// <summary>
        /// The stored player's Index chooses which Instances slot RegisterDraw writes.
        /// </summary>
        public Tank(Player player)
        {
            this.player = player;
        }

        /// <summary>
        /// Players not enabled in the session are moved 10^8 units up instead of being left out of
        /// the instanced draw.
        /// </summary>
        public static readonly Vector3 NotEnabledPos = Vector3.Up * 100000000f;

        /// <summary>
        /// Steps the local player's first-person ratio in Z toward 1 or 0 using incrementRatio or
        /// decrementRatio with 5; the value reaches the shader on the next upload of Instances.
        /// </summary>
        public static void UpdateIsUsingFirstPersonCam(bool value)
        {
            if (value) Instances[Player.LocalPlayer.Index].TwoRotations_FirstPersonCam_PlayerIndex.Z = Utils.incrementRatio(Instances[Player.LocalPlayer.Index].TwoRotations_FirstPersonCam_PlayerIndex.Z, 5);
            else Instances[Player.LocalPlayer.Index].TwoRotations_FirstPersonCam_PlayerIndex.Z = Utils.decrementRatio(Instances[Player.LocalPlayer.Index].TwoRotations_FirstPersonCam_PlayerIndex.Z, 5);
        }

        /// <summary>
        /// Reads the same Z component back.
        /// </summary>
        public static float UsingFirstPersonCamRatio { get { return Instances[Player.LocalPlayer.Index].TwoRotations_FirstPersonCam_PlayerIndex.Z; } }

        /// <summary>
        /// Fills this player's slot: position, lock-on flag in X, the gun rotation relative to the
        /// base as three rows, the base rotation as three rows, and death data. The slot's W
        /// (player index) and Z (first-person ratio) are left untouched.
        /// </summary>
        private void RegisterDraw(bool enabledInThisSession)
        {
            Instances[player.Index].Position = enabledInThisSession ? player.Movement.StateDisplay.position : NotEnabledPos;
            Instances[player.Index].TwoRotations_FirstPersonCam_PlayerIndex.X = player == AutoLock.Instance.LockedOnPlayer ? 1 : 0;
            // Multiplying by the inverse base orientation gives the guns' rotation in the vehicle
            // frame; its first three rows are then stored.
            var gunOrientationRelativeToBase = player.Movement.StateDisplay.orientationGuns * Matrix.Invert(player.Movement.StateDisplay.orientationBase);
            Instances[player.Index].RotMatGun0 = new Vector3(gunOrientationRelativeToBase.M11, gunOrientationRelativeToBase.M12, gunOrientationRelativeToBase.M13);
            Instances[player.Index].RotMatGun1 = new Vector3(gunOrientationRelativeToBase.M21, gunOrientationRelativeToBase.M22, gunOrientationRelativeToBase.M23);
            Instances[player.Index].RotMatGun2 = new Vector3(gunOrientationRelativeToBase.M31, gunOrientationRelativeToBase.M32, gunOrientationRelativeToBase.M33);
            var baseOrientation = player.Movement.StateDisplay.Orientation(IndexBase);
            Instances[player.Index].RotMat0 = new Vector3(baseOrientation.M11, baseOrientation.M12, baseOrientation.M13);
            Instances[player.Index].RotMat1 = new Vector3(baseOrientation.M21, baseOrientation.M22, baseOrientation.M23);
            Instances[player.Index].RotMat2 = new Vector3(baseOrientation.M31, baseOrientation.M32, baseOrientation.M33);
            // Death data is written only for a dead player who is enabled; every other case falls
            // through and sets W to −1.
            if (player.Movement.Dead)
            {
                if (enabledInThisSession)
                {
                    Instances[player.Index].DeathInfo = new Vector4(player.Movement.DeathTurretDirection, (float)player.Movement.DeathTime);
                    return;
                }
            }
            Instances[player.Index].DeathInfo.W = -1;
        }

        /// <summary>
        /// Registers every player, uploads the whole instance array with Discard, and draws the
        /// shared part buffer once for all slots. It returns early while the level is not ready.
        /// </summary>
        public static void DrawAll()
        {
            if (!BlockData.LevelData.ReadyForDisplay)
                return;
            Melradex.MelradexGame.Debug_TimeRuler_BeginMark("D TANKS", Color.White);
            BlockData.LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
            Draws.Effect.CurrentTechnique = technique;
            Draws.Effect.CurrentTechnique.Passes[0].Apply();
            foreach (Player p in Player.Instances)
                p.Tank.RegisterDraw(p.NetPlayer.Enabled);
            // Discard hands over a fresh buffer for this frame's data; the rotor draws that follow
            // use NoOverwrite.
            InstancesVB.SetData<VertexVehicle>(Instances, 0, Instances.Length, SetDataOptions.Discard);
            BlockData.LevelData.Device.Indices = TankPart.IB;
            BlockData.LevelData.Device.SetVertexBuffers(VertexBufferBinding);
            // Every slot is drawn, including disabled ones parked at NotEnabledPos.
            BlockData.LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, TankPart.VB.VertexCount, 0, TankPart.IB.IndexCount / 3, Instances.Length);
            BlockData.LevelData.Device.SetVertexBuffer(null);
            Melradex.MelradexGame.Debug_TimeRuler_EndMark("D TANKS");
        }

        /// <summary>
        /// Collision probe: the helper name, the center of its scaled box, and a normal.
        /// </summary>
        public struct CollisionVertex
        {
            public readonly string DebugName;
            public readonly Vector3 Offset;
            public readonly Vector3 Normal;
            /// <summary>
            /// The default normal points from the helper toward ChopperCenterPos, e.g. a helper at
            /// (0,3,0) with center (0,1,0) gives (0,−1,0).
            /// </summary>
            public CollisionVertex(Model model, string name) : this(model, name, Vector3.Normalize(ChopperCenterPos - CenterOfBoundingBox(model, name))) { }
            public CollisionVertex(Model model, string name, Vector3 normal)
            {
                DebugName = name;
                Offset = CenterOfBoundingBox(model, name);
                Normal = normal;
            }
        }

        /// <summary>
        /// Per-vertex data of the shared mesh buffers. The field order must match the byte offsets
        /// in the static constructor (0, 12, 24, 28, 40 and 44, 60 bytes in all).
        /// </summary>
        public struct VertexModel : IVertexType
        {
            public Vector3 PositionMesh;
            public Vector3 Normal;
            public float AmbientShading;
            public Vector3 PositionInBoundingBox;
            /// <summary>
            /// Stored as a float for the shader; ComputeAmbientShading casts it to int and takes it
            /// modulo 100.
            /// </summary>
            public readonly float PartIndex; 
            public Vector4 ChopperInfo;
            public static readonly VertexDeclaration VertexDeclaration;
            public VertexModel(Vector3 position, Vector3 normal, BoundingBox globalBox, BoundingBox meshBox, float partIndex) 
                : this(position, normal, globalBox, meshBox, partIndex, 1)
            {

            }
            public VertexModel(Vector3 position, Vector3 normal, BoundingBox globalBox, BoundingBox meshBox, float partIndex, float additionalAmbientShading)
                : this(position, normal, globalBox, meshBox, partIndex, additionalAmbientShading, null)
            { }
            public VertexModel(Vector3 position, Vector3 normal, BoundingBox globalBox, BoundingBox meshBox, float partIndex, float additionalAmbientShading, Matrix? additionalTransform) 
                : this(position, normal, globalBox, meshBox, partIndex, additionalAmbientShading, additionalTransform, Vector4.Zero)
            {
            }
             /// <summary>
             /// Scales first and then applies the optional transform. It stores each axis of the
             /// position as a ratio inside globalBox, e.g. X 1 in a box from −2 to 2 gives 0.75. An
             /// axis of zero width yields a non-finite float rather than an exception.
             /// </summary>
             public VertexModel(Vector3 position, Vector3 normal, BoundingBox globalBox, BoundingBox meshBox, float partIndex, float additionalAmbientShading, Matrix? additionalTransform, Vector4 chopperInfo)
            {
                position *= GlobalPlayerScale;
                if (additionalTransform != null)
                    position = Vector3.Transform(position, additionalTransform.Value);
                PositionMesh = position;
                Normal = normal;
                PositionInBoundingBox = new Vector3(
                    (PositionMesh.X - globalBox.Min.X) / (globalBox.Max.X - globalBox.Min.X),
                    (PositionMesh.Y - globalBox.Min.Y) / (globalBox.Max.Y - globalBox.Min.Y),
                    (PositionMesh.Z - globalBox.Min.Z) / (globalBox.Max.Z - globalBox.Min.Z)
                    );
                // The part's own shading rule times the factor current when the vertex was built.
                AmbientShading = ComputeAmbientShading((int)partIndex, position, normal, PositionInBoundingBox, meshBox) * additionalAmbientShading;
                PartIndex = partIndex;
                ChopperInfo = chopperInfo;
            }

            #region IVertexType Members

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            /// <summary>
            /// Part 32 gets 0 in the top tenth of its mesh's Z extent and 1 elsewhere. Part 22 gets
            /// its height ratio within its mesh box. Parts above 20, or equal to 1, darken faces
            /// that point down: normal Y −1 gives 0.25 and −0.5 gives 0.625. Any other part gets 1.
            /// </summary>
            static float ComputeAmbientShading(int partIndex, Vector3 position, Vector3 normal, Vector3 positionInGlobalBoundingBox, BoundingBox meshBox)
            {
                if (partIndex % 100 == RobotIndexArmGarn0) //just the calculators
                {
                    if ((position.Z - meshBox.Min.Z) / (meshBox.Max.Z - meshBox.Min.Z) > 0.9f)
                        return 0;
                    return 1;
                }
                else if (partIndex % 100 == RobotIndexCanopy)
                {
                    return (position.Y - meshBox.Min.Y) / (meshBox.Max.Y - meshBox.Min.Y);
                }
                float result = 1f;
                partIndex %= 100;
                // Among the part indices this class writes (0 to 8), only 1 reaches this rule.
                if (partIndex > IndexFlag || partIndex == 1)// 1 = rotating part
                {
                    if (normal.Y < 0)
                        result = MathHelper.Lerp(result, 0, -normal.Y * 0.75f);
                }
                return result;
            }

            #endregion

            /// <summary>
            /// The extra fields use Normal usages 1 to 4, so each one has its own usage/index pair
            /// in the shader input.
            /// </summary>
            static VertexModel()
            {
                VertexElement[] vertexElements = new VertexElement[]
                {
                    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                    new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                    new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.Normal, 1),
                    new VertexElement(28, VertexElementFormat.Vector3, VertexElementUsage.Normal, 2),
                    new VertexElement(40, VertexElementFormat.Single, VertexElementUsage.Normal, 3),
                    new VertexElement(44, VertexElementFormat.Vector4, VertexElementUsage.Normal, 4)
                };
                VertexDeclaration = new VertexDeclaration(vertexElements);
            }
        }

        /// <summary>
        /// Per-instance data, one entry per player slot, 116 bytes with offsets matching its
        /// declaration. In TwoRotations_FirstPersonCam_PlayerIndex, X is the lock-on flag, Z the
        /// first-person ratio and W the player index.
        /// </summary>
        struct VertexVehicle : IVertexType
        {
            public Vector3 Position;
            public Vector3 RotMat0;
            public Vector3 RotMat1;
            public Vector3 RotMat2;
            public Vector4 TwoRotations_FirstPersonCam_PlayerIndex;
            public Vector3 RotMatGun0;
            public Vector3 RotMatGun1;
            public Vector3 RotMatGun2;
            public Vector4 DeathInfo; // direction of death (xyz), death time (w)

            public static readonly VertexDeclaration VertexDeclaration;
            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            /// <summary>
            /// W holds the index plus 0.5, e.g. 3.5 for player 3; all other fields start at zero.
            /// </summary>
            public VertexVehicle(int playerIndex)
            {
                Position = Vector3.Zero;
                RotMat0 = Vector3.Zero;
                RotMat1 = Vector3.Zero;
                RotMat2 = Vector3.Zero;
                DeathInfo = Vector4.Zero;
                TwoRotations_FirstPersonCam_PlayerIndex = Vector4.UnitW * (playerIndex + .5f);
                RotMatGun0 = Vector3.Zero;
                RotMatGun1 = Vector3.Zero;
                RotMatGun2 = Vector3.Zero;
            }

            /// <summary>
            /// Uses Position usages 1 to 4 and BlendWeight 1 to 5, so none of its pairs clash with
            /// the mesh stream's Position 0 and Normal 0 to 4 when both streams are bound together.
            /// </summary>
            static VertexVehicle()
            {
                VertexElement[] vertexElements = new VertexElement[]
                {
                    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                    new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Position, 2),
                    new VertexElement(24, VertexElementFormat.Vector3, VertexElementUsage.Position, 3),
                    new VertexElement(36, VertexElementFormat.Vector3, VertexElementUsage.Position, 4),
                    new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                    new VertexElement(64, VertexElementFormat.Vector3, VertexElementUsage.BlendWeight, 2),
                    new VertexElement(76, VertexElementFormat.Vector3, VertexElementUsage.BlendWeight, 3),
                    new VertexElement(88, VertexElementFormat.Vector3, VertexElementUsage.BlendWeight, 4),
                    new VertexElement(100, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 5)
                };
                VertexDeclaration = new VertexDeclaration(vertexElements);
            }
        }

        /// <summary>
        /// Layout used to read positions and normals out of the loaded model's buffers with
        /// GetData; the constructor ignores its argument.
        /// </summary>
        public struct VertexPositionNormal : IVertexType
        {
            public Vector3 Position;
            public Vector3 Normal;
            public static readonly VertexDeclaration VertexDeclaration;
            public VertexPositionNormal(object nothing)
            {
                Position = Vector3.Zero;
                Normal = Vector3.Zero;
            }
            #region IVertexType Members

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            #endregion

            static VertexPositionNormal()
            {
                VertexElement[] vertexElements = new VertexElement[]
                {
                    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                    new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0)
                };
                VertexDeclaration = new VertexDeclaration(vertexElements);
            }
        }

        /// <summary>
        /// Holds the shared mesh buffers that LoadContent creates and DrawAll binds.
        /// </summary>
        private struct TankPart
        {
            public static VertexBuffer VB;
            public static IndexBuffer IB;
        }
    }
}
