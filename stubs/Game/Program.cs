// Stand-in for the game, TorteNo.exe: records that it was started, with its arguments and working
// folder, in played.log beside it, and exits.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        var log = Path.Combine(Path.GetDirectoryName(typeof(Game).Assembly.Location), "played.log");
        File.AppendAllText(log, "args: " + string.Join(" ", args) + Environment.NewLine
            + "folder: " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
