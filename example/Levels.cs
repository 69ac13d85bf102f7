// The levels and prefabs that the scripts look up: what the scene and prefab files would hold (named objects,
// child paths, components and field values). Art and sound are blank placeholders.
using System.Linq;
using PlayerIOClient;
using UnityEngine;

/// <summary>
/// Builds each level by creating GameObjects and setting their script fields directly.
/// Engine.LoadLevel calls Build through levelBuilder after it has cleared the old scene and the
/// prefabs, and then wakes the new root objects with Created.
/// </summary>
public static class Levels
{
	/// <summary>
	/// Soldier gaze targets sit on this layer, and Medusa's gazeLayer mask is 1 &lt;&lt; 8 = 256.
	/// Physics.Cast keeps an object only when layerMask &amp; (1 &lt;&lt; go.layer) is non-zero, so
	/// a cast with that mask sees only layer 8.
	/// </summary>
	private const int GazeLayer = 8;
	private static readonly Vector3 _eyes = new Vector3(0, 1.6f, 0);

	public static void Build(string level)
	{
		switch (level) {
			case "Lobby": Lobby(); break;
			case "Room": Room(); break;
			case "Game": Game(); break;
			case "Test": Test(); break;
			case "PlayerIO": new GameObject("PlayerIOServer").AddComponent<PlayerIOServer>().gameObject.AddComponent<PlayerIOStart>(); break;
			default: Engine.Print("No level named " + level); break;
		}
	}

	// the object at the end of the path below the parent (made where missing), at that local position
	private static GameObject Make(string path, Vector3 position, GameObject parent = null)
	{
		// Each name is looked up among the current object's children and made when missing. With
		// no parent, at is null, so the first name always makes a new root: calling Make("A/B")
		// twice gives two roots named A.
		Transform at = parent == null ? null : parent.transform;
		foreach (string name in path.Split('/')) {
			Transform found = at == null ? null : at.Find(name);
			if (found == null) {
				found = new GameObject(name).transform;
				found.parent = at;
				found.localPosition = Vector3.zero;
			}
			at = found;
		}
		// Only the last object of the path gets the position, and found intermediates keep theirs.
		// In Rig, the LeftEyeAnchor call finds TrackingSpace and leaves it at eye height.
		at.localPosition = position;
		return at.gameObject;
	}

	private static Texture2D Texture(string name) { return new Texture2D(32, 32) { name = name }; }
	private static AudioClip Sound(string name) { return new AudioClip(name); }
	/// <summary>
	/// Names are numbered from 1: Materials("Mirror", 4) gives Mirror1, Mirror2, Mirror3 and
	/// Mirror4.
	/// </summary>
	private static Material[] Materials(string name, int count) { return Enumerable.Range(1, count).Select(i => new Material(name + i)).ToArray(); }

	private static void CameraRig()
	{
		GameObject rig = Make("OVRCameraRig", _eyes);
		rig.AddComponent<OVRCameraRig>();
		// The path must be TrackingSpace/LeftEyeAnchor, because OVRCameraRig's Update finds that
		// child by this path to apply the headset pose. The tag lets Camera.main find this eye.
		GameObject eye = Make("TrackingSpace/LeftEyeAnchor", Vector3.zero, rig);
		eye.tag = "MainCamera";
		eye.AddComponent<Camera>();
	}

	private static void Hud()
	{
		Hud hud = new GameObject("Hud").AddComponent<Hud>();
		hud.ImageCrosshair = Texture("Crosshair");
		hud.stoneTexture = Texture("Stone");
	}

	private static TextMesh Text(string name, string text, Vector3 position)
	{
		// This is a top-level TextMesh. Engine prints its text on the first frame it is active and
		// again whenever the text changes.
		TextMesh mesh = Make(name, position).AddComponent<TextMesh>();
		mesh.text = text;
		return mesh;
	}

	// a button five metres from the eyes at that yaw, looked at through its collider
	private static GameObject GazeButton<T>(string name, string text, float yaw) where T : Button
	{
		// Forward turned by yaw around the vertical axis is (sin yaw, 0, cos yaw). For yaw -60
		// that is (-0.87, 0, 0.5); times 5 plus the eyes, it gives about (-4.33, 1.6, 2.5), to the
		// left of straight ahead.
		GameObject button = Make(name, _eyes + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 5);
		button.AddComponent<SphereCollider>();
		Make("Highlight", Vector3.zero, button).AddComponent<Light>();
		Make("Text", Vector3.zero, button).AddComponent<TextMesh>().text = text;
		Make("Frame", Vector3.zero, button).AddComponent<Renderer>().sharedMaterial = new Material("EmissiveMarble");
		button.AddComponent<T>();
		return button;
	}

