/*
 * Wraps a Player.IO client as a scene singleton: on wake it connects with a random username, then
 * fetches the rooms of type GorgonRoom. Callers join or create a room through ConnectToRoom and
 * may register message handlers before or after joining; early handlers are queued and attached
 * once the connection exists. Incoming room messages are buffered by HandleMessage and drained
 * each FixedUpdate. The connection flags are only set inside the asynchronous success callbacks,
 * so they stay false until the server answers.
 */
using UnityEngine;
using System.Collections.Generic;
using PlayerIOClient;

public class PlayerIOServer : MonoBehaviour {
	/// <summary>
	/// Set only by the first instance to wake; later duplicates destroy themselves before reaching
	/// the assignment.
	/// </summary>
	private static PlayerIOServer _instance;
	private Client _playerIOClient;
	
	private Connection _playerIOConnection;
	private RoomInfo[] _roomList;
	
	/// <summary>
	/// Both flags become true only inside the success callbacks of Connect and ConnectToRoom;
	/// nothing in this class sets them back to false.
	/// </summary>
	private bool _connected = false;
	private bool _joinedroom = false;
	
	/// <summary>
	/// Filled by HandleMessage and emptied at the end of each FixedUpdate.
	/// </summary>
	private List<Message> _msgList = new List<Message>();
	/// <summary>
	/// Handlers registered before a room is joined; on join they are moved onto the connection and
	/// the list is replaced.
	/// </summary>
	private List<MessageReceivedEventHandler> _pendingHandlers = new List<MessageReceivedEventHandler>();
	/// <summary>
	/// Prefixes for generated room ids, filled once in Awake.
	/// </summary>
	private List<string> _roomNames = new List<string>();
	
	/// <summary>
	/// Shared across all copies, so a second copy can see that one already exists.
	/// </summary>
	static private int _referenceCount = 0;

	public bool connected {
		get { return _connected; }
	}
	
	public bool joinedroom {
		get { return _joinedroom; }
	}

	public RoomInfo[] roomList {
		get { return _roomList; }
	}

	public static PlayerIOServer Instance {
		get { return _instance; }
	}

	void Awake(){
		_referenceCount++;
		
		//only let the first master server into the scene
		if (_referenceCount > 1) {
			// Returning here keeps a duplicate from overwriting the instance or opening a second
			// connection.
			DestroyImmediate(gameObject);
			return;
		}
		
		_instance = this;
		PopulateRoomNames();
		Connect();
	}
	/// <summary>
	/// Decrements for every destroyed copy; the static instance is cleared only when the count gets
	/// back to zero.
	/// </summary>
	void OnDestroy () {
		_referenceCount--;
		if (_referenceCount == 0) {
			_instance = null;
		}
	}

	private void PopulateRoomNames(){
		_roomNames.Add("Aether");
		_roomNames.Add("Ananke");
		_roomNames.Add("Chaos");
		_roomNames.Add("Chronos");
		_roomNames.Add("Erebus");
		_roomNames.Add("Eros");
		_roomNames.Add("Gaia");
		_roomNames.Add("Hemera");
		_roomNames.Add("Nyx");
		_roomNames.Add("Phanes");
		_roomNames.Add("Pontus");
		_roomNames.Add("Tartarus");
		_roomNames.Add("Thalassa");
		_roomNames.Add("Uranus");
		_roomNames.Add("Oceanus");
		_roomNames.Add("Tethys");
		_roomNames.Add("Hyperion");
		_roomNames.Add("Theia");
		_roomNames.Add("Coeus");
		_roomNames.Add("Phoebe");
		_roomNames.Add("Cronus");
		_roomNames.Add("Rhea");
		_roomNames.Add("Mnemosyne");
		_roomNames.Add("Themis");
		_roomNames.Add("Crius");
		_roomNames.Add("Iapetus");
		_roomNames.Add("Oceanids");
		_roomNames.Add("Potamoi");
		_roomNames.Add("Catypso");
		_roomNames.Add("Helios");
		_roomNames.Add("Selene");
		_roomNames.Add("Eos");
		_roomNames.Add("Leto");
		_roomNames.Add("Asteria");
		_roomNames.Add("Atlas");
		_roomNames.Add("Prometheus");
		_roomNames.Add("Epimethius");
		_roomNames.Add("Menoetius");
		_roomNames.Add("Astraeus");
		_roomNames.Add("Pallas");
		_roomNames.Add("Perses");
		_roomNames.Add("Zeus");
		_roomNames.Add("Hera");
		_roomNames.Add("Poseidon");
		_roomNames.Add("Demeter");
		_roomNames.Add("Dionysus");
		_roomNames.Add("Apollo");
		_roomNames.Add("Artemis");
		_roomNames.Add("Hermes");
		_roomNames.Add("Athena");
		_roomNames.Add("Ares");
		_roomNames.Add("Aphrodite");
		_roomNames.Add("Hephaestus");
		_roomNames.Add("Hestia");
		_roomNames.Add("Persephone");
		_roomNames.Add("Hades");
		_roomNames.Add("Asclepius");
		_roomNames.Add("Eros");
		_roomNames.Add("Hebe");
		_roomNames.Add("Heracles");
		_roomNames.Add("Pan");
	}
	
