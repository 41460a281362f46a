using System;
using System.IO;

namespace InvasionMod.Example
{
    /// <summary>
    /// The start: loads the plugin as the mod loader does, then plays the game's part on typed
    /// commands, one a line: first those of the script file (echoed), then those of standard input.
    /// `quit` or the end of the input destroys the plugin's GameObject and ends.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The stand-ins write every log line to the console; the commands print what is asked.
            Commands.Out = Console.Out;
            Console.SetOut(TextWriter.Null);
            Commands.Listen();
            Start.Load(args.Length > 0 ? args[0] : "game");
            Start.Frames(2);
            Commands.Out.WriteLine("InvasionMod start: game folder " + Start.GameFolder + ", lobby folder " + Steamworks.SteamMatchmaking.Folder + ". Type help for the commands.");
            Commands.Run("log");

            if (args.Length > 1 && !Play(new StringReader(File.ReadAllText(args[1])), true)) return;
            if (Play(Console.In, Console.IsInputRedirected)) Commands.Run("quit");
        }

        /// <summary>Runs each line of <paramref name="input"/>; false once `quit` was typed.</summary>
        private static bool Play(TextReader input, bool echo)
        {
            while (true)
            {
                if (!echo) Commands.Out.Write("> ");
                string line = input.ReadLine();
                if (line == null) return true;
                if (echo) Commands.Out.WriteLine("> " + line);
                if (!Commands.Run(line)) return false;
            }
        }
    }
}