	private static void Lobby()
	{
		GameObject master = new GameObject("UnityMasterServer");
		// Created gives this NetworkView its id once the level is built. It starts at 1 and counts
		// up past ids already in use, with owner 0.
		master.AddComponent<NetworkView>();
		master.AddComponent<UnityMasterServer>();
		CameraRig();
		Hud();
		GameObject torch = Make("Torch", new Vector3(2, 2, 3));
		torch.AddComponent<Flicker>();
		Make("Lightsource", Vector3.zero, torch).AddComponent<Light>();
		LobbyGUI gui = new GameObject("LobbyGUI").AddComponent<LobbyGUI>();
		gui.createRoomButton = GazeButton<TextButton>("CreateRoomButton", "Create Room", -60);
		gui.refreshRoomsButton = GazeButton<TextButton>("RefreshRoomButton", "Refresh", -45);
		gui.helpButton = GazeButton<TextButton>("HelpButton", "Help", -30);
		gui.upArrowButton = GazeButton<Button>("TopArrowButton", "Up", 30);
		gui.roomButton1 = GazeButton<TextButton>("RoomButton1", "", 45);
		gui.roomButton2 = GazeButton<TextButton>("RoomButton2", "", 60);
		gui.roomButton3 = GazeButton<TextButton>("RoomButton3", "", 75);
		gui.roomButton4 = GazeButton<TextButton>("RoomButton4", "", 90);
		gui.downArrowButton = GazeButton<Button>("BottomArrowButton", "Down", 105);
		gui.noRoomsText = Text("NoRoomsText", "No rooms found", new Vector3(0, 2.5f, 5)).gameObject;
		// The text is deactivated at once, so Engine's text print-out skips it until something
		// activates it.
		gui.noRoomsText.SetActive(false);
	}

	private static void Room()
	{
		CameraRig();
		Hud();
		RoomGUI gui = new GameObject("RoomGUI").AddComponent<RoomGUI>();
		gui.medusaSlot = GazeButton<TextButton>("MedusaSlot", "Medusa", 30);
		gui.soldier1Slot = GazeButton<TextButton>("Soldier1Slot", "Soldier", 45);
		gui.soldier2Slot = GazeButton<TextButton>("Soldier2Slot", "Soldier", 60);
		gui.soldier3Slot = GazeButton<TextButton>("Soldier3Slot", "Soldier", 75);
		gui.soldier4Slot = GazeButton<TextButton>("Soldier4Slot", "Soldier", 90);
		gui.lobbyButton = GazeButton<TextButton>("LobbyButton", "Back to Lobby", -45);
		gui.waitingForGame = Text("WaitingForGame", "Waiting for next round...", new Vector3(0, 2, 5)).gameObject;
		gui.nextRoundText = Text("NextRoundText", "", new Vector3(0, 2.5f, 5));
		gui.roomNameText = Text("RoomNameText", "", new Vector3(0, 3, 5));
	}

	private static void Game()
	{
		Hud();
		GameController controller = Controller();
		controller.medusaSpawnPoint = SpawnPoint("MedusaSpawnPoint", Vector3.zero);
		// Select also passes the index. The x values 0, 3, -3, 6 give SoldierSpawnPoint1 at (0, 0,
		// 11), SoldierSpawnPoint2 at (3, 0, 11), SoldierSpawnPoint3 at (-3, 0, 11) and
		// SoldierSpawnPoint4 at (6, 0, 11).
		controller.soldierSpawnPoints = new[] { 0, 3, -3, 6 }.Select((x, i) => SpawnPoint("SoldierSpawnPoint" + (i + 1), new Vector3(x, 0, 11))).ToArray();
		// A solid sphere of radius 2 at z 30. Because it is not a trigger, it stops the player
		// controller's movement and a Rigidbody's step when their casts reach it.
		Make("Wall", new Vector3(0, 0, 30)).AddComponent<SphereCollider>().radius = 2;
	}

