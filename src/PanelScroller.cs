/*
 * Scrolls a clipped scroll view by one step when this button is clicked, and animates the move
 * over the following frames. OnClick works out a clamped target clip position along the button's
 * axis and sets isScrolling, and LateUpdate then lerps the clip centre from start to target until
 * it arrives. Clicking stops the paired opposite button's animation. In the Down and Right
 * directions, a step cut short by the content's end sends a message to eventReceiver so that more
 * content can load, after which the target is recomputed against the new bounds.
 */
using UnityEngine;

/// <summary>
///	adds scolling to panel
/// </summary>
public class PanelScroller : MonoBehaviour
{
    public enum Direction
    {
        Up,
        Down,
        Left,
        Right,
    }

    public Direction direction = Direction.Right;

    public UIScrollView panelToScroll;
    public PanelScroller oppositeDirectionButton;

    /// <summary>
    /// Object that should react to SetActive(true) event once panel is moved
    /// </summary>
    public GameObject eventReceiver;

    public string functionName = "OnEndReached";

    /// <summary>
    /// additional shift when button is clicked to move the panel in pixels
    /// </summary>
    public int additionalShift = 0;

    /// <summary>
    /// indicates thats panel scrolling is still in progress
    /// </summary>
    [HideInInspector]
    public bool isScrolling = false;

    /// <summary>
    /// where should panel end scrolling  
    /// </summary>
    private Vector3 vPanelEndPosition;

    /// <summary>
    /// where panel starts scrolling
    /// </summary>
    private Vector3 vPanelStartPosition;
    
    /// <summary>
    /// Time of the latest click; the lerp factor grows from zero starting at this moment.
    /// </summary>
    private float fStartTime;

    private void LateUpdate()
    {
        /// scroll panel if it needs to be moved
        if (isScrolling)
        {
            Vector4 finalClipRgn = panelToScroll.panel.finalClipRegion;

            float fStep;

            // fStep sets the speed: the move takes distance / (2 * clip size) seconds, e.g. 600
            // units with z 300 takes one second; equal start and end use 1 so nothing is divided
            // by zero.
            if(direction == Direction.Left || direction == Direction.Right)
                fStep = vPanelEndPosition.x == vPanelStartPosition.x ? 1.0f : 2 * finalClipRgn.z / Mathf.Abs(vPanelEndPosition.x - vPanelStartPosition.x);
            else
                fStep = vPanelEndPosition.y == vPanelStartPosition.y ? 1.0f : 2 * finalClipRgn.w / Mathf.Abs(vPanelEndPosition.y - vPanelStartPosition.y);
            
            // Lerp clamps its factor at 1, so the position lands exactly on the end, which lets
            // the equality check below stop the scroll.
            Vector3 vNewPosition = Vector3.Lerp(vPanelStartPosition, vPanelEndPosition, (Time.time - fStartTime) * fStep);

            /// Let panel know where it has to be
            Vector3 vOffset;

            // Only the scrolling axis gets an offset, the gap between the desired and the current
            // clip centre, so the other axis stays where it is.
            if(direction == Direction.Left || direction == Direction.Right)
                vOffset = new Vector3(vNewPosition.x - finalClipRgn.x, 0.0f, 0.0f);
            else
                vOffset = new Vector3(0.0f, vNewPosition.y - finalClipRgn.y, 0.0f);

            panelToScroll.MoveRelative(-vOffset);

            /// when panel reach the end stop this process
            if (vNewPosition == vPanelEndPosition)
            {
                isScrolling = false;
            }
        }
    }

