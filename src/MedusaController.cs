/*
 * Drives the Medusa avatar as a PlayerController. On the owning peer with a bound controller, each
 * LateUpdate checks the gaze and reads input to pick an attack or movement state. It then copies
 * the controller object's position and rotation and aims the head. Attacks fire a networked arrow.
 * State changes go to other peers through GameController's HandleAnimation RPC, buffered, so they
 * play the same clip. Gaze kills are decided locally by raycast and sent to all peers as
 * HandleGazeHit. On every peer, the slither loop starts or stops by state.
 */
using System;
using UnityEngine;
using System.Collections.Generic;


public class MedusaController : PlayerController 
{
	/// <summary>
	/// Layer mask used by the gaze raycast.
	/// </summary>
	public LayerMask gazeLayer;

	[Range(0.0f, 90.0f)]
	public float gazeKillAngle = 80.0f;
	public float gazeDistance = 10.0f;

	[Range(0.0f, 90.0f)]
	public float fieldOfView = 40.0f;

	public Material invisibleShadowCaster;
	public GameObject arrowPrefab;

	/// <summary>
	/// Arrow spawn offset in Medusa's local space, rotated by her current rotation on each shot.
	/// </summary>
	public Vector3 arrowLaunchPosition;

	private Transform _medusaBody;
	private Material[] _originalHeadMaterials;
	/// <summary>
	/// Targets already killed by this instance's gaze, so each target sends HandleGazeHit at most
	/// once from here.
	/// </summary>
	private List<GameObject> _gazeHits;

	private GameObject[] _gazeTargets;

	private GameObject _arrow;

	public AudioSource slitherSoundController;

	public AudioClip arrowSound;
	public AudioClip slitherSound;
	public AudioClip swordDeathSound;

	// Use this for initialization
	private void Start () 
	{
		base.Start();
		
		_headTransform = transform.Find("Body/Medusa/MedusaRigged:Hips/MedusaRigged:Spine_Lower/MedusaRigged:Spine_Upper/MedusaRigged:Shoulders/MedusaRigged:Neck_Base");
		// After animation, LateUpdate sets the neck bone to the head target's rotation times this
		// offset.
		_headRotationOffset = Quaternion.Euler(0, 90, -90);
		_medusaBody = transform.Find("Body/Medusa");
		_currentState = PlayerController.STATE_IDLE;
		_animation = (Animation) transform.Find("Body/Medusa").GetComponent(typeof(Animation));
		// The attack clip sits on layer 10 and blends additively, mixed only on the lower spine
		// and its children. It therefore layers over whichever movement clip is playing.
		_animation[PlayerController.STATE_ATTACKING].layer = 10;
		_animation[PlayerController.STATE_ATTACKING].blendMode = AnimationBlendMode.Additive;
		_animation[PlayerController.STATE_ATTACKING].AddMixingTransform(transform.Find("Body/Medusa/MedusaRigged:Hips/MedusaRigged:Spine_Lower"));
		_animation.Play(PlayerController.STATE_IDLE);
		_gazeHits = new List<GameObject>();
		
		
		Debug.Log("Medusa Initialized.");
	}

