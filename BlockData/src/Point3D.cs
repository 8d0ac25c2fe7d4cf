using System;
using Microsoft.Xna.Framework;

namespace BlockData
{
	/// <summary>
	/// Integer block coordinate, Y up: cell (x,y,z) spans [x, x+1) on each axis. Mutable, so its
	/// fields can be stepped in place.
	/// </summary>
	public struct Point3D
	{
		public int X, Y, Z;

		public static readonly Point3D Zero = new Point3D(0, 0, 0);
		public static readonly Point3D UnitX = new Point3D(1, 0, 0);
		public static readonly Point3D UnitY = new Point3D(0, 1, 0);
		public static readonly Point3D UnitZ = new Point3D(0, 0, 1);

		public Point3D(int x, int y, int z)
		{
			X = x; Y = y; Z = z;
		}

		public Vector3 ToVector3
		{
			get { return new Vector3(X, Y, Z); }
		}

		/// <summary>
		/// The cell holding a world position (floored, so -0.5 is cell -1).
		/// </summary>
		public static Point3D ConvertFromFloat(Vector3 v)
		{
			return new Point3D((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
		}

		public static Point3D FromVector3(Vector3 v)
		{
			return ConvertFromFloat(v);
		}

		public static Point3D operator +(Point3D a, Point3D b) { return new Point3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Point3D operator -(Point3D a, Point3D b) { return new Point3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Point3D operator *(Point3D a, int k) { return new Point3D(a.X * k, a.Y * k, a.Z * k); }
		public static Point3D operator /(Point3D a, Point3D b) { return new Point3D(a.X / b.X, a.Y / b.Y, a.Z / b.Z); }
		public static bool operator ==(Point3D a, Point3D b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Point3D a, Point3D b) { return !(a == b); }

		public override bool Equals(object obj) { return obj is Point3D && this == (Point3D)obj; }
		public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
	}
}
