/*
 * Coordinates lobby, room and match flow over Unity's built-in networking and master server, as
 * one instance that survives scene loads. A host starts a server and registers it under a
 * versioned game name; clients list those hosts and connect. Each peer keeps its own roster of
 * PlayerData, kept in step by buffered RPCs that add players, set names and claim slots, while the
 * server decides readiness. Update counts down, the server sends a buffered LoadLevel RPC, and the
 * loadLevel coroutine pauses networking around the scene change. Leaving or disconnecting resets
 * this state and returns to Lobby.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class UnityMasterServer : MonoBehaviour {
	
	/// <summary>
	/// Appended to the master server game name, so builds with a different VERSION never see each
	/// other's hosts.
	/// </summary>
	private const int VERSION = 3;
	
	private static UnityMasterServer _instance;
	
	/// <summary>
	/// Slot numbers; slot 0 must be taken for a match to start, and loadLevel auto-assigns free
	/// slots 0 to 4.
	/// </summary>
	public const int MEDUSA = 0;
	public const int SOLDIER1 = 1;
	public const int SOLDIER2 = 2;
	public const int SOLDIER3 = 3;
	public const int SOLDIER4 = 4;
	
	
	/// <summary>
	/// Both are overwritten by the server's SetReadyForMatch RPC; Update counts timeUntilMatch down
	/// while readyForMatch is true.
	/// </summary>
	public bool readyForMatch = false;
	public float timeUntilMatch = 3.0f;
	public string playerName = string.Empty;
	public bool debug = false;
	
	public int playersRequiredForMatch = 2;
	
	private string _uniqueGameName = "PeldaTraGorgon_" + VERSION.ToString();
	private HostData[] _roomList;
	private string _roomId = string.Empty;
	
	private List<string> _maleNames = new List<string>();
	private List<string> _femaleNames = new List<string>();
	private List<string> _cityNames = new List<string>();
	
	
	public int maxPlayers = 5;
	
	private bool _joinedroom = false;
	
	/// <summary>
	/// Captured in Awake and restored each time the countdown reaches zero.
	/// </summary>
	private float _originalTimeUntilMatch;
	
	/// <summary>
	/// Set back to true when this peer's own TakeSlot or LeaveSlot RPC arrives and on every reset.
	/// </summary>
	public bool rpcFinished = true;
	
	private bool _justJoined = true;
	
	private bool _inGame = false;
	
	/// <summary>
	/// Each NetworkLoadLevel sends this plus one, so the first Room load uses prefix 1 and the
	/// following Game load prefix 2; reset to 0 on leaving.
	/// </summary>
	private int _lastLevelPrefix = 0;
	public bool useNat = false;
	
	/// <summary>
	/// Blocks the countdown and readiness checks from the moment the countdown ends until the Game
	/// scene has loaded.
	/// </summary>
	private bool _loadingLevel = false;
	
	/// <summary>
	/// Server-driven copy of the in-game state, set by the buffered SetInGame RPC, unlike _inGame
	/// which each peer sets from its own scene loads.
	/// </summary>
	public bool IsInGame = false;
	
	/// <summary>
	/// Each PlayerData is keyed by networkPlayer, the integer parsed from NetworkPlayer.ToString().
	/// </summary>
	private List<PlayerData> _players;
	
	static private int _referenceCount = 0;
	
	/// <summary>
	/// -1 while the local player holds no slot.
	/// </summary>
	public int mySlot = -1;
	
	public string roomId {
		get { return _roomId; }
	}
	
	public bool joinedroom {
		get { return _joinedroom; }
	}
	
	public HostData[] roomList {
		get { return _roomList; }
	}
	
	public List<PlayerData> players {
		get { return _players; }
	}
	
	public static UnityMasterServer Instance {
		get { return _instance; }
	}
	
	/// <summary>
	/// DontDestroyOnLoad runs before the duplicate check, but a duplicate is destroyed immediately
	/// anyway.
	/// </summary>
	public virtual void Awake () {
		DontDestroyOnLoad(transform.gameObject);
		
		_referenceCount++;
		//only let the first master server into the scene
		if (_referenceCount > 1) {
			DestroyImmediate(gameObject);
			return;
		}
		
		_instance = this;
		_players = new List<PlayerData>(); 
		_originalTimeUntilMatch = timeUntilMatch;
		// Keeps this view's RPCs out of group 0, the group whose sending loadLevel switches off
		// during a scene change.
		networkView.group = 1;
		useNat = ! Network.HavePublicAddress();
		// PopulateNames must come first: SetPlayerName indexes the name lists, and with empty
		// lists Next(0) returns 0 and the index is out of range.
		PopulateNames();
		SetPlayerName();
		
		// The reply arrives later through OnMasterServerEvent.
		UpdateRoomList();
		
	}
	
	public virtual void OnDestroy () {
		_referenceCount--;
		if (_referenceCount == 0) {
			_instance = null;
		}
	}
	
	public virtual void Update(){
		
		// F1 is checked first, so a frame with both keys toggles debug and does not quit.
		if (Input.GetKeyDown(KeyCode.F1)) {
			debug = ! debug;
			Screen.showCursor = debug;
		}
		 else if (Input.GetKeyDown (KeyCode.Escape)) {
			Application.Quit();	
		}
		
		// With timeUntilMatch at 3.0 and 60 frames a second, about 180 frames pass before it
		// reaches zero; every peer then sets _loadingLevel, which stops the countdown, but only
		// the server sends the load.
		if (readyForMatch && !_loadingLevel){
			timeUntilMatch -= Time.deltaTime;
			if (timeUntilMatch <= 0){
				timeUntilMatch = _originalTimeUntilMatch;
				if (Network.isServer){
					NetworkLoadLevel("Game");
				}
				_loadingLevel = true;
			}
		}
	}
	
	/// <summary>
	/// Resets the same state as OnDisconnectedFromServer, so both routes leave a fresh lobby.
	/// </summary>
	public void BackToLobby(){
		Network.Disconnect();
		_lastLevelPrefix = 0;
		_loadingLevel = false;
		_joinedroom = false;
		_inGame = false;
		_roomId = string.Empty;
		_players = new List<PlayerData>();
		rpcFinished = true;
		Application.LoadLevel("Lobby");	
	}
	
	public void NetworkLoadLevel(string level){
		// AllBuffered means peers that connect later also replay the load, with the prefix fixed
		// at send time.
		networkView.RPC("LoadLevel", RPCMode.AllBuffered, level, _lastLevelPrefix + 1);
	}
	
	/// <summary>
	/// Runs only on the server outside a game. Ready requires slot 0 taken, at least
	/// playersRequiredForMatch slotted players, and every player slotted; the else branch is the
	/// exact negation, so one of the two RPCs is always sent. With 3 players and 2 slotted
	/// including slot 0, taken is 2 but Count is 3, so ready is false.
	/// </summary>
	private void CheckForGameReady(){
		if (Network.isServer && !_inGame){
			int taken = 0;
			foreach (PlayerData player in _players){
				if (player.slot > -1){
					taken ++;
				}
			}
			if (IsSlotTaken(MEDUSA) && (taken >= playersRequiredForMatch) && (taken == _players.Count)  ){
				networkView.RPC("SetReadyForMatch", RPCMode.All, true, timeUntilMatch);
			} else if (! IsSlotTaken(MEDUSA) || (taken < playersRequiredForMatch) || (taken < _players.Count)){
				networkView.RPC("SetReadyForMatch", RPCMode.All, false, timeUntilMatch);
			}
		}
	}
	
	/// <summary>
	/// A saved name is reused; otherwise a coin flip picks the male or female list and a city is
	/// appended, giving for example Zeus of Argos, which is saved for later runs.
	/// </summary>
	private void SetPlayerName(){
		playerName = PlayerPrefs.GetString("playerName", string.Empty);
		if (playerName == string.Empty){
			System.Random ran = new System.Random();
			if (ran.NextDouble() > 0.5){
				playerName = _maleNames[ran.Next(_maleNames.Count)];
			} else {
				playerName = _femaleNames[ran.Next(_femaleNames.Count)];
			}
			playerName = playerName + " of " + _cityNames[ran.Next(_cityNames.Count)];
			PlayerPrefs.SetString("playerName", playerName);
			Debug.Log("Set player name: " + playerName);
		} else {
			Debug.Log("Loaded player name: " + playerName);
		}
	}
	
	/// <summary>
	/// Must run before SetPlayerName and CreateAndJoinRoom, which index these lists.
	/// </summary>
	private void PopulateNames(){
		_femaleNames.Add("Ananke");
		_femaleNames.Add("Chaos");
		_femaleNames.Add("Gaia");
		_femaleNames.Add("Hemera");
		_femaleNames.Add("Nyx");
		_femaleNames.Add("Phanes");
		_femaleNames.Add("Thalassa");
		_femaleNames.Add("Tethys");
		_femaleNames.Add("Theia");
		_femaleNames.Add("Phoebe");
		_femaleNames.Add("Rhea");
		_femaleNames.Add("Mnemosyne");
		_femaleNames.Add("Themis");
		_femaleNames.Add("Oceanids");
		_femaleNames.Add("Calypso");
		_femaleNames.Add("Selene");
		_femaleNames.Add("Eos");
		_femaleNames.Add("Leto");
		_femaleNames.Add("Asteria");
		_femaleNames.Add("Athena");
		_femaleNames.Add("Aphrodite");
		_femaleNames.Add("Hestia");
		_femaleNames.Add("Persephone");
		_femaleNames.Add("Hebe");
		_femaleNames.Add("Hera");
		
		_maleNames.Add("Aether");
		_maleNames.Add("Chronos");
		_maleNames.Add("Erebus");
		_maleNames.Add("Eros");
		_maleNames.Add("Phanes");
		_maleNames.Add("Pontus");
		_maleNames.Add("Tartarus");
		_maleNames.Add("Uranus");
		_maleNames.Add("Oceanus");
		_maleNames.Add("Hyperion");
		_maleNames.Add("Coeus");
		_maleNames.Add("Cronus");
		_maleNames.Add("Crius");
		_maleNames.Add("Iapetus");
		_maleNames.Add("Potamoi");
		_maleNames.Add("Helios");
		_maleNames.Add("Atlas");
		_maleNames.Add("Prometheus");
		_maleNames.Add("Epimetheus");
		_maleNames.Add("Menoetius");
		_maleNames.Add("Astraeus");
		_maleNames.Add("Pallas");
		_maleNames.Add("Perses");
		_maleNames.Add("Zeus");
		_maleNames.Add("Poseidon");
		_maleNames.Add("Demeter");
		_maleNames.Add("Dionysus");
		_maleNames.Add("Apollo");
		_maleNames.Add("Artemis");
		_maleNames.Add("Hermes");
		_maleNames.Add("Hephaestus");
		_maleNames.Add("Hades");
		_maleNames.Add("Asclepius");
		_maleNames.Add("Eros");
		_maleNames.Add("Heracles");
		_maleNames.Add("Pan");
		_maleNames.Add("Ares");
		
		_cityNames.Add("Abdera");
		_cityNames.Add("Abydos");
		_cityNames.Add("Aenus");
		_cityNames.Add("Agathe");
		_cityNames.Add("Akragas");
		_cityNames.Add("Ambracia");
		_cityNames.Add("Amnisos");
		_cityNames.Add("Amyclae");
		_cityNames.Add("Apollonia");
		_cityNames.Add("Areopolis");
		_cityNames.Add("Arginusae");
		_cityNames.Add("Argos");
		_cityNames.Add("Bassae");
		_cityNames.Add("Byzantium");
		_cityNames.Add("Calithea");
		_cityNames.Add("Callatis");
		_cityNames.Add("Carphi");
		_cityNames.Add("Cavousi");
		_cityNames.Add("Chalcedon");
		_cityNames.Add("Chania");
		_cityNames.Add("Chios");
		_cityNames.Add("Cnidos");
		_cityNames.Add("Croton");
		_cityNames.Add("Cynosema");
		_cityNames.Add("Cyrene");
		_cityNames.Add("Cyzicus");
		_cityNames.Add("Dascylon");
		_cityNames.Add("Deceleia");
		_cityNames.Add("Delion");
		_cityNames.Add("Dodona");
		_cityNames.Add("Doriscos");
		_cityNames.Add("Elis");
		_cityNames.Add("Emporiae");
		_cityNames.Add("Ephesos");
		_cityNames.Add("Epidamnus");
		_cityNames.Add("Gytheion");
		_cityNames.Add("Halieis");
		_cityNames.Add("Himera");
		_cityNames.Add("Iasos");
		_cityNames.Add("Istrus");
		_cityNames.Add("Kardamyle");
		_cityNames.Add("Karyae");
		_cityNames.Add("Khrisafa");
		_cityNames.Add("Kinyps");
		_cityNames.Add("Kosmas");
		_cityNames.Add("Lampsacus");
		_cityNames.Add("Laos");
		_cityNames.Add("Lasos");
		_cityNames.Add("Lefcandi");
		_cityNames.Add("Longa");
		_cityNames.Add("Lucentum");
		_cityNames.Add("Lykosoura");
		_cityNames.Add("Mainake");
		_cityNames.Add("Malaca");
		_cityNames.Add("Malia");
		_cityNames.Add("Malthi");
		_cityNames.Add("Mantinea");
		_cityNames.Add("Massilia");
		_cityNames.Add("Megara");
		_cityNames.Add("Menelaion");
		_cityNames.Add("Mesembria");
		_cityNames.Add("Methone");
		_cityNames.Add("Miletus");
		_cityNames.Add("Mytilene");
		_cityNames.Add("Nacaea");
		_cityNames.Add("Nagidos");
		_cityNames.Add("Naupactos");
		_cityNames.Add("Naxos");
		_cityNames.Add("Neapolis");
		_cityNames.Add("Nichoria");
		_cityNames.Add("Nisara");
		_cityNames.Add("Notion");
		_cityNames.Add("Odessus");
		_cityNames.Add("Olympia");
		_cityNames.Add("Pagasae");
		_cityNames.Add("Patrai");
		_cityNames.Add("Pharsalos");
		_cityNames.Add("Phaselis");
		_cityNames.Add("Piraeus");
		_cityNames.Add("Posidonia");
		_cityNames.Add("Pylos");
		_cityNames.Add("Rhegium");
		_cityNames.Add("Scione");
		_cityNames.Add("Selymbria");
		_cityNames.Add("Spacteria");
		_cityNames.Add("Spartalos");
		_cityNames.Add("Stagira");
		_cityNames.Add("Sybaris");
		_cityNames.Add("Taras");
		_cityNames.Add("Tegea");
		_cityNames.Add("Teos");
		_cityNames.Add("Thenopolis");
		_cityNames.Add("Tiryns");
		_cityNames.Add("Tomi");
		_cityNames.Add("Tragana");
		_cityNames.Add("Trapezus");
		_cityNames.Add("Troizen");
		_cityNames.Add("Tyra");
		_cityNames.Add("Vrocastro");

	}
	
	public void UpdateRoomList(){
		// Nulling first lets callers treat a null roomList as a request still pending until
		// OnMasterServerEvent fills it.
		_roomList = null;
		MasterServer.RequestHostList(_uniqueGameName);
	}
	
	public void CreateAndJoinRoom(){
		// Opens the server on port 25000 for maxPlayers connections, with NAT chosen in Awake.
		Network.InitializeServer(maxPlayers, 25000, useNat);
		System.Random ran = new System.Random();
		// The room id, for example Argos_4321, is registered as the host's game name, which is
		// what ConnectToRoom later reads back as the room id.
		_roomId = _cityNames[ran.Next(_cityNames.Count)] + "_" + ran.Next(1000,9999);
		Debug.Log("Creating room: " + roomId);
		MasterServer.RegisterHost(_uniqueGameName, _roomId);
	}
	
	public void ConnectToRoom(HostData roomData){
		_roomId = roomData.gameName;
		Network.Connect(roomData);
	}
	
	/// <summary>
	/// The host loads Room for everyone and adds itself; all calls are buffered, so later joiners
	/// replay them and rebuild the same roster.
	/// </summary>
	void OnServerInitialized(){
		NetworkLoadLevel("Room");
		networkView.RPC("SetInGame", RPCMode.AllBuffered, false);
		networkView.RPC("AddPlayerToList", RPCMode.AllBuffered, Network.player);
		networkView.RPC("UpdatePlayerName", RPCMode.AllBuffered, Network.player, playerName);
	}
	
	/// <summary>
	/// A joining client announces itself with buffered RPCs so peers connecting after it also learn
	/// its entry and name.
	/// </summary>
	void OnConnectedToServer(){
		networkView.RPC("AddPlayerToList", RPCMode.AllBuffered, Network.player);
		networkView.RPC("UpdatePlayerName", RPCMode.AllBuffered, Network.player, playerName);
	}
	
	void OnLevelWasLoaded(){
		// Returning to Room clears every player's slot, death, model and load flags so a new match
		// starts clean.
		if (Application.loadedLevelName == "Room"){
			Debug.Log("Joined room");
			
			_joinedroom = true;
			_inGame = false;
			rpcFinished = true;
			foreach(PlayerData pdata in _players){
				pdata.slot = -1;
				pdata.isDead = false;
				pdata.model = null;
				pdata.gameLoaded = false;
			}
			if (Network.isServer){
				networkView.RPC("SetInGame", RPCMode.AllBuffered, false);
			}
		} else if (Application.loadedLevelName == "Game"){
			Debug.Log("Joined game");
			if (Network.isServer){
				networkView.RPC("SetInGame", RPCMode.AllBuffered, true);
			}
			_loadingLevel = false;
			_inGame = true;
		}
	}
	
	/// <summary>
	/// Resets the roster and level prefix before loading Lobby, so a reconnect starts from prefix 0
	/// with an empty roster.
	/// </summary>
	void OnDisconnectedFromServer () {
		_lastLevelPrefix = 0;
		_loadingLevel = false;
		_joinedroom = false;
		_inGame = false;
		_roomId = string.Empty;
		_players = new List<PlayerData>();
		rpcFinished = true;
		Application.LoadLevel("Lobby");
		Hud.currentMessage = "Disconnected from room";
	}
	
	void OnFailedToConnect(){
		Hud.currentMessage = "Could not connet to room";
	}
	
	void OnPlayerConnected(NetworkPlayer player){
	}
	
	/// <summary>
	/// Runs on the server. RemovePlayerFromList is not buffered, and the player's buffered RPCs are
	/// removed so later joiners don't replay them.
	/// </summary>
	void OnPlayerDisconnected(NetworkPlayer player){
		Debug.Log("Player " + player + " disconnected");
		networkView.RPC("RemovePlayerFromList", RPCMode.All, player);
		Debug.Log("Cleaning up after player...");
		Network.RemoveRPCs(player);
		Network.DestroyPlayerObjects(player);
	}
	
	void OnMasterServerEvent(MasterServerEvent e){
		if (e == MasterServerEvent.HostListReceived){
			Debug.Log("Got room list");
			// Only the HostListReceived event is handled; any other master server event is
			// ignored.
			_roomList = MasterServer.PollHostList();
		}		
	}
	
	public bool IsSlotTaken(int slot){
		foreach (PlayerData player in _players){
			if (player.slot == slot){
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Returns the first player in the slot, or null when it is free.
	/// </summary>
	public PlayerData GetPlayerInSlot(int slot){
		foreach (PlayerData player in _players){
			if (player.slot == slot){
				return player;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Callers dereference the result directly, so that player's AddPlayerToList must have arrived
	/// first; the buffered send order in OnServerInitialized and OnConnectedToServer puts it before
	/// the name RPC.
	/// </summary>
	public PlayerData GetPlayerDataByNetworkPlayer(NetworkPlayer player){
		foreach (PlayerData pdata in _players){
			if (pdata.networkPlayer == int.Parse(player.ToString()) ){
				return pdata;
			}
		}
		return null;
	}
	
	[RPC]
	public void TakeSlot(int slot, NetworkPlayer player){
		Debug.Log("TakeSlot: " + slot + ", player: " + int.Parse(player.ToString()));
		
		// Every peer applies the claim; the readiness check only acts on the server.
		GetPlayerDataByNetworkPlayer(player).slot = slot;
		
		if (!_loadingLevel && !_inGame){
			CheckForGameReady();
		}
		
		// Matches only on the peer that owns the slot, which records mySlot and marks its request
		// finished.
		if (int.Parse(Network.player.ToString()) == int.Parse(player.ToString())) {
			mySlot = slot;
			rpcFinished = true;
		}
	}

	[RPC]
	public void LeaveSlot(NetworkPlayer player){
		Debug.Log("LeaveSlot: player: " + int.Parse(player.ToString()));
		
		// Same flow as TakeSlot with -1 meaning no slot.
		GetPlayerDataByNetworkPlayer(player).slot = -1;
		
		if (!_loadingLevel && !_inGame){
			CheckForGameReady();
		}
		
		if (int.Parse(Network.player.ToString()) == int.Parse(player.ToString())) {
			mySlot = -1;
			rpcFinished = true;
		}
	}
	
	[RPC]
	private void AddPlayerToList(NetworkPlayer player){
		// Skips players already listed, so replayed buffered RPCs never create duplicate entries.
		foreach (PlayerData pdata in _players){
			if (pdata.networkPlayer == int.Parse(player.ToString()) ){
				return;
			}
		}
		
		Debug.Log("AddPlayerToList: " + player.ToString() );
		PlayerData pdata2 = new PlayerData();
		pdata2.networkPlayer = int.Parse(player.ToString());
		_players.Add(pdata2);
		CheckForGameReady();
	}
	
	[RPC]
	private void RemovePlayerFromList(NetworkPlayer player){
		Debug.Log("RemovePlayerFromList: " + player.ToString() );
		
		// The name is read before removal, and only the first matching entry is removed.
		Hud.currentMessage = GetPlayerDataByNetworkPlayer(player).name + " left the game";
		
		for (int i = 0; i < _players.Count; i++){
			if (_players[i].networkPlayer == int.Parse(player.ToString()) ){
				_players.RemoveAt(i);
				break;
			}
		}
		
		CheckForGameReady();
	}
	
	[RPC]
	private void UpdatePlayerName(NetworkPlayer player, string name){
		Debug.Log("Setting name for player: " + int.Parse(player.ToString()) + " to: " + name);
		GetPlayerDataByNetworkPlayer(player).name = name;
		
		Hud.currentMessage = name + " joined the game";
	}
	
	[RPC]
	private void SetReadyForMatch(bool ready, float time){
		readyForMatch = ready;
		// Copying the server's timer keeps each peer's countdown aligned with the server's.
		timeUntilMatch = time;
	}
	
	[RPC]
	private void LoadLevel(string levelId, int levelPrefix){
		// Runs as a coroutine because the load has to wait for frames before networking resumes.
		StartCoroutine(loadLevel(levelId, levelPrefix));
	}
	
	private IEnumerator loadLevel(string levelId, int levelPrefix){
		
		if (levelId == "Game"){
			// A player without a slot claims the lowest free slot in 0 to 4 according to its own
			// roster; with all five taken it stays unslotted.
			if (GetPlayerDataByNetworkPlayer(Network.player).slot == -1){
				for (int i = 0; i < 5; i++){
					if (GetPlayerInSlot(i) == null){
						networkView.RPC("TakeSlot", RPCMode.AllBuffered, i, Network.player);
						break;
					}
				}
			}
		}
		
        // Stops the countdown, then halts incoming messages and group 0 sending while the new
        // prefix is set and the scene loads.
        readyForMatch = false;
        _lastLevelPrefix = levelPrefix;
        Network.SetSendingEnabled(0, false);
        Network.isMessageQueueRunning = false;
        Network.SetLevelPrefix(levelPrefix);
        Application.LoadLevel(levelId);
        // Two end-of-frame waits let the new scene's objects exist before queued messages are
        // processed again.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        Network.isMessageQueueRunning = true;
        Network.SetSendingEnabled(0, true);
	}
	
	[RPC]
	private void SetInGame(bool val){
		// Sent buffered by the server, so later joiners also receive the latest in-game state.
		Debug.Log("Setting inGame to: " + val.ToString());
		IsInGame = val;
	}
}