	public override void Init(GameObject controller, float initialRotation){
		base.Init ( controller,  initialRotation);
		// Only the owning peer swaps in the shadow-head materials. The originals are kept so
		// OnStruckByWeapon can restore them.
		if(GetComponent<NetworkView>().isMine && _controller != null){
			_originalHeadMaterials = transform.Find("Body/Medusa/MedusaRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials;
			transform.Find("Body/Medusa/MedusaRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials = new Material[] { invisibleShadowCaster, invisibleShadowCaster, invisibleShadowCaster, invisibleShadowCaster, invisibleShadowCaster, invisibleShadowCaster };
		}
	}
	
	// Update is called once per frame
	private void LateUpdate () 
	{
		base.LateUpdate();
		if (GetComponent<NetworkView>().isMine && _controller != null){
			// A dead Medusa no longer checks her gaze.
			if(_currentState != PlayerController.STATE_DEAD){
				CheckGaze();
			}

			HandleMovementInput();
	
			// In the mouse-body scheme, the controller and tracking space both take _yRotation. In
			// body-follow, the controller turns toward the tracking space only after moving more
			// than 0.01 units from _lastPosition.
			if(controlScheme == CONTROL_SCHEME_MOUSE_BODY) {
				_controller.transform.rotation = Quaternion.Euler (0, _yRotation, 0);
				_trackingSpace.rotation =  Quaternion.Euler (0, _yRotation, 0);
			} else if (controlScheme == CONTROL_SCHEME_BODY_FOLLOW) {
				if(Vector3.Distance (transform.position, _lastPosition) > 0.01f){
					_controller.transform.rotation = Quaternion.Slerp (transform.rotation, _trackingSpace.rotation, Time.deltaTime * _bodyRotationSpeed);
				}

			}
		
			// The avatar copies the controller after it has turned. The head is set last,
			// replacing the animated neck pose for this frame.
			transform.position = _controller.transform.position;
			transform.rotation = _controller.transform.rotation;
			_headTransform.rotation = _headTransformTarget.rotation * _headRotationOffset;
		}

		// The slither loop plays in any state other than attacking, idle or dead, and is stopped
		// as soon as one of those states is entered.
		if(_currentState != PlayerController.STATE_ATTACKING && _currentState != PlayerController.STATE_IDLE && _currentState != PlayerController.STATE_DEAD) {
			if(slitherSoundController.isPlaying == false) {
				slitherSoundController.Play();
			}
		} else {
			if(slitherSoundController.isPlaying) {
				slitherSoundController.Stop();
			}
		}
	}

	private void HandleMovementInput(){
		if(CanAttack()) {
			// Attack takes priority over movement. It fires when CanAttack allows it, on button
			// release or when the analog axis is at least 0.5, and returns at once.
			if(Input.GetButtonUp("Attack") || Input.GetAxis("Attack") >= 0.5f) {
				_lastAttackTime = Time.time;
				_currentState = PlayerController.STATE_ATTACKING;
				_animation.Play(PlayerController.STATE_ATTACKING);
				GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_ATTACKING);
				Vector3 localBowPosition = transform.position + arrowLaunchPosition;
				// The subtraction cancels transform.position, so this is the position plus the
				// rotated offset. Example: offset (0,1,1) at yaw 90 gives position plus (1,1,0).
				Vector3 newBowPosition = (transform.rotation * (localBowPosition - transform.position)) + transform.position;
				// Euler(90,0,0) turns the arrow's local up axis onto Medusa's forward, the axis
				// Arrow.Start pushes along.
				Network.Instantiate(arrowPrefab, newBowPosition, transform.rotation * Quaternion.Euler(90,0,0), 0);
				return;
			}
		}

		// Forward, backward, left and right are tried in that order, and the first active input
		// returns. While the attack clip plays, each input falls through to the next check. State
		// and RPC change only when the state differs, so the buffered RPC is not resent every
		// frame.
		if(Input.GetButton("Forward") || Input.GetAxis("Forward") >= 0.5f) {
			if(_animation.IsPlaying(PlayerController.STATE_ATTACKING) == false) {
				if(Input.GetButton("RunModifier")) {
					if(_currentState != PlayerController.STATE_RUNNING && _currentState != PlayerController.STATE_DEAD) {
						_currentState = PlayerController.STATE_RUNNING;
						_animation.CrossFade(PlayerController.STATE_RUNNING, 0.3f);
						GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_RUNNING);
					}
				} else {
					if(_currentState != PlayerController.STATE_WALKING && _currentState != PlayerController.STATE_DEAD) {
						_currentState = PlayerController.STATE_WALKING;
						_animation.CrossFade(PlayerController.STATE_WALKING, 0.3f);
						GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_WALKING);
					}
				}
				return;
			}
		}

