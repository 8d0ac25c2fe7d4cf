/*
 * Content-pipeline reader that builds a LevelData from the content stream whenever a level asset
 * is loaded.
 */
using Microsoft.Xna.Framework.Content;

namespace BlockData
{
    public class LevelReader : ContentTypeReader<LevelData>
    {
        public static bool ReadingNonLevel;

        protected override LevelData Read(ContentReader input, LevelData existingInstance)
        {
            return new LevelData(input);
        }//method
    }//class
}//namespace
