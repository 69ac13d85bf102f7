// Stand-in for the online-lobby client SDK (not the SDK): sign-in is not rebuilt, so Connect answers with a client
// for the given user id; rooms and their messages go through a small development server on this machine
// (DevelopmentServerHost). After UnityInit, callbacks reach the scripts in the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace PlayerIOClient
{
	public delegate void Callback<T>(T value);
	public delegate void MessageReceivedEventHandler(object sender, Message e);

	public static class PlayerIO
	{
		private static ConcurrentQueue<Action> _callbacks;

		public static void UnityInit(MonoBehaviour behaviour)
		{
			if (_callbacks != null) return;
			_callbacks = new ConcurrentQueue<Action>();
			Engine.endOfFrame += () => {
				Action a;
				while (_callbacks.TryDequeue(out a)) a();
			};
		}

		internal static void Callback(Action a)
		{
			if (_callbacks != null) _callbacks.Enqueue(a);
			else a();
		}

		public static void Connect(string gameId, string connectionId, string userId, string auth, string partnerId,
			Callback<Client> successCallback, Callback<PlayerIOError> errorCallback)
		{
			// Always answers with success and never calls errorCallback, whereas the SDK's Connect
			// reports a failed connection through errorCallback.
			Callback(() => successCallback(new Client(userId)));
		}
	}

	public class PlayerIOError
	{
		public string Message;
		public override string ToString() { return Message; }
	}

	public class Client
	{
		public readonly Multiplayer Multiplayer;
		internal Client(string userId) { Multiplayer = new Multiplayer(userId); }
	}

	public class ServerEndpoint
	{
		public string Address;
		public int Port;
		public ServerEndpoint(string address, int port) { Address = address; Port = port; }
	}

	public class RoomInfo
	{
		public string Id, RoomType;
		public int OnlineUsers;
	}

	public class Message
	{
		public string Type;
		private readonly string[] _values;
		internal Message(string[] fields) { Type = fields[0]; _values = fields.Skip(1).ToArray(); }
		public string GetString(int index) { return _values[index]; }
		public override string ToString() { return Type + " " + string.Join(" ", _values); }
	}

	public class Connection
	{
		public event MessageReceivedEventHandler OnMessage;
		internal void Receive(Message m) { if (OnMessage != null) OnMessage(this, m); }
	}

	public class Multiplayer
	{
		public ServerEndpoint DevelopmentServer;
		private readonly string _userId;
		internal Multiplayer(string userId) { _userId = userId; }

		// a request to the development server on its own thread; the answer lines go to the handler
		private void Request(string request, Action<StreamReader> read, Callback<PlayerIOError> errorCallback)
		{
			new Thread(() => {
				try {
					var tcp = new TcpClient(DevelopmentServer.Address, DevelopmentServer.Port);
					var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
					writer.WriteLine(request);
					using (tcp) read(new StreamReader(tcp.GetStream()));
				} catch (Exception e) {
					PlayerIO.Callback(() => errorCallback(new PlayerIOError { Message = e.Message }));
				}
			}) { IsBackground = true }.Start();
		}

		public void ListRooms(string roomType, Dictionary<string, string> searchCriteria, int resultLimit, int resultOffset,
			Callback<RoomInfo[]> successCallback, Callback<PlayerIOError> errorCallback)
		{
			// searchCriteria, resultLimit and resultOffset are ignored here; the SDK filters rooms
			// by the search criteria and pages the list by limit and offset.
			Request("list\t" + roomType, reader => {
				var rooms = new List<RoomInfo>();
				for (string line; (line = reader.ReadLine()) != "end";) {
					string[] f = line.Split('\t');
					rooms.Add(new RoomInfo { Id = f[0], RoomType = f[1], OnlineUsers = int.Parse(f[2]) });
				}
				PlayerIO.Callback(() => successCallback(rooms.ToArray()));
			}, errorCallback);
		}

		public void CreateJoinRoom(string roomId, string roomType, bool visible, Dictionary<string, string> roomData,
			Dictionary<string, string> joinData, Callback<Connection> successCallback, Callback<PlayerIOError> errorCallback)
		{
			// roomData and joinData are not sent to the server here, unlike the SDK, which stores
			// room data with the room and passes join data to the room's code.
			Request(string.Join("\t", "join", roomId, roomType, visible, _userId), reader => {
				var connection = new Connection();
				reader.ReadLine();
				PlayerIO.Callback(() => successCallback(connection));
				for (string line; (line = reader.ReadLine()) != null;) {
					var message = new Message(line.Split('\t'));
					PlayerIO.Callback(() => connection.Receive(message));
				}
			}, errorCallback);
		}
	}

	// the development server: rooms by id and type; a join tells everyone in the room "PlayerJoined",
	// a closed connection "PlayerLeft"
	public static class DevelopmentServerHost
	{
		private class Room { public string type; public bool visible; public readonly Dictionary<StreamWriter, string> members = new Dictionary<StreamWriter, string>(); }
		private static readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();

		// listens on the loopback address unless something already does
		public static bool Start(int port)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			try { listener.Start(); } catch (SocketException) { return false; }
			new Thread(() => {
				while (true) {
					TcpClient tcp = listener.AcceptTcpClient();
					new Thread(() => { using (tcp) Serve(tcp.GetStream()); }) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return true;
		}

		private static void Serve(Stream stream)
		{
			var reader = new StreamReader(stream);
			var writer = new StreamWriter(stream) { AutoFlush = true };
			string[] f = (reader.ReadLine() ?? "").Split('\t');
			if (f[0] == "list") {
				lock (_rooms)
					foreach (var r in _rooms.Where(r => r.Value.visible && r.Value.type == f[1])) writer.WriteLine(r.Key + "\t" + r.Value.type + "\t" + r.Value.members.Count);
				writer.WriteLine("end");
			} else if (f[0] == "join") {
				Room room;
				lock (_rooms) {
					if (!_rooms.TryGetValue(f[1], out room)) _rooms[f[1]] = room = new Room { type = f[2], visible = bool.Parse(f[3]) };
					room.members[writer] = f[4];
					writer.WriteLine("joined");
					Tell(room, "PlayerJoined\t" + f[4]);
				}
				try { while (reader.ReadLine() != null) { } } catch (IOException) { }
				lock (_rooms) {
					room.members.Remove(writer);
					Tell(room, "PlayerLeft\t" + f[4]);
					if (room.members.Count == 0) _rooms.Remove(f[1]);
				}
			}
		}

		private static void Tell(Room room, string message)
		{
			foreach (StreamWriter w in room.members.Keys)
				try { w.WriteLine(message); } catch (IOException) { }
		}
	}
}
