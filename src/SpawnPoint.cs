/*
 * Marks the spot in the editor with a red 1 by 2 by 1 wire box.
 */
using UnityEngine;

public class SpawnPoint : MonoBehaviour {
	void OnDrawGizmos() {
		Gizmos.color = new Color(1,0,0,1.0f);
		Gizmos.DrawWireCube(transform.position, new Vector3(1, 2, 1));
	}
}
