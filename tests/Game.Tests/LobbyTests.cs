using UnityEngine;
using Xunit;

public class LobbyTests
{
	[Fact]
	public void StartUpMakesANameAndKeepsItForTheNextRun()
	{
		using (var play = new Play()) {
			Assert.Matches("Level: Lobby\nSet player name: [A-Z][a-z]+ of [A-Z][a-z]+\n", play.Out);
			Assert.NotNull(UnityMasterServer.Instance);
			string name = Play.Name(play.Out);
			Engine.Reset();
			Application.LoadLevel("Lobby");
			play.Wait(0.1f);
			Assert.Contains("Loaded player name: " + name + "\n", play.Out);
		}
	}
}
