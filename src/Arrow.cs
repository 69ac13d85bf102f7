/*
 * Spawns as a networked arrow, pushes itself along its local up axis, and destroys itself on the
 * first collision or trigger contact. Only the copy owned by the local player reports soldier
 * hits, so a single peer sends the hit RPC.
 */
using UnityEngine;


public class Arrow : MonoBehaviour 
{


	private bool _isOwner;


	public AudioSource impactSoundController;

	// Use this for initialization
	void Start () {
		rigidbody.AddRelativeForce(new Vector3(0,3000,0));
		_isOwner = int.Parse(Network.player.ToString()) == int.Parse(networkView.owner.ToString());
	}
	
	void FixedUpdate () {
	
	}

	void OnCollisionEnter(Collision collision){
		impactSoundController.Play();
		Destroy(gameObject);
	}

	void OnTriggerEnter(Collider collider) {
		if(_isOwner) {
			if(collider.gameObject.tag == "Soldier") {
				// Skips soldiers already marked dead, so a dead soldier cannot be hit again.
				if(UnityMasterServer.Instance.GetPlayerDataByNetworkPlayer(collider.gameObject.transform.root.gameObject.networkView.owner).isDead == false){
					GameController.Instance.networkView.RPC("HandleBowHit", RPCMode.AllBuffered, collider.gameObject.transform.root.gameObject.networkView.owner);
					
				}
			}	
		}

		impactSoundController.Play();
		Destroy(gameObject);

	}
}
