namespace BlockData
{
	public static class Player
	{
		/// <summary>
		/// Technique of the block effect that draws the instanced vehicles.
		/// </summary>
		public const string ShaderTechnique = "Vehicle";
	}
}
