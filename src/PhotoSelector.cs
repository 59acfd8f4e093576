/*
 * Shows one photo attached to a design as a thumbnail tile. SetPhotoInfo binds a PhotoInfo, starts
 * a thumbnail download if needed and listens for that object's change event. OnPhotoChanged
 * redraws the tile, cropping the texture to fill it. NGUI's OnPress, OnDrag and Update form a tap
 * detector: a tap on an empty slot opens an upload prompt, and a tap on a photo requests its
 * full-resolution image. The design's author gets accept and remove buttons for photos not yet
 * accepted.
 */
using UnityEngine;
using SmartLocalization;

public class PhotoSelector : MonoBehaviour {
	public PhotoInfo photoInfo;

	public UITexture textureObject;

	public UISprite backgroundSprite;
	public UISprite plusSprite;
	public UISprite selectionSprite;

	public GameObject acceptButton;
	public GameObject removeButton;

	/// <summary>
	/// Tap limits: a press that moves more than 10 pixels or is held longer than 1 second is not
	/// treated as a tap.
	/// </summary>
	private static float MAX_DRAG_THRESHOLD_FOR_TAP = 10f;
	private static float MAX_TIME_FOR_TAP = 1f;
	
	private bool isPressed = false;
	private Vector2 mouseDownLocation;
	private bool dragged;
	private float timePressed;

	public LoadingIndicator loadingIndicator;

	private void Awake () {
        // The click handlers are attached only once, in Awake, and only when the buttons are
        // assigned.
        if (removeButton != null) {
            UIEventListener.Get(removeButton).onClick += OnRemoveButtonClicked;
        }
        if (acceptButton != null) {
            UIEventListener.Get(acceptButton).onClick += OnAcceptButtonClicked;
		}
	}

	private void OnDestroy () {
		if (photoInfo != null) {
			photoInfo.onPhotoChangedE -= OnPhotoChanged;
		}
	}

	public void SetPhotoInfo (PhotoInfo info) {
		photoInfo = info;
		// Only Reset and OnDestroy remove this handler, so the tile redraws whenever the bound
		// PhotoInfo reports a change.
		photoInfo.onPhotoChangedE += OnPhotoChanged;

        // Downloads the thumbnail only when none is loaded and a URL exists. The loading indicator
        // stays up until OnPhotoChanged receives a texture.
        if (photoInfo.photoThumbnail == null && !string.IsNullOrEmpty(info.thumbnailUrl)) {
			MakerAssets.Instance.StartCoroutine (
				SocialManager.Instance.LoadTextureWWW (photoInfo.thumbnailUrl, photoInfo.photoUID.ToString (), DesignManager.Instance.selectedDesign.globalUID, false, true, true, null));
			ShowLoadingIndicator (); 
		}
		// Draws immediately with whatever is already loaded.
		OnPhotoChanged ();

		// Accept and remove are offered only to the design's author and only while the photo is
		// unaccepted.
		if (photoInfo != null && !photoInfo.isAccepted && DesignManager.Instance.selectedDesign.authorID == SocialManager.Instance.m_nUserID) {
			acceptButton.SetActive (true);
			removeButton.SetActive (true);
		}
	}

	void Update() {
		if(!dragged && isPressed) {
			if(SocialManager.Instance.application == EnuApplication.Pictodeck ||
				 SocialManager.Instance.application == EnuApplication.Maker3D ||
				 SocialManager.Instance.application == EnuApplication.StickABug) {
				// For these three applications a long press cancels the pending tap, so releasing
				// after more than a second does nothing.
				if (Time.time - timePressed > MAX_TIME_FOR_TAP) {
					isPressed = false;
				}
			}
		}
	}

	/// <summary>
	/// Returns the tile to its empty state. It unsubscribes first, so a later change to the old
	/// PhotoInfo cannot redraw the tile.
	/// </summary>
	public void Reset () {
		if (photoInfo != null) {
			photoInfo.onPhotoChangedE -= OnPhotoChanged;
			photoInfo = null;
		}
		HideLoadingIndicator ();
		textureObject.mainTexture = null;
		textureObject.enabled = false;
		backgroundSprite.enabled = true;
		plusSprite.enabled = false;
		selectionSprite.enabled = false;
		acceptButton.SetActive (false);
		removeButton.SetActive (false);
	}

