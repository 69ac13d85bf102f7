using UnityEngine;

public class Button : MonoBehaviour {
	
	private Transform _light;
	private Transform _textMesh;
	private Vector3 _initialScale;
	
	public virtual void Awake()
	{
		_light = transform.Find("Highlight");
		_textMesh = transform.Find("Text");
		_initialScale = _textMesh.localScale;
		UnHighlight();
	}
	
	public virtual void Highlight() 
	{
		//set the highlight color of metal to be visible
		for(int i = 0; i < this.transform.childCount; i++) {
			Transform child = this.transform.GetChild(i);
			if(child.renderer != null) {
				if(child.renderer.material.name == "EmissiveMarble (Instance)" || child.renderer.material.name == "EmissiveMarble") {
					child.renderer.material.color = new Color(0.5f, 0.5f, 0.5f, 1);
				}
			}
		}
		
		//turn on the highlight over the button
		_light.gameObject.SetActive(true);
		
		//make the text larger
		_textMesh.localScale *= 1.1f;
	}
	
	public virtual void UnHighlight()
	{
		//set the highlight color of the metal to be dark grey / silver
		for(int i = 0; i < this.transform.childCount; i++) {
			Transform child = this.transform.GetChild(i);
			if(child.renderer != null) {
				if(child.renderer.material.name == "EmissiveMarble (Instance)" || child.renderer.material.name == "EmissiveMarble") {
					child.renderer.material.color = new Color(0.25f, 0.25f, 0.25f, 1);
				}
			}
		}
		
		//turn off the highlight
		_light.gameObject.SetActive(false);
		
		//reset the text size
		_textMesh.localScale = _initialScale;
	}
}