	private void Connect(){
		if (!_connected){
			PlayerIO.UnityInit(this);
			System.Random ran = new System.Random();
			// The upper bound of Next is exclusive, so the suffix runs from 0 to int.MaxValue - 1,
			// giving names such as Player_123456.
			string playerId = "Player_" + ran.Next(0, int.MaxValue);
			
			Debug.Log("Connecting...");
			PlayerIO.Connect(
				"YOUR_GAME_ID",				   //Game id (Get your own at playerio.com. 1: Create user, 2:Goto admin pannel, 3:Create game, 4: Copy game id inside the "")
				"public",					   //Connection id, default is public
				playerId,					   //Username
				null,						   //User auth. Can be left out if authentication is disabled on server
				null,						   //PlayerInsight segment
				delegate(Client client) {
					Debug.Log("Successfully connected to Player.IO");
					_playerIOClient = client;
					// Set on the client before the first room request, which is the ListRooms call
					// just below.
					_playerIOClient.Multiplayer.DevelopmentServer = new ServerEndpoint("localhost", 8184);
					_connected = true;
					// roomList is therefore null until a connect has succeeded and the list reply
					// has arrived.
					UpdateRoomList();
				},
				delegate(PlayerIOError error) {
					Debug.Log("Error connecting: "+error);
				}
			);
		} else {
			Debug.Log("Already connected to Player.IO.");
		}
	}
	
	/// <summary>
	/// Does nothing until connected; the reply replaces roomList asynchronously.
	/// </summary>
	public void UpdateRoomList(){
		if (_connected){
			_playerIOClient.Multiplayer.ListRooms("GorgonRoom", null, 0, 0, delegate(RoomInfo[] roomList) {
				// A null reply becomes an empty array, so once any reply has arrived callers can
				// iterate without a null check.
				_roomList = roomList == null ? new RoomInfo[0] : roomList;
			}, delegate(PlayerIOError error) {
				Debug.Log("Error getting room list: "+error);
			});		
		}
	}
	
	/// <summary>
	/// Only an exactly empty string triggers a generated id, and the id is generated even when the
	/// join is then refused for lack of a connection.
	/// </summary>
	public void ConnectToRoom(string roomId){
		if (roomId == string.Empty) {
			System.Random ran = new System.Random();
			// Next(1000, 9999) excludes 9999, so picking index 6 and 4321 gives Gaia_4321.
			roomId = _roomNames[ran.Next(_roomNames.Count)] + "_" + ran.Next(1000,9999);
			Debug.Log("Creating room: " + roomId);
		}
		
		if (_connected){
			_playerIOClient.Multiplayer.CreateJoinRoom(
		        roomId,                                     //Room id. If set to null a random roomid is used
		        "GorgonRoom",                               //The room type started on the server.
		        true,                                      //Should the room be visible in the lobby?
		        null,                                       //Room data. This data is returned to lobby list. Variabels can be modifed on the server
		        null,                                       //User join data                                       
		        delegate(Connection connection) {
					Debug.Log("Joined room: " + roomId);
					_playerIOConnection = connection;
					_playerIOConnection.OnMessage += HandleMessage;
					// Each queued handler is subscribed here and the queue replaced, so a handler
					// added before the join is attached exactly once.
					foreach (MessageReceivedEventHandler handler in _pendingHandlers){
						_playerIOConnection.OnMessage += handler;
					}
					_pendingHandlers = new List<MessageReceivedEventHandler>();
					// Set last, after all queued handlers are attached, so AddMessageHandler only
					// bypasses the queue once the connection is fully wired.
					_joinedroom = true;
		        },
		        delegate(PlayerIOError error) {
		            Debug.Log("Error joining room: "+error);
		        }
		    );		
		} else {
			Debug.Log("Cannot join room. Connect to Player.IO first.");
		}
	}
	
	/// <summary>
	/// The same handler added twice is subscribed or queued twice.
	/// </summary>
	public void AddMessageHandler(MessageReceivedEventHandler handler){
		if (_connected && _joinedroom){
			_playerIOConnection.OnMessage += handler;
		} else {
			_pendingHandlers.Add(handler);
		}
	}
	
	/// <summary>
	/// Works before or after a join by detaching from any live connection and also dropping the
	/// handler from the queue; List.Remove drops only the first queued copy.
	/// </summary>
	public void RemoveMessageHandler(MessageReceivedEventHandler handler){
		if (_playerIOConnection != null){
			_playerIOConnection.OnMessage -= handler;	
		}
		_pendingHandlers.Remove(handler);
	}
	
	/// <summary>
	/// Only buffers the message; all handling happens in FixedUpdate.
	/// </summary>
	private void HandleMessage(object sender, Message message) {
		_msgList.Add(message);
	}
	
	/// <summary>
	/// Only PlayerJoined messages produce output here, logging their first string; clearing
	/// afterwards means each buffered message is processed once.
	/// </summary>
	void FixedUpdate() {
		foreach(Message msg in _msgList){
			switch(msg.Type) {
			case "PlayerJoined":
				Debug.Log("Player: " + msg.GetString(0) + " joined");
				break;
			case "Move":
				break;
			case "Chat":
				break;
			case "PlayerLeft":
				break;
			}
		}
		_msgList.Clear();
	}
}
