/*
 * Tests of pieces outside the match: the Test level, the CrossFade component on its own, and the
 * playerio lobby across two processes.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class OtherTests
{
	[Fact]
	public void TheTestLevelSpawnsASoldierThatIdlesAndWalks()
	{
		using (var play = new Play()) {
			play.Run("key F1", "click Create Room");
			play.Until("Level: Room");
			// Loading the Test level straight from the room spawns this process's soldier, which
			// walks 3.5 to 4.5 in one second.
			play.Run("click Soldier", "level Test", "wait 0.2");
			Transform soldier = play.Find("Soldier1(Clone)").transform;
			float start = soldier.position.z;
			play.Run("hold Forward 1", "wait 1.2");
			Assert.InRange(soldier.position.z - start, 3.5f, 4.5f);
			Assert.True(Play.InOrder(play.Out, "Level: Test", "Soldier1(Clone)/Soldier: Idle\n", "Soldier Initialized.\n", "Soldier: Walking\n", "Soldier: Idle\n"), play.Out);
			Assert.DoesNotContain("Exception", play.Out);
		}
	}

	[Fact]
	public void CrossFadeReachesTheNewTextureOffsetAndScale()
	{
		using (var play = new Play()) {
			var head = new GameObject("Head");
			Renderer renderer = head.AddComponent<Renderer>();
			renderer.sharedMaterial = new Material("Skin");
			var stone = new Texture2D(8, 8);
			// After 0.5 s, the texture is still the old one and the offset is about halfway to
			// 0.5. After 1.1 s, texture, offset and scale all equal the targets.
			head.AddComponent<CrossFade>().CrossFadeTo(stone, new Vector2(0.5f, 0.25f), new Vector2(2, 3));
			play.Wait(0.5f);
			Assert.Null(renderer.material.mainTexture);
			Assert.InRange(renderer.material.mainTextureOffset.x, 0.2f, 0.3f);
			play.Wait(0.6f);
			Assert.Same(stone, renderer.material.mainTexture);
			Assert.Equal(new[] { 0.5f, 0.25f, 2, 3 }, new[] { renderer.material.mainTextureOffset.x, renderer.material.mainTextureOffset.y, renderer.material.mainTextureScale.x, renderer.material.mainTextureScale.y });
		}
	}

	[Fact]
	public void TwoProcessesMeetInAnOnlineLobbyRoom()
	{
		using (var play = new Play()) {
			// The first playerio process creates a listed room of one, and a second process given
			// that name joins it. The user in the second's PlayerJoined message must then show as
			// joined in the first.
			Peer first = play.Start("playerio");
			play.Until(() => Regex.IsMatch(first.Out, "Rooms: [A-Z][a-z]+_[0-9]{4} \\(1\\)"), "the new room listed");
			string room = Regex.Match(first.Out, "Joined room: (.+)").Groups[1].Value;
			Peer second = play.Start("playerio", room);
			play.Until(() => second.Out.Contains("Rooms: " + room + " ("), "the room listed in the second");
			play.Until(second, "Joined room: " + room + "\n");
			play.Until(second, "Message: PlayerJoined ");
			string user = Regex.Match(second.Out, "Message: PlayerJoined (Player_[0-9]+)").Groups[1].Value;
			play.Until(first, "Player: " + user + " joined\n");
			Assert.Contains("Message: PlayerJoined " + user + "\n", first.Out);
		}
	}

	[Fact]
	public void JoiningAnOnlineRoomBeforeTheConnectionIsUpIsRefused()
	{
		using (var play = new Play()) {
			new GameObject("PlayerIOServer").AddComponent<PlayerIOServer>();
			// Asking to join right after the component is added, while still connecting, must be
			// refused with a message.
			PlayerIOServer.Instance.ConnectToRoom("Zeus_1234");
			Assert.EndsWith("Connecting...\nCannot join room. Connect to Player.IO first.\n", play.Out);
		}
	}
}
