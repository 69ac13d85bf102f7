/*
 * Tests of creating, listing, joining and leaving rooms, and of the room's slots. Some run against
 * a second process; others write entries for unanswered servers into the shared host list with
 * ListedRooms, so the room list can be paged. Gazing at -45 selects the refresh button and at 45
 * the first room button, and ConfirmSelection presses it.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class RoomTests
{
	// rooms in the shared host list whose servers do not answer
	private static void ListedRooms(Play play, params int[] players)
	{
		// The type column must match the private _uniqueGameName, read by reflection. Each line
		// then gives Room_n, port 25101 plus its index, this process id and the player count. For
		// example, counts 1 and 2 give Room_1 on 25101 with 1 player and Room_2 on 25102 with 2,
		// while no counts empty the file.
		string type = (string)typeof(UnityMasterServer).GetField("_uniqueGameName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UnityMasterServer.Instance);
		File.WriteAllLines(play.masterServer, players.Select((n, i) => type + "\tRoom_" + (i + 1) + "\t" + (25101 + i) + "\t" + Environment.ProcessId + "\t" + n));
	}

	[Fact]
	public void CreatingARoomServesAndRegistersItAndEntersIt()
	{
		using (var play = new Play()) {
			play.Run("key F1", "click Create Room");
			play.Until("Level: Room");
			play.Wait(0.1f);
			// The room name is a capitalised word, an underscore and four digits, and it is
			// registered in the host list with port 25000.
			string room = Regex.Match(play.Out, "Creating room: ([A-Z][a-z]+_[0-9]{4})\n").Groups[1].Value;
			Assert.Contains("Text RoomNameText: Room: " + room + "\n", play.Out);
			Assert.Contains("HUD: " + Play.Name(play.Out) + " joined the game\n", play.Out);
			Assert.True(Network.isServer);
			Assert.Single(UnityMasterServer.Instance.players);
			Assert.Contains(room + "\t25000\t", File.ReadAllText(play.masterServer));
		}
	}

	[Fact]
	public void RoomListShowsFourAtATimePagesAndKeepsFullRoomsShut()
	{
		using (var play = new Play()) {
			// Of five rooms, four are shown: Room_1 to Room_4. Gazing at 105 pages on by one, to
			// Room_2 to Room_5. Room_5 at 5/5 is full, so confirming it on button 4 neither
			// highlights it nor tries to connect.
			ListedRooms(play, 1, 2, 3, 4, 5);
			play.Run("look -45 0", "press ConfirmSelection", "look 0 0");
			Assert.True(Play.InOrder(play.Out, "Text RefreshRoomButton/Text: Searching...\n", "Text RefreshRoomButton/Text: Refresh\n",
				"Text RoomButton1/Text: Room_1 (1/5)\n", "Text RoomButton4/Text: Room_4 (4/5)\n"), play.Out);
			play.Run("look 105 0", "press ConfirmSelection", "look 0 0");
			Assert.True(Play.InOrder(play.Out, "Text RoomButton1/Text: Room_2 (2/5)\n", "Text RoomButton4/Text: Room_5 (5/5)\n"), play.Out);
			play.Run("look 90 0", "press ConfirmSelection", "wait 0.5");
			Assert.False(play.Find("RoomButton4").transform.Find("Highlight").gameObject.activeInHierarchy);
			Assert.DoesNotContain("Could not connet", play.Out);
			// With the list emptied, a refresh reports no rooms.
			ListedRooms(play);
			play.Run("look 0 0", "look -45 0", "press ConfirmSelection", "look 0 0");
			Assert.EndsWith("Text NoRoomsText: No rooms found\n", play.Out);
		}
	}

	[Fact]
	public void JoiningARoomFromTheListShowsBothPlayersInBothProcesses()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Run("look -45 0", "press ConfirmSelection", "look 0 0");
			play.Until("Text RoomButton1/Text: " + play.room + " (1/5)\n");
			play.Run("look 45 0", "press ConfirmSelection", "look 0 0");
			play.Until(host, "HUD: " + Play.Name(play.Out) + " joined the game\n");
			play.Until("HUD: " + Play.Name(host.Out) + " joined the game\n");
			Assert.Contains("Text RoomNameText: Room: " + play.room + "\n", play.Out);
			Assert.Equal(2, UnityMasterServer.Instance.players.Count);
		}
	}

	/// <summary>
	/// A listed room whose port nobody serves must put the connect failure on the HUD and leave
	/// this process in the Lobby.
	/// </summary>
	[Fact]
	public void JoiningARoomWhoseServerIsGoneFails()
	{
		using (var play = new Play()) {
			ListedRooms(play, 1);
			play.Run("look -45 0", "press ConfirmSelection", "look 0 0", "look 45 0", "press ConfirmSelection");
			play.Until("HUD: Could not connet to room\n");
			Assert.Equal("Lobby", Application.loadedLevelName);
		}
	}

	/// <summary>
	/// Taking Medusa shows this player's name on her slot in both processes, and clicking one's own
	/// name frees the slot. With only the host as first soldier, the room waits for players; with
	/// both soldiers taken, it waits for Medusa.
	/// </summary>
	[Fact]
	public void SlotsShowTheirPlayersAndTheStatusFollowsThem()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			string me = Play.Name(play.Out), other = Play.Name(host.Out);
			play.Run("click Medusa");
			play.Until(host, "Text MedusaSlot/Text: " + me + "\n");
			Assert.Contains("Text MedusaSlot/Text: " + me + "\n", play.Out);
			play.Run("click " + me);
			play.Until(() => Play.InOrder(host.Out, "MedusaSlot/Text: " + me, "Text MedusaSlot/Text: Medusa\n"), "slot left");
			host.Send("click Soldier");
			play.Until("Text Soldier1Slot/Text: " + other + "\n");
			Assert.Equal("Waiting for players...", play.Find("NextRoundText").GetComponent<TextMesh>().text);
			play.Run("click Soldier");
			play.Until(host, "Text Soldier2Slot/Text: " + me + "\n");
			play.Until(() => Play.InOrder(host.Out, "Soldier2Slot/Text: " + me, "Text NextRoundText: Waiting for Medusa...\n"), "waiting for Medusa");
		}
	}

	/// <summary>
	/// Both processes must count down from 2 to 0 seconds before Game loads.
	/// </summary>
	[Fact]
	public void ATakenMedusaAndAllPlayersInSlotsCountDownToTheGame()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			play.Match(host, "Medusa", "Soldier");
			Assert.True(Play.InOrder(play.Out, "Starts in: 2 seconds...", "Starts in: 0 seconds...", "Level: Game"), play.Out);
			Assert.True(Play.InOrder(host.Out, "Starts in: 2 seconds...", "Starts in: 0 seconds...", "Level: Game"), host.Out);
		}
	}

	/// <summary>
	/// The host takes Medusa, slot 0, while this process has no slot. Loading Game must give this
	/// process a soldier in slot 1, the first free one.
	/// </summary>
	[Fact]
	public void APlayerWithNoSlotWhenTheGameLoadsTakesTheFirstFreeOne()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			host.Send("click Medusa");
			play.Until("TakeSlot: 0");
			UnityMasterServer.Instance.NetworkLoadLevel("Game");
			play.Until(host, "Level: Game");
			play.Until("Soldier Initialized.");
			Assert.Equal(1, UnityMasterServer.Instance.mySlot);
		}
	}

	/// <summary>
	/// Leaving frees the Medusa slot on the host. After rejoining, the host leaving must send this
	/// process back to the Lobby with a disconnect message.
	/// </summary>
	[Fact]
	public void BackToLobbyFreesTheSlotAndTheServerLeavingSendsTheOthersBack()
	{
		using (var play = new Play()) {
			Peer host = play.Host();
			play.Join(host);
			string me = Play.Name(play.Out);
			play.Run("click Medusa");
			play.Until(host, "Text MedusaSlot/Text: " + me + "\n");
			play.Run("click Back to Lobby");
			play.Until(host, "HUD: " + me + " left the game\n");
			play.Until(() => Play.InOrder(host.Out, "left the game", "Text MedusaSlot/Text: Medusa\n"), "slot freed");
			Assert.Equal("Lobby", Application.loadedLevelName);
			play.Join(host);
			host.Send("click Back to Lobby");
			play.Until("HUD: Disconnected from room\n");
			play.Until(() => Application.loadedLevelName == "Lobby", "lobby");
		}
	}
}
