/*
 * Makes the child light named "Lightsource" flicker by easing its intensity toward random targets.
 * The bounds are percentages divided by 100, so the defaults give targets between 0.75 and 1.10.
 */
using System;
using UnityEngine;


public class Flicker : MonoBehaviour 
{
	public float flickerSpeed = 0.05f;
	public float lowIntensity = 75;
	public float highIntensty = 110;

	private GameObject _light;
	private float _startTime;
	private bool _isAnimating;
	private float _targetIntensity;

	// Use this for initialization
	void Start () {
		_light = transform.Find("Lightsource").gameObject;
	}
	
	// Update is called once per frame
	void Update () {
		if (_isAnimating == false){
			_targetIntensity = UnityEngine.Random.Range(lowIntensity,highIntensty)/100;
			_isAnimating = true;
			_startTime = Time.time;
			return;
		} else {
			_light.light.intensity= Mathf.Lerp(_light.light.intensity, _targetIntensity, (Time.time - _startTime) * flickerSpeed);

			// Once the intensity is within 0.01 of the target, the next frame picks a new target.
			if (Mathf.Abs(_light.light.intensity-_targetIntensity) < 0.01f){
				_isAnimating = false;
			}
		}
	}
}
