using System;

namespace InvasionMod.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Start.Load(args.Length > 0 ? args[0] : "game");
            Start.Frames(60);
            foreach (string line in Jotunn.Logger.Lines) Console.WriteLine(line);
        }
    }
}
