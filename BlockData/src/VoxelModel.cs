using System;
using Microsoft.Xna.Framework;

namespace BlockData
{

	public class VoxelModel
	{
		/// <summary>
		/// Added so that at least, the highest points of the voxel model are not too close to the ceiling, or else the sun will not light much its faces
		/// </summary>
		public const int AdditionalEmptyHeightOnTop = 1;

		public readonly string Name;
		public readonly int SizeFlat;
		public readonly Point3D RealSize; // 3 dimensionnal size = actual size of the model in world space
		public readonly int intermediateDataDimension;// this is the size of this coolection of item(es) = the array size
		public readonly bool[] Data;
		public readonly int HorizontalSlicesBelowZeroCount;
		public readonly bool SkipBordersSmoothing;
		public readonly int SpaceNotToSkipAboveLevel;
		public readonly bool IsSpecialWorldItem;
		public float FillRatio;
		public readonly Point3D OriginalTranslation; // X,Z from the Bounding box, Y is zero
		public readonly float SnowHeightRatio;
		public readonly int SandHeight;

		public readonly bool useOptionE;

		public VoxelModel(string name, int intermediateDataDimension, Point3D realSize, BoundingBox box, bool skipBordersSmoothing, float snowHeightRatio, int sandHeight, bool isSpecialWorldItem, int spaceNotToSkipAboveLevel, bool useOptionE)
		{
			this.Name = name;
			this.intermediateDataDimension = intermediateDataDimension;
			this.SizeFlat = this.intermediateDataDimension * this.intermediateDataDimension * this.intermediateDataDimension;
			GC.Collect();
			this.Data = new bool[SizeFlat];

			// See if we have X digit to read below zero, to adapt it to avoid a too high index error
			HorizontalSlicesBelowZeroCount = box.Min.Y >= 0 ? 0 : ((int)(-box.Min.Y) + 1);

			// One extra layer on top, two for special world items, then raised to at least
			// WorldItems.MaxHeight.
			Point3D newSize = realSize + Point3D.UnitY * (isSpecialWorldItem ? 2 : 1);

			newSize.Y = Math.Max(newSize.Y, WorldItems.MaxHeight);
			this.RealSize = newSize;

			this.SkipBordersSmoothing = skipBordersSmoothing;
			this.IsSpecialWorldItem = isSpecialWorldItem;

			// The translation that we will need to apply later by using the ORIGINAL BOX MIN.
			this.OriginalTranslation = new Point3D((int)box.Min.X, 0, (int)box.Min.Z);

			this.SnowHeightRatio = snowHeightRatio;
			this.SandHeight = sandHeight;

			SpaceNotToSkipAboveLevel = spaceNotToSkipAboveLevel;
			this.useOptionE = useOptionE;
		}

		/// <summary>
		/// Wrapper to the 1D array physical storage
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="z"></param>
		/// <returns>True if y is below zero, or if the value is in bounds AND the array value is true</returns>
		public bool IsSolid(int x, int y, int z)
		{
			// Everything below zero counts as solid, so faces toward the floor under the model are
			// never exposed.
			if (y < 0)
			{
				return true; // USED BY THE BOTTOM PLANE of the game
			}
			if (x < 0 ||
				x >= intermediateDataDimension ||
				y >= intermediateDataDimension ||
				y >= RealSize.Y - (HorizontalSlicesBelowZeroCount + AdditionalEmptyHeightOnTop) ||
				z < 0 ||
				z >= intermediateDataDimension)
				return false;
			long i = Index1D(x, y, z);
			// Index1D is clamped in Y, so this extra range check guards against a flat index
			// outside the array.
			if (i < 0 || i >= this.SizeFlat)
				return false;
			return Data[i];
		}

		/// <summary>
		/// No bounds check here; out-of-range coordinates will throw on the array access.
		/// </summary>
		public void SetSolid(int x, int y, int z, bool value)
		{
			long i = Index1D(x, y, z);
			Data[i] = value;
		}

		// Flat the data but do not forget to treat the given X,Y,Z values specifically
		// Returns a long to reduce overflow errors.
		private long Index1D(int x, int y, int z)
		{
			y += HorizontalSlicesBelowZeroCount;
			y = Math.Min(y, RealSize.Y - 1);
			return x * intermediateDataDimension * intermediateDataDimension +
					z * intermediateDataDimension +
					y;
		}
	}
	public class EditorPalette
	{

		/// <summary>
		/// Each palette below is built with exactly this many colors.
		/// </summary>
		public const int NbColors = 15;

		public readonly string Name;
		public readonly ColorFromCode[] Colors;
		public static EditorPalette[] Palettes;

