/*
 * Fades this object's material colour from its value at StartTransition to opaque white; the blend
 * advances by a third per second, so the fade takes about three seconds.
 */
using UnityEngine;

public class StoneEffect : MonoBehaviour {
	public Texture2D stoneTexture;

	private float _rate = 1.0f / 3.0f;
	private bool _isStarted = false;
	private float _time = 0.0f;
	private Color _startColor;
	private Color _endColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);

	// Update is called once per frame
	void Update () {
		if (_isStarted) {
			renderer.material.color = Color.Lerp(_startColor, _endColor, _time);

			// Color.Lerp clamps its factor, so a last step past 1 still gives white.
			if (_time < 1.0f) {
				_time += Time.deltaTime * _rate;
			}
		}
	}

	public void StartTransition () {
		_startColor = renderer.material.color;
		_isStarted = true;
		_time = 0.0f;
	}
}
