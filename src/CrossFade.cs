/*
 * Cross-fades a renderer's material to a new texture. CrossFadeTo saves the start offset and scale
 * and puts the target in _BlendTex. Each Update then raises _Blend and lerps offset and scale by
 * _time until it reaches 1, when the target becomes the main texture and _Blend returns to 0.
 */
using UnityEngine;

public class CrossFade : MonoBehaviour {
	public float fadeTime = 1.0f;

	private bool _isFading = false;
	private float _time = 0.0f;
	private Texture2D _texture;
	private Vector2 _startOffset;
	private Vector2 _startScale;
	private Vector2 _offset;
	private Vector2 _scale;

	// Update is called once per frame
	void Update () {
		if (_isFading) {
			// With fadeTime 1 and frames of 0.02, _time gains 0.02 a frame, so the fade ends after
			// 50 frames.
			_time += Time.deltaTime / fadeTime;
			renderer.material.SetFloat("_Blend", Mathf.Clamp01(_time));
			renderer.material.mainTextureOffset = Vector2.Lerp(_startOffset, _offset, _time);
			renderer.material.mainTextureScale = Vector2.Lerp(_startScale, _scale, _time);

			if (_time >= 1.0f) {
				renderer.material.mainTexture = _texture;
				renderer.material.SetFloat("_Blend", 0.0f);
				_isFading = false;
			}
		}
	}

	public void CrossFadeTo (Texture2D texture, Vector2 offset, Vector2 scale) {
		_texture = texture;
		_offset = offset;
		_scale = scale;
		_startOffset = renderer.material.mainTextureOffset;
		_startScale = renderer.material.mainTextureScale;
		renderer.material.SetTexture("_BlendTex", texture);
		_isFading = true;
		_time = 0.0f;
	}
}
