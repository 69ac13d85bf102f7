// Stand-in for the Unity engine (not the engine): its built-in networking over loopback TCP between game processes
// (the server is player 0, clients 1, 2, ...), and a master server whose host list is a file that every game
// process on this machine shares.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine
{
	public struct NetworkPlayer
	{
		internal int index;
		internal NetworkPlayer(int index) { this.index = index; }
		public override string ToString() { return index.ToString(); }
	}

	public enum RPCMode { Server, Others, OthersBuffered, All, AllBuffered }
	public enum NetworkConnectionError { NoError, CreateSocketOrThreadFailure }
	public enum MasterServerEvent { HostListReceived }

	public class HostData
	{
		public string gameType, gameName;
		public int connectedPlayers, port;
		public string[] ip;
	}

	public class NetworkView : Behaviour
	{
		public int group;
		internal int id;
		internal Vector3 sentPosition;
		internal Quaternion sentRotation;
		public NetworkPlayer owner { get; internal set; }
		public bool isMine { get { return owner.index == Network.me; } }
		public void RPC(string name, RPCMode mode, params object[] args) { Network.Send(new Msg { kind = Msg.Rpc, mode = (byte)mode, group = group, view = id, name = name, args = args }); }
		public void RPC(string name, NetworkPlayer target, params object[] args) { Network.Send(new Msg { kind = Msg.Rpc, target = target.index, group = group, view = id, name = name, args = args }); }
	}

	internal class Msg
	{
		public const byte Welcome = 1, Rpc = 2, Create = 3, State = 4, DestroyOwned = 5, Accepted = 10, Failed = 11, Closed = 12;
		public byte kind, mode;
		public int sender, target = -1, group, view;
		public string name = "";
		public object[] args = new object[0];

		public bool buffered { get { return kind == Create || (kind == Rpc && target < 0 && (mode == (byte)RPCMode.AllBuffered || mode == (byte)RPCMode.OthersBuffered)); } }
		public bool Reaches(int player)
		{
			if (kind != Rpc) return player != sender;
			if (target >= 0) return player == target;
			RPCMode m = (RPCMode)mode;
			return m == RPCMode.Server ? player == 0 : m == RPCMode.All || m == RPCMode.AllBuffered || player != sender;
		}

		public void Write(BinaryWriter w)
		{
			w.Write(kind); w.Write(mode); w.Write(sender); w.Write(target); w.Write(group); w.Write(view); w.Write(name); w.Write(args.Length);
			foreach (object a in args)
				if (a is int i) { w.Write('i'); w.Write(i); }
				else if (a is float f) { w.Write('f'); w.Write(f); }
				else if (a is bool b) { w.Write('b'); w.Write(b); }
				else if (a is NetworkPlayer p) { w.Write('p'); w.Write(p.index); }
				else if (a is Vector3 v) { w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); }
				else if (a is Quaternion q) { w.Write('q'); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
				else { w.Write('s'); w.Write((string)a); }
		}
		public static Msg Read(BinaryReader r)
		{
			var m = new Msg { kind = r.ReadByte(), mode = r.ReadByte(), sender = r.ReadInt32(), target = r.ReadInt32(), group = r.ReadInt32(), view = r.ReadInt32(), name = r.ReadString() };
			m.args = new object[r.ReadInt32()];
			for (int i = 0; i < m.args.Length; i++)
				switch (r.ReadChar()) {
					case 'i': m.args[i] = r.ReadInt32(); break;
					case 'f': m.args[i] = r.ReadSingle(); break;
					case 'b': m.args[i] = r.ReadBoolean(); break;
					case 'p': m.args[i] = new NetworkPlayer(r.ReadInt32()); break;
					case 'v': m.args[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
					case 'q': m.args[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
					default: m.args[i] = r.ReadString(); break;
				}
			return m;
		}
	}

	// one end of a connection: what it reads goes to the frame loop's queue
	internal class Peer
	{
		public readonly TcpClient tcp;
		public int player;
		private BinaryWriter _writer;
		public Peer(TcpClient tcp) { this.tcp = tcp; }

		public void Start(byte first)
		{
			tcp.NoDelay = true;
			_writer = new BinaryWriter(new BufferedStream(tcp.GetStream()));
			if (first != 0) Network.incoming.Enqueue(Tuple.Create(this, new Msg { kind = first }));
			new Thread(() => {
				try {
					var reader = new BinaryReader(new BufferedStream(tcp.GetStream()));
					while (true) Network.incoming.Enqueue(Tuple.Create(this, Msg.Read(reader)));
				} catch (Exception) {
					Network.incoming.Enqueue(Tuple.Create(this, new Msg { kind = Msg.Closed }));
				}
			}) { IsBackground = true }.Start();
		}
		public void Send(Msg m)
		{
			lock (this) {
				try { m.Write(_writer); _writer.Flush(); } catch (Exception) { }
			}
		}
	}

	public static class Network
	{
		internal static int me;
		internal static readonly ConcurrentQueue<Tuple<Peer, Msg>> incoming = new ConcurrentQueue<Tuple<Peer, Msg>>();
		private static bool _server, _client;
		private static TcpListener _listener;
		private static Peer _connecting;
		private static readonly List<Peer> _peers = new List<Peer>();
		private static readonly List<Msg> _buffer = new List<Msg>();
		private static readonly HashSet<int> _sendingDisabled = new HashSet<int>();
		private static int _maxConnections, _nextPlayer, _instantiated, _levelPrefix;
		internal static int port;
		public static bool isMessageQueueRunning = true;

		public static NetworkPlayer player { get { return new NetworkPlayer(me); } }
		public static bool isServer { get { return _server; } }
		public static NetworkPlayer[] connections { get { return _peers.Select(p => new NetworkPlayer(p.player)).ToArray(); } }
		/// <summary>
		/// This always gives false in this stub, where Unity checks whether the machine has a
		/// public address.
		/// </summary>
		public static bool HavePublicAddress() { return false; }

		/// <summary>
		/// The listener is bound to loopback only and useNat is ignored, unlike Unity, which
		/// listens on all interfaces and can use NAT punchthrough.
		/// </summary>
		public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
		{
			try {
				_listener = new TcpListener(IPAddress.Loopback, listenPort);
				_listener.Start();
			} catch (SocketException) {
				_listener = null;
				Debug.Log("Failed to initialize network interface. Is the listen port already in use?");
				return NetworkConnectionError.CreateSocketOrThreadFailure;
			}
			TcpListener listener = _listener;
			_server = true;
			me = 0;
			_nextPlayer = 1;
			_maxConnections = connections;
			port = listenPort;
			new Thread(() => {
				try {
					while (true) new Peer(listener.AcceptTcpClient()).Start(Msg.Accepted);
				} catch (Exception) { }
			}) { IsBackground = true }.Start();
			Engine.nextFrame.Add(() => Engine.Call("OnServerInitialized"));
			return NetworkConnectionError.NoError;
		}

		public static NetworkConnectionError Connect(HostData host)
		{
			var peer = _connecting = new Peer(new TcpClient());
			new Thread(() => {
				try {
					peer.tcp.Connect(host.ip[0], host.port);
					peer.Start(0);
				} catch (Exception) {
					incoming.Enqueue(Tuple.Create(peer, new Msg { kind = Msg.Failed }));
				}
			}) { IsBackground = true }.Start();
			return NetworkConnectionError.NoError;
		}

		public static void Disconnect()
		{
			bool connected = _server || _client;
			if (_listener != null) _listener.Stop();
			foreach (Peer p in _peers) p.tcp.Close();
			if (_connecting != null) _connecting.tcp.Close();
			_listener = null;
			_connecting = null;
			_peers.Clear();
			_buffer.Clear();
			_server = _client = false;
			me = 0;
			MasterServer.Update(null);
			if (connected) Engine.Call("OnDisconnectedFromServer");
		}

		public static void RemoveRPCs(NetworkPlayer player) { _buffer.RemoveAll(m => m.sender == player.index); }
		public static void RemoveRPCsInGroup(int group) { _buffer.RemoveAll(m => m.group == group); }
		public static void SetSendingEnabled(int group, bool enabled) { if (enabled) _sendingDisabled.Remove(group); else _sendingDisabled.Add(group); }
		/// <summary>
		/// The prefix is only stored here and nothing reads it, so unlike Unity it is neither
		/// prefixed to view IDs nor used to drop messages sent under an earlier level's prefix.
		/// </summary>
		public static void SetLevelPrefix(int prefix) { _levelPrefix = prefix; }

		public static void DestroyPlayerObjects(NetworkPlayer player)
		{
			foreach (GameObject go in Engine.objects.ToArray())
				if (go.networkView != null && go.networkView.id >= 100000 && go.networkView.owner.index == player.index) Engine.DestroyNow(go);
			if (_server) Send(new Msg { kind = Msg.DestroyOwned, target = player.index });
		}

		public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group)
		{
			int id = (me + 1) * 100000 + 10 * ++_instantiated;
			GameObject go = Object.Clone((GameObject)prefab, position, rotation, me, id);
			Send(new Msg { kind = Msg.Create, group = group, view = id, name = prefab.name, args = new object[] { position, rotation } });
			return go;
		}

		// runs what this peer should, and passes the rest on: a client to the server, the server to the clients
		internal static void Send(Msg m)
		{
			m.sender = me;
			if (!_sendingDisabled.Contains(m.group) || m.kind == Msg.DestroyOwned) {
				if (_client && m.target != me) _peers.ForEach(p => p.Send(m));
				if (_server) Forward(m);
			}
			if (m.Reaches(me)) Execute(m);
		}

		private static void Forward(Msg m)
		{
			foreach (Peer p in _peers)
				if (p.player != m.sender && m.Reaches(p.player)) p.Send(m);
			if (m.buffered) _buffer.Add(m);
		}

		internal static void Poll()
		{
			Tuple<Peer, Msg> e;
			while (isMessageQueueRunning && incoming.TryDequeue(out e)) {
				Peer peer = e.Item1;
				Msg m = e.Item2;
				if (m.kind == Msg.Accepted ? !_server : !_peers.Contains(peer) && peer != _connecting) continue;
				if (m.kind == Msg.Accepted) {
					if (_peers.Count >= _maxConnections) { peer.tcp.Close(); continue; }
					peer.player = _nextPlayer++;
					_peers.Add(peer);
					peer.Send(new Msg { kind = Msg.Welcome, target = peer.player });
					_buffer.ForEach(peer.Send);
					MasterServer.Update(_peers.Count + 1);
					Engine.Call("OnPlayerConnected", new NetworkPlayer(peer.player));
				} else if (m.kind == Msg.Welcome) {
					me = m.target;
					_client = true;
					_connecting = null;
					_peers.Add(peer);
					Engine.Call("OnConnectedToServer");
				} else if (m.kind == Msg.Failed || (m.kind == Msg.Closed && peer == _connecting)) {
					_connecting = null;
					// Every failure to connect reports CreateSocketOrThreadFailure here, since
					// this enum has no other error value, while Unity reports specific errors such
					// as ConnectionFailed.
					Engine.Call("OnFailedToConnect", NetworkConnectionError.CreateSocketOrThreadFailure);
				} else if (m.kind == Msg.Closed && _server) {
					_peers.Remove(peer);
					MasterServer.Update(_peers.Count + 1);
					Engine.Call("OnPlayerDisconnected", new NetworkPlayer(peer.player));
				} else if (m.kind == Msg.Closed) {
					Disconnect();
				} else {
					if (_server) Forward(m);
					if (m.Reaches(me)) Execute(m);
				}
			}
		}

		private static NetworkView View(int id)
		{
			GameObject go = Engine.objects.Find(o => o.networkView != null && o.networkView.id == id);
			return go == null ? null : go.networkView;
		}

		private static void Execute(Msg m)
		{
			NetworkView view = View(m.view);
			if (m.kind == Msg.Rpc && view != null) {
				foreach (Component c in view.gameObject.components.ToArray())
					if (c is MonoBehaviour mb && Engine.Method(mb.GetType(), m.name) != null) Engine.Invoke(mb, m.name, m.args);
			} else if (m.kind == Msg.Create && Engine.prefabs.ContainsKey(m.name)) {
				Object.Clone(Engine.prefabs[m.name], (Vector3)m.args[0], (Quaternion)m.args[1], m.sender, m.view);
			} else if (m.kind == Msg.State && view != null) {
				view.transform.position = view.sentPosition = (Vector3)m.args[0];
				view.transform.rotation = view.sentRotation = (Quaternion)m.args[1];
			} else if (m.kind == Msg.DestroyOwned) {
				DestroyPlayerObjects(new NetworkPlayer(m.target));
			}
		}

		// an owned view's transform goes to the others when it has moved
		internal static void SendStates()
		{
			// Unity synchronizes what a view's observed component and stateSynchronization choose,
			// while here each owned view that was created over the network (id at least 100000)
			// sends its world position and rotation, only when they have changed, whatever those
			// settings are.
			if (!_server && !_client) return;
			foreach (GameObject go in Engine.objects.ToArray()) {
				NetworkView v = go.networkView;
				if (v == null || v.id < 100000 || !v.isMine) continue;
				Transform t = go.transform;
				if (Vector3.Distance(t.position, v.sentPosition) < 1e-4f && Math.Abs(Quaternion.Dot(t.rotation, v.sentRotation)) > 0.999999f) continue;
				v.sentPosition = t.position;
				v.sentRotation = t.rotation;
				Send(new Msg { kind = Msg.State, group = v.group, view = v.id, args = new object[] { t.position, t.rotation } });
			}
		}
	}

	// the host list lives in a file that all game processes on this machine share; an entry goes with its process
	public static class MasterServer
	{
		private static HostData[] _hosts = new HostData[0];
		private static string _gameType, _gameName;
		private static string File { get { return Environment.GetEnvironmentVariable("MASTER_SERVER") ?? Path.Combine(Path.GetTempPath(), "unity-standin-master-server.txt"); } }

		static MasterServer() { AppDomain.CurrentDomain.ProcessExit += (s, e) => Update(null); }

		public static void RequestHostList(string gameType)
		{
			Engine.nextFrame.Add(() => {
				_hosts = Edit(null).Select(l => l.Split('\t')).Where(f => f[0] == gameType)
					.Select(f => new HostData { gameType = f[0], gameName = f[1], port = int.Parse(f[2]), connectedPlayers = int.Parse(f[4]), ip = new[] { IPAddress.Loopback.ToString() } }).ToArray();
				Engine.Call("OnMasterServerEvent", MasterServerEvent.HostListReceived);
			});
		}

		public static HostData[] PollHostList() { return _hosts; }

		public static void RegisterHost(string gameType, string gameName)
		{
			if (!Network.isServer) return;
			_gameType = gameType;
			_gameName = gameName;
			Update(1);
		}

		// this process's entry, with its player count, or none
		internal static void Update(int? players)
		{
			if (_gameName == null) return;
			string pid = Environment.ProcessId.ToString();
			Edit(lines => {
				lines.RemoveAll(l => l.Split('\t')[3] == pid);
				if (players != null) lines.Add(string.Join("\t", _gameType, _gameName, Network.port, pid, players));
			});
			if (players == null) _gameName = null;
		}

		private static List<string> Edit(Action<List<string>> change)
		{
			for (int tries = 0; ; tries++) {
				try {
					using (var stream = new FileStream(File, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
						var lines = new StreamReader(stream).ReadToEnd().Split('\n').Where(l => l.Split('\t').Length == 5 && Alive(l.Split('\t')[3])).ToList();
						if (change != null) {
							change(lines);
							stream.SetLength(0);
							var writer = new StreamWriter(stream);
							lines.ForEach(l => writer.Write(l + "\n"));
							writer.Flush();
						}
						return lines;
					}
				} catch (IOException) when (tries < 100) {
					Thread.Sleep(10);
				}
			}
		}

		private static bool Alive(string pid)
		{
			try { return !Process.GetProcessById(int.Parse(pid)).HasExited; } catch (Exception) { return false; }
		}
	}
}
