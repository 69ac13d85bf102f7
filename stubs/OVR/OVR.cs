// Stand-in for the headset kit (not the kit): the camera rig follows the headset pose that the host sets,
// the player controller moves its object from the movement input, and the HUD box prints its text.
using UnityEngine;

public class OVRDisplay
{
	// the headset's pose in degrees, as the host sets it
	public float yaw, pitch;
	private float _center;
	public Quaternion pose { get { return Quaternion.Euler(-pitch, yaw - _center, 0); } }
	public void RecenterPose() { _center = yaw; }
}

public class OVRManager : MonoBehaviour
{
	public static OVRDisplay display = new OVRDisplay();
}

public class OVRCameraRig : MonoBehaviour
{
	void Update()
	{
		transform.Find("TrackingSpace/LeftEyeAnchor").localRotation = OVRManager.display.pose;
	}
}

// moves its object with the movement input, Acceleration scaling the speed; it stops at solid colliders
public class OVRPlayerController : MonoBehaviour
{
	public float Acceleration = 0.1f;
	private const float Radius = 0.3f;

	void Update()
	{
		Vector3 direction = new Vector3(Input.GetAxis("Right") - Input.GetAxis("Left"), 0, Input.GetAxis("Forward") - Input.GetAxis("Backward"));
		float distance = Acceleration * 40 * (Input.GetButton("RunModifier") ? 2 : 1) * Time.deltaTime * direction.magnitude;
		if (distance <= 0) return;
		Vector3 move = transform.rotation * direction.normalized;
		foreach (RaycastHit hit in Physics.Cast(transform.position, move, distance, Radius, ~0, transform.root))
			if (!hit.collider.isTrigger && hit.distance < distance) distance = hit.distance;
		transform.position = transform.position + move * distance;
	}
}

public class OVRGUI
{
	private static string _shown;
	private static bool _drawn;

	static OVRGUI()
	{
		Engine.endOfFrame += () => {
			if (!_drawn && _shown != null) Engine.Print("HUD: (none)");
			if (!_drawn) _shown = null;
			_drawn = false;
		};
	}

	public void StereoBox(int X, int Y, int wX, int wY, ref string text, Color color)
	{
		string shown = color.a < 1 ? text + " (fading)" : text;
		if (shown != _shown) Engine.Print("HUD: " + shown);
		_shown = shown;
		_drawn = true;
	}
}