		if(Input.GetButton("Backward") || Input.GetAxis("Backward") >= 0.5f) {
			if(_animation.IsPlaying(PlayerController.STATE_ATTACKING) == false) {
				// Backward movement walks whether or not RunModifier is held.
				if(Input.GetButton("RunModifier")) {
					if(_currentState != PlayerController.STATE_WALKING && _currentState != PlayerController.STATE_DEAD) {
						_currentState = PlayerController.STATE_WALKING;
						_animation.CrossFade(PlayerController.STATE_WALKING, 0.3f);
						GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_WALKING);
					}
				} else {
					if(_currentState != PlayerController.STATE_WALKING && _currentState != PlayerController.STATE_DEAD) {
						_currentState = PlayerController.STATE_WALKING;
						_animation.CrossFade(PlayerController.STATE_WALKING, 0.3f);
						GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_WALKING);
					}
				}
				return;	
			}
		}

		// Strafing also reacts to the right stick's X axis past 0.5 either way and always walks.
		if(Input.GetButton("Left") || Input.GetAxis("Left") >= 0.5f || Input.GetAxis("JoystickRightX") <= -0.5f) {
			if(_animation.IsPlaying(PlayerController.STATE_ATTACKING) == false) {
				if(_currentState != PlayerController.STATE_WALKING && _currentState != PlayerController.STATE_DEAD) {
					_currentState = PlayerController.STATE_WALKING;
					_animation.CrossFade(PlayerController.STATE_WALKING, 0.3f);
					GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_WALKING);
				}
				return;
			}
		} 

		if(Input.GetButton("Right") || Input.GetAxis("Right") >= 0.5f || Input.GetAxis("JoystickRightX") >= 0.5f) {
			if(_animation.IsPlaying(PlayerController.STATE_ATTACKING) == false) {
				if(_currentState != PlayerController.STATE_WALKING && _currentState != PlayerController.STATE_DEAD) {
					_currentState = PlayerController.STATE_WALKING;
					_animation.CrossFade(PlayerController.STATE_WALKING, 0.3f);
					GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_WALKING);
				}
				return;
			}
		}

		// Returns to idle only when no input branch returned, the local player is not dead and the
		// attack clip has finished.
		if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(Network.player).isDead == false && _currentState != PlayerController.STATE_IDLE && _currentState != PlayerController.STATE_DEAD && _animation.IsPlaying(PlayerController.STATE_ATTACKING) == false) {
			_currentState = PlayerController.STATE_IDLE;
			_animation.CrossFade(PlayerController.STATE_IDLE, 0.3f);
			GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_IDLE);
			return;
		}
	}

	private void CheckGaze(){

		// Targets are looked up by tag on every call.
		_gazeTargets = GameObject.FindGameObjectsWithTag("GazeTarget");
		foreach (GameObject g in _gazeTargets) {
			Vector3 ray = g.transform.position - _headTransformTarget.position;

			RaycastHit hit;
			Color color =  Color.green;
			float raycastAngle = Vector3.Angle(ray, _headTransformTarget.forward);

			// Targets that are already hit, or outside the cone, are skipped. The ray colors only
			// feed Debug.DrawRay.
			if(!_gazeHits.Contains(g) && raycastAngle <= fieldOfView) {
				if(Physics.Raycast(_headTransformTarget.position, ray, out hit, gazeDistance, gazeLayer.value)) {		
					// The hit must be a trigger collider named GazeTarget. Anything else blocks
					// the gaze and draws yellow.
					if(hit.collider.isTrigger && hit.collider.gameObject.name == "GazeTarget") {
						// A ray meeting the surface head-on is 180 degrees from its normal, giving
						// 90. A grazing ray gives about 0, so the default of 80 needs the ray
						// within 10 degrees of head-on.
						float angle =  (Vector3.Angle(ray, hit.normal) - 90);						
						if(angle >= gazeKillAngle) {
							color = Color.red;
							_gazeHits.Add(g);
							// The victim is the owner of the network view on the hit collider's
							// root object.
							GameController.Instance.GetComponent<NetworkView>().RPC("HandleGazeHit", RPCMode.AllBuffered, hit.collider.transform.root.gameObject.GetComponent<NetworkView>().owner);
						} else {
							color = Color.yellow;
						}
					} else {
						color = Color.yellow;
					}
				}	
			}
			Debug.DrawRay(_headTransformTarget.position, ray, color);
		}

	}

	public override void OnStruckByWeapon (){
		Debug.Log("OnStruckByWeapon");
		base.OnStruckByWeapon();
		// Detaches the body from the avatar, so later moves of the avatar no longer carry it.
		_medusaBody.parent = null;

		soundController.PlayOneShot(swordDeathSound);

		
		if(GetComponent<NetworkView>().isMine && _controller != null){
			// On the owning peer, restores the head materials, enters the dead state and
			// broadcasts the dead animation.
			_medusaBody.Find("MedusaRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials = _originalHeadMaterials;
			_currentState = PlayerController.STATE_DEAD;
			_animation.CrossFade(PlayerController.STATE_DEAD, 0.3f);
			GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, PlayerController.STATE_DEAD);
		}
	}
}
