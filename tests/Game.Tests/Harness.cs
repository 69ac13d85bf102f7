/*
 * Drives the game for the tests. Play runs the game in this process by stepping Engine in fixed
 * 1/60 s frames, captures its console and gives each test a temporary folder for player prefs and
 * the shared host list. Peer starts further game processes, feeds them commands on standard input
 * and gathers their output. Run and Wait advance simulated time only, while Until steps frames
 * against a real-time limit, so it is the one to use when waiting on another process. Dispose
 * stops everything, then fails on any logged exception.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// the game run in this process as the start joins it, on a fixed step, and other game processes started by the
// start command; everything is stopped again, and the player prefs and host list are temporary files
public class Play : IDisposable
{
	/// <summary>
	/// Read once when the type is first used, so Dispose restores the real console even after
	/// earlier Plays redirected it.
	/// </summary>
	private static readonly TextWriter _console = Console.Out;
	private readonly StringWriter _output = new StringWriter();
	private readonly List<Peer> _peers = new List<Peer>();
	private readonly string _dir = Directory.CreateTempSubdirectory("game-test").FullName;
	public string masterServer { get { return Path.Combine(_dir, "hosts"); } }

	public Play(string level = "Lobby")
	{
		// The prefs path is what the PlayerPrefs stub reads. The host list path is also handed to
		// every peer, so all processes see the same rooms.
		Environment.SetEnvironmentVariable("PLAYER_PREFS", Path.Combine(_dir, "prefs"));
		Environment.SetEnvironmentVariable("MASTER_SERVER", masterServer);
		Console.SetOut(TextWriter.Synchronized(_output));
		Engine.levelBuilder = Levels.Build;
		OVRManager.display = new OVRDisplay();
		Application.LoadLevel(level);
		// Steps about six frames, so the requested level is loaded before the constructor returns.
		Wait(0.1f);
	}

	public string Out { get { return _output.ToString(); } }

	public void Run(params string[] commands)
	{
		foreach (string command in commands) {
			Commands.Run(command);
			// Each command gets at least two frames, and then more two-frame steps while
			// Commands.ready is false.
			do Wait(2 / 60f); while (!Commands.ready);
		}
	}

	public void Wait(float seconds)
	{
		// Simulated time: for example, 0.5 s is about 30 steps of 1/60, however long they take to
		// run.
		for (float t = 0; t < seconds; t += 1 / 60f) Engine.Step(1 / 60f);
	}

	// runs frames until the condition holds, on the clock, as other processes run beside this one
	public void Until(Func<bool> condition, string what, double seconds = 20)
	{
		var clock = Stopwatch.StartNew();
		while (!condition()) {
			// On timeout, the failure message carries the last 3000 characters of this output and
			// of each peer's.
			Assert.True(clock.Elapsed.TotalSeconds < seconds, "waited for " + what + "\n--- this process:\n" + Tail(Out) + string.Concat(_peers.Select(p => "\n--- other process:\n" + Tail(p.Out))));
			Engine.Step(1 / 60f);
			Thread.Sleep(4);
		}
	}
	public void Idle(double seconds)
	{
		var clock = Stopwatch.StartNew();
		Until(() => clock.Elapsed.TotalSeconds > seconds, "time");
	}
	public void Until(string line) { Until(() => Out.Contains(line), line); }
	public void Until(Peer peer, string line) { Until(() => peer.Out.Contains(line), line); }

	public Peer Start(params string[] args)
	{
		// Peers are numbered in start order, so each gets its own prefs file: prefs0, prefs1 and
		// so on.
		var peer = new Peer(args, Path.Combine(_dir, "prefs" + _peers.Count), masterServer);
		_peers.Add(peer);
		// Returns only once the peer has printed its first level line.
		Until(peer, "Level: ");
		return peer;
	}

	// another process creates a room (after its own commands)
	public Peer Host(params string[] commands)
	{
		Peer host = Start();
		host.Send(commands);
		host.Send("key F1", "click Create Room");
		Until(host, "Level: Room");
		// The room name is taken from the host's log and kept in room for Join.
		room = Regex.Match(host.Out, "Creating room: (.+)").Groups[1].Value;
		return host;
	}
	public string room;

	// this process creates a room, and another process joins it through the debug GUI
	public Peer Guest(params string[] commands)
	{
		Run("key F1", "click Create Room");
		Until("Level: Room");
		room = Regex.Match(Out, "Creating room: (.+)").Groups[1].Value;
		Peer guest = Start();
		guest.Send(commands);
		// The label ends in the player count out of five; here that is one, the creator.
		guest.Send("key F1", "click Refresh Room List", "wait 1", "click " + room + " (1/5)");
		Until(() => UnityMasterServer.Instance.players.Count == 2 && guest.Out.Contains("Level: Room"), "guest joined");
		return guest;
	}

	// this process joins that room through the debug GUI
	public void Join(Peer host)
	{
		// F1 toggles the debug GUI, so it is pressed only when the GUI is off.
		if (!UnityMasterServer.Instance.debug) Run("key F1");
		Run("click Refresh Room List");
		Until("[" + room + " (1/5)]");
		Run("click " + room + " (1/5)");
		Until(() => Out.Contains("Level: Room") && UnityMasterServer.Instance.players.Count == 2 && host.Out.Contains(Name(Out) + " joined"), "join");
	}

	// both take their slots and the match starts
	public void Match(Peer other, string otherSlot, string mySlot)
	{
		// Each process prints Initialized. when a player spawns, so the target is the count so far
		// plus two: 2 for a first match, 4 for a second round. The same target is checked in the
		// other process.
		int spawned = Regex.Matches(Out, "Initialized.").Count + 2;
		other.Send("click " + otherSlot);
		Run("click " + mySlot);
		Until(() => Regex.Matches(other.Out, "Initialized.").Count == spawned && Regex.Matches(Out, "Initialized.").Count == spawned, "both spawned");
	}

	public static bool InOrder(string output, params string[] lines)
	{
		// Each search starts where the previous line was found. For example, in output "ab" the
		// lines "a" and "b" match at 0 and then 1, and any missing line gives false.
		int at = 0;
		foreach (string line in lines)
			if ((at = output.IndexOf(line, at)) < 0) return false;
		return true;
	}

	private static string Tail(string output) { return output.Substring(Math.Max(0, output.Length - 3000)); }
	/// <summary>
	/// Takes the first line with "player name: ", whether set or loaded, and gives an empty string
	/// when there is none.
	/// </summary>
	public static string Name(string output) { return Regex.Match(output, "player name: (.+)").Groups[1].Value; }

	public GameObject Find(string name) { return Engine.objects.Find(o => o.name == name); }

	public void Dispose()
	{
		// The engine is reset before the peers are asked to quit, and each peer gets 3 seconds
		// before it is killed.
		Engine.Reset();
		_peers.ForEach(p => p.Dispose());
		Console.SetOut(_console);
		Directory.Delete(_dir, true);
		// The exception check runs after cleanup, so a failing test still leaves no process or
		// folder behind.
		string[] errors = (Out + string.Concat(_peers.Select(p => p.Out))).Split('\n').Where(l => l.Contains("Exception")).ToArray();
		Assert.True(errors.Length == 0, string.Join("\n", errors));
	}
}

// a game process started as a user starts it, driven by its typed commands
public class Peer : IDisposable
{
	private readonly Process _process;
	private readonly StringBuilder _output = new StringBuilder();

	public Peer(string[] args, string prefs, string masterServer)
	{
		// Runs example.dll from the test output folder under dotnet, with its own prefs file and
		// the shared host list.
		var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
		foreach (string a in args) start.ArgumentList.Add(a);
		start.Environment["PLAYER_PREFS"] = prefs;
		start.Environment["MASTER_SERVER"] = masterServer;
		_process = new Process { StartInfo = start };
		// Both streams go into one buffer under a lock, since the handlers run on other threads.
		_process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
		_process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
		_process.Start();
		_process.BeginOutputReadLine();
		_process.BeginErrorReadLine();
	}

	public string Out { get { lock (_output) return _output.ToString(); } }
	public void Send(params string[] commands) { foreach (string c in commands) _process.StandardInput.WriteLine(c); }

	public void Dispose()
	{
		if (!_process.HasExited) {
			Send("quit");
			if (!_process.WaitForExit(3000)) _process.Kill();
		}
		_process.WaitForExit();
	}
}
