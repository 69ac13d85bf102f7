/*
 * Component holding a public TextMesh field for a room's name.
 */
using UnityEngine;

public class RoomIcon : MonoBehaviour 
{
	public TextMesh roomName;
	
	void Awake()
	{
	}
	
	void OnDestroy()
	{
	
	}
	
	void FixedUpdate()
	{
	}
}
