/*
 * Runs the room screen, where players pick the Medusa slot or one of four soldier slots before a
 * match. Update shows the slots only while no game is running, tracks gaze with a 10-unit camera
 * linecast to highlight Button components, and on ConfirmSelection release calls OnSlotClicked or
 * returns to the lobby. Update also refreshes the slot labels and the round-status text every
 * frame. OnSlotClicked sends buffered TakeSlot or LeaveSlot RPCs and locks input until
 * UnityMasterServer.Instance.rpcFinished turns true, which Update checks at its end. OnGUI offers
 * the same actions as immediate-mode controls in debug mode.
 */
using UnityEngine;

public class RoomGUI : MonoBehaviour {
	
	public GameObject medusaSlot;
	public GameObject soldier1Slot;
	public GameObject soldier2Slot;
	public GameObject soldier3Slot;
	public GameObject soldier4Slot;
	
	public GameObject lobbyButton;
	public GameObject waitingForGame;
	
	public TextMesh nextRoundText;
	public TextMesh roomNameText;
	
	private Button _currentButtonScript;
	
	/// <summary>
	/// False while a slot RPC or a return to the lobby is pending; it blocks new highlights and
	/// confirmations so only one request runs at a time.
	/// </summary>
	private bool _interactionEnabled = true;
	
	void Start()
	{
		roomNameText.text = "Room: " + UnityMasterServer.Instance.roomId;
		Hud.isCrossHairOn = true;
	}
	
	void OnDestroy()
	{
	
	}
	
	void OnGUI () {
		
		if(UnityMasterServer.Instance.debug) {
		
			GUI.Label(new Rect(10,10,300,30), "In room: " + UnityMasterServer.Instance.roomId);
			
			// GUI.Button is evaluated before the flag, so the button is still drawn while input is
			// locked; only its action is skipped.
			if(GUI.Button(new Rect(220,40,160,30), "Back to Lobby") && _interactionEnabled) {
				_interactionEnabled = false;
				UnityMasterServer.Instance.BackToLobby();
			}
			
			if(!UnityMasterServer.Instance.IsInGame) {
				string medusaText = GetSlotPlayerText(UnityMasterServer.MEDUSA);
				GUI.Label(new Rect(10,40,90,30), "Medusa:");
				if(GUI.Button(new Rect(100,40,100,30), medusaText) && _interactionEnabled) {
					OnSlotClicked(UnityMasterServer.MEDUSA);
				}
				
				string soldier1Text = GetSlotPlayerText(UnityMasterServer.SOLDIER1);
				GUI.Label(new Rect(10,80,90,30), "Soldier 1:");
				if(GUI.Button(new Rect(100,80,100,30), soldier1Text) && _interactionEnabled) {
					OnSlotClicked(UnityMasterServer.SOLDIER1);
				}
				
				string soldier2Text = GetSlotPlayerText(UnityMasterServer.SOLDIER2);
				GUI.Label(new Rect(10,120,90,30), "Soldier 2:");
				if(GUI.Button(new Rect(100,120,100,30), soldier2Text) && _interactionEnabled) {
					OnSlotClicked(UnityMasterServer.SOLDIER2);
				}
				
				string soldier3Text = GetSlotPlayerText(UnityMasterServer.SOLDIER3);
				GUI.Label(new Rect(10,160,90,30), "Soldier 3:");
				if(GUI.Button(new Rect(100,160,100,30), soldier3Text) && _interactionEnabled) {
					OnSlotClicked(UnityMasterServer.SOLDIER3);
				}
				
				string soldier4Text = GetSlotPlayerText(UnityMasterServer.SOLDIER4);
				GUI.Label(new Rect(10,200,90,30), "Soldier 4:");
				if(GUI.Button(new Rect(100,200,100,30), soldier4Text) && _interactionEnabled) {
					OnSlotClicked(UnityMasterServer.SOLDIER4);
				}
				
				// The countdown shows raw seconds here, unlike the floored value shown in Update.
				if(UnityMasterServer.Instance.readyForMatch) {
					GUI.Label(new Rect(10,240,200,30), "Time to match: " + UnityMasterServer.Instance.timeUntilMatch);
				}
			} else {
				GUI.Label(new Rect(10,240,200,30), "Waiting for next round...");
			}
		}
	}
	
