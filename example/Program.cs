// The start: does the host's part and no more. It builds the levels (Levels.cs), reads the typed commands from
// standard input and runs the stand-in engine's frame loop on the clock until the game quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using PlayerIOClient;
using UnityEngine;

public static class Program
{
	public static void Main(string[] args)
	{
		Engine.levelBuilder = Levels.Build;
		if (args.Length > 0 && args[0] == "playerio") {
			PlayerIOStart.room = args.Length > 1 ? args[1] : string.Empty;
			DevelopmentServerHost.Start(8184);
			Application.LoadLevel("PlayerIO");
		} else {
			Application.LoadLevel("Lobby");
		}
		var typed = new ConcurrentQueue<string>();
		new Thread(() => {
			for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line);
		}) { IsBackground = true }.Start();
		Stopwatch clock = Stopwatch.StartNew();
		double last = 0;
		while (!Engine.quit) {
			string command;
			while (Commands.ready && typed.TryDequeue(out command)) Commands.Run(command);
			double now = clock.Elapsed.TotalSeconds;
			Engine.Step((float)Math.Min(now - last, 0.1));
			last = now;
			Thread.Sleep(15);
		}
		Engine.Reset();
	}
}

// the typed commands: the stand-in for keyboard, gamepad and headset
public static class Commands
{
	private static float _waitUntil;
	public static bool ready { get { return Time.time >= _waitUntil; } }

	public static void Run(string line)
	{
		string[] words = line.Trim().Split(' ');
		string rest = line.Trim().Substring(words[0].Length).Trim();
		try {
			Run(words, rest);
		} catch (Exception) {
			Engine.Print("Unknown command: " + line);
		}
	}

	private static void Run(string[] words, string rest)
	{
		Func<int, float> number = i => float.Parse(words[i], CultureInfo.InvariantCulture);
		switch (words[0]) {
			case "key": Input.Key((KeyCode)Enum.Parse(typeof(KeyCode), rest)); break;
			case "press": Input.Hold(rest, 0); break;
			case "hold": Input.Hold(rest.Substring(0, rest.LastIndexOf(' ')), number(words.Length - 1)); break;
			case "click": GUI.Click(rest); break;
			case "look": OVRManager.display.yaw = number(1); OVRManager.display.pitch = words.Length > 2 ? number(2) : 0; break;
			case "level": Application.LoadLevel(rest); break;
			case "wait": _waitUntil = Time.time + number(1); break;
			case "quit": Application.Quit(); break;
			default: throw new ArgumentException(words[0]);
		}
	}
}
