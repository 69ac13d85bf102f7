/*
 * Tests of the lobby in this process alone: the saved player name, HUD message timing, the F1
 * debug toggle and Escape, the torch flicker and gaze highlighting of buttons.
 */
using UnityEngine;
using Xunit;

public class LobbyTests
{
	[Fact]
	public void StartUpMakesANameAndKeepsItForTheNextRun()
	{
		using (var play = new Play()) {
			// A fresh prefs file gives a generated name. After Reset and a reload of Lobby, the
			// same name is loaded from it.
			Assert.Matches("Level: Lobby\nSet player name: [A-Z][a-z]+ of [A-Z][a-z]+\n", play.Out);
			Assert.NotNull(UnityMasterServer.Instance);
			string name = Play.Name(play.Out);
			Engine.Reset();
			Application.LoadLevel("Lobby");
			play.Wait(0.1f);
			Assert.Contains("Loaded player name: " + name + "\n", play.Out);
		}
	}

	[Fact]
	public void HudMessageShowsFiveSecondsFadesThreeAndGoes()
	{
		using (var play = new Play()) {
			Assert.Contains("GUI: <Crosshair> <Crosshair>", play.Out);
			// Measured from setting the message, it shows at 4.9 s, is fading at 5.1 s, is still
			// fading at 7.8 s and is gone by 8.2 s.
			Hud.currentMessage = "Hello";
			int from = play.Out.Length;
			play.Wait(4.9f);
			Assert.EndsWith("HUD: Hello\n", play.Out);
			play.Wait(0.2f);
			Assert.EndsWith("HUD: Hello (fading)\n", play.Out);
			play.Wait(2.7f);
			Assert.DoesNotContain("HUD: (none)", play.Out.Substring(from));
			play.Wait(0.4f);
			Assert.EndsWith("HUD: (none)\n", play.Out);
		}
	}

	[Fact]
	public void F1TogglesTheDebugButtonsAndCursorAndEscapeQuits()
	{
		using (var play = new Play()) {
			play.Run("key F1");
			// Each F1 press flips the cursor and adds or removes the two debug buttons in the GUI
			// line.
			Assert.EndsWith("Cursor: shown\nGUI: <Crosshair> <Crosshair> [Create Room] [Refresh Room List]\n", play.Out);
			play.Run("key F1");
			Assert.EndsWith("Cursor: hidden\nGUI: <Crosshair> <Crosshair>\n", play.Out);
			play.Run("key Escape");
			Assert.True(Engine.quit);
		}
	}

	[Fact]
	public void TorchMovesToRandomIntensitiesWithinItsBounds()
	{
		using (var play = new Play()) {
			Light light = play.Find("Lightsource").light;
			var seen = new HashSet<float>();
			// Over 300 frames, the intensity stays within 0.75 to 1.10 and takes more than three
			// distinct values.
			for (int i = 0; i < 300; i++) {
				play.Wait(1 / 60f);
				Assert.InRange(light.intensity, 0.75f, 1.10f);
				seen.Add(light.intensity);
			}
			Assert.True(seen.Count > 3);
		}
	}

	[Fact]
	public void LookingAtAGazeButtonHighlightsItAndLookingAwayRestoresIt()
	{
		using (var play = new Play()) {
			Transform button = play.Find("CreateRoomButton").transform;
			// Gazing at -60 lands on Create Room: its frame red goes from 0.25 to 0.5, the
			// highlight shows and the text scales to 1.1. At -45, confirming acts on the refresh
			// button only.
			play.Run("look -60 0", "wait 0.1");
			Assert.Equal(0.5f, button.Find("Frame").renderer.material.color.r);
			Assert.True(button.Find("Highlight").gameObject.activeInHierarchy);
			Assert.Equal(1.1f, button.Find("Text").localScale.x, 3);
			play.Run("look -45 0", "wait 0.1", "press ConfirmSelection");
			Assert.Contains("Text RefreshRoomButton/Text: Searching...\n", play.Out);
			Assert.DoesNotContain("Text CreateRoomButton/Text: Searching...\n", play.Out);
			play.Run("look 0 0", "wait 0.1");
			Assert.Equal(0.25f, button.Find("Frame").renderer.material.color.r);
			Assert.False(button.Find("Highlight").gameObject.activeInHierarchy);
			Assert.Equal(1f, button.Find("Text").localScale.x, 3);
		}
	}
}