	// the soldier from the controller's prefabs, with its controller rig; the controller itself is there switched off
	private static void Test()
	{
		Hud();
		GameController controller = Controller();
		// Engine.Send skips disabled scripts, so the controller gets no Start, Update or other
		// message. It only holds the prefabs read below.
		controller.enabled = false;
		TestController test = new GameObject("TestController").AddComponent<TestController>();
		test.prefab = controller.soldier1Prefab;
		test.controllerPrefab = controller.soldierControllerPrefab;
	}

	private static GameObject SpawnPoint(string name, Vector3 position)
	{
		GameObject point = Make(name, position);
		point.AddComponent<SpawnPoint>();
		return point;
	}

	private static GameController Controller()
	{
		GameObject go = new GameObject("GameController");
		go.AddComponent<NetworkView>();
		GameController controller = go.AddComponent<GameController>();
		controller.mirrorMaterials = Materials("Mirror", 4);
		// Rig runs once, so the Medusa and soldier controller prefab fields hold the same object.
		controller.medusaControllerPrefab = controller.soldierControllerPrefab = Rig();
		controller.medusaPrefab = Medusa();
		GameObject ghost = Ghost();
		controller.soldier1Prefab = Soldier(1, ghost);
		controller.soldier2Prefab = Soldier(2, ghost);
		controller.soldier3Prefab = Soldier(3, ghost);
		controller.soldier4Prefab = Soldier(4, ghost);
		return controller;
	}

	private static GameObject Rig()
	{
		GameObject rig = new GameObject("OVRPlayerController");
		rig.AddComponent<OVRPlayerController>();
		Make("OVRCameraRig", Vector3.zero, rig).AddComponent<OVRCameraRig>();
		Make("OVRCameraRig/TrackingSpace", _eyes, rig);
		Make("OVRCameraRig/TrackingSpace/LeftEyeAnchor", Vector3.zero, rig);
		// Prefab removes the whole tree from the scene's object list and stores the root under its
		// name, so a later prefab with the same name replaces it.
		Engine.Prefab(rig);
		return rig;
	}

	private static GameObject Medusa()
	{
		GameObject medusa = new GameObject("Medusa");
		medusa.AddComponent<NetworkView>();
		medusa.AddComponent<SphereCollider>();
		MedusaController c = medusa.AddComponent<MedusaController>();
		c.slot = 0;
		c.gazeLayer = 1 << GazeLayer;
		c.invisibleShadowCaster = new Material("InvisibleShadowCaster");
		c.arrowPrefab = Arrow();
		c.arrowLaunchPosition = new Vector3(0, 0, 1);
		c.slitherSoundController = medusa.AddComponent<AudioSource>();
		c.soundController = medusa.AddComponent<AudioSource>();
		c.arrowSound = Sound("Arrow");
		c.slitherSound = Sound("Slither");
		c.swordDeathSound = Sound("SwordDeath");
		Make("Body/Medusa", Vector3.zero, medusa).AddComponent<Animation>()["Attacking"].wrapMode = WrapMode.Once;
		Make("Body/Medusa/MedusaRigged:Hips/MedusaRigged:Spine_Lower/MedusaRigged:Spine_Upper/MedusaRigged:Shoulders/MedusaRigged:Neck_Base", _eyes, medusa);
		Make("Body/Medusa/MedusaRigged:ShadowHead", _eyes, medusa).AddComponent<Renderer>().materials = Materials("MedusaHead", 6);
		Engine.Prefab(medusa);
		return medusa;
	}

