// Stand-in for the Unity player: the program's start. It boots the hub, runs frames and reads typed commands.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Zalmevel.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var driver = new Driver { RealTime = true };
            driver.Boot();
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            bool quit = false;
            UnityEngine.Application.QuitRequested += () => quit = true;
            while (!quit)
            {
                driver.Frame();
                // One typed command at most runs each frame, and closed input ends the run; the
                // Unity player reads no console.
                if (lines.TryTake(out var command))
                {
                    var output = driver.Execute(command);
                    if (output == null) break;
                    if (output.Length > 0) Console.WriteLine(output);
                    Console.WriteLine("> ok");
                }
                else if (lines.IsCompleted) break;
            }
            driver.Shutdown();
            return 0;
        }
    }
}
