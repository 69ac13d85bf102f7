/*
 * Test scene setup that spawns the player and controller prefabs at (0, 2, 0) and hands the
 * controller object to the player's control script in Start.
 */
using UnityEngine;

//TESTING ONLY

public class TestController : MonoBehaviour {
	public GameObject prefab;
	public GameObject controllerPrefab;
	private GameObject _player;
	private GameObject _controller;
	
	private PlayerController _controlScript;
	// Use this for initialization
	void Start () {
		_player = (GameObject)Instantiate(prefab, new Vector3(0, 2, 0), Quaternion.identity);
		_controller = (GameObject)Instantiate(controllerPrefab, new Vector3(0, 2, 0), Quaternion.identity);
		// Looked up by string name; if no such component exists this is null and Init throws.
		_controlScript = (PlayerController)_player.GetComponent("SoldierController");
		_controlScript.Init(_controller, 0.0f);
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
