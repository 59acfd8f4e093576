/*
 * Serializable settings for a tutorial popup: a root panel, start, next and complete callbacks,
 * ordered Steps that each pair a panel with buttons to highlight, plus overlay, control and
 * locking options.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class Step
{
	public GameObject panel;
	public GameObject[] buttonsToHighlight;
}

[System.Serializable]
public class PopupTutorial 
{
	public GameObject rootPanel;
	public string name;
	
	public EventDelegate onStart;
	public EventDelegate onNext;
	public EventDelegate onComplete;
	
	public List<Step> steps = new List<Step>();
	
	public List<string> showControls = new List<string>();
	public List<int> lockShapeIds = new List<int>();
	
	public bool requiresOverlay;
	public bool hideShapeControls;
	public bool lockMovement;
	
	//-- In Game Tutorial Popups
	public bool unlocked;
	public Challenge challenge;
}