		public static void LoadContent()
		{
			// Palette order is the index used by Palettes; keep the count in step with the
			// entries.
			const int COUNT = 7;
			EditorPalette[] p = new EditorPalette[COUNT];

			p[0] = new EditorPalette("Default", new[]{
				/*white_grey*/	ColorFromCode.White,
				ColorFromCode.ShadeOfGrey(0.6f, -0.05f),

				/*grey*/	ColorFromCode.Black,
				new ColorFromCode(255, 0, 0, 0.25f),
				new ColorFromCode(128, 0, 0, -0.09f)/*light_red*/,
				new ColorFromCode(Color.Orange, 0.15f),

				new ColorFromCode(Color.Chocolate, 0.15f),
				new ColorFromCode(127, 66,0, -0.06f),
				new ColorFromCode(255, 128, 128, 0.1f),
				new ColorFromCode(255, 0, 255, 0.25f),

				new ColorFromCode(128, 0, 255, 0.09f),
				new ColorFromCode(0,95,180, 0.07f),
				new ColorFromCode(Color.CornflowerBlue, 0.07f)/*light_blue*/,
				new ColorFromCode(0, 255, 33, 0.26f)/*light_green*/,

				new ColorFromCode(57,85,4, 0.06f)/*dark_green*/});

			p[1] = new EditorPalette("Pastel", new[]{
				/*white_grey*/ new ColorFromCode(212,136,84),
				new ColorFromCode(208,214,46), // pastel yellow 
				new ColorFromCode(131,148,164), // pastel grey 
				new ColorFromCode(102,198,152), // pastel green 

				new ColorFromCode(233,109,71), // pastel orange 
				new ColorFromCode(216,212,164), // pastel white creme
				new ColorFromCode(110,98,74), // pastel brown
				new ColorFromCode(108,62,88), // pastel violet

				new ColorFromCode(197,165,152), // sand
				new ColorFromCode(57,53,42), // pastel black
				new ColorFromCode(162,85,41), // pastel red

				new ColorFromCode(142,193,176), // selel
				new ColorFromCode(215,150,148), // pastel pink
				new ColorFromCode(52,41,39),  // pastel toupe
				new ColorFromCode(237,226,208) // white pastel claire
			});


			p[2] = new EditorPalette("1960'S", new[]{
				/*white_grey*/	new ColorFromCode(249, 249, 249),
				new ColorFromCode(229, 199, 137), // jaune clair
				new ColorFromCode(203, 165, 102), // jaune graissoux
				new ColorFromCode(162, 130, 107), // marron
				new ColorFromCode(138, 124,  89), /*marron moyen*/
				new ColorFromCode(235, 182, 86), /*orange foncé*/
				new ColorFromCode(194, 73,  56), /*rouge*/
				new ColorFromCode(135, 39, 41), /*rouge bordeaux*/
				new ColorFromCode(97, 132, 126), /*vert tube*/
				new ColorFromCode(80, 145, 173), /*bleu outrmer*/
				new ColorFromCode(44, 64, 99),  /*bleu marine*/
				new ColorFromCode(203,164,157),  /*saumon*/
				new ColorFromCode(171,172,154),  /*quelque chose de vert de gris */
				 new ColorFromCode(34,66,65),   /* noir bleu*/
				 new ColorFromCode(48,39,40)	/* noir gris violet */ });


			p[3] = new EditorPalette("BRIGHT", new[]{
				/*white_grey*/	ColorFromCode.White,
				ColorFromCode.Black,
				new ColorFromCode(255, 197, 115), // clair
				new ColorFromCode(255, 149, 0), // orange light 
				new ColorFromCode(166, 97, 0), // orange dark

				new ColorFromCode(166, 140, 0), // yellow dark
				new ColorFromCode(255, 215, 0), // yellow light
				new ColorFromCode(166, 4, 0), // red dark
				new ColorFromCode(255, 0, 0, 0.25f),
				new ColorFromCode(255, 118, 115), // pink light

				new ColorFromCode(4, 58, 107), // blue dark 
				new ColorFromCode(12, 93, 165), // blue
				new ColorFromCode(64, 141, 210), // light blue

				new ColorFromCode(0, 255, 33, 0.26f),
				new ColorFromCode(57,85,4) /* dark_green*/});

			p[4] = new EditorPalette("FUNKY", new[]{
				/*white_grey*/	ColorFromCode.White,
				/*Grey*/	ColorFromCode.Black,
				new ColorFromCode(189, 99, 212), /*Purple-Red light */
				new ColorFromCode(136, 05,  168), /*Purple-Red dark*/
				new ColorFromCode(88, 02,  109), /*Purple dark*/

				new ColorFromCode(02, 76, 104), /*cyanblue dark*/
				new ColorFromCode(07, 118, 160), /*cyanblue*/
				new ColorFromCode(58, 166, 208), /*cyanblue light*/
				new ColorFromCode(191, 122, 48), /*Brun-Orange light*/
				new ColorFromCode(166, 86, 0), /*Brun-Orange dark*/

				new ColorFromCode(255, 133, 0), /*Orange light*/
				new ColorFromCode(255, 163, 64), /*Orange dark*/
				new ColorFromCode(147, 163, 0),  /*Green dark*/
				new ColorFromCode(226,250,0), /*Green light */
				new ColorFromCode(174, 188, 47) // yellow medium
			});


			p[5] = new EditorPalette("NATURE", new[]{
				/*white_grey*/	ColorFromCode.White,
				 /*grey*/	ColorFromCode.Black,
				 new ColorFromCode(52, 209, 178), /*blue light*/
				 new ColorFromCode(0, 163, 131), /*blue*/
				 new ColorFromCode(0, 106, 85), /*blue dark*/

				 new ColorFromCode(39, 79, 125), /*blue dark*/
				 new ColorFromCode(4, 53, 108), /*blue dark*/
				 new ColorFromCode(13, 86, 166), /*blue*/
				 new ColorFromCode(65,134,211), /*Royal blue*/
				 new ColorFromCode(13, 136, 0), /* green dark*/

				 new ColorFromCode(20,209,0), /*green*/
				 new ColorFromCode(74,232,58), /*green light*/
				 new ColorFromCode(166, 65, 0), /* red dark*/
				 new ColorFromCode(255, 100, 0), /* red light*/
				 new ColorFromCode(191,104,48) /* orange*/
			});

			p[6] = new EditorPalette("Black & White", new[]{
				/*white_grey*/	ColorFromCode.ShadeOfGrey(0.0f),
				ColorFromCode.ShadeOfGrey(0.07142857f),
				ColorFromCode.ShadeOfGrey(0.14285715f),
				ColorFromCode.ShadeOfGrey(0.21428572f),

				ColorFromCode.ShadeOfGrey(0.2857143f),
				ColorFromCode.ShadeOfGrey(0.35714287f),
				ColorFromCode.ShadeOfGrey(0.42857143f),
				ColorFromCode.ShadeOfGrey(0.5f),

				ColorFromCode.ShadeOfGrey(0.5714286f),
				ColorFromCode.ShadeOfGrey(0.64285713f),
				ColorFromCode.ShadeOfGrey(0.71428573f),
				ColorFromCode.ShadeOfGrey(0.78571427f),

				ColorFromCode.ShadeOfGrey(0.85714287f),
				ColorFromCode.ShadeOfGrey(0.9285714f),
				ColorFromCode.ShadeOfGrey(1.0f)
			});

			Palettes = p;
		}

