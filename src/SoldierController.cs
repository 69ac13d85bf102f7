/*
 * Drives a soldier avatar that follows the local VR rig, animates from input, and sends each
 * animation state to the other instances by RPC. Start wires bones, reparents the gaze target,
 * shield mirror and stone effect onto them, and builds a hidden ghost copy. Init hides the owner's
 * head. LateUpdate either runs the timed stone transition or runs the base rotation and
 * HandleInput, then syncs the body and head to the rig and plays footsteps. OnGazeHit starts
 * petrification and OnStruckByWeapon handles death; after either, the ghost becomes visible on the
 * owning instance.
 */
using System;
using UnityEngine;

public class SoldierController : PlayerController {

	/// <summary>
	/// Seconds from OnGazeHit until LateUpdate stops the body's animation and marks it fully stone.
	/// </summary>
	public float stoneTransitionTime = 3.0f;
	/// <summary>
	/// Largest allowed angle between forward and the direction to the enemy; Vector3.Angle never
	/// exceeds 180, so the default leaves attackRange alone to decide a hit.
	/// </summary>
	public float attackAngle = 180.0f;
	public GameObject ghostPrefab;

	private Transform _soldierBody;

	public Material invisibleShadowCaster;
	private Transform _gazeTarget;

	private Transform _shieldMirror;
	private Transform _elbow;

	private bool _isBeingTurnedToStone = false;
	private bool _isTurnedToStone = false;

	/// <summary>
	/// Copy of the soldier made from ghostPrefab in Start and kept inactive until petrification
	/// completes or death; once petrified, input-driven animations and head tracking go to it
	/// instead of the body.
	/// </summary>
	private GameObject _ghost;
	private Transform _ghostHeadTransform;
	private Animation _ghostAnimation;

	private float _stoneTransitionTimePassed = 0.0f;

	/// <summary>
	/// Head materials saved by Init on the owning instance and put back when the soldier is
	/// petrified or killed.
	/// </summary>
	private Material[] _originalHeadMaterials;

	private Transform _stoneEffect;
	public Texture2D stoneTexture;

	/// <summary>
	/// Countdown in seconds to the next footstep; it starts at 0, so the first moving frame plays a
	/// step at once.
	/// </summary>
	private float _nextStepSoundTime;
	public AudioClip[] footStepSounds;
	public AudioClip stoneEffectSound;
	public AudioClip arrowDeathSound;

	// Use this for initialization
	void Start () {
		// Runs first so that the player is registered with GameController before the bones are
		// wired up.
		base.Start();

		_headTransform = transform.Find ("Body/Soldier/SoldierRigged:Hips/SoldierRigged:SpineLower/SoldierRigged:SpineUpper/SoldierRigged:NeckBase/SoldierRigged:Neck");
		// Fixed correction multiplied after the eye anchor's rotation when LateUpdate drives the
		// neck bone.
		_headRotationOffset = Quaternion.Euler(0.0f, 90.0f, -90.0f);

		_gazeTarget = transform.Find("Body/GazeTarget");
		// Reparenting to the neck makes the gaze target follow head motion; below, the shield
		// mirror moves onto the left elbow and the stone effect onto the neck in the same way.
		_gazeTarget.parent = _headTransform;

		_soldierBody = transform.Find ("Body/Soldier");

		_elbow = transform.Find("Body/Soldier/SoldierRigged:Hips/SoldierRigged:SpineLower/SoldierRigged:SpineUpper/SoldierRigged:Clavicle_L/SoldierRigged:Shoulder_L/SoldierRigged:Elbow_L");
		_shieldMirror = transform.Find("Body/ShieldMirror");
		_shieldMirror.parent = _elbow;
		_shieldMirror.GetComponent<Renderer>().material = GameController.Instance.GetShieldMirrorMaterial();

		_stoneEffect = transform.Find ("Body/StoneEffect");
		_stoneEffect.parent = _headTransform;

		_currentState = STATE_IDLE;
		// This is the component the base SetAnimation plays on, so it has to exist before any
		// remote animation call arrives.
		_animation = (Animation)_soldierBody.GetComponent(typeof(Animation));
		_animation.Play(STATE_IDLE);

		// The ghost is placed under Body, aligned with the visible soldier mesh, set to idle and
		// then hidden.
		_ghost = (GameObject)Instantiate(ghostPrefab, transform.position, transform.rotation);
		_ghost.transform.parent = transform.Find("Body");
		_ghost.transform.position = _soldierBody.position;
		_ghost.transform.rotation = _soldierBody.rotation;

		_ghostHeadTransform = _ghost.transform.Find ("SoldierRigged:Hips/SoldierRigged:SpineLower/SoldierRigged:SpineUpper/SoldierRigged:NeckBase/SoldierRigged:Neck");
		_ghostAnimation = (Animation)_ghost.transform.GetComponent(typeof(Animation));
		_ghostAnimation.Play(STATE_IDLE);
		_ghost.SetActive(false);

		Debug.Log("Soldier Initialized.");
	}

