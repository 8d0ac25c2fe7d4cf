/*
 * Builds a BlockBaseGame from the command-line arguments at startup and hands it to
 * Melradex.MelradexGame.CrashCatcher.
 */
using Microsoft.Xna.Framework;
using BlockBase;

namespace Robot1
{
	static class Program
	{
		static void Main(string[] args)
		{
			Melradex.MelradexGame.CrashCatcher(new BlockBaseGame(args));
		}
	}
}
