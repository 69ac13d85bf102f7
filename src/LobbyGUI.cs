using System.Collections.Generic;
using UnityEngine;

public class LobbyGUI : MonoBehaviour 
{	
	/// <summary>
	/// False while a refreshed list is awaited; Update handles a newly arrived list once, then sets
	/// this to true.
	/// </summary>
	private bool _roomListUpdated = false;
	/// <summary>
	/// Index in the room list of the room shown on the first of the four buttons; the buttons show
	/// rooms offset to offset+3.
	/// </summary>
	private int _roomListOffset = 0;
	
	public GameObject createRoomButton;
	public GameObject refreshRoomsButton;
	public GameObject upArrowButton;
	public GameObject downArrowButton;
	public GameObject helpButton;
	public GameObject roomButton1;
	public GameObject roomButton2;
	public GameObject roomButton3;
	public GameObject roomButton4;
	public GameObject noRoomsText;
	
	/// <summary>
	/// The Button currently highlighted by gaze, or null; it is kept so the highlight can be
	/// removed when gaze moves off.
	/// </summary>
	private Button _currentButtonScript;
	
	void Start()
	{
		// Room buttons stay hidden until a room list arrives and ShowRooms reveals one for each
		// room.
		roomButton1.SetActive(false);
		roomButton2.SetActive(false);
		roomButton3.SetActive(false);
		roomButton4.SetActive(false);
		Hud.isCrossHairOn = true;
	}
	
	void OnDestroy()
	{
	
	}
	
	void OnGUI(){
		// Immediate-mode fallback shown only in debug mode, listing every room at 40-pixel spacing
		// instead of using the four-button window.
		if(UnityMasterServer.Instance.debug) {
			if(GUI.Button(new Rect(10,10,100,30), "Create Room")) {
				UnityMasterServer.Instance.CreateAndJoinRoom();
			}
		
			if(GUI.Button(new Rect(120,10,160,30), "Refresh Room List")) {
				// Clearing the flag lets Update process the list that UpdateRoomList produces.
				_roomListUpdated = false;
				UnityMasterServer.Instance.UpdateRoomList();
				TextButton button = (TextButton) refreshRoomsButton.GetComponent(typeof(TextButton));
				button.SetText("Searching...");
			}
			
			if(UnityMasterServer.Instance.roomList != null) {
				float labelY = 50;
				foreach(HostData d in UnityMasterServer.Instance.roomList) {
					if(GUI.Button(new Rect(10,labelY,200,30), d.gameName + " (" + d.connectedPlayers + "/" + UnityMasterServer.Instance.maxPlayers + ")")) {
						// Full rooms still draw a button, but clicking it does nothing.
						if(d.connectedPlayers < UnityMasterServer.Instance.maxPlayers) {
							UnityMasterServer.Instance.ConnectToRoom(d);
						}
					}
					labelY += 40;
				}
			}
		}
	}
	
