/*
 * Scrolls a UILabel back and forth when its text is wider than the enclosing UIPanel. Update polls
 * the text each frame; on a change it creates or retunes a looping TweenPosition, or stops it and
 * restores startX when the text fits.
 */
using UnityEngine;
using System;

public class LabelScroller : MonoBehaviour {
	public UILabel label = null;
	public float startX;
	public AnimationCurve animCurve = null;
	public string previousText = String.Empty;
	public float pixelsPerSecond = 10;
	public bool centerAligned = false;

	void Start() {
		if( label == null ) {
			label = gameObject.GetComponent<UILabel>();
		}
	}
	
	public void OnLabelTextChanged() {
        previousText = label.text;

        int labelWidth = label.width;	
		UIPanel panel = NGUITools.FindInParents<UIPanel>(label.gameObject);
		if( panel!= null ) {
			// Left-aligned labels get 10 px of slack; centred labels get none.
			if (!centerAligned && labelWidth > (panel.width - 10) || centerAligned && labelWidth > panel.width)
            {
				TweenPosition tw = label.GetComponent<TweenPosition>();
				if( tw == null ) {
					tw = label.gameObject.AddComponent<TweenPosition>();
					// startX is captured only when the tween is first created.
					startX = transform.localPosition.x;
					tw.from.x = startX;
					tw.from.y = transform.localPosition.y;
					tw.to.y = transform.localPosition.y;
					tw.style = UITweener.Style.Loop;
					tw.animationCurve = animCurve;
				}
				if( tw != null ) {
					tw.enabled = true;
                    if(centerAligned) {
                        // Centred text swings evenly around startX. For example, a 300-wide label
                        // in a 200-wide panel gives a factor of 60, from startX-60 to startX+60.
                        float factor = (labelWidth - panel.width + 20) / 2;
                        tw.from.x = startX - factor;
                        tw.to.x = startX + factor;
                    }
                    else {
                        // Left-aligned text moves left by the overflow plus 20. For example, 300
                        // in 200 ends at startX-120.
                        tw.to.x = startX - (labelWidth - panel.width) - 20;
                    }

					// At 10 px/s, the 120 px example takes 12 s.
					tw.duration = Mathf.Abs(tw.to.x - startX) / pixelsPerSecond;
					tw.PlayForward();
				}
			}
			else {
				TweenPosition tw = label.GetComponent<TweenPosition>();
				
				if( tw != null && tw.enabled ) {
					tw.enabled = false;
					label.transform.localPosition = new Vector3(startX, label.transform.localPosition.y, 0);
				}
			}
		}
	}

    void Update() {
        if(label != null && previousText != label.text) {
            OnLabelTextChanged();
        }
    }

}