	private static GameObject Soldier(int slot, GameObject ghost)
	{
		GameObject soldier = new GameObject("Soldier" + slot) { tag = "Soldier" };
		soldier.AddComponent<NetworkView>();
		SphereCollider body = soldier.AddComponent<SphereCollider>();
		body.radius = 0.6f;
		// A trigger: the player controller's cast ignores triggers. A Rigidbody entering it gets
		// OnTriggerEnter and keeps going instead of stopping.
		body.isTrigger = true;
		SoldierController c = soldier.AddComponent<SoldierController>();
		c.slot = slot;
		c.ghostPrefab = ghost;
		c.invisibleShadowCaster = new Material("InvisibleShadowCaster");
		c.stoneTexture = Texture("Stone");
		c.footStepSounds = new[] { Sound("Footstep") };
		c.stoneEffectSound = Sound("StoneEffect");
		c.arrowDeathSound = Sound("ArrowDeath");
		c.soundController = soldier.AddComponent<AudioSource>();
		Make("Body/Soldier", Vector3.zero, soldier).AddComponent<Animation>()["Attacking"].wrapMode = WrapMode.Once;
		string spine = "Body/Soldier/SoldierRigged:Hips/SoldierRigged:SpineLower/SoldierRigged:SpineUpper/";
		Make(spine + "SoldierRigged:NeckBase/SoldierRigged:Neck", _eyes, soldier);
		Make(spine + "SoldierRigged:Clavicle_L/SoldierRigged:Shoulder_L/SoldierRigged:Elbow_L", new Vector3(-0.3f, 1.2f, 0), soldier);
		foreach (string part in new[] { "Head", "ShadowHead", "Body" }) {
			GameObject piece = Make("Body/Soldier/SoldierRigged:" + part, _eyes, soldier);
			// ShadowHead gets two materials (SoldierShadowHead1 and SoldierShadowHead2); Head and
			// Body get one each (SoldierHead1 and SoldierBody1).
			piece.AddComponent<Renderer>().materials = Materials("Soldier" + part, part == "ShadowHead" ? 2 : 1);
			piece.AddComponent<CrossFade>();
		}
		GameObject gaze = Make("Body/GazeTarget", new Vector3(0, 1.7f, 0), soldier);
		gaze.tag = "GazeTarget";
		// On GazeLayer, so casts with Medusa's mask 256 reach it. Physics.Cast does not skip
		// triggers, so being a trigger does not hide it from gaze.
		gaze.layer = GazeLayer;
		SphereCollider target = gaze.AddComponent<SphereCollider>();
		target.radius = 0.3f;
		target.isTrigger = true;
		Make("Body/ShieldMirror", new Vector3(-0.4f, 1.2f, 0.2f), soldier).AddComponent<Renderer>().sharedMaterial = new Material("ShieldMirror");
		GameObject stone = Make("Body/StoneEffect", new Vector3(0, 1.7f, 0), soldier);
		stone.AddComponent<Renderer>().sharedMaterial = new Material("StoneEffect") { color = new Color(1, 1, 1, 0) };
		stone.AddComponent<StoneEffect>().stoneTexture = c.stoneTexture;
		Engine.Prefab(soldier);
		return soldier;
	}

	private static GameObject Ghost()
	{
		GameObject ghost = new GameObject("Ghost");
		ghost.AddComponent<Animation>();
		Make("SoldierRigged:Hips/SoldierRigged:SpineLower/SoldierRigged:SpineUpper/SoldierRigged:NeckBase/SoldierRigged:Neck", _eyes, ghost);
		Engine.Prefab(ghost);
		return ghost;
	}

	private static GameObject Arrow()
	{
		GameObject arrow = new GameObject("Arrow");
		arrow.AddComponent<NetworkView>();
		arrow.AddComponent<Rigidbody>();
		// Rigidbody.Step casts with this radius of 0.1 and stops the arrow at the first solid
		// collider in its way.
		arrow.AddComponent<SphereCollider>().radius = 0.1f;
		arrow.AddComponent<Arrow>().impactSoundController = arrow.AddComponent<AudioSource>();
		Engine.Prefab(arrow);
		return arrow;
	}
}

// the host's part of the online lobby: once connected it joins the room it was given, prints every message,
// and prints the room list whenever a new one comes
public class PlayerIOStart : MonoBehaviour
{
	/// <summary>
	/// Set before the level loads. Program takes it from the second command-line argument, and it
	/// is empty when none is given.
	/// </summary>
	public static string room = string.Empty;
	private bool _joining, _listing;
	private RoomInfo[] _shown;

	void Update()
	{
		PlayerIOServer lobby = PlayerIOServer.Instance;
		if (!_joining && lobby.connected) {
			_joining = true;
			lobby.AddMessageHandler((sender, message) => Engine.Print("Message: " + message));
			lobby.ConnectToRoom(room);
		}
		if (!_listing && lobby.joinedroom) {
			_listing = true;
			lobby.UpdateRoomList();
		}
		// Compared by reference: a list is printed again only when roomList is a different array,
		// even if it holds the same rooms.
		if (lobby.roomList != null && lobby.roomList != _shown) {
			_shown = lobby.roomList;
			Engine.Print("Rooms: " + string.Join(", ", _shown.Select(r => r.Id + " (" + r.OnlineUsers + ")")));
		}
	}
}