	void Update()
	{
		// The slots and the waiting sign swap visibility whenever the server's in-game state
		// changes.
		medusaSlot.SetActive(!UnityMasterServer.Instance.IsInGame);
		soldier1Slot.SetActive(!UnityMasterServer.Instance.IsInGame);
		soldier2Slot.SetActive(!UnityMasterServer.Instance.IsInGame);
		soldier3Slot.SetActive(!UnityMasterServer.Instance.IsInGame);
		soldier4Slot.SetActive(!UnityMasterServer.Instance.IsInGame);
		waitingForGame.SetActive(UnityMasterServer.Instance.IsInGame);
		
		Vector3 lineCastStart = Camera.main.transform.position;
		Vector3 positionToLook = Vector3.forward;
        positionToLook = Camera.main.transform.rotation * positionToLook;
        positionToLook *= 10;
        Vector3 lineCastEnd = lineCastStart + positionToLook;
        RaycastHit hit;
		// Same gaze linecast as in the lobby: triggers are ignored, the old highlight is dropped
		// when another object is hit, and it is cleared when nothing is hit.
		if(Physics.Linecast(lineCastStart, lineCastEnd, out hit)) {
			if(!hit.collider.isTrigger) {
				if(_currentButtonScript != null && _currentButtonScript.gameObject != hit.collider.gameObject) {
					_currentButtonScript.UnHighlight();
					_currentButtonScript = null;
				}
            	switch(hit.collider.gameObject.name) {
				case "MedusaSlot":
					// While input is locked nothing new is highlighted, but an existing highlight
					// stays until gaze leaves it.
					if(_currentButtonScript == null && _interactionEnabled) {
						_currentButtonScript = (Button) medusaSlot.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(_interactionEnabled && !UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						OnSlotClicked(UnityMasterServer.MEDUSA);
					}
					break;
				case "Soldier1Slot":
					if(_currentButtonScript == null && _interactionEnabled) {
						_currentButtonScript = (Button) soldier1Slot.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(_interactionEnabled && !UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						OnSlotClicked(UnityMasterServer.SOLDIER1);
					}
					break;
				case "Soldier2Slot":
					if(_currentButtonScript == null && _interactionEnabled) {
						_currentButtonScript = (Button) soldier2Slot.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(_interactionEnabled && !UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						OnSlotClicked(UnityMasterServer.SOLDIER2);
					}
					break;
				case "Soldier3Slot":
					if(_currentButtonScript == null && _interactionEnabled) {
						_currentButtonScript = (Button) soldier3Slot.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(_interactionEnabled && !UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						OnSlotClicked(UnityMasterServer.SOLDIER3);
					}
					break;
				case "Soldier4Slot":
					if(_currentButtonScript == null && _interactionEnabled) {
						_currentButtonScript = (Button) soldier4Slot.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(_interactionEnabled && !UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						OnSlotClicked(UnityMasterServer.SOLDIER4);
					}
					break;
				case "LobbyButton":
					if(_currentButtonScript == null && _interactionEnabled) {
						_currentButtonScript = (Button) lobbyButton.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(_interactionEnabled && !UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						_interactionEnabled = false;
						UnityMasterServer.Instance.BackToLobby();
					}
				break;
				}
			}
		} else if(_currentButtonScript != null) {
			_currentButtonScript.UnHighlight();
			_currentButtonScript = null;
		}

		// Labels are rewritten every frame, so any change in slot ownership shows up on the next
		// frame.
		TextButton button = (TextButton) medusaSlot.GetComponent(typeof(TextButton));
		button.SetText(GetSlotPlayerText(UnityMasterServer.MEDUSA));
			
		button = (TextButton) soldier1Slot.GetComponent(typeof(TextButton));
		button.SetText(GetSlotPlayerText(UnityMasterServer.SOLDIER1));
			
		button = (TextButton) soldier2Slot.GetComponent(typeof(TextButton));
		button.SetText(GetSlotPlayerText(UnityMasterServer.SOLDIER2));
			
		button = (TextButton) soldier3Slot.GetComponent(typeof(TextButton));
		button.SetText(GetSlotPlayerText(UnityMasterServer.SOLDIER3));
			
		button = (TextButton) soldier4Slot.GetComponent(typeof(TextButton));
		button.SetText(GetSlotPlayerText(UnityMasterServer.SOLDIER4));
		
		// Counts players holding a slot; a PlayerData.slot of -1 means no slot.
		int roomPlayerCount = 0;
		foreach(PlayerData data in UnityMasterServer.Instance.players) {
			if(data.slot > -1) {
				roomPlayerCount++;
			}
		}
		// Status priority: the countdown comes first. Next, if Medusa is free and every player
		// already holds a slot, the text calls for Medusa; otherwise it shows a general wait.
		// FloorToInt turns 4.7 seconds into "Starts in: 4 seconds...".
		if(UnityMasterServer.Instance.readyForMatch) {
			nextRoundText.text = "Starts in: " + (Mathf.FloorToInt(UnityMasterServer.Instance.timeUntilMatch)).ToString() + " seconds...";
		} else if(!UnityMasterServer.Instance.IsSlotTaken(UnityMasterServer.MEDUSA) && roomPlayerCount == UnityMasterServer.Instance.players.Count) {
			nextRoundText.text = "Waiting for Medusa...";
		} else {
			nextRoundText.text = "Waiting for players...";
		}
		
		// Unlocks input once the server object reports that the pending RPC has finished;
		// OnSlotClicked clears that flag before sending.
		if(!_interactionEnabled && UnityMasterServer.Instance.rpcFinished) {
			_interactionEnabled = true;
		}
	}
	
	/// <summary>
	/// Returns the occupant's name for a taken slot; otherwise returns "Medusa" for the Medusa slot
	/// and "Soldier" for the others.
	/// </summary>
	private string GetSlotPlayerText(int slot) 
	{
		if(UnityMasterServer.Instance.IsSlotTaken(slot)) {
			return UnityMasterServer.Instance.GetPlayerInSlot(slot).name;
		} else {
			if(slot == UnityMasterServer.MEDUSA) {
				return "Medusa";
			} else {
				return "Soldier";
			}
		}
	}
	
	/// <summary>
	/// Clicking a free slot takes it. Clicking a taken slot, whoever holds it, releases the local
	/// player's own slot if they hold one. If the slot is taken and the local player holds no slot,
	/// nothing is sent and input stays unlocked.
	/// </summary>
	private void OnSlotClicked(int slot)
	{
		if(!UnityMasterServer.Instance.IsSlotTaken(slot)) {
			_interactionEnabled = false;
			UnityMasterServer.Instance.rpcFinished = false;
			// AllBuffered sends the call to every connection and keeps it for players who connect
			// later, so late joiners see the same slot assignments.
			UnityMasterServer.Instance.networkView.RPC("TakeSlot", RPCMode.AllBuffered, slot, Network.player);
		} else if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(Network.player).slot > -1) {
			_interactionEnabled = false;
			UnityMasterServer.Instance.rpcFinished = false;
			UnityMasterServer.Instance.networkView.RPC("LeaveSlot", RPCMode.AllBuffered, Network.player);
		}
	}
}
