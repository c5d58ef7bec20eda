// The start: what the Unity player would do. Main registers the scenes, loads the first one and
// runs the frame loop at about 60 frames a second; commands typed on standard input (one a line,
// see Commands) are the screen and the input devices. End of input quits, as `quit` does.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Player
{
    public static void Main(string[] args)
    {
        Scenes.Register();
        PlayerLoop.LoadScene(args.Length > 0 ? args[0] : "main_menu");

        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        double wait_until = 0;
        while (!PlayerLoop.QuitRequested)
        {
            // Commands wait while a `wait` runs; the frames go on.
            while (clock.Elapsed.TotalSeconds >= wait_until && lines.TryTake(out var line))
            {
                var output = Commands.Run(line, out var wait_seconds);
                if (output.Length > 0)
                    Console.Write(output);
                wait_until = clock.Elapsed.TotalSeconds + wait_seconds;
            }
            if (lines.IsCompleted && clock.Elapsed.TotalSeconds >= wait_until)
                break;

            var frame_start = clock.Elapsed.TotalSeconds;
            PlayerLoop.RunFrame();
            Commands.LogHits();
            var rest = 1.0 / 60.0 - (clock.Elapsed.TotalSeconds - frame_start);
            if (rest > 0)
                Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        PlayerLoop.Reset();
    }
}
