namespace BlockData
{
	/// <summary>
	/// Up to six normal codes without allocation; unused slots hold 6.
	/// </summary>
	public class ListOfNormalCodes
	{
		public readonly byte[] Data = { 6, 6, 6, 6, 6, 6 };
		int count;

		public void Clear()
		{
			for (int i = 0; i < Data.Length; i++)
				Data[i] = 6;
			count = 0;
		}

		public void Add(byte code)
		{
			Data[count++] = code;
		}
	}
}
