/*
 * Deactivates its GameObject at Start unless the game runs inside the Unity editor.
 */
using UnityEngine;

public class SetActiveIfEditor : MonoBehaviour
{
	private void Start()
	{
		base.gameObject.SetActive(Application.isEditor);
	}
}
