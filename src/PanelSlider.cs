/*
 * Slides a UI panel in or out along one axis by a distance equal to the panel's widget bounds
 * minus the size of a button that stays visible. StartSliding works out the distance and target
 * position. Update then calls SlideVertical or SlideHorizontal each frame until that distance is
 * covered, snaps to the target and calls PanelSlideFinished. A second StartSliding call during a
 * slide reverses the motion from the current position. isSlideIn gives the direction of the next
 * or current move and flips when a slide ends.
 */
using UnityEngine;

public class PanelSlider : MonoBehaviour {
	/// <summary>
	/// Direction flag: true moves the panel towards +x or +y, false towards −x or −y. It is
	/// inverted at the end of every completed slide and on every mid-slide reversal.
	/// </summary>
	public bool isSlideIn = false;
	public bool currentlySliding = false;
	public float slideSpeed = 0.1f;
	/// <summary>
	/// Despite its name, this holds the remaining vertical distance to travel in the current slide.
	/// It is reset to 0 when the slide completes.
	/// </summary>
	public float slideVerticalVelocity = 0f;
	public float slideHorizontalVelocity = 0f;
	public EnuSlideType slideType = EnuSlideType.Vertical;
	bool isSlide = false;
	public float slideButtonHeight = 0f;
	public float slideButtonWidth = 0;
	
	Vector3 moveVector = Vector3.zero;
	/// <summary>
	/// Total distance moved so far in the current slide. Each frame's step is slideSpeed plus this
	/// value, so the steps grow: with slideSpeed 0.1 they are 0.1, 0.2, 0.4, 0.8, giving 0.1, 0.3,
	/// 0.7, 1.5 in total.
	/// </summary>
	private float termenalVelocity = 0f;
	public Collider panelCollider;
	private Vector3 basePosition;
	/// <summary>
	/// True once an odd number of slides have completed, because isSlideIn then differs from its
	/// value at Start.
	/// </summary>
	public bool IsVisible { get { return (initialSlideInState != isSlideIn); } }
	/// <summary>
	/// During a slide isSlideIn still holds the pre-flip value, so negating it predicts the state
	/// after the slide finishes.
	/// </summary>
	public bool WillBeVisible { get { return (currentlySliding ? !isSlideIn : isSlideIn); } }
	bool initialSlideInState;

	/// <summary>
	/// Exact end position of the current slide. The panel snaps here so that the overshoot of the
	/// growing steps is removed.
	/// </summary>
	Vector3 accuratePostion = Vector3.zero;

	public GameObject hideButton;
	
	public static bool bottomPanelVisible = false;

	void Start() {
		// Captured once so that IsVisible can compare later states against the starting one.
		initialSlideInState = isSlideIn;
	}

	// Update is called once per frame
	void Update () 
	{
		if(isSlide == true)
		{
			if(slideType == EnuSlideType.Vertical)
			{
				SlideVertical();
			}
			else
			{
				SlideHorizontal();
			}
		}
	}

