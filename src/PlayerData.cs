/*
 * Per-player record; networkPlayer and slot default to -1, meaning unassigned.
 */
using UnityEngine;

public class PlayerData {
	public string name;
	public int networkPlayer = -1;
	public int slot = -1;
	public GameObject model = null;
	public bool isDead;
	public bool gameLoaded;
}
