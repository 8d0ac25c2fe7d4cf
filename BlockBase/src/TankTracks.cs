
/*
 * Holds a zero vertex-count constant and an empty constructor.
 */
namespace BlockBase
{
    public class TankTracks
    {
        public const int VertexCount = 0;

	public TankTracks()
	{
	}
    }
}