	public override void Init(GameObject controller, float initialRotation) {
		base.Init(controller, initialRotation);

		// Only the owning instance saves its head materials and swaps both for the invisible
		// shadow caster; remote copies keep a visible head.
		if (GetComponent<NetworkView>().isMine && _controller != null) {
			// head replacement
			_originalHeadMaterials = transform.Find("Body/Soldier/SoldierRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials;
			transform.Find("Body/Soldier/SoldierRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials = new Material[]{invisibleShadowCaster, invisibleShadowCaster};
		}
	}
	
	// Update is called once per frame
	void LateUpdate () {
		// While turning to stone, base rotation handling and input are skipped entirely. Example:
		// with the 3 second default at 60 fps, about 180 frames pass before the body freezes.
		if (_isBeingTurnedToStone) {
			_stoneTransitionTimePassed += Time.deltaTime;
			if (_stoneTransitionTimePassed >= stoneTransitionTime) {
				_animation.Stop();
				_isBeingTurnedToStone = false;
				_isTurnedToStone = true;
				// The owner then removes the stone effect, shows the ghost and sets acceleration
				// back to 0.06, after OnGazeHit had set it to 0.
				if (GetComponent<NetworkView>().isMine && _controller != null) {
					Destroy(_stoneEffect.gameObject);
					_ghost.SetActive(true);
					OVRPlayerController playerController = (OVRPlayerController)_controller.GetComponent(typeof(OVRPlayerController));
					playerController.Acceleration = 0.06f;
				}
			}
		} else {
			// network syncing
			base.LateUpdate();

			// Runs after base.LateUpdate, so this frame's yaw and, in the follow scheme,
			// _lastPosition are already updated.
			HandleInput();
		}
		
		// syncing body
		if (GetComponent<NetworkView>().isMine && _controller != null && !_isBeingTurnedToStone) {
			// Body syncing is skipped during the stone transition but resumes once the soldier is
			// fully stone. In the mouse scheme the rig and tracking space take the accumulated yaw
			// with pitch and roll set to zero.
			if (controlScheme == PlayerController.CONTROL_SCHEME_MOUSE_BODY) {
				_controller.transform.rotation = Quaternion.Euler(0, _yRotation, 0);
				_trackingSpace.rotation = Quaternion.Euler(0, _yRotation, 0);
			} else if (controlScheme == PlayerController.CONTROL_SCHEME_BODY_FOLLOW) {
				// The turn toward the tracking space depends on transform.position being more than
				// 0.01 units from _lastPosition; the Slerp factor is deltaTime times 3, about 0.05
				// per frame at 60 fps.
				if (Vector3.Distance(transform.position, _lastPosition) > 0.01f) {
					_controller.transform.rotation = Quaternion.Slerp(transform.rotation, _trackingSpace.rotation, Time.deltaTime * _bodyRotationSpeed);
				}
			}

			// The avatar then copies the rig's position and rotation, so the rig leads and the
			// body follows.
			transform.position = _controller.transform.position;
			transform.rotation = _controller.transform.rotation;
			
			if (!_isTurnedToStone) {
				// The neck takes the eye anchor's rotation plus the fixed offset; after
				// petrification the ghost's neck takes it instead, while the stone body stays put.
				_headTransform.rotation = _headTransformTarget.rotation * _headRotationOffset;
			} else {
				_ghostHeadTransform.rotation = _headTransformTarget.rotation * _headRotationOffset;
			}
		}

		// The footstep block does not check ownership, so remote copies whose state arrives
		// through SetAnimation also play steps; the death state stops them.
		if (_currentState != STATE_DEAD) {
			float transitionTime = 0.0f;
			float volume = 1.0f;
			if (_currentState == STATE_WALKING || _currentState == STATE_WALKING_BACKWARDS || _currentState == STATE_STRAFING_LEFT || _currentState == STATE_STRAFING_RIGHT) {
				// Walking states step every 0.75 seconds at volume 0.75 and running states every
				// 0.25 seconds at full volume; idle, attack and petrified states leave
				// transitionTime at 0 and play nothing.
				transitionTime = 0.75f;
				volume = 0.75f;
			} else if (_currentState == STATE_RUNNING || _currentState == STATE_RUNNING_BACKWARDS || _currentState == STATE_RUNNING_STRAFING_LEFT || _currentState == STATE_RUNNING_STRAFING_RIGHT) {
				transitionTime = 0.25f;
				volume = 1.0f;
			}

			if (transitionTime > 0.0f) {
				_nextStepSoundTime -= Time.deltaTime;

				if (_nextStepSoundTime <= 0.0f) {
					var randomizer = new System.Random();
					// System.Random.Next with the array length picks an index from 0 to Length
					// minus 1.
					var chosenSound = footStepSounds[randomizer.Next(footStepSounds.Length)];
					_nextStepSoundTime = transitionTime;
					soundController.volume = volume;
					soundController.PlayOneShot(chosenSound);
				}
			}
		}
	}

	/// <summary>
	/// Input is checked in priority order: attack, forward, backward, left, right, then idle. The
	/// first branch that applies returns, so one state is chosen per frame. Each branch plays on
	/// the body, or on the ghost once petrified, and sends HandleAnimation to the other instances,
	/// buffered so that players who connect later also receive it.
	/// </summary>
	private void HandleInput() {
		if (GetComponent<NetworkView>().isMine && _controller != null) {
			if (CanAttack()) {
				// Fires on release of the Attack button or while the Attack axis is above 0.5; the
				// cooldown in CanAttack allows at most one attack per attackTime.
				if (Input.GetButtonUp("Attack") || Input.GetAxis("Attack") > 0.5f) {
					_lastAttackTime = Time.time;
					
					_currentState = STATE_ATTACKING;
					
					if (!_isTurnedToStone) {
						_animation.CrossFade(STATE_ATTACKING, 0.3f);
					} else {
						_ghostAnimation.CrossFade(STATE_ATTACKING, 0.3f);
					}
					
					GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_ATTACKING);
				
					// check for hit
					if (!_isTurnedToStone) {
						// The hit test aims at the model in the MEDUSA slot and runs only for a
						// soldier that is not petrified; a hit is sent to all instances, this one
						// included.
						GameObject enemy = UnityMasterServer.Instance.GetPlayerInSlot(UnityMasterServer.MEDUSA).model;
						Vector3 targetDir = enemy.transform.position - transform.position;
						float distance = Vector3.Distance(enemy.transform.position, transform.position);
						float angle = Vector3.Angle(targetDir, transform.forward);
						if (distance <= attackRange && angle <= attackAngle) {
							GameController.Instance.GetComponent<NetworkView>().RPC("HandleSwordHit", RPCMode.AllBuffered, slot);
						}
					}

					// Returning here stops movement input from overriding the attack state in the
					// same frame.
					return;
				}
			}

			if (Input.GetButton("Forward") || Input.GetAxis("Forward") >= 0.5f) {
				// Movement waits until the body's attack animation has finished; while it plays,
				// control falls through to the later branches, which make the same check.
				if (!_animation.IsPlaying(STATE_ATTACKING)) {
					if (Input.GetButton("RunModifier")) {
						// Comparing against the current state sends each change once instead of
						// every frame, and never replaces a dead soldier's state.
						if (_currentState != STATE_RUNNING && _currentState != STATE_DEAD) {
							_currentState = STATE_RUNNING;
			
							if (!_isTurnedToStone) {
								_animation.CrossFade(STATE_RUNNING, 0.3f);
							} else {
								_ghostAnimation.CrossFade(STATE_RUNNING, 0.3f);
							}

							GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_RUNNING);
						}
					} else {
						if (_currentState != STATE_WALKING && _currentState != STATE_DEAD) {
							_currentState = STATE_WALKING;
						
							if (!_isTurnedToStone) {
								_animation.CrossFade(STATE_WALKING, 0.3f);
							} else {
								_ghostAnimation.CrossFade(STATE_WALKING, 0.3f);
							}
		
							GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_WALKING);
						}
					}
					return;
				}
			}

			// Backward triggers on the button or when the Backward axis is at -0.5 or lower.
			if (Input.GetButton("Backward") || Input.GetAxis("Backward") <= -0.5f) {
				if (!_animation.IsPlaying(STATE_ATTACKING)) {
					if (Input.GetButton("RunModifier")) {
						if (_currentState != STATE_RUNNING_BACKWARDS && _currentState != STATE_DEAD) {
							_currentState = STATE_RUNNING_BACKWARDS;
						
							if (!_isTurnedToStone) {
								_animation.CrossFade(STATE_RUNNING_BACKWARDS, 0.3f);
							} else {
								_ghostAnimation.CrossFade(STATE_RUNNING_BACKWARDS, 0.3f);
							}

							GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_RUNNING_BACKWARDS);
						}
					} else {
						if (_currentState != STATE_WALKING_BACKWARDS && _currentState != STATE_DEAD) {
							_currentState = STATE_WALKING_BACKWARDS;
						
							if (!_isTurnedToStone) {
								_animation.CrossFade(STATE_WALKING_BACKWARDS, 0.3f);
							} else {
								_ghostAnimation.CrossFade(STATE_WALKING_BACKWARDS, 0.3f);
							}
		
							GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_WALKING_BACKWARDS);
						}
					}
					return;
				}
			}

			// The right joystick's X axis also strafes here, and it is the same axis the mouse
			// scheme reads for turning.
			if (Input.GetButton("Left") || Input.GetAxis("Left") <= -0.5f || Input.GetAxis("JoystickRightX") <= -0.5f) {
				if (!_animation.IsPlaying(STATE_ATTACKING)) {
					if (_currentState != STATE_STRAFING_LEFT && _currentState != STATE_DEAD) {
						_currentState = STATE_STRAFING_LEFT;
						if (!_isTurnedToStone) {
							_animation.CrossFade(STATE_STRAFING_LEFT, 0.3f);
						} else {
							_ghostAnimation.CrossFade(STATE_STRAFING_LEFT, 0.3f);
						}
						GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_STRAFING_LEFT);
					}
					return;
				}
			}

			if (Input.GetButton("Right") || Input.GetAxis("Right") >= 0.5f || Input.GetAxis("JoystickRightX") >= 0.5f) {
				if (!_animation.IsPlaying(STATE_ATTACKING)) {
					if (_currentState != STATE_STRAFING_RIGHT && _currentState != STATE_DEAD) {
						_currentState = STATE_STRAFING_RIGHT;
						if (!_isTurnedToStone) {
							_animation.CrossFade(STATE_STRAFING_RIGHT, 0.3f);
						} else {
							_ghostAnimation.CrossFade(STATE_STRAFING_RIGHT, 0.3f);
						}
						GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_STRAFING_RIGHT);
					}
					return;
				}
			}

			// Idle is set only when no movement branch returned, the master server does not list
			// the local player as dead, and no attack is playing.
			if (!UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(Network.player).isDead && _currentState != STATE_IDLE && _currentState != STATE_DEAD && !_animation.IsPlaying(STATE_ATTACKING)) {
				_currentState = STATE_IDLE;
			
				if (!_isTurnedToStone) {
					_animation.CrossFade(STATE_IDLE, 0.3f);
				} else {
					_ghostAnimation.CrossFade(STATE_IDLE, 0.3f);
				}
			
				GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_IDLE);
			}
		}
	}

	/// <summary>
	/// Handles states received from other instances. Before petrification the body plays them
	/// through the base; afterwards the ghost cross-fades every state except death.
	/// </summary>
	public override void SetAnimation(string animation) {
		_currentState = animation;

		if(!_isTurnedToStone) {
			base.SetAnimation(animation);
		} else if (animation != STATE_DEAD) {
			_ghostAnimation.CrossFade(animation, 0.3f);
		}
	}

	/// <summary>
	/// Runs on every instance: the body is detached so it no longer follows the avatar transform,
	/// the gaze target is hidden, and the death sound plays at full volume.
	/// </summary>
	public override void OnStruckByWeapon() {
		base.OnStruckByWeapon();

		// triggered by another network instance
		_soldierBody.parent = null; // detaches from clone
		_gazeTarget.gameObject.SetActive(false); // its gaze target hangs on the head and left with the body

		soundController.volume = 1.0f;
		soundController.PlayOneShot(arrowDeathSound);

		// On the owner the head materials come back, the death state is set and broadcast, and the
		// ghost appears.
		if (GetComponent<NetworkView>().isMine && _controller != null) {
			// replaces shadow head with real one
			_soldierBody.Find("SoldierRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials = _originalHeadMaterials;

			_currentState = STATE_DEAD;
			_animation.CrossFade(STATE_DEAD, 0.3f);
			GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, STATE_DEAD);

			_ghost.SetActive(true);
		}
	}

	/// <summary>
	/// Only logs the call.
	/// </summary>
	public virtual void OnKilledMedusa () {
		Debug.Log("OnKilledMedusa");
	}

	public virtual void OnGazeHit() {
		// This flag makes LateUpdate count toward stoneTransitionTime and skip input; the detached
		// body stays where it stood.
		_isBeingTurnedToStone = true;
		_soldierBody.parent = null;

		if (GetComponent<NetworkView>().isMine && _controller != null) {
			_soldierBody.Find("SoldierRigged:ShadowHead").gameObject.GetComponent<Renderer>().materials = _originalHeadMaterials;
		}

		// The head, shadow head and body meshes each fade to stoneTexture, and the stone effect
		// starts its colour fade; all of this runs on every instance.
		CrossFade crossFade = (CrossFade)_soldierBody.Find("SoldierRigged:Head").GetComponent(typeof(CrossFade));
		crossFade.CrossFadeTo(stoneTexture, new Vector2(0.0f, 0.0f), new Vector2(1.0f, 1.0f));
		CrossFade crossFade2 = (CrossFade)_soldierBody.Find("SoldierRigged:ShadowHead").GetComponent(typeof(CrossFade));
		crossFade2.CrossFadeTo(stoneTexture, new Vector2(0.0f, 0.0f), new Vector2(1.0f, 1.0f));
		CrossFade crossFade3 = (CrossFade)_soldierBody.Find("SoldierRigged:Body").GetComponent(typeof(CrossFade));
		crossFade3.CrossFadeTo(stoneTexture, new Vector2(0.0f, 0.0f), new Vector2(1.0f, 1.0f));
		((StoneEffect)_stoneEffect.GetComponent(typeof(StoneEffect))).StartTransition();

		soundController.volume = 0.25f;
		soundController.PlayOneShot(stoneEffectSound);

		if (GetComponent<NetworkView>().isMine && _controller != null) {
			var randomizer = new System.Random();
			string nextState;
			// An even choice between the two poses: NextDouble above 0.5 picks Petrified1,
			// anything else Petrified2. The ghost gets the same pose so it matches the body when
			// shown.
			if (randomizer.NextDouble() > 0.5) {
				nextState = STATE_PETRIFIED1;
			} else {
				nextState = STATE_PETRIFIED2;
			}

			_currentState = nextState;
			_animation.CrossFade(nextState, 0.3f);

			_ghostAnimation.CrossFade(nextState, 0.3f);
			GameController.Instance.GetComponent<NetworkView>().RPC("HandleAnimation", RPCMode.OthersBuffered, slot, nextState);

			OVRPlayerController playerController = (OVRPlayerController)_controller.GetComponent(typeof(OVRPlayerController));
			// Acceleration 0 stops the rig from moving until LateUpdate restores it at the end of
			// the transition.
			playerController.Acceleration = 0.0f;
		}
	}
}
