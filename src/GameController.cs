/*
 * Runs one multiplayer match from a single instance reached through Instance. Once every player's
 * GameLoaded call has arrived, each peer spawns its own avatar. Hits go through the Handle* RPCs,
 * which mark the victim dead in UnityMasterServer player data, play its reaction and set the HUD
 * message. On the server, each handler then reruns CheckForGameOver, which broadcasts GameOver.
 * After that, the server counts down, clears buffered RPCs and loads the "Room" level.
 */
using UnityEngine;


public class GameController : MonoBehaviour
{
	public GameObject medusaPrefab;
	public GameObject soldier1Prefab;
	public GameObject soldier2Prefab;
	public GameObject soldier3Prefab;
	public GameObject soldier4Prefab;

	public GameObject medusaControllerPrefab;
	public GameObject soldierControllerPrefab;

	public Material[] mirrorMaterials;

	public GameObject[] soldierSpawnPoints;
	public GameObject medusaSpawnPoint;

	private GameObject _player;
	private GameObject _controller;
	private PlayerController _controlScript;

	private static GameController _instance;
	private bool _isGameOver;
	private bool _isRoomLoading;
	private int _mirrorIndex;

	/// <summary>
	/// Seconds the server waits after GameOver before it loads the room level.
	/// </summary>
	private float _timeUntilRoundOver = 10.0f;
	/// <summary>
	/// Set by Spawn, so GameLoaded spawns the local player at most once.
	/// </summary>
	private bool _spawned;

	public static GameController Instance
	{
		get {
			return _instance;
		}
	}
	
