using System;
using selbevex;

namespace Selbevex.MPDesktop
{
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The first command-line argument is passed as AutoLoadFile, or null if there is none.
            // The game is disposed when Run returns.
            using (SelbevexCoreGame game = new SelbevexCoreGame { AutoLoadFile = args.Length > 0 ? args[0] : null })
            {
                game.Run();
            }
        }
    }
}
