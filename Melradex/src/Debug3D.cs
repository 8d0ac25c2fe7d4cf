/*
 * Nests Quadrilateral in Debug3D as a LineList subclass that adds no members.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melradex
{
    public partial class Debug3D
    {
        public class Quadrilateral : LineList
        {
        }
    }
}
