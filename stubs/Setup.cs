// Stand-in for the game's setup and for the game itself, which come from the game's own build.
// "--silent --installto <dir>" installs into <dir> (an error ends it with a non-zero code);
// started without arguments it is the game.
using System;
using System.IO;
using System.Reflection;

static class Setup
{
    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        if (args.Length == 0)
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "game.log"), "started" + Environment.NewLine);
            return 0;
        }
        string dir = args[Array.IndexOf(args, "--installto") + 1];
        string build = Path.Combine(dir, "current", "CastleFight");
        Directory.CreateDirectory(build);
        File.WriteAllText(Path.Combine(build, "BuildVersion.txt"), "0.6.21+7" + Environment.NewLine);
        File.Copy(self, Path.Combine(dir, "CastleFight.exe"), true);
        File.Copy(self, Path.Combine(dir, "Update.exe"), true);
        return 0;
    }
}
