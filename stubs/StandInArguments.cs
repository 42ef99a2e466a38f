// Part of the stand-in servers in stubs/ (not of selbevex): reads their command line,
// `--urls http://127.0.0.1:PORT [--data] DATA_FOLDER`, into the web host's arguments and the data folder.
static class StandInArguments
{
    public static string Parse(string[] args, List<string> hostArgs)
    {
        string dataFolder = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) { dataFolder = args[++i]; }
            else if (args[i].StartsWith("--"))
            {
                hostArgs.Add(args[i]);
                if (!args[i].Contains('=') && i + 1 < args.Length) hostArgs.Add(args[++i]);
            }
            else dataFolder = args[i];
        }
        return dataFolder;
    }
}
