/*
 * Loads the objects placed in a level (trees, dragons, buildings and many generic item types) from
 * a text file beside the level source. Each object's type, orientation and block position goes
 * into the static Items list, and MaxHeight tracks the tallest point for vertical culling.
 * ReadItemsFile first reads each type's height from its .worldItem file, found through PathOf. It
 * then parses every "o" line with ParseName and ParseType and reads the line after it with
 * ParsePosition. All of this state is static and is rebuilt on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockData
{
    public struct WorldItems
    {
        /// <summary>
        /// Values are implicit and contiguous from 0, which ParseType and the height lookup by
        /// (int)Type both rely on.
        /// </summary>
        public enum TypeT
        {
            TREE, TREEPALM, TREEPINE, TREEPINESNOW,
            DRAGON, DRAGONFIRE,
            CASTLEA, COLISE,

            TMPA, TMPB, TMPC, TMPD, TMPE, TMPF, TMPG, TMPH, TMPI, TMPJ
            , TMPK, TMPM, TMPN, TMPO, TMPP, TMPQ, TMPR, TMPS, TMPT, TMPU
            , TMPV, TMPW, TMPX, TMPY, TMPZ, TMPL,
            G2A, G2B, G2C, G2D, G2E, G2F, G2H, G2I, G2J, G2K, G2L, G2M
            , G2N, G2O, G2P, G2Q, G2R, G2S, G2T, G2U, G2V, G2W, G2X, G2Y, G2Z 
            , G3A, G3B, G3C, G3D, G3E, G3F, G3G, G3H, G3I, G3J, G3K, G3L, G3M
            , G3N, G3O, G3P, G3Q, G3R, G3S, G3T, G3U, G3V, G3W, G3X, G3Y, G3Z 
            , G4A, G4B, G4C, G4D, G4E, G4F, G4G, G4H, G4I, G4J, G4K, G4L, G4M
            , G4N, G4O, G4P, G4Q, G4R, G4S, G4T, G4U, G4V, G4W, G4X, G4Y, G4Z 

        }//type

        public enum OrientationT
        {
            Default=0,
            MirrorX=1, // flip z
            MirrorZ=2, // flip x
            MirrorXnZ = 3,
        }

        private static LevelData.BuildMessageCallback messageCB;
        public readonly TypeT Type;
        public readonly OrientationT Orientation;
        public readonly Point3D Position; // block center
        public static List<WorldItems> Items = new List<WorldItems>();

        public static int MaxHeight = 0;
        /// <summary>
        /// Fixed seed, so the same file yields the same random tree orientations on every run.
        /// </summary>
        private static Random Random = new Random(0);

        /// <summary>
        /// Checks one item-specific directory first, then numbered data directories from 9 down to
        /// 0, so the highest-numbered copy wins. It throws if no copy exists.
        /// </summary>
        public static string PathOf(TypeT typeTransformed)
        {
            string primePath="X:/Devel/Data/Block";
            string suffixPath = "/WorldItems/" + typeTransformed.ToString() + ".worldItem";
            string pathTankBlocky = "X:/Devel/Data/TankBlocky/WorldItems/" + typeTransformed.ToString() + ".worldItem";
            if (File.Exists(pathTankBlocky))
                return pathTankBlocky;

            for (int digit = 9; digit >= 0; digit--)
            {
                string path = primePath + digit.ToString("0") + suffixPath;

                if (File.Exists(path))
                    return path;

            }
            throw new Exception(typeTransformed + "NOT FOUND");
        }//PathOf


        /// <summary>
        /// Heights are read for every defined type, in enum order, from the second Int32 of its
        /// file; a type whose file fails to open or read gets height 0. Items and MaxHeight are
        /// cleared even for special world items, which then load no placements.
        /// </summary>
        public static void ReadItemsFile(string originalSourceFilePath, string voxelModelName, LevelData.BuildMessageCallback messageCBparam, bool isSpecialWorldItem)
        {
            int typeTransformedIndex = 0;
            List<int> objHeight = new List<int>();
            while (Enum.IsDefined(typeof(TypeT), typeTransformedIndex))
            {
                try
                {
                    using BinaryReader br = new BinaryReader(new StreamReader(PathOf((TypeT)typeTransformedIndex)).BaseStream);
                    br.ReadInt32();
                    objHeight.Add(br.ReadInt32());

                    try
                    {
                        br.Close();
                    }
                    catch (Exception) { }
                }
                catch (Exception)
                {
                    objHeight.Add(0);
                }
                typeTransformedIndex++;
            }
            
            
            messageCB = messageCBparam;
            Items.Clear();
            MaxHeight = 0;
            if (isSpecialWorldItem) return;

            string path = Path.GetDirectoryName(originalSourceFilePath) + "/" + voxelModelName + "items.obj";
            
            try
            {
                if (!File.Exists(path))
                    throw new Exception("**** ERROR **** items file " + path + " not found");

                using StreamReader sr = new StreamReader(path);
                
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    string[] words = line.Split(' ');
                    // An object line is "o <name>" and must be followed by a position line whose
                    // tokens 1 to 3 are X, Y and Z.
                    if (words[0] == "o")//object
                    {
                        TypeT type; OrientationT orientation;
                        ParseName(words[1], out type, out orientation);
                        string line2 = sr.ReadLine();
                        Vector3 positionVec3 = ParsePosition(line2.Split(' '));
                        WorldItems item=new WorldItems(type,orientation,Point3D.ConvertFromFloat(positionVec3));
                        Items.Add(item);

                        int height=0; 
                        //link to estimate MaxHeight for vertical culling
                        height = objHeight[(int)item.Type];

                         
                        MaxHeight = Math.Max(MaxHeight, item.Position.Y + height);
                        // Keeps MaxHeight even. For example, position Y 10 plus height 7 gives 17,
                        // which is stored as 18.
                        if (MaxHeight % 2 == 1) MaxHeight++;
                        
                    }
                }
                sr.Close();
            }
            catch (Exception ex)
            {
                // The message is reported through the callback before the exception propagates to
                // the caller.
                messageCB(ex.Message);
                throw ex;
            }
        }//method

        /// <summary>
        /// Example: "TREEPINE3_012.001" becomes "TREEPINE3", giving type TREEPINE and orientation 3
        /// (MirrorXnZ). For plain TREE, the last character is still removed, but the orientation is
        /// drawn at random from 0 to 3.
        /// </summary>
        static void ParseName(string name, out TypeT type, out OrientationT orientation)
        {
            name = name.Split('_')[0]; //remove incremental index
            name = name.Split('.')[0];//remove NewBlender extensions

            type = ParseType(name.Substring(0, name.Length - 1));

            if (type == TypeT.TREE)//trees are oriented randomly
                orientation = (OrientationT)Random.Next(4);
            else
                orientation = (OrientationT)int.Parse(name.Substring(name.Length - 1, 1));
        }//method

        /// <summary>
        /// Tries each enum value from 0 until one whose name matches exactly; the comparison is
        /// case-sensitive.
        /// </summary>
        static TypeT ParseType(string typeAsString)
        {
            for (TypeT type = TypeT.TREE; Enum.IsDefined(typeof(TypeT), type); type++)
                if (type.ToString() == typeAsString)
                    return type;

            throw new Exception("**** ERROR **** could not parse type of " + typeAsString);
        }//method

        static Vector3 ParsePosition(string[] vertex)
        {
            // Invariant culture, so "1.5" parses the same whatever the machine's locale.
            return new Vector3(
                float.Parse(vertex[1], CultureInfo.InvariantCulture),
                float.Parse(vertex[2], CultureInfo.InvariantCulture),
                float.Parse(vertex[3], CultureInfo.InvariantCulture));
        }//method

        public WorldItems(TypeT type, OrientationT orientation, Point3D position)
        {
            this.Type = type;
            this.Orientation = orientation;
            this.Position = position;
        }//constructor
    }//struct
}//namespace
