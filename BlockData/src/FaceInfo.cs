namespace BlockData
{
	/// <summary>
	/// Per-face state reused across vertex baking; the tmp fields are scratch values overwritten
	/// for each face.
	/// </summary>
	public class FaceInfo
	{
		public int IndexOfFirstVertex;
		public bool StillVisible;

		public bool ReComputeShading;
		public bool IndexChanged;
		/// <summary>
		/// Average of the three unpacked corner points, with integer division.
		/// </summary>
		public Point3D Block;   // Computed from P0, P1, P2 unpacking

		// New points
		public Point3D P0, P1, P2;

		public byte PreviousShading;
		public byte PreviousNormalCode;
		public byte PreviousType;
		public byte NewShading;
		public int PreviousRandom;

		// Temporary extraction variables for BakeVertex
		// Current values
		public Point3D tmpCurrent;

		// Neighbor/block values
		public Point3D tmpNeighborWorld;
		public byte tmpColorNeighbor;

		// Face values
		public byte tmpFaceNormal;
		public byte tmpFaceColor;

		// Position values
		public Point3D tmpVertexPos;
		public Point3D tmpVertexPosFinal;
		public int tmpRandomField;

		// BakeVertex temporary values
		public int tmpFacePointsIndex;
		public bool tmpInvertOrder;

		// Shading temporary values
		public byte tmpInitialShading;
		public int tmpDistanceToCeiling;

		public int tmpYsunRay;
		public float tmpSunRayShading;
		public Microsoft.Xna.Framework.Vector3 tmpStartPosFloat;
		public int tmpAOdist0, tmpAOdist1, tmpAOdist2, tmpAOdist3;
		public float tmpAOratio;

		public int PackedX;
		public int PackedY;
		public int PackedZ;
		public int PackedW;
		public Microsoft.Xna.Framework.Vector4 PackedWord1;
		public Point3D reArrangedVertexPos;
		public int unpackInfo;


	}
}
