/*
 * Button whose SetText writes to a TextMesh found among its children on wake.
 */
using UnityEngine;

public class TextButton : Button {
	private TextMesh _text;
	
	public override void Awake(){
		base.Awake();
		
		_text = gameObject.GetComponentInChildren(typeof(TextMesh)) as TextMesh;
	}
	
	public void SetText(string text){
		_text.text = text;
	}
}
