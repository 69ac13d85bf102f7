/*
 * Draws a side-by-side stereo HUD: a crosshair in each half of the screen while the static flag is
 * on, plus a timed notification message. Any code can set Hud.currentMessage, which restarts both
 * timers; Update counts them down each frame, and OnGUI reads them to fade the text and then hide
 * it. Update also frees and shows the cursor in debug mode, and locks and hides it otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour {

    public static bool isCrossHairOn;
    public Texture2D stoneTexture;

    private bool _isStarted;
    private float _time;
    private float _rate = 1.0f / 3.0f;
    public Texture ImageCrosshair;
    float LensOffsetLeft = 0f;
    float LensOffsetRight = 0f;


    
    //notification handling
    static string _currentMessage = string.Empty;
    static float _messageDisplayTime;
    static float _messageFadeTime;

    public static string currentMessage {       
        set { 
            _currentMessage = value;
            _messageDisplayTime = 5.0f; //100% visible for 5 seconds
            _messageFadeTime = 3.0f; //fades out over the following 3 seconds
        }
    }

    int StartX = 272;
    int StartY = 450;
    int WidthX = 300;
    int WidthY = 24;
    int StereoSpreadX = -40;

	// Use this for initialization
	void Start () {}
	
	// Update is called once per frame
	void Update () {

        if (UnityMasterServer.Instance.debug && !Screen.showCursor)
        {
            Screen.lockCursor = false;
            Screen.showCursor = true;
        }
        if (!UnityMasterServer.Instance.debug && Screen.showCursor)
        {
            Screen.lockCursor = true;
            Screen.showCursor = false;
        }

        if (_currentMessage != string.Empty)
        {
            if (_messageDisplayTime > 0)
                _messageDisplayTime -= Time.deltaTime;
            else
            {
                if (_messageFadeTime > 0)
                    _messageFadeTime -= Time.deltaTime;
                else
                    _currentMessage = string.Empty;
            }
        }
	}

    OVRGUI GuiHelper = new OVRGUI();

    public void StartStoneTransition() {
        _isStarted = true;
        _time = 0f;
    }
	
	void OnGUI() {
		
		// With both lens offsets at zero this is -10, so the left crosshair sits 10 pixels right
		// of its half's centre and the right crosshair sits 10 pixels left of its half's centre.
		float crosshairOffset = -10 - 0.5f * (LensOffsetLeft*Screen.width/2);
		
        // A quarter of the width is the centre of the left half, and adding half the width gives
        // the centre of the right half: 320 and 960 at a width of 1280 pixels.
        float halfX = Screen.width * 0.25f;
        float halfY = Screen.height * 0.50f; 
		if (isCrossHairOn) {
			GUI.DrawTexture(new Rect(halfX - ImageCrosshair.width * 0.5f - crosshairOffset, halfY - ImageCrosshair.height * 0.5f, ImageCrosshair.width, ImageCrosshair.height), ImageCrosshair);
			halfX += Screen.width * 0.5f;
            halfY = Screen.height * 0.50f;
			GUI.DrawTexture(new Rect(halfX - ImageCrosshair.width * 0.5f + crosshairOffset, halfY - ImageCrosshair.height * 0.5f, ImageCrosshair.width, ImageCrosshair.height), ImageCrosshair);
		}
		
        if (_isStarted) {
        }

        //draw the notification
        if (Event.current.type != EventType.repaint)
            return;

        if (_currentMessage != string.Empty)
        {
            Color messageFontColour = new Color(1.0f, 1.0f, 1.0f, 1.0f); ;

            //fade the message text if necessary
            if (_messageDisplayTime <= 0)
            {
                // Alpha falls linearly over the 3 fade seconds: with 1.5 seconds left, t is 0.5
                // and alpha is 0.5.
                messageFontColour = Color.Lerp(new Color(1.0f, 1.0f, 1.0f, 1.0f), new Color(1.0f, 1.0f, 1.0f, 0), 1.0f - (_messageFadeTime / 3.0f));
            }
          
            GuiHelper.StereoBox(StartX, StartY, WidthX, WidthY, ref _currentMessage, messageFontColour);
        }
    }
}