	public void StartSliding()
	{
		//restrict sliding until the last one is done
		currentlySliding = true;
		
		// Includes child widgets, so the slide distance covers the whole panel content.
		Bounds widgetBound = NGUIMath.CalculateRelativeWidgetBounds(transform, true);
		// Make sure to mark this panel as visible if it's showing
		if(hideButton) {
			if(!IsVisible) {
				// Mark this as the visible panel
				GenericEventHandler.Instance.visiblePanel = this;
			} else {
				// This panel is about to be destroyed - make sure its not still marked as visible
				if(GenericEventHandler.Instance.visiblePanel == this) {
					GenericEventHandler.Instance.visiblePanel = null;
				}
			}
		}
		
		// No slide in progress: start a fresh one from the current position.
		if(isSlide == false)
		{
			isSlide = true;
			basePosition = transform.localPosition;
			
			if(slideType == EnuSlideType.Vertical)
			{
				// Example: bounds 300 high with slideButtonHeight 40 gives a 260 travel, leaving
				// 40 units of the panel on screen.
				slideVerticalVelocity = widgetBound.size.y - slideButtonHeight;
				
				if(isSlideIn)
				{
					accuratePostion = new Vector3(transform.localPosition.x,transform.localPosition.y + slideVerticalVelocity,transform.localPosition.z);
				}
				else
				{
					accuratePostion = new Vector3(transform.localPosition.x,transform.localPosition.y - slideVerticalVelocity,transform.localPosition.z);
				}
			}
			else
			{
				slideHorizontalVelocity = widgetBound.size.x - slideButtonWidth;
				
				if(isSlideIn)
				{
					accuratePostion = new Vector3(transform.localPosition.x + slideHorizontalVelocity,transform.localPosition.y ,transform.localPosition.z);
				}
				else
				{
					accuratePostion = new Vector3(transform.localPosition.x - slideHorizontalVelocity ,transform.localPosition.y,transform.localPosition.z);
				}
			}
		}
		else
		{
			// A slide is in progress: reverse it from wherever the panel currently is.
			isSlideIn = !isSlideIn;
			termenalVelocity = 0f;
			
			// When heading back towards −, the stored start and end positions swap roles so the
			// distance below is measured from the correct end.
			if(isSlideIn == false)
			{
				Vector3 tempVector = accuratePostion;
				accuratePostion = basePosition;
				basePosition = tempVector;
			}
			
			if(slideType == EnuSlideType.Vertical)
			{
				if(isSlideIn)
				{
					// Remaining distance is just how far the panel has moved away from
					// basePosition, which becomes the target.
					slideVerticalVelocity = Mathf.Abs(basePosition.y - transform.localPosition.y);
					
					accuratePostion = new Vector3(basePosition.x,basePosition.y ,basePosition.z);
				}
				else
				{
					// Remaining distance is the full travel minus the part already covered.
					// Example: travel 260 with the panel 100 away from basePosition leaves 160.
					slideVerticalVelocity = widgetBound.size.y - slideButtonHeight - Mathf.Abs(basePosition.y - transform.localPosition.y);
					
					accuratePostion = new Vector3(basePosition.x, basePosition.y - (widgetBound.size.y - slideButtonHeight),basePosition.z);
				}
			}
			else
			{
				if(isSlideIn)
				{
					slideHorizontalVelocity = Mathf.Abs(basePosition.x - transform.localPosition.x);
					accuratePostion = new Vector3(basePosition.x,basePosition.y ,basePosition.z);
				}
				else
				{
					slideHorizontalVelocity = widgetBound.size.x - slideButtonWidth - Mathf.Abs(basePosition.x - transform.localPosition.x);
					accuratePostion = new Vector3(basePosition.x - (widgetBound.size.x - slideButtonWidth),basePosition.y,basePosition.z);
				}
			}
			isSlide = true;
		}
	}
	
	void SlideVertical()
	{
		// The step includes the distance already moved, so the slide accelerates.
		moveVector = new Vector3(0,slideSpeed + termenalVelocity,0);
		
		if(isSlideIn == true)
		{
			transform.localPosition += moveVector;
		}
		else
		{
			transform.localPosition -= moveVector;
		}
		
		termenalVelocity += moveVector.y;
		
		// Finishes on the first frame the accumulated distance exceeds the target distance. A
		// target distance of 0 or less therefore ends after one frame.
		if(termenalVelocity > slideVerticalVelocity)
		{
			isSlide = false;
			termenalVelocity = 0f;
			slideVerticalVelocity = 0f;
			transform.localPosition = accuratePostion ;
			accuratePostion = Vector3.zero;
			isSlideIn = !isSlideIn;
            // Reports the new isSlideIn state to listeners only after the flip.
            EventDelegatemanager.PanelScroller(gameObject, isSlideIn);
			PanelSlideFinished();
		}
	}
	
	void SlideHorizontal()
	{
		moveVector = new Vector3(slideSpeed + termenalVelocity ,0 ,0);
		
		if(isSlideIn == true)
		{
			transform.localPosition += moveVector;
		}
		else
		{
			transform.localPosition -= moveVector;
		}
		
		termenalVelocity += moveVector.x;
		
		if(termenalVelocity > slideHorizontalVelocity)
		{
			isSlide = false;
			termenalVelocity = 0f;
			slideVerticalVelocity = 0f;
			slideHorizontalVelocity = 0f;
			transform.localPosition = accuratePostion ;
			
			accuratePostion = Vector3.zero;
			isSlideIn = !isSlideIn;
            EventDelegatemanager.PanelScroller(gameObject, isSlideIn);
			PanelSlideFinished();
		}
	}

	void PanelSlideFinished() {
		currentlySliding = false;
		// Only objects whose name contains "SlidePanel" re-enable the colour colliders. The block
		// size panel is shown only for the voxel slide panel, only when isSlideIn is now true and
		// only when no game is active.
		if(gameObject.name.Contains("SlidePanel")) {
            ReferenceManagerStart.Instance.SetColourColliderState(true);
			if(this == ReferenceManagerStart.Instance.slidePanelVoxel) {
				ReferenceManagerStart.Instance.blockSizePanel.SetActive(isSlideIn && GameMaker.Instance.activeGame == null);
			}
		}

		bottomPanelVisible = false;
	}
	
	/// <summary>
	/// Hides by simulating a click on the hide button, and only when that button is active in the
	/// hierarchy, so the button's own handler does the work.
	/// </summary>
	public void ForceHide() {
		if(hideButton && hideButton.activeInHierarchy) {
			hideButton.SendMessage("OnClick");
		}
	}
}
