using Melradex;

namespace BlockBase
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The game is built from the command-line arguments and run inside CrashCatcher.
            MelradexGame.CrashCatcher(new BlockBaseGame(args));
        }
    }

}