	/// <summary>
	/// Counts live instances. Awake destroys the whole object of any instance after the first, so
	/// Instance stays on the first one. OnDestroy clears Instance only when the count returns to
	/// zero.
	/// </summary>
	private static int _referenceCount = 0;
	public virtual void Awake()
	{ 
		_referenceCount++;
		if (_referenceCount > 1)
		{
			DestroyImmediate(gameObject);
			return;
		}
		_instance = this;
		Hud.isCrossHairOn = false;
		// The opening HUD message depends on whether the local player holds the Medusa slot.
		if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(Network.player).slot == UnityMasterServer.MEDUSA) {
			Hud.currentMessage = "Defend your lair!";
		} else {
			Hud.currentMessage = "Defeat the gorgon!";
		}

	}
	public virtual void OnDestroy()
	{
		_referenceCount--;
		
		if (_referenceCount == 0)
		{
			_instance = null;
		}
	}

	void OnPlayerConnected(NetworkPlayer player)
	{


	}

	void OnPlayerDisconnected(NetworkPlayer player)
	{
		// A leaving player may have been the last living soldier, so the win conditions are
		// checked again.
		CheckForGameOver();
	}

	public virtual void Update(){
		// Only the server counts down and changes level. _isRoomLoading stops the level load from
		// being requested again on later frames.
		if(Network.isServer && _isGameOver && !_isRoomLoading){
			_timeUntilRoundOver -= Time.deltaTime;
			if(_timeUntilRoundOver <= 0.0f){
				_isRoomLoading = true;
				// Clears the buffered RPCs of groups 0 and 1 before the level change.
				Network.RemoveRPCsInGroup(0);
				Network.RemoveRPCsInGroup(1);
				UnityMasterServer.Instance.NetworkLoadLevel("Room");
			}
		}
	}

	void OnLevelWasLoaded(){
		// Resumes message handling and sending on group 0, then tells every peer, buffered, that
		// this player finished loading.
		Network.isMessageQueueRunning = true;
		Network.SetSendingEnabled(0, true);
		networkView.RPC("GameLoaded", RPCMode.AllBuffered, Network.player);

	} 

	[RPC] 
	void GameLoaded(NetworkPlayer player) {
		// Marks the sender as loaded. The spawn waits until every entry in the player list is
		// marked, so on each peer the last GameLoaded call to arrive triggers it.
		UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(player).gameLoaded = true;
		if(!_spawned) {
			foreach (PlayerData p in UnityMasterServer.Instance.players) {
				if(p.gameLoaded == false) {
					return;
				}
			}
			Spawn ();
		}
	}



	/// <summary>
	/// Each peer spawns only its own slot. The avatar is created with Network.Instantiate in group
	/// 0, and the controller object with a plain Instantiate. The avatar's control script is then
	/// bound to that controller, using the spawn point's yaw. Soldier slots 1 to 4 use spawn points
	/// 0 to 3. A slot that matches no case spawns nothing but still sets _spawned.
	/// </summary>
	private void Spawn(){
		switch(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(Network.player).slot){
		case UnityMasterServer.MEDUSA:
			_player = (GameObject)Network.Instantiate(medusaPrefab, medusaSpawnPoint.transform.position, medusaSpawnPoint.transform.rotation, 0);
			_controller = (GameObject)Instantiate (medusaControllerPrefab, medusaSpawnPoint.transform.position, medusaSpawnPoint.transform.rotation);
			_controlScript = (PlayerController) _player.GetComponent("MedusaController");
			_controlScript.Init(_controller, medusaSpawnPoint.transform.rotation.eulerAngles.y);
			
			break;
		case UnityMasterServer.SOLDIER1:
			_player = (GameObject)Network.Instantiate(soldier1Prefab, soldierSpawnPoints[0].transform.position, soldierSpawnPoints[0].transform.rotation, 0);
			_controller = (GameObject)Instantiate (soldierControllerPrefab, soldierSpawnPoints[0].transform.position, soldierSpawnPoints[0].transform.rotation);
			_controlScript = (PlayerController) _player.GetComponent("SoldierController");
			_controlScript.Init(_controller, soldierSpawnPoints[0].transform.rotation.eulerAngles.y);
			break;
		case UnityMasterServer.SOLDIER2:
			_player = (GameObject)Network.Instantiate(soldier2Prefab, soldierSpawnPoints[1].transform.position, soldierSpawnPoints[1].transform.rotation, 0);
			_controller = (GameObject)Instantiate (soldierControllerPrefab, soldierSpawnPoints[1].transform.position, soldierSpawnPoints[1].transform.rotation);
			_controlScript = (PlayerController) _player.GetComponent("SoldierController");
			_controlScript.Init(_controller, soldierSpawnPoints[1].transform.rotation.eulerAngles.y);
			break;
		case UnityMasterServer.SOLDIER3:
			_player = (GameObject)Network.Instantiate(soldier3Prefab, soldierSpawnPoints[2].transform.position, soldierSpawnPoints[2].transform.rotation, 0);
			_controller = (GameObject)Instantiate (soldierControllerPrefab, soldierSpawnPoints[2].transform.position, soldierSpawnPoints[2].transform.rotation);
			_controlScript = (PlayerController) _player.GetComponent("SoldierController");
			_controlScript.Init(_controller, soldierSpawnPoints[2].transform.rotation.eulerAngles.y);
			break;
		case UnityMasterServer.SOLDIER4:
			_player = (GameObject)Network.Instantiate(soldier4Prefab, soldierSpawnPoints[3].transform.position, soldierSpawnPoints[3].transform.rotation, 0);
			_controller = (GameObject)Instantiate (soldierControllerPrefab, soldierSpawnPoints[3].transform.position, soldierSpawnPoints[3].transform.rotation);
			_controlScript = (PlayerController) _player.GetComponent("SoldierController");
			_controlScript.Init(_controller, soldierSpawnPoints[3].transform.rotation.eulerAngles.y);
			break;
		}

		_spawned = true;
	}
	
	public void AddPlayerReference(GameObject playerModel, int slot)
	{
		// Stores the model in the slot's player data. CheckForGameOver treats a slot with no model
		// as not in play, and the hit handlers fetch their models here.
		Debug.Log("Adding model: " + playerModel.ToString() + " for player: " + UnityMasterServer.Instance.GetPlayerInSlot(slot).networkPlayer);
		UnityMasterServer.Instance.GetPlayerInSlot(slot).model = playerModel;
	}

	/// <summary>
	/// Hands out mirror materials in array order, one per call. The index is never reset within
	/// this instance.
	/// </summary>
	public Material GetShieldMirrorMaterial(){
		Material mirror = mirrorMaterials[_mirrorIndex];
		_mirrorIndex++;
		return mirror;
	}

	/// <summary>
	/// A dead Medusa with a model means the soldiers win. Otherwise the match goes on while any
	/// soldier slot has data, a model and a living player, and Medusa wins when none does. Example:
	/// Medusa alive, soldier 1 dead and slots 2 to 4 empty leads to "medusa".
	/// </summary>
	private void CheckForGameOver(){
		PlayerData player = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.MEDUSA);
		if(player != null && player.model != null && player.isDead == true){
			// RPCMode.All also runs GameOver on this peer, which sets _isGameOver and starts the
			// server's countdown.
			networkView.RPC("GameOver", RPCMode.All, "soldiers");
		} else {
			player = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.SOLDIER1);
			if(player != null && player.model != null && player.isDead == false){
				return;
			} else {
				player = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.SOLDIER2);
				if(player != null && player.model != null && player.isDead == false){
					return;
				} else {
					player = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.SOLDIER3);
					if(player != null && player.model != null && player.isDead == false){
						return;
					} else {
						player = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.SOLDIER4);
						if(player != null && player.model != null && player.isDead == false){
							return;
						} else {
							networkView.RPC("GameOver", RPCMode.All, "medusa");
						}
					}
				}
			}
		}
	}

	[RPC]
	void HandleAnimation (int slot, string animation) {
			// Applies an animation name sent by another peer. The Medusa slot goes to
			// MedusaController, and every other slot goes to SoldierController.
			GameObject model = UnityMasterServer.Instance.GetPlayerInSlot(slot).model;
		if(model != null) {
			if(slot == UnityMasterServer.MEDUSA) {
				MedusaController c = (MedusaController)model.GetComponent("MedusaController");
				c.SetAnimation(animation);
			} else {
				SoldierController c = (SoldierController)model.GetComponent("SoldierController");
				c.SetAnimation(animation);
			}
		}
	}

	[RPC]
	public void SwordHit(int soldierSlot){
		// Sends HandleSwordHit to each connection whose player has a model, one RPC per
		// connection.
		foreach(NetworkPlayer p in Network.connections){
			if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(p).model != null){
				networkView.RPC("HandleSwordHit", p, soldierSlot);
			}
		}
	}

	[RPC]
	public void HandleSwordHit(int soldierSlot){
		GameObject medusa = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.MEDUSA).model;
		// Medusa is marked dead before CheckForGameOver runs below, so the server finds the
		// soldiers' win.
		UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.MEDUSA).isDead = true;
		MedusaController medusaController = (MedusaController)medusa.GetComponent("MedusaController");
		medusaController.OnStruckByWeapon();

		GameObject soldier = UnityMasterServer.Instance.GetPlayerInSlot(soldierSlot).model;
		SoldierController soldierController = (SoldierController)soldier.GetComponent("SoldierController");
		soldierController.OnKilledMedusa();

		// Builds the kill message from the two players' names in their slot data.
		Hud.currentMessage = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.MEDUSA).name + " was killed by " + UnityMasterServer.Instance.GetPlayerInSlot(soldierSlot).name;
		if(Network.isServer){
			CheckForGameOver();
		}
	}

	[RPC]
	public void BowHit(NetworkPlayer soldier){
		foreach(NetworkPlayer p in Network.connections){
			if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(p).model != null){
				networkView.RPC("HandleBowHit", p, soldier);
			}
		}
	}

	[RPC]
	public void HandleBowHit(NetworkPlayer soldier){
		Debug.Log("Bow hit player: " + soldier);
		GameObject model = UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(soldier).model;
		UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(soldier).isDead = true;
		SoldierController soldierController = (SoldierController)model.GetComponent("SoldierController");
		soldierController.OnStruckByWeapon();

		Hud.currentMessage = UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(soldier).name + " took an arrow to the knee"; ;
		if(Network.isServer){
			CheckForGameOver();
		}

	}

	[RPC]
	public void GazeHit(NetworkPlayer soldier){
		foreach(NetworkPlayer p in Network.connections){
			if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(p).model != null){
				networkView.RPC("HandleGazeHit", p, soldier);
			}
		}
	}

	[RPC]
	public void HandleGazeHit(NetworkPlayer soldier){
		Debug.Log("Gaze hit player: " + soldier);
		GameObject model = UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(soldier).model;
		UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(soldier).isDead = true;
		SoldierController soldierController = (SoldierController)model.GetComponent("SoldierController");
		soldierController.OnGazeHit();

		Hud.currentMessage = UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(soldier).name + " got turned to stone";
		if(Network.isServer){
			CheckForGameOver();
		}
	}

	[RPC]
	public void GameOver(string winner){
		Debug.Log("Game over. " + winner + " win");
		// Any winner string other than "soldiers" shows Medusa's message.
		if(winner == "soldiers") {
			Hud.currentMessage = "The soldiers have won!";
		} else {
			Hud.currentMessage = "Medusa has defended her lair!";
		}
		_isGameOver = true;
	}
	
}
