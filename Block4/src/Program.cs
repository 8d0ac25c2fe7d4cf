/*
 * Entry point that builds a BlockBaseGame from the command-line arguments and passes it to
 * MelradexGame.CrashCatcher.
 */
namespace Block4 {
    static class Program {
        static void Main(string[] args) {
            Melradex.MelradexGame.CrashCatcher(new BlockBase.BlockBaseGame(args));
        }
    }
}
