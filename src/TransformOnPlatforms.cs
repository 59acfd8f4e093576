/*
 * When the windows flag is set, forces the local position, rotation (given as Euler angles) and
 * scale chosen in the inspector, or deactivates the object. It reapplies these on every frame.
 */
using UnityEngine;

public class TransformOnPlatforms : MonoBehaviour {
	public bool changePosition;
	public Vector3 newPosition;
	public bool changeRotation;
	public Vector3 newEulerAngles;
	public bool changeScale;
	public Vector3 newScale = Vector3.one;
	public bool disable;
	
	public bool iOS;
	public bool android;
	public bool windows;
	public bool mac;
	public bool editor;
	
	void Start() {
		DoAction();
	}
	
	void Update() {
		DoAction();
	}
	
	void DoAction() {
		if(windows) {
		// Deactivating stops later Update calls, but the transform changes below still apply in
		// this same call.
		if(disable) {
				gameObject.SetActive(false);
			}
		
			if(changePosition) {
				transform.localPosition = newPosition;
			}
			
			if(changeRotation) {
				transform.localRotation = Quaternion.Euler(newEulerAngles);
			}

			if(changeScale) {
                transform.localScale = newScale;
			}
		}
	}
}
