/*
 * Drives a shape-pack card in the explorer. While enabled, clicks on it go to
 * ShapeExplorer.SelectPack, and dragging moves the explorer's featured camera. BeginFlip turns the
 * card half a revolution about local y with iTween. A coroutine hides or shows the front texture a
 * third of the way through the turn. The _flipping flag blocks a second flip until iTween calls
 * FlipComplete.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShapePackObject : MonoBehaviour
{
	public ShapeExplorer.ShapePackData packData;
	public UITexture frontTexture;
	public GameObject loadingIndicator;
	private bool _isFlipped;
	public float packFlipTime = 0.5f;
	public bool IsFlipping 
	{
		get
		{
			return _flipping;
		}
	}
	private bool _flipping;

	void Awake() 
	{
		GetComponent<UIDragCamera>().draggableCamera = ShapeExplorer.Instance.featuredDraggableCamera;
	}

	/// <summary>
	/// The handler is added here and removed in OnDisable, so repeated enable and disable cycles do
	/// not stack duplicate click handlers.
	/// </summary>
	void OnEnable() 
	{
		UIEventListener listener = UIEventListener.Get(gameObject);
		listener.onClick += ShapeExplorer.Instance.SelectPack;
	}

	void OnDisable()
	{
		UIEventListener listener = UIEventListener.Get(gameObject);
		listener.onClick -= ShapeExplorer.Instance.SelectPack;
	}

	public void SetData(ShapeExplorer.ShapePackData packData)
	{
		this.packData = packData;
		LoadPackInfo();
	}

	public void LoadPackInfo()
	{
	}

	public void CreateCards()
	{
	}

	public void ResetToFrontFace()
	{
		transform.localRotation = Quaternion.identity;
		_isFlipped = false;
		frontTexture.gameObject.SetActive(true);
	}

	public void BeginFlip(float delay = 0f)
	{
		if (_flipping) return;
		_flipping = true;
		// The face state toggles as the flip starts, and the coroutine reads it later to decide
		// whether the front texture is visible.
		_isFlipped = !_isFlipped;
		// iTween's RotateBy amounts are in full turns, so y = 0.5 is a 180° turn; FlipComplete is
		// called on this object when it finishes.
		iTween.RotateBy(gameObject, iTween.Hash("y", 0.5f, "delay", delay, "islocal", true, "time", packFlipTime, "easetype", "easeOutCubic", "oncomplete", "FlipComplete", "oncompletetarget", gameObject));
		StartCoroutine(FlipPackUVs(delay));
	}
	IEnumerator FlipPackUVs(float delay)
	{
		yield return new WaitForSeconds(delay + packFlipTime / 3f);
		frontTexture.gameObject.SetActive(!_isFlipped);
	}

	private void FlipComplete()
	{
		_flipping = false;
	}

	public void UnlockMesh(string meshId)
	{
		if (packData.meshIdsInPack.Contains(meshId))
		{
		}
	}

	public void ShowMorePressed(GameObject go = null)
	{
		ShapeExplorer.Instance.featuredUiButton.ChangeSelection(false);
	}
}