	void OnPress(bool pressed) {
		if(pressed) {
			isPressed = true;
			mouseDownLocation = UICamera.currentTouch.pos;
			timePressed = Time.time;
		} else {
			if(!dragged && isPressed) {
				// A visible plus sprite marks an empty slot. The popup's result is routed to
				// ChooseImage on this object.
				if(plusSprite.enabled) {
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("InfoLincense3DPrint").ToUpper(), lm.GetTextValue("PopupContentImageUpload"), lm.GetTextValue("ButtonOk"), lm.GetTextValue("ButtonCancel"), gameObject, "ChooseImage", PopupType.upload_image, 10, false, false);
				} else {
                    // A full-resolution image is requested only if it is not loaded yet and a URL
                    // is known.
                    if (photoInfo != null && photoInfo.photoHiRes == null && !string.IsNullOrEmpty(photoInfo.photoUrl)) {
						MakerAssets.Instance.StartCoroutine (SocialManager.Instance.LoadTextureWWW (
							photoInfo.photoUrl, photoInfo.photoUID.ToString(), DesignManager.Instance.selectedDesign.globalUID, 
							false, false, true, null, string.Empty));
					}
				}
			}
			// Cleared on every release so the next press starts a new tap check.
			isPressed = false;
			dragged = false;
		}
	}

	public void ChooseImage(bool displayBrowser) {
		// Opens the file picker only when the popup's result is true.
		if(displayBrowser) {
			MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Photo, 0));
		}
	}

	void OnDrag(Vector2 delta) {
		if(isPressed && !dragged) {
			// Compares squared distances, which avoids a square root; the limit of 10 pixels
			// becomes 100.
			if((mouseDownLocation - UICamera.currentTouch.pos).sqrMagnitude > MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP) {
				dragged = true;
			}
		}
	}

	void OnRemoveButtonClicked (GameObject go) {
		// Login is checked before connectivity, so an offline user who is logged out sees the
		// not-logged-in message.
		if (SocialManager.IsLoggedIn) {
			if (SocialManager.IsConnectedToInternet) {
				if(DesignManager.Instance.selectedDesign != null) {
					SocialManager.Instance.
							RemoveDesignPhoto (DesignManager.Instance.selectedDesign.globalUID, photoInfo.photoUID,
                            HandleSocialEvents.Instance.gameObject);
				}
			} else {
				if(SocialManager.Instance.application == EnuApplication.Maker3D) {
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle66"), lm.GetTextValue("ConnectionError"), lm.GetTextValue("ButtonOk"));
				} else {
                    PopupManager.Instance.ShowInfoPopup("Remove Photo Error", "No network connection available.", "OK");
				}
			}
		} else {
			if(SocialManager.Instance.application == EnuApplication.Maker3D) {
				LanguageManager lm = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle66"), lm.GetTextValue("PopupContent8"), lm.GetTextValue("ButtonOk"));
			} else {
                PopupManager.Instance.ShowInfoPopup("Remove Photo Error", "Oops! It seems that you are not logged in.", "OK");
			}
		}
	}

	void OnAcceptButtonClicked (GameObject go) {
		// Both buttons are hidden before the request is sent, so the photo cannot be accepted
		// twice from this tile.
		acceptButton.SetActive (false);
		removeButton.SetActive (false);
		if (DesignManager.Instance.selectedDesign != null) {
			SocialManager.Instance.
							AcceptDesignPhoto (DesignManager.Instance.selectedDesign.globalUID, photoInfo.photoUID,
                            HandleSocialEvents.Instance.gameObject);
		}
	}

	void OnPhotoChanged() {
		if (photoInfo != null) {
			textureObject.mainTexture = photoInfo.photoThumbnail;
			if (textureObject.mainTexture != null) {
				textureObject.name = "PhotoSelector PhotoImage:" + photoInfo.photoUID + " w: " + textureObject.mainTexture.width + " h: " + textureObject.mainTexture.height;
				textureObject.enabled = true;
				backgroundSprite.enabled = false;
				HideLoadingIndicator ();
				// Widget-to-texture size ratios per axis. If either is above 1, the larger becomes
				// 1 and the other is divided by it, cropping the texture to fill the widget. For
				// example, a 200x200 widget with a 100x50 texture gives 2 and 4, which become 0.5
				// and 1 and a uvRect of (0.25, 0, 0.5, 1).
				float aspectRatio = (float)textureObject.width / (float)textureObject.mainTexture.width;
				float verticalHeightClampto1 = (float)textureObject.height / (float)textureObject.mainTexture.height;
				if (aspectRatio > 1f || verticalHeightClampto1 > 1f) {
					if (aspectRatio > verticalHeightClampto1) {
						verticalHeightClampto1 /= aspectRatio;
						aspectRatio = 1f;
					} else {
						aspectRatio /= verticalHeightClampto1;
						verticalHeightClampto1 = 1f;
					}
				}
				// The rect is centred: each offset is half the unused part of that axis. When both
				// ratios are at most 1, a centred part of the texture is shown at one texel per
				// widget unit.
				textureObject.uvRect = new Rect (0.5f * (1f - aspectRatio), 0.5f * (1f - verticalHeightClampto1), aspectRatio, verticalHeightClampto1);
			}
			// When the tile is selected, SelectedGalleryItem's photo is refreshed with the same
			// PhotoInfo.
			if (selectionSprite.enabled) {
				SelectedGalleryItem.Instance.RefreshPhotoImage (photoInfo);
			}
		}
	}

	public void HideLoadingIndicator () {
		if (loadingIndicator) {
			loadingIndicator.gameObject.SetActive (false);
		}
	}

	public void ShowLoadingIndicator () {
		if (loadingIndicator != null) {
			loadingIndicator.gameObject.SetActive (true);
		}
	}
}
