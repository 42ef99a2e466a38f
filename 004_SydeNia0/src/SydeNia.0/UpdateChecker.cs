using System.Reflection;

namespace selbevex
{
    /// <summary>
    /// Knows the version of the running program and tells the user when the program file on disk
    /// has been replaced by another version (no update server is named anywhere: the installer does the rest).
    /// </summary>
    public class UpdateChecker
    {
        private readonly SelbevexCoreGame game;

        public UpdateChecker(SelbevexCoreGame game)
        {
            this.game = game;
            ActuallyVersionInstalled = typeof(UpdateChecker).Assembly.GetName().Version.ToString();
        }

        public string ActuallyVersionInstalled { get; }

        public void CheckRun()
        {
            var onDisk = AssemblyName.GetAssemblyName(typeof(UpdateChecker).Assembly.Location).Version.ToString();
            if (onDisk != ActuallyVersionInstalled)
            {
                game.EZSetAlert("A new version is installed", "Restart selbevex to use version " + onDisk, AlertTypes.exclamation);
            }
        }
    }
}