    private void OnClick()
    {
		// Does nothing when there is no clipped panel, or when the content can't move along this
		// button's axis.
		if(panelToScroll == null || panelToScroll.panel == null || panelToScroll.panel.clipping == UIDrawCall.Clipping.None)
			return;
		
		if(((direction == Direction.Left) || (direction == Direction.Right)) && !panelToScroll.shouldMoveHorizontally)
			return;
		if(((direction == Direction.Up) || (direction == Direction.Down)) && !panelToScroll.shouldMoveVertically)
			    return;
		
		Vector4 finalClipRgn = panelToScroll.panel.finalClipRegion;
        Bounds finalContentRgn = panelToScroll.bounds;
        Vector3 vContentSize = finalContentRgn.size;

        // Stops the opposite button's animation so only one button drives the panel;
        // oppositeDirectionButton must be assigned.
        if (oppositeDirectionButton.isScrolling)
        {
            oppositeDirectionButton.isScrolling = false;
        }

        vPanelStartPosition = new Vector3(finalClipRgn.x, finalClipRgn.y, 0.0f);

        // While a scroll is still running, the end keeps its previous target, so repeated clicks
        // stack steps, e.g. two quick Right clicks aim two steps away.
        if (!isScrolling)
        {
            vPanelEndPosition = vPanelStartPosition;
        }

        fStartTime = Time.time;

        switch (direction)
        {
            case Direction.Down:
                // fMaxClipY is one page past the next step; if it falls below the content's
                // bottom, the target clamps there, e.g. end 0, w 300, content 500 gives -600 <
                // -500, so the target is -200.
                float fMaxClipY = vPanelEndPosition.y - 2 * finalClipRgn.w - additionalShift;

                float fNewYPosition = fMaxClipY < -vContentSize.y ? -vContentSize.y + finalClipRgn.w : vPanelEndPosition.y - finalClipRgn.w - additionalShift;

                //send an event now when more content is loaded
                if(eventReceiver != null && (vPanelEndPosition.y - fNewYPosition) < finalClipRgn.w + additionalShift)
                {
                    // Fires when the step is shorter than a full page, as in the -200 example (200
                    // < 300); the receiver may add content, so the bounds are refreshed and the
                    // target is recomputed.
                    eventReceiver.SendMessage(functionName, SendMessageOptions.DontRequireReceiver);
                    panelToScroll.InvalidateBounds();
                    vContentSize = panelToScroll.bounds.size;
                    fMaxClipY = vPanelEndPosition.y - 2*finalClipRgn.w - additionalShift;
                    fNewYPosition = fMaxClipY < -vContentSize.y ? -vContentSize.y + finalClipRgn.w : vPanelEndPosition.y - finalClipRgn.w - additionalShift;
                }

                // No animation when the target equals the current clip y.
                isScrolling = fNewYPosition == finalClipRgn.y ? false : true;
                vPanelEndPosition += new Vector3(0.0f, fNewYPosition - vPanelEndPosition.y, 0.0f);
                break;
            case Direction.Up:
                // Clamps at the top edge 0, e.g. end -200 with w 300 gives 100 > 0, so the target
                // is 0.
                float fMinClipY = vPanelEndPosition.y + finalClipRgn.w + additionalShift;

                fNewYPosition = fMinClipY > 0.0f ? 0.0f : vPanelEndPosition.y + finalClipRgn.w + additionalShift;

                isScrolling = fNewYPosition == finalClipRgn.y ? false : true;
                vPanelEndPosition += new Vector3(0.0f, fNewYPosition - vPanelEndPosition.y, 0.0f);
                break;
            case Direction.Left:
                // Steps left by z plus the shift, or clamps to 0, e.g. end 500 with z 300 gives
                // 200, while end 250 gives 0.
                float fMinClipX = vPanelEndPosition.x > finalClipRgn.z + additionalShift ? vPanelEndPosition.x - finalClipRgn.z - additionalShift : 0.0f;

                isScrolling = fMinClipX == finalClipRgn.x ? false : true;
                vPanelEndPosition += new Vector3(fMinClipX - vPanelEndPosition.x, 0.0f, 0.0f);
                break;
            case Direction.Right:
				// Steps right unless one more page would pass the content width, e.g. z 300, width
				// 800: from 0 the target is 300; from 300, 900 ≥ 800 clamps it to 500.
				float fMaxClipX = vPanelEndPosition.x + 2 * finalClipRgn.z + additionalShift < vContentSize.x ? vPanelEndPosition.x + finalClipRgn.z + additionalShift : vContentSize.x - finalClipRgn.z;
				
				//send an event now when more content is loaded
                if(eventReceiver != null && (fMaxClipX - vPanelEndPosition.x) < finalClipRgn.z + additionalShift)
                {
                    // The clamped 200-unit step above is shorter than 300, so the receiver is
                    // notified and the target is rebuilt from the refreshed content size.
                    eventReceiver.SendMessage(functionName, SendMessageOptions.DontRequireReceiver);
                    panelToScroll.InvalidateBounds();
                    vContentSize = panelToScroll.bounds.size;
                    fMaxClipX = vPanelEndPosition.x + 2*finalClipRgn.z + additionalShift < vContentSize.x ? vPanelEndPosition.x + finalClipRgn.z + additionalShift : vContentSize.x - finalClipRgn.z;
                }
				
                isScrolling = fMaxClipX == finalClipRgn.x ? false : true;
				vPanelEndPosition += new Vector3(fMaxClipX - vPanelEndPosition.x, 0.0f, 0.0f);
				break;
        }
    }
}
