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
        static void Main()
        {
            using (SelbevexCoreGame game = new SelbevexCoreGame())
            {
                game.Run();
            }
        }
    }
}
