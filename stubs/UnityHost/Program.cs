// Stand-in for the Unity host program. It opens a project folder (<project>/Assets/...) the way
// Unity does and runs what a user starts there:
//   UnityHost <projectDir> play [frames]   plays the project's scripts in the player
//   UnityHost <projectDir> menu|click|dblclick|search "<text>" ...   runs editor commands in a row (EditorCommands)
using System;
using System.IO;

namespace UnityHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !Directory.Exists(Path.Combine(args[0], "Assets")))
            {
                Console.Error.WriteLine("usage: UnityHost <projectDir> play [frames]");
                return 2;
            }

            string projectDir = Path.GetFullPath(args[0]);
            switch (args[1])
            {
                case "play":
                    return Player.Play(projectDir, args.Length > 2 ? int.Parse(args[2]) : 10) ? 0 : 1;
                case "menu":
                case "click":
                case "dblclick":
                case "search":
                    return EditorCommands.Run(projectDir, args[1..]) ? 0 : 1;
                default:
                    Console.Error.WriteLine($"unknown command '{args[1]}'");
                    return 2;
            }
        }
    }
}
