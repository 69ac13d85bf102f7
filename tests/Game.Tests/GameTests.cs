/*
 * End-to-end tests of a match. Each test builds a Play, which runs the game in this process, and
 * most start a second game process as host or guest. Both players are seated with Match, and the
 * tests then assert on the printed output of either process and on objects found in this one.
 * Commands go as text, to this process through Run and to the other through Send. Anything the
 * other process prints is awaited with Until, which polls on the real clock.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class GameTests
{
	/// <summary>
	/// The host takes the Medusa slot and this process the Soldier slot, so each HUD shows its own
	/// side's goal. Both logs must name the same model for each player number, with player 0 the
	/// host.
	/// </summary>
	[Fact]
	public void EachPlayerSpawnsItsCharacterBySlotWithItsRigAndGoal()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			play.Match(host, "Medusa", "Soldier");
			play.Until(host, "HUD: Defend your lair!\n");
			Assert.Contains("HUD: Defeat the gorgon!\n", play.Out);
			foreach (string output in new[] { play.Out, host.Out }) {
				Assert.Contains("Adding model: Medusa(Clone) (UnityEngine.GameObject) for player: 0\n", output);
				Assert.Contains("Adding model: Soldier1(Clone) (UnityEngine.GameObject) for player: 1\n", output);
			}
			// The soldier model registered for slot 1 must be the very object found in this
			// process's scene.
			Assert.Same(play.Find("Soldier1(Clone)"), UnityMasterServer.Instance.GetPlayerInSlot(1).model);
			Assert.NotNull(play.Find("OVRPlayerController(Clone)"));
			Assert.Equal("Mirror1", play.Find("ShieldMirror").renderer.sharedMaterial.name);
		}
	}

	[Fact]
	public void MovementMovesTheRigAndModelAndTheOtherProcessSeesTheState()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			play.Match(host, "Medusa", "Soldier");
			Transform rig = play.Find("OVRPlayerController(Clone)").transform, soldier = play.Find("Soldier1(Clone)").transform;
			float start = rig.position.z;
			// One second of walking must move the rig 3.5 to 4.5 along z, with the soldier model
			// at the same z.
			play.Run("hold Forward 1", "wait 1.2");
			Assert.InRange(rig.position.z - start, 3.5f, 4.5f);
			Assert.Equal(rig.position.z, soldier.position.z);
			// With RunModifier held as well, this leg adds roughly 6.5 to 8.5, so the total from
			// start lands in 10 to 13.
			play.Run("hold Forward 1", "hold RunModifier 1", "wait 1.2");
			Assert.InRange(rig.position.z - start, 10f, 13f);
			Assert.True(Play.InOrder(play.Out, "Soldier: Walking\n", "Soldier: Idle\n", "Soldier: Running\n", "Soldier: Idle\n"), play.Out);
			// The host prints the same walk, idle, run, idle sequence for the remote soldier, the
			// first line prefixed with its object path; it arrives later, so it is polled.
			play.Until(() => Play.InOrder(host.Out, "Soldier1(Clone)/Soldier: Walking\n", "Soldier: Idle\n", "Soldier: Running\n", "Soldier: Idle\n"), "the state in the other process");
			// F2 selects the mouse-body scheme, where looking 90 turns the eye anchor and pressing
			// Jump must bring it back to 0.
			play.Run("key F2");
			Assert.Equal(PlayerController.CONTROL_SCHEME_MOUSE_BODY, soldier.GetComponent<SoldierController>().controlScheme);
			Transform eye = rig.Find("OVRCameraRig/TrackingSpace/LeftEyeAnchor");
			play.Run("look 90 0", "wait 0.1");
			Assert.Equal(90, eye.localRotation.eulerAngles.y, 1);
			play.Run("press Jump", "wait 0.1");
			Assert.Equal(0, eye.localRotation.eulerAngles.y % 360, 1);
			// Turning with Mouse X and pressing F2 again selects body follow. The body must have
			// turned at least 30 degrees either way, and half a second later the tracking space
			// must share its yaw while the body keeps it.
			play.Run("hold Mouse X 0.5", "wait 0.6", "key F2", "wait 0.1");
			Assert.Equal(PlayerController.CONTROL_SCHEME_BODY_FOLLOW, soldier.GetComponent<SoldierController>().controlScheme);
			Transform tracking = eye.parent;
			float turned = soldier.rotation.eulerAngles.y;
			play.Wait(0.5f);
			Assert.InRange(turned, 30, 330);
			Assert.Equal(turned, tracking.rotation.eulerAngles.y, 1);
			Assert.Equal(turned, soldier.rotation.eulerAngles.y, 1);
		}
	}

	/// <summary>
	/// The host, as Medusa, looks 180 before creating the room. This soldier backs up for 4 seconds
	/// to end 0.7 to 1 from her, strikes, and the kill line must come before the win line.
	/// </summary>
	[Fact]
	public void ASoldierStrikingMedusaWithinRangeKillsHer()
	{
		using (var play = new Play()) {
			Peer host = play.Host("look 180 0");
			play.Join(host);
			play.Match(host, "Medusa", "Soldier");
			play.Run("hold Backward 4", "wait 4");
			Assert.InRange(Vector3.Distance(play.Find("Soldier1(Clone)").transform.position, play.Find("Medusa(Clone)").transform.position), 0.7f, 1f);
			play.Run("press Attack");
			play.Until("HUD: The soldiers have won!\n");
			Assert.True(Play.InOrder(play.Out, "HUD: " + Play.Name(host.Out) + " was killed by " + Play.Name(play.Out) + "\n", "HUD: The soldiers have won!\n"), play.Out);
			play.Until(host, "HUD: The soldiers have won!\n");
			play.Until(host, "Animation Medusa/Medusa: Death\n");
			// A SwordHit sent to the server after her death must still be handled, giving a second
			// kill line here.
			GameController.Instance.networkView.RPC("SwordHit", RPCMode.Server, 1);
			play.Until(() => Regex.Matches(play.Out, "was killed by").Count == 2, "the relayed sword hit");
		}
	}

	/// <summary>
	/// Roles swap: the host is the soldier, player 0, and this process's Medusa shoots once. Both
	/// processes log the bow hit, and here the arrow message precedes the lair-defended line.
	/// </summary>
	[Fact]
	public void MedusasArrowKillsTheSoldierItReaches()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			play.Match(host, "Soldier", "Medusa");
			play.Run("wait 1", "press Attack");
			play.Until(host, "Animation Soldier/Soldier: Death\n");
			play.Until("HUD: Medusa has defended her lair!\n");
			Assert.True(Play.InOrder(play.Out, "Bow hit player: 0\n", "HUD: " + Play.Name(host.Out) + " took an arrow to the knee\n", "HUD: Medusa has defended her lair!\n"), play.Out);
			Assert.Contains("Bow hit player: 0\n", host.Out);
			// she walks up to the body and looks at it: no exception may be logged (Dispose checks)
			play.Run("hold Forward 1.5", "wait 2");
		}
	}

	/// <summary>
	/// Alone in a room, this process takes Medusa, loads Game directly and shoots. After 0.2 s the
	/// arrow still flies and its impact sound is silent. By 0.7 s the arrow object is gone, while
	/// the AudioSource taken from it earlier plays.
	/// </summary>
	[Fact]
	public void AnArrowMeetingASolidColliderPlaysItsImpactAndIsGone()
	{
		using (var play = new Play()) {
			play.Run("key F1", "click Create Room");
			play.Until("Level: Room");
			play.Run("click Medusa", "level Game", "wait 1.2", "press Attack");
			AudioSource impact = play.Find("Arrow(Clone)").GetComponent<AudioSource>();
			play.Wait(0.2f);
			Assert.NotNull(play.Find("Arrow(Clone)"));
			Assert.False(impact.isPlaying);
			play.Wait(0.5f);
			Assert.Null(play.Find("Arrow(Clone)"));
			Assert.True(impact.isPlaying);
		}
	}

	/// <summary>
	/// This process hosts and plays the soldier, and the guest's Medusa looks 90 away. Backing off
	/// plus a real second of idling must give no gaze hit, and turning her to 0 must petrify player
	/// 0.
	/// </summary>
	[Fact]
	public void MedusasGazeTurnsASoldierInHerViewToStone()
	{
		using (var play = new Play()) {
			Peer guest = play.Guest("look 90 0");
			play.Match(guest, "Medusa", "Soldier");
			string me = Play.Name(play.Out);
			play.Run("hold Backward 1.5", "wait 1.6");
			play.Idle(1);
			Assert.DoesNotContain("Gaze hit", play.Out + guest.Out);
			guest.Send("look 0 0");
			play.Until("Gaze hit player: 0\n");
			play.Until(guest, "HUD: " + me + " got turned to stone\n");
			play.Until(guest, "HUD: Medusa has defended her lair!\n");
			Assert.Matches("Soldier/Soldier: Petrified[12]\n", guest.Out);
			var controller = play.Find("OVRPlayerController(Clone)").GetComponent<OVRPlayerController>();
			// A petrified soldier cannot accelerate. After 1.1 s more, the head, shadow head and
			// body show the stone texture and the stone effect is still visible.
			Assert.Equal(0f, controller.Acceleration);
			play.Wait(1.1f);
			foreach (string part in new[] { "SoldierRigged:Head", "SoldierRigged:ShadowHead", "SoldierRigged:Body" })
				Assert.Equal("Stone", play.Find(part).renderer.material.mainTexture.name);
			Assert.True(play.Find("StoneEffect").renderer.material.color.a > 0.2f);
			// Two more seconds remove the effect, show the ghost and give the controller its 0.06
			// acceleration back.
			play.Wait(2f);
			Assert.Null(play.Find("StoneEffect"));
			Assert.True(play.Find("Ghost(Clone)").activeInHierarchy);
			Assert.Equal(0.06f, controller.Acceleration);
		}
	}

	/// <summary>
	/// After the win line, 9.5 s of steps still leave the Game level. Then both processes return to
	/// Room, every slot is -1, the guest's last inGame flag is false, and a second Match must
	/// start.
	/// </summary>
	[Fact]
	public void TenSecondsAfterGameOverEveryoneIsBackInTheRoomForTheNextRound()
	{
		using (var play = new Play()) {
			Peer guest = play.Guest();
			play.Match(guest, "Soldier", "Medusa");
			play.Run("wait 1", "press Attack");
			play.Until("HUD: Medusa has defended her lair!\n");
			play.Wait(9.5f);
			Assert.Equal("Game", Application.loadedLevelName);
			play.Until(() => Application.loadedLevelName == "Room" && guest.Out.Contains("Level: Room\nJoined room"), "back in the room");
			Assert.All(UnityMasterServer.Instance.players, p => Assert.Equal(-1, p.slot));
			play.Until(() => !UnityMasterServer.Instance.IsInGame && guest.Out.LastIndexOf("Setting inGame to: False") > guest.Out.LastIndexOf("Level: Game"), "the room's slots");
			play.Match(guest, "Medusa", "Soldier");
		}
	}
	/// <summary>
	/// Resetting this process's engine mid-match drops its soldier, and the host must declare
	/// Medusa the winner.
	/// </summary>
	[Fact]
	public void APlayerLeavingDuringAMatchEndsIt()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			play.Match(host, "Medusa", "Soldier");
			Engine.Reset();
			play.Until(host, "HUD: Medusa has defended her lair!\n");
		}
	}
}