	void Update()
	{
		// Runs once per arrived list: it needs the server object, no room joined yet, a non-null
		// list and the flag still false.
		if(UnityMasterServer.Instance != null && !UnityMasterServer.Instance.joinedroom && !_roomListUpdated && UnityMasterServer.Instance.roomList != null) {
			_roomListUpdated = true;
			TextButton button = (TextButton) refreshRoomsButton.GetComponent(typeof(TextButton));
			button.SetText("Refresh");
			
			if(UnityMasterServer.Instance.roomList.Length > 0) {
				noRoomsText.SetActive(false);
			} else {
				noRoomsText.SetActive(true);
			}
			// A new list always restarts scrolling at the top.
			_roomListOffset = 0;
			ShowRooms();
		}
		
		// Gaze ray from the camera position to 10 units along its forward direction; the first
		// collider hit is the looked-at object.
		Vector3 lineCastStart = Camera.main.transform.position;
		Vector3 positionToLook = Vector3.forward;
        positionToLook = Camera.main.transform.rotation * positionToLook;
        positionToLook *= 10;
        Vector3 lineCastEnd = lineCastStart + positionToLook;
        RaycastHit hit;
        if(Physics.Linecast(lineCastStart, lineCastEnd, out hit)) {
			// Trigger colliders are ignored entirely, so looking at one leaves the current
			// highlight as it is.
			if(!hit.collider.isTrigger) {
				// Moving from one button to another object first removes the old highlight, so at
				// most one button is highlighted.
				if(_currentButtonScript != null && _currentButtonScript.gameObject != hit.collider.gameObject) {
					_currentButtonScript.UnHighlight();
					_currentButtonScript = null;
				}
				if(hit.collider.gameObject.name == "CreateRoomButton") {
					if(_currentButtonScript == null) {
						_currentButtonScript = (Button) createRoomButton.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					// GetButtonUp fires on release, so holding the button triggers the action only
					// once.
					if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						UnityMasterServer.Instance.CreateAndJoinRoom();
					}
				} else if(hit.collider.gameObject.name == "RefreshRoomButton") {
					if(_currentButtonScript == null) {
						_currentButtonScript = (Button) refreshRoomsButton.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
						_roomListUpdated = false;
						UnityMasterServer.Instance.UpdateRoomList();
						TextButton button = (TextButton) refreshRoomsButton.GetComponent(typeof(TextButton));
						button.SetText("Searching...");
					}
				} else if(hit.collider.gameObject.name == "BottomArrowButton") {
					if(_currentButtonScript == null) {
						_currentButtonScript = (Button) downArrowButton.GetComponent(typeof(Button));
						// The script is stored even when scrolling is impossible, so whether it
						// lights up is decided when gaze enters the button. With 6 rooms, offset 2
						// gives 2+4=6, which is not below 6, so the last window shows rooms 2 to 5
						// and the arrow stays dark.
						if(UnityMasterServer.Instance.roomList != null && _roomListOffset + 4 < UnityMasterServer.Instance.roomList.Length) {
							_currentButtonScript.Highlight();
						}
					}
					if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection")) && UnityMasterServer.Instance.roomList != null && _roomListOffset + 4 < UnityMasterServer.Instance.roomList.Length) {
						_roomListOffset++;
						ShowRooms();
					}
				} else if(hit.collider.gameObject.name == "TopArrowButton") {
					if(_currentButtonScript == null) {
						_currentButtonScript = (Button) upArrowButton.GetComponent(typeof(Button));
						// The up arrow lights only when earlier rooms exist, that is, when the
						// offset is above 0.
						if(_roomListOffset > 0) {
							_currentButtonScript.Highlight();
						}
					}
					if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))&& _roomListOffset > 0) {
						_roomListOffset--;
						ShowRooms();
					}
				} else if(hit.collider.gameObject.name == "HelpButton") {
					if(_currentButtonScript == null) {
						_currentButtonScript = (Button) helpButton.GetComponent(typeof(Button));
						_currentButtonScript.Highlight();
					}
					if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
					
					}
				} else if(hit.collider.gameObject.name == "RoomButton1") {
					// Rooms at or above maxPlayers are neither highlighted nor joinable;
					// RoomButton2 to RoomButton4 use the offset plus 1 to 3.
					if(UnityMasterServer.Instance.roomList != null && UnityMasterServer.Instance.roomList[_roomListOffset].connectedPlayers < UnityMasterServer.Instance.maxPlayers) {
						if(_currentButtonScript == null) {
							_currentButtonScript = (Button) roomButton1.GetComponent(typeof(Button));
							_currentButtonScript.Highlight();
						}
						if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
							UnityMasterServer.Instance.ConnectToRoom(UnityMasterServer.Instance.roomList[_roomListOffset]);
						}
					}
				} else if(hit.collider.gameObject.name == "RoomButton2") {
					if(UnityMasterServer.Instance.roomList != null && UnityMasterServer.Instance.roomList[_roomListOffset + 1].connectedPlayers < UnityMasterServer.Instance.maxPlayers) {
						if(_currentButtonScript == null) {
							_currentButtonScript = (Button) roomButton2.GetComponent(typeof(Button));
							_currentButtonScript.Highlight();
						}
						if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
							UnityMasterServer.Instance.ConnectToRoom(UnityMasterServer.Instance.roomList[_roomListOffset + 1]);
						}
					}
				} else if(hit.collider.gameObject.name == "RoomButton3") {
					if(UnityMasterServer.Instance.roomList != null && UnityMasterServer.Instance.roomList[_roomListOffset + 2].connectedPlayers < UnityMasterServer.Instance.maxPlayers) {
						if(_currentButtonScript == null) {
							_currentButtonScript = (Button) roomButton3.GetComponent(typeof(Button));
							_currentButtonScript.Highlight();
						}
						if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
							UnityMasterServer.Instance.ConnectToRoom(UnityMasterServer.Instance.roomList[_roomListOffset + 2]);
						}
					}
				} else if(hit.collider.gameObject.name == "RoomButton4") {
					if(UnityMasterServer.Instance.roomList != null && UnityMasterServer.Instance.roomList[_roomListOffset + 3].connectedPlayers < UnityMasterServer.Instance.maxPlayers) {
						if(_currentButtonScript == null) {
							_currentButtonScript = (Button) roomButton4.GetComponent(typeof(Button));
							_currentButtonScript.Highlight();
						}
						if(!UnityMasterServer.Instance.debug && (Input.GetButtonUp("ConfirmSelection"))) {
							UnityMasterServer.Instance.ConnectToRoom(UnityMasterServer.Instance.roomList[_roomListOffset + 3]);
						}
					}
				}
			}
		} else if(_currentButtonScript != null) {
			// Looking at nothing drops the highlight.
			_currentButtonScript.UnHighlight();
			_currentButtonScript = null;
		}
	}
	
	/// <summary>
	/// Labels button i with room offset+i as "name (players/max)", for example "Arena (2/4)". The
	/// break after the fourth button ends the loop for longer lists.
	/// </summary>
	private void ShowRooms()
	{
		int roomCount = UnityMasterServer.Instance.roomList.Length;
		
		// Hiding all four first clears buttons left visible by a longer earlier list.
		roomButton1.SetActive(false);
		roomButton2.SetActive(false);
		roomButton3.SetActive(false);
		roomButton4.SetActive(false);
		
		for(int i = 0; i < roomCount; i++) {
			if(i == 0) {
				roomButton1.SetActive(true);
				TextButton button = (TextButton) roomButton1.GetComponent(typeof(TextButton));
				button.SetText(UnityMasterServer.Instance.roomList[_roomListOffset].gameName + " (" + UnityMasterServer.Instance.roomList[_roomListOffset].connectedPlayers + "/" + UnityMasterServer.Instance.maxPlayers + ")");
			} else if(i == 1) {
				roomButton2.SetActive(true);
				TextButton button = (TextButton) roomButton2.GetComponent(typeof(TextButton));
				button.SetText(UnityMasterServer.Instance.roomList[_roomListOffset + 1].gameName + " (" + UnityMasterServer.Instance.roomList[_roomListOffset + 1].connectedPlayers + "/" + UnityMasterServer.Instance.maxPlayers + ")");
			} else if(i == 2) {
				roomButton3.SetActive(true);
				TextButton button = (TextButton) roomButton3.GetComponent(typeof(TextButton));
				button.SetText(UnityMasterServer.Instance.roomList[_roomListOffset + 2].gameName + " (" + UnityMasterServer.Instance.roomList[_roomListOffset + 2].connectedPlayers + "/" + UnityMasterServer.Instance.maxPlayers + ")");
			} else if(i == 3) {
				roomButton4.SetActive(true);
				TextButton button = (TextButton) roomButton4.GetComponent(typeof(TextButton));
				button.SetText(UnityMasterServer.Instance.roomList[_roomListOffset + 3].gameName + " (" + UnityMasterServer.Instance.roomList[_roomListOffset + 3].connectedPlayers + "/" + UnityMasterServer.Instance.maxPlayers + ")");
				break;
			}
		}
	}
}
