/*
 * On start, switches the target behaviour (or the first MonoBehaviour on this object when none is
 * assigned) off, turns it back on when enableOnWindows is set, then logs its state.
 */
using UnityEngine;

public class EnableObjectByPlatform : MonoBehaviour 
{
	public MonoBehaviour target;
	
	public bool enableInEditor = true;
	public bool enableOnWindows = true;
	public bool enableOnMac = true;
	public bool enableOniOS = true;
	public bool enableOnAndroid = true;
	
	void Start()
	{
		if(target == null)
		{
			target = gameObject.GetComponents<MonoBehaviour>()[0];
		}
		
		target.enabled = false;
		
		if(enableOnWindows)
		{
			target.enabled = true;
		}

		Debug.Log("target " + target.name + " is " + (target.enabled ? "enabled" : "disabled"));
	}
}