		public EditorPalette(string name, ColorFromCode[] colors)
		{
			this.Name = name;
			this.Colors = colors;
		}

		public struct ColorFromCode
		{
			public static readonly ColorFromCode Black = new ColorFromCode(19, 19, 19, 0.03f);
			public static readonly ColorFromCode White = new ColorFromCode(255, 255, 255, 0.03f);

			readonly int r, g, b;
			public readonly float Random;

			/// <summary>
			/// Returns the same factor for every color; the argument is ignored.
			/// </summary>
			private static float DefaultRandomness(Vector3 value)
			{
				return 0.06f;
			}
			public ColorFromCode(Color color) : this(color, DefaultRandomness(color.ToVector3())) { }
			public ColorFromCode(Color color, float random) : this(color.R, color.G, color.B, random) { }
			public ColorFromCode(int r, int g, int b) : this(r, g, b, DefaultRandomness(new Color(r, g, b).ToVector3())) { }
			/// <summary>
			/// Components are stored as given and not clamped, so values above 255 give a channel
			/// above 1 in ToV3.
			/// </summary>
			public ColorFromCode(int r, int g, int b, float randomFactor)
			{
				this.Random = randomFactor;
				this.r = r; this.g = g; this.b = b;
			}

			public Vector3 ToV3 { get { return new Vector3(r / 255f, g / 255f, b / 255f); } }

			public static ColorFromCode ShadeOfGrey(float ratio)
			{
				return ShadeOfGrey(ratio, DefaultRandomness(Vector3.One * ratio));
			}
			public static ColorFromCode ShadeOfGrey(float ratio, float random)
			{
				// Truncates, e.g. ratio 0.5 gives 127 on each channel.
				return new ColorFromCode((int)(255 * ratio), (int)(255 * ratio), (int)(255 * ratio), random);
			}
		}

	}
}
