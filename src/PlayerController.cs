/*
 * Turns a VR camera rig's tracking space for a networked player avatar and rate-limits its
 * attacks, as a base that SoldierController extends. Start registers the avatar with
 * GameController under its slot. Init then stores the rig, its eye anchor and tracking space and
 * computes the scheme offsets; until Init has run, LateUpdate does nothing. Each late update the
 * owning instance may cycle the scheme with F2, then either accumulates yaw from mouse or
 * joysticks or holds the tracking space at a fixed yaw.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlayerController : MonoBehaviour {

	/// <summary>
	/// Scheme values double as indices into _controlSchemes, which Start fills in the order 0, 1,
	/// so the F2 cycling in LateUpdate steps through them by index.
	/// </summary>
	public static int CONTROL_SCHEME_BODY_FOLLOW = 1;
	public static int CONTROL_SCHEME_MOUSE_BODY = 0;

	public int controlScheme = CONTROL_SCHEME_BODY_FOLLOW;

	public int slot = 0;

	protected List<int> _controlSchemes;

	protected Quaternion _headRotationOffset = Quaternion.identity;
	/// <summary>
	/// Yaw subtracted from the tracking space rotation: CheckControlScheme sets it to
	/// _initialRotation for the mouse scheme, or to minus the body's yaw for the follow scheme.
	/// </summary>
	protected float _cameraOffset;
	
	protected float _bodyRotationSpeed = 3.0f;
	protected GameObject _controller;
	protected Transform _headTransform;
	protected Transform _headTransformTarget;
	protected Transform _trackingSpace;
	protected OVRCameraRig _cameraControllerScript;

	protected float _initialRotation;
	/// <summary>
	/// Accumulated body yaw in degrees for the mouse scheme, reset to the body's current yaw on
	/// every scheme check.
	/// </summary>
	protected float _yRotation;

	/// <summary>
	/// Body position stored each frame in the follow scheme; SoldierController compares against it
	/// before turning the rig.
	/// </summary>
	protected Vector3 _lastPosition = Vector3.zero;

	public float attackTime = 1.0f;
	public float attackRange = 1.0f;
	protected float _lastAttackTime;

	protected Animation _animation;
	protected string _currentState;
	public AudioSource soundController;

	protected bool _TEMPDEBUG = true;

	protected static string STATE_IDLE = "Idle";
	protected static string STATE_WALKING = "Walking";
	protected static string STATE_WALKING_BACKWARDS = "WalkingBackwards";
	protected static string STATE_RUNNING = "Running";
	protected static string STATE_RUNNING_BACKWARDS = "RunningBackwards";
	protected static string STATE_STRAFING_LEFT = "StrafingLeft";
	protected static string STATE_RUNNING_STRAFING_LEFT = "RunningStrafingLeft";
	protected static string STATE_STRAFING_RIGHT = "StrafingRight";
	protected static string STATE_RUNNING_STRAFING_RIGHT = "RunningStrafingRight";
	protected static string STATE_ATTACKING = "Attacking";
	protected static string STATE_PETRIFIED1 = "Petrified1";
	protected static string STATE_PETRIFIED2 = "Petrified2";
	protected static string STATE_DEAD = "Death";

	// Use this for initialization
	public virtual void Start () {
		_controlSchemes = new List<int>();
		_controlSchemes.Add(CONTROL_SCHEME_MOUSE_BODY);
		_controlSchemes.Add(CONTROL_SCHEME_BODY_FOLLOW);

		// Starting the cooldown here keeps CanAttack false for the first attackTime seconds.
		_lastAttackTime = Time.time;

		GameController.Instance.AddPlayerReference(transform.root.gameObject, slot);
	}

	public virtual void Init(GameObject controller, float initialRotation) {
		_controller = controller;

		_initialRotation = initialRotation;

		// The controller must contain OVRCameraRig/TrackingSpace/LeftEyeAnchor; the eye anchor
		// becomes the source of head rotation.
		_headTransformTarget = _controller.transform.Find("OVRCameraRig/TrackingSpace/LeftEyeAnchor");
		_trackingSpace = _controller.transform.Find("OVRCameraRig/TrackingSpace");
		_cameraControllerScript = (OVRCameraRig)_controller.transform.Find("OVRCameraRig").GetComponent("OVRCameraRig");

		CheckControlScheme();
	}
	
	// Update is called once per frame
	public virtual void LateUpdate () {
		// Only the locally owned instance, once Init has given it a rig, reacts to input.
		if (GetComponent<NetworkView>().isMine && _controller != null) {
			if (Input.GetKeyDown(KeyCode.F2)) {
				// With two schemes the index goes from 0 to 1 and then wraps to 0, and the offsets
				// are recomputed for the new scheme.
				if (controlScheme < _controlSchemes.Count - 1) {
					controlScheme++;
				} else {
					controlScheme = 0;
				}
				CheckControlScheme();
			}

			if (controlScheme == CONTROL_SCHEME_MOUSE_BODY) {
				// Mouse movement wins; the joystick X axes count only when it is exactly zero.
				// Example: left 0.8 plus right 0.6 is clamped to 1.0, a turn of 3 degrees this
				// frame.
				float delta = Input.GetAxis("Mouse X") * _bodyRotationSpeed;
				if (delta == 0.0f) {
					float joystickInputLeft = Input.GetAxis("JoystickLeftX");
					float joystickInputRight = Input.GetAxis("JoystickRightX");
					float joystickInput = Mathf.Clamp (joystickInputLeft + joystickInputRight, -1.0f, 1.0f);
					delta = joystickInput * _bodyRotationSpeed;
				}
				_yRotation += delta;

				// Pitch and roll are kept, and yaw becomes the accumulated yaw minus the offset;
				// with body yaw 90 and initial rotation 30 right after a check, that gives 60.
				_trackingSpace.rotation = Quaternion.Euler(_trackingSpace.rotation.eulerAngles.x, _yRotation - _cameraOffset, _trackingSpace.rotation.eulerAngles.z);
			} else if(controlScheme == CONTROL_SCHEME_BODY_FOLLOW) {
				_lastPosition = transform.position;

				// Yaw is held at minus the offset, which is the body's yaw as of the last
				// CheckControlScheme call.
				_trackingSpace.rotation = Quaternion.Euler(_trackingSpace.rotation.eulerAngles.x, -_cameraOffset, _trackingSpace.rotation.eulerAngles.z);
			}
			if (Input.GetButtonDown("Jump")) OVRManager.display.RecenterPose();
		}
	}

	/// <summary>
	/// Called from Init and after each F2 switch; resetting _yRotation to the body's yaw makes the
	/// mouse scheme resume from the body's current heading.
	/// </summary>
	public virtual void CheckControlScheme() {
		// check control scheme
		if (controlScheme == CONTROL_SCHEME_MOUSE_BODY) {
			_cameraOffset = _initialRotation;
		} else if (controlScheme == CONTROL_SCHEME_BODY_FOLLOW) {
			_cameraOffset = -transform.rotation.eulerAngles.y;
		}

		// reset rotation value
		_yRotation = transform.rotation.eulerAngles.y;
	}

	/// <summary>
	/// _animation is never assigned in this class; SoldierController sets it in Start. Attacks
	/// start at once with Play, and every other state cross-fades over 0.3 seconds.
	/// </summary>
	public virtual void SetAnimation(string animation) {
		_currentState = animation;
		if (animation == STATE_ATTACKING) {
			_animation.Play(animation);
		} else {
			_animation.CrossFade(animation, 0.3f);
		}
	}

	public virtual void OnStruckByWeapon() {
			
	}

	/// <summary>
	/// True once at least attackTime seconds have passed since the last attack and the master
	/// server does not mark the local network player dead. Example: with attackTime 1 and the last
	/// attack at 10.0, it is false at 10.6 and true at 11.0.
	/// </summary>
	public virtual bool CanAttack() {
		return Time.time - _lastAttackTime >= attackTime && !UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(Network.player).isDead;
	}
}
