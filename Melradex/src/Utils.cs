using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex
{
    /// <summary>Random numbers, ratios, angles and debug helpers shared by the game.</summary>
    public static partial class Utils
    {
        // One generator per thread: System.Random is not thread-safe and workers use it too.
        [ThreadStatic] static Random random;

        public static Random Random { get { return random ?? (random = new Random()); } }
        public static float RandomRatio { get { return (float)Random.NextDouble(); } }
        public static bool RandomBool { get { return Random.Next(2) == 0; } }

        public static float RandomBetween(float min, float max)
        {
            return min + (max - min) * RandomRatio;
        }

        public static bool OneChanceOutOf(int n)
        {
            return Random.Next(n) == 0;
        }

        /// <summary>Reseeds the calling thread's generator.</summary>
        public static void RandomReset()
        {
            random = new Random();
        }

        public static float clampRatio(float value)
        {
            return MathHelper.Clamp(value, 0, 1);
        }

        public static float clampDoubleRatio(float value)
        {
            return MathHelper.Clamp(value, -1, 1);
        }

        /// <summary>One step of 1/frames toward 1, so 0 to 1 takes that many frames.</summary>
        public static float incrementRatio(float value, int frames)
        {
            return clampRatio(value + 1f / frames);
        }

        public static float decrementRatio(float value, int frames)
        {
            return clampRatio(value - 1f / frames);
        }

        public static float SmoothStep(float ratio)
        {
            return MathHelper.SmoothStep(0, 1, ratio);
        }

        /// <summary>Lerp along the shorter way round the circle.</summary>
        public static float LerpAngle(float from, float to, float amount)
        {
            return from + MathHelper.WrapAngle(to - from) * amount;
        }

        /// <summary>Point on the unit circle, ratio 1 being a full turn.</summary>
        public static Vector2 MoveInCircle(float ratio)
        {
            return new Vector2((float)Math.Cos(ratio * MathHelper.TwoPi), (float)Math.Sin(ratio * MathHelper.TwoPi));
        }

        public static Vector3 MoveInCircle3D_XZ(float ratio)
        {
            Vector2 p = MoveInCircle(ratio);
            return new Vector3(p.X, 0, p.Y);
        }

        /// <summary>The name without the characters the game font cannot draw; may be empty.</summary>
        public static string SafeNetName(string name)
        {
            return new string((name ?? "").Where(c => MelradexGame.Draw2D.Font.Characters.Contains(c)).ToArray());
        }

        public static void BreakDebugger()
        {
            if (Debugger.IsAttached)
                Debugger.Break();
        }

        public static void BreakDebugger(Exception e)
        {
            DebugOut(e);
            BreakDebugger();
        }

        public static void DebugOut(Exception e)
        {
            Console.Error.WriteLine(e);
        }

        public static void ShowMarketPlace_DontRaiseException(PlayerIndex player)
        {
            try { Guide.ShowMarketplace(player); }
            catch (Exception e) { DebugOut(e); }
        }

        public static void GuideShowGameInvite_DontRaiseException(PlayerIndex player)
        {
            try { Guide.ShowGameInvite(player, null); }
            catch (Exception e) { DebugOut(e); }
        }
    }

    public static class MyMath
    {
        /// <summary>Angle of a unit vector from +X toward +Y, in 0..2π.</summary>
        public static double AngleRadFromVectorNorm(Vector2 v)
        {
            double angle = Math.Atan2(v.Y, v.X);
            return angle < 0 ? angle + MathHelper.TwoPi : angle;
        }

        /// <summary>Angle turning b onto a, in 0..2π.</summary>
        public static double AngleRadBetweenVectors(Vector2 a, Vector2 b)
        {
            double angle = AngleRadFromVectorNorm(a) - AngleRadFromVectorNorm(b);
            return angle < 0 ? angle + MathHelper.TwoPi : angle;
        }

        public static float DistanceVertexPlane_MyEquation(Vector3 v, Plane plane)
        {
            return Math.Abs(DistanceVertexPlane_MyEquation_Signed_NotNormalized(v, plane)) / plane.Normal.Length();
        }

        /// <summary>Normal·v + D: negative behind the plane, scaled by the normal's length.</summary>
        public static float DistanceVertexPlane_MyEquation_Signed_NotNormalized(Vector3 v, Plane plane)
        {
            return plane.DotCoordinate(v);
        }

        public static Matrix MatrixRotationYCenter(Vector3 center, float angle)
        {
            return Matrix.CreateTranslation(-center) * Matrix.CreateRotationY(angle) * Matrix.CreateTranslation(center);
        }
    }

    /// <summary>
    /// Catmull-Rom path through points[1] .. points[Count - 2]; the first and last points only
    /// shape the ends. Ratios are spread by length so the path is run at an even speed.
    /// </summary>
    public class SplineTraj
    {
        const int Samples = 16;
        readonly List<Vector3> points;
        readonly float[] lengthAtStart;

        public SplineTraj(List<Vector3> points)
        {
            this.points = points;
            lengthAtStart = new float[points.Count - 2];
            for (int i = 0; i < lengthAtStart.Length - 1; i++)
            {
                float length = 0;
                for (int s = 1; s <= Samples; s++)
                    length += Vector3.Distance(Point(i, (s - 1f) / Samples), Point(i, (float)s / Samples));
                lengthAtStart[i + 1] = lengthAtStart[i] + length;
            }
        }

        Vector3 Point(int segment, float t)
        {
            return Vector3.CatmullRom(points[segment], points[segment + 1], points[segment + 2], points[segment + 3], t);
        }

        public Vector3 GetByRatioSmooth(float ratio)
        {
            float distance = MathHelper.Clamp(ratio, 0, 1) * lengthAtStart[lengthAtStart.Length - 1];
            int i = 0;
            while (i < lengthAtStart.Length - 2 && lengthAtStart[i + 1] < distance)
                i++;
            return Point(i, (distance - lengthAtStart[i]) / Math.Max(1e-6f, lengthAtStart[i + 1] - lengthAtStart[i]));
        }
    }
}

namespace Melradex.DebugTools
{
    public static class StringBuilderNumbers
    {
        /// <summary>Appends the digits without allocating a string.</summary>
        public static StringBuilder AppendNumber(this StringBuilder sb, int value)
        {
            if (value < 0)
                sb.Append('-');
            long v = Math.Abs((long)value), divisor = 1;
            while (divisor * 10 <= v)
                divisor *= 10;
            for (; divisor > 0; divisor /= 10)
                sb.Append((char)('0' + v / divisor % 10));
            return sb;
        }

        /// <summary>Appends the value with one decimal, e.g. 12.3.</summary>
        public static StringBuilder AppendNumber(this StringBuilder sb, float value)
        {
            int tenths = (int)Math.Round(value * 10);
            if (tenths < 0)
                sb.Append('-');
            return sb.AppendNumber(Math.Abs(tenths) / 10).Append('.').Append((char)('0' + Math.Abs(tenths) % 10));
        }
    }
}
