/*
 * Lays the module buttons out in a row 230 apart, centred on moduleWithFocus. Each frame, it
 * shrinks every button's "Background" child in proportion to its distance from the centre.
 */
using UnityEngine;

public class Swiper : MonoBehaviour 
{
	public GameObject[] moduleButtons;
    private Transform[] buttonBackgrounds;

	public int moduleWithFocus;
	private float maxYScale;
	public float minYScale;
	private float gapBetweenModules = 230f;

	void Awake () {
        buttonBackgrounds = new Transform[moduleButtons.Length];
        for (int i = 0; i < moduleButtons.Length; i++) {
            buttonBackgrounds[i] = moduleButtons[i].transform.Find("Background");
        }
		// Needs at least one button, and every button must have a "Background" child. The first
		// background's starting y scale sets the full size for all of them.
		maxYScale = buttonBackgrounds[0].transform.localScale.y;
		InitialSetPositions();
	}


	void InitialSetPositions () 
	{
		for(int i = 0 ; i < moduleButtons.Length ; i++)
		{
			float moduleXPos = 0f;
			if(i > moduleWithFocus)
				moduleXPos = (i - moduleWithFocus) * gapBetweenModules;
			else if(i < moduleWithFocus)
				moduleXPos = -(moduleWithFocus-i) * gapBetweenModules;

			// Wraps around at the ends: with 4 buttons and focus 0, the last button sits at -230
			// instead of 690.
			if(moduleWithFocus == 0 && i == moduleButtons.Length - 1)
				moduleXPos = -gapBetweenModules;
			else if(moduleWithFocus == moduleButtons.Length - 1 && i == 0)
				moduleXPos = gapBetweenModules;

			moduleButtons[i].transform.localPosition = new Vector3(moduleXPos ,0f,0f);
		}
	}

	// Update is called once per frame
	void Update () 
	{
        
		for(int i = 0 ; i < moduleButtons.Length ; i++)
		{
			float moduleXPos = moduleButtons[i].transform.localPosition.x;
			if(moduleXPos < 0)
				moduleXPos = -moduleXPos;
			Vector3 backgroundScale = buttonBackgrounds[i].transform.localScale;
			// Both axes shrink by |x| divided by 1.5, so a button at x = 230 loses about 153.3
			// from its full scale.
			backgroundScale.y = maxYScale - (moduleXPos/1.5f);
            backgroundScale.x = maxYScale - (moduleXPos / 1.5f);
            buttonBackgrounds[i].transform.localScale = backgroundScale;
		}
	}
}
