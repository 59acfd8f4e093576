/*
 * Runs the screen shown when a design is finished: it saves a snapshot, shows a polaroid with the
 * title, description and author, and then ends in a challenge rating, a competition entry or a
 * return to the editor or challenge gallery. OpenOnCurrentDesign starts CompleteReadyForSnapshot,
 * which saves first and then either opens the panel through ShowCompletePanel or hands straight
 * over to DesignManager. FinishButtonPressed goes through the star rating for custom challenges
 * and then calls EndCompleteDesignProcess, which saves edited text, closes the panel and picks
 * where to go next. The same component records a video of up to sixty seconds: StartRecordingVideo
 * spins the shapes camera around a temporary pivot, StartCountdown starts and stops the capture,
 * and VideoRecordingEnded passes the file to playback, where it can be saved or deleted.
 * _rotationParent, videoCaptureCoroutine, _ratedChallenge and inUse carry state between these
 * calls.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using Bombergirl.AvatarMaker;
using SmartLocalization;
using RenderHeads.Media.AVProMovieCapture;
using System;
using ArabicSupport;



public class FinishPanel : MonoBehaviour {
	
	public GameObject rateChallengePanel;
	public UISprite[] rateChallengeStars;
	public GameObject rootPanel;
	public UIInput titleInput;
	public UIInput descriptionInput;
    /// <summary>
    /// Picks the flow. With normal, the CompleteStepsHandler steps, tutorial and rewards are used.
    /// With competition, the email is prefilled and finishing must pass SubmitCompetitionEntry.
    /// </summary>
    public PanelType panelType;
	public Renderer authorRenderer;
    public UITexture polaroidUITexture;
    public UISprite polaroidOverlaySprite;
	public UILabel polaroidAuthorLabel;
	public SpeechBubble speechBubble;
	public UIInput emailInput;
	public UIPopupList ageRangePopup;
	public UIToggle agreementToggle;
	public GameObject missingEmailError;
	public GameObject missingDescriptionError;
	public GameObject missingTitleError;
	public GameObject notAgreedError;
	public GameObject ageGroupError;
	public GameObject cancelButton;
    public UISlider micSensitivitySlider;
    public UISlider recordingTimeSlider;

    //Camera Rotation Params
    public float cameraSpinSpeed = 20f;
    /// <summary>
    /// True from StartRotateEditorShapesCamera until StopRotatingEditorShapesCamera.
    /// </summary>
    public bool completeRotationActive = false;
    /// <summary>
    /// World rotation and position of the shapes camera, taken before it is reparented under the
    /// pivot and written back when the spin stops.
    /// </summary>
    private Quaternion _origCameraRotation;
    private Vector3 _origCameraPosition;
    /// <summary>
    /// Parent that the shapes camera is given back when the spin stops.
    /// </summary>
    private Transform _shapesCameraParent;
    /// <summary>
    /// Temporary pivot that the camera orbits while recording. Close, PauseCompleteRotation and
    /// ResumeCompletedRotation test it against null to find out whether a spin is running.
    /// </summary>
    private GameObject _rotationParent;
    /// <summary>
    /// Localized placeholder text of the age popup. It is captured on the first competition
    /// ShowCompletePanel while this is still empty. SubmitCompetitionEntry reads a popup value
    /// equal to it as no age group chosen.
    /// </summary>
    private string _defaultAgeGroupValue = String.Empty;

    //Video Capture Params
    private Coroutine videoCaptureCoroutine;

    //Member data
    public bool inUse;
    /// <summary>
    /// Set only when a star is pressed. CloseChallengeRating sends a rating only when this is true,
    /// so opening and closing the panel without touching a star keeps the earlier rating.
    /// </summary>
    private bool _ratedChallenge = false;

    /// <summary>
    /// Starts the save-then-show sequence. inUse is set at once, although the panel appears only
    /// after the coroutine's save and its 0.75 second wait.
    /// </summary>
    public void OpenOnCurrentDesign() {
        StartCoroutine("CompleteReadyForSnapshot");
        inUse = true;
    }

    /// <summary>
    /// Camera spin is undone before anything else. slideInPanel brings back the editor slide panel
    /// and the viewport corner. showChallengeGallery true leaves inUse set, because the gallery
    /// follows this panel.
    /// </summary>
    public void Close(bool slideInPanel = false, bool showChallengeGallery = false)
    {
        if(_rotationParent != null)
        {
            StopRotatingEditorShapesCamera();
        }

        if(panelType == PanelType.normal)
        {
            CompleteStepsHandler.Instance.StopButtonJiggling();
            CompleteStepsHandler.Instance.completeMasterPanel.SetActive(false);
            CompleteStepsHandler.Instance.inputTutorialObject.SetActive(false);
        }
        
        // Runs after the spin is stopped, so CameraOrbit works on the restored camera transform.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();

        if (rateChallengePanel != null) {
            rateChallengePanel.SetActive(false);
        }

        rootPanel.SetActive(false);
		
        if (slideInPanel) {
            ShapeManager.Instance.ShowHideEditorSlidePanel(true);
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.editorBottomRight;
        }

        // Avatar designs get their complete button and UI panels back, and the avatar animation
        // resumes if it was playing when the panel opened.
        if(ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar)
        {
            ReferenceManagerStart.Instance.completeAvatarButton.SetActive(true);
            Controller.Instance.ShowUIPanels();

            if(Controller.Instance.avatarAnimation.animationWasPlaying)
            {
                Controller.Instance.avatarAnimation.Play();
            }
        }

		MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(false);

        if (!showChallengeGallery) { 
		    inUse = false;
		}
	}
    
    /// <summary>
    /// Marks the design shared and, if it has unsaved edits, prepares the canvas and stamps the
    /// date. It then waits for the snapshot save and a further 0.75 s before deciding whether to
    /// show the panel.
    /// </summary>
    public IEnumerator CompleteReadyForSnapshot()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();

        design.isShared = true;

        // lastChange equal to lastChangeSaveTime means nothing changed since the last save, so the
        // canvas preparation and the new modification date are skipped.
        if (ShapeManager.Instance != null && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().lastChange != ShapeManager.Instance.lastChangeSaveTime)
        {
            // A design that was never saved is flagged so that DesignManager stores it as a new
            // design.
            if(design.neverSaved)
            {
                //We should concentrate on saving this as a NEW design
                DesignManager.Instance.creatingNewDesign = true;
            }
            ShapeManager.Instance.PrepareCanvasToSave();
            design.modificationDate = DateTime.Now;
        }

        // Waits for GetSnapshotAndSave to finish completely, so GetFullResSnapshot below reads the
        // snapshot it produced.
        yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave());
        yield return new WaitForSeconds(0.75f);

        //Then do standard polaroid
        bool showReward = panelType == PanelType.normal && ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.Status != "complete" && SocialManager.IsConnectedToInternet;
        // The rocket ship challenge never gets the panel.
        bool rocketshipChallenge = (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.id == ChallengeManager.Instance.GetRocketShipChallenge().id);
        // A game in the editing state also skips the panel.
        bool game = GameMaker.Instance.activeGame != null && GameMaker.Instance.gameState == GameState.Editing;
        //if popup tutorials not exists for this challenge, then show end complete panel
        if (!ChallengeBrowser.Instance.editingTemplateDesign && !rocketshipChallenge && !game && ShapeManager.Instance.GetDesign() != null && (showReward || !PopupTutorials.Instance ||
            ChallengeManager.Instance.activeChallenge == null || 
            !PopupTutorials.Instance.PopupTutorialExists(ChallengeManager.Instance.activeChallenge.englishTitle)))
            ShowCompletePanel(ShapeManager.Instance.GetDesign().GetFullResSnapshot(), design.title, SocialManager.Instance.m_sUsername);
        else
        {
            // Reached when editing a template, in the rocket ship challenge, while editing a game,
            // with no design, or when there is no reward and the active challenge has a popup
            // tutorial. The process then ends without the polaroid.
            DesignManager.Instance.EndCompleteDesignProcess();
        }
    }

    /// <summary>
    /// Fills the panel from the current design rather than from picName: title, description, author
    /// and the polaroid texture. For a normal panel it also resets the CompleteStepsHandler steps
    /// and chooses between the mini tutorial and the shield-free view.
    /// </summary>
    public void ShowCompletePanel(Texture2D texture, string picName, string authorName, bool resetPolaroidIcons = true) {
		DesignInfo design = ShapeManager.Instance.GetDesign();
		titleInput.value = design.title;
		descriptionInput.value = design.description;
		// sharedMaterial is changed, so every renderer using this material shows the hero texture,
		// both as main texture and as emission map. EndCompleteDesignProcess sets both back to
		// null.
		authorRenderer.sharedMaterial.mainTexture = UserSettings.Instance.heroTexture.mainTexture;
		authorRenderer.sharedMaterial.SetTexture("_EmissionMap", UserSettings.Instance.heroTexture.mainTexture);
		CompleteStepsHandler.Instance.broadcastUsernameLabel.text = SocialManager.Instance.m_sUsername + ":";
        // Unlike showReward, this also leaves out curriculum and custom challenges.
        // ResetToStandardPanel receives it to choose the challenge variant.
        bool isChallengeDesign = (panelType == PanelType.normal && ChallengeManager.Instance.activeChallenge != null && 
            ChallengeManager.Instance.activeChallenge.Status != "complete" && 
            ChallengeManager.Instance.activeChallenge.challengeType != Challenge.ChallengeType.curriculum &&
            ChallengeManager.Instance.activeChallenge.challengeType != Challenge.ChallengeType.custom &&
            SocialManager.IsConnectedToInternet);
        
        if(panelType == PanelType.normal)
        {
            CompleteStepsHandler.Instance.hasDoneLastStep = false;
            CompleteStepsHandler.Instance.cancelButton.SetActive(true);
            // CompleteReadyForSnapshot sets isShared to true first, so on that path the public
            // strikethrough is hidden.
            CompleteStepsHandler.Instance.strikethroughPublic.SetActive(!ShapeManager.Instance.GetDesign().isShared);
            CompleteStepsHandler.Instance.StopButtonJiggling();

            // First-time users get the mini tutorial. EndCompleteDesignProcess sets
            // userHasUsedFinishProcess once the user finishes while online.
            if(!SocialManager.Instance.userHasUsedFinishProcess)
            {
                CompleteStepsHandler.Instance.StartMiniTutorial();
            }
            else
            {
                
                CompleteStepsHandler.Instance.tutorial = false; //DO NOT SHOW THE COMPLETE SHIELD
                CompleteStepsHandler.Instance.SetShieldVisibility(false);
            }
           
            CompleteStepsHandler.Instance.completeMasterPanel.SetActive(true);

            
        }
		else {
			// The competition panel is prefilled with the stored account email.
			emailInput.value = SocialManager.Instance.m_sEmail;
		}

		CompleteStepsHandler.Instance.ResetToStandardPanel(isChallengeDesign, false);
		
		// With a texture, the overlay takes the configured tint and is shown so that
		// FadeOutPolaroidOverlay can fade it. A null texture only hides the polaroid image.
		if (texture != null) {
			polaroidUITexture.mainTexture = texture;
            polaroidOverlaySprite.color = ReferenceManagerStart.Instance.polaroidOverlayColour;
            polaroidOverlaySprite.gameObject.SetActive(true);
            polaroidUITexture.gameObject.SetActive(true);
        }
		else {
            polaroidUITexture.gameObject.SetActive(false);			
		}
		
		// An empty author hides the label. Otherwise the label reads the localized "DetailsPanel1"
		// text, a space and the name.
		if (authorName != String.Empty) {
            string byText = SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel1");
            // For the fa-IR culture the text is reshaped with ArabicFixer before the UILabel shows
            // it. The age placeholder below gets the same treatment.
            if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
            {
                byText = ArabicFixer.Fix(byText, false, false);
            }
            polaroidAuthorLabel.text = byText + " " + authorName;
        }
		else {
			polaroidAuthorLabel.gameObject.SetActive(false);
		}
		
		rootPanel.SetActive(true);

		// Runs only while no placeholder has been captured, so the popup is set to the placeholder
		// only once for this component. Later opens keep whatever age group the user picked.
		if (panelType == PanelType.competition && _defaultAgeGroupValue == String.Empty) {
			ageRangePopup.value = LanguageManager.Instance.GetTextValue("CompChooseAgeGroup");
            if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
            {
                ageRangePopup.value = ArabicFixer.Fix(ageRangePopup.value, false, false);
            }
            _defaultAgeGroupValue = ageRangePopup.value;
		}

        // Starts the overlay fade. It returns at once if the overlay was not activated above.
        StartCoroutine(FadeOutPolaroidOverlay());
	}
	
	
	/*--------------*/
	/* RATE CHALLENGE */
	/*--------------*/
	
	private void ShowRateChallengePanel() {
		// Only custom challenges get the rating panel. For any other challenge, or none, nothing
		// happens. The stars show the earlier rating, and myRating -1 means not rated yet, so all
		// stars are hidden. For example, myRating 3 lights the first three stars.
		Challenge challenge = ChallengeManager.Instance.activeChallenge;
		
		if (challenge != null && challenge.challengeType == Challenge.ChallengeType.custom) {
			if (challenge.myRating != -1) {
				for (int i = 0; i < rateChallengeStars.Length; i++) {
					rateChallengeStars[i].gameObject.SetActive(i < challenge.myRating);
				}
			}
			else {
				for (int i = 0; i < rateChallengeStars.Length; i++) {
					rateChallengeStars[i].gameObject.SetActive(false);
				}
			}
			
			// Cleared here, so closing without pressing a star sends nothing.
			_ratedChallenge = false;
    		MaskedMakers.Instance.HideMaskedMakersOnCompleteScreen(false);
			CompleteStepsHandler.Instance.standardBottomPanel.SetActive(false);
			CompleteStepsHandler.Instance.polaroidPanel.SetActive(false);
			rateChallengePanel.SetActive(true);
		}
	}
	
	/// <summary>
	/// Goes back to the polaroid and bottom panels without ending the design or sending a rating.
	/// </summary>
	public void CancelRateChallenge() {
		MaskedMakers.Instance.ShowMaskedMakersOnCompleteScreen();
		rateChallengePanel.SetActive(false);
		CompleteStepsHandler.Instance.polaroidPanel.SetActive(true);
		CompleteStepsHandler.Instance.standardBottomPanel.SetActive(true);
	}
	
	/// <summary>
	/// The star object's name must parse as its star count, such as "4". int.Parse throws for any
	/// other name.
	/// </summary>
	public void RateStarPressed(GameObject star) {
		RateChallenge(ChallengeManager.Instance.activeChallenge, int.Parse(star.name));
	}
	
	/// <summary>
	/// Only the star display changes here, and the value is sent later from CloseChallengeRating.
	/// For example, stars = 4 lights indices 0 to 3.
	/// </summary>
	public void RateChallenge(Challenge challenge, int stars) {
		for (int i = 0; i < rateChallengeStars.Length; i++) {
			rateChallengeStars[i].gameObject.SetActive(i < stars);
		}
		_ratedChallenge = true;
	}
	
	/// <summary>
	/// Reads the rating back from the display as the index of the first hidden star. Active stars 0
	/// to 2 give 3, no active stars give 0, and all active give 5.
	/// </summary>
	private int GetRatingFromPanel() {
		for (int i = 0; i < rateChallengeStars.Length; i++) {
			if (!rateChallengeStars[i].gameObject.activeSelf) {
				return i;
			}
		}
		return 5;
	}
	
	public void CloseChallengeRating() {
		Challenge challenge = ChallengeManager.Instance.activeChallenge;
		
		// Running totals on the challenge stay consistent. A first rating raises rateCount and
		// adds to rateSum. A changed rating swaps the old value for the new one in rateSum. For
		// example, with myRating 2 and rateSum 10, a new rating of 4 makes rateSum 12 and keeps
		// rateCount.
		if (_ratedChallenge) {			
			int rating = GetRatingFromPanel();
			
			if (rating != challenge.myRating) {
				if (challenge.myRating == -1) {
					challenge.rateCount++;
					challenge.rateSum += rating;
				} else {
					challenge.rateSum -= challenge.myRating;
					challenge.rateSum += rating;
				}
				
				challenge.myRating = rating;
				// The server is told only when the rating actually changed.
				SocialManager.Instance.RateChallenge(challenge.id, rating, HandleSocialEvents.Instance.gameObject);
			}
		}

        // Status is checked first, so finishing an already complete challenge again does not raise
        // completes.
        if (challenge.Status != "complete")
        {
            ChallengeManager.Instance.CompleteActiveChallenge();
            challenge.completes++; //Increment the number of completes in that challenge
            ChallengeBrowser.Instance.UpdateSelectedChallenge();
        }
		rateChallengePanel.SetActive(false);
		// Goes on with the default end flow: gallery allowed, no extra challenge designs.
		EndCompleteDesignProcess();
    }

    /// <summary>
    /// Each frame lowers alpha by deltaTime / 0.8, so an alpha of 1 fades out in about 0.8 s. At 60
    /// fps that is about 0.021 per frame, or about 48 frames. The final step clamps alpha to 0, so
    /// the loop ends exactly at 0.
    /// </summary>
    private IEnumerator FadeOutPolaroidOverlay()
    {
        if(polaroidOverlaySprite.gameObject.activeSelf == false)
        {
            yield break;
        }
        while(polaroidOverlaySprite.color.a > 0.0f)
        {
            Color adjustedColour = polaroidOverlaySprite.color;
            float adjustment = Time.deltaTime / 0.8f;
            if(adjustedColour.a > adjustment)
            {
                adjustedColour.a -= adjustment;
            }
            else
            {
                adjustedColour.a = 0.0f;
            }
            
            polaroidOverlaySprite.color = adjustedColour;
            yield return null;
        }
    }
	
	/*---------*/
	/* FINISHING */
	/*---------*/
	
	public void FinishButtonPressed() {
		// Only custom challenges go through the rating panel before the end flow.
		bool isChallengeDesign = ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.custom;
		if(isChallengeDesign)
        {
            ShowRateChallengePanel();
        }
        else
        {
            EndCompleteDesignProcess();
        }
    }

    /// <summary>
    /// While a capture is running, this only stops it and sends the user to playback. The panel
    /// stays open and nothing else runs. Otherwise it records first-use flags, validates
    /// competition entries, saves edited title and description, closes the panel and then shows the
    /// challenge gallery or leaves the editor.
    /// </summary>
    public void EndCompleteDesignProcess(bool skipGallery = false, bool viewMoreChallengeDesigns = false) {
        //If the user is recording a video, stop it and do not continue with this function
        if(ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>().IsCapturing())
        {
            ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>().StopCapture();
            ReferenceManagerSplash.Instance.micInput.enabled = false;
            ShapeManager.Instance.showLogo = false;
            AnalyticsManager.Instance.LogEvent("Video:Recorder:StopBefore1Min");
            // Stopping StartCountdown keeps its 60 second wait from logging a full minute and
            // running a second VideoRecordingEnded.
            StopCoroutine(videoCaptureCoroutine);
            StartCoroutine(VideoRecordingEnded());
        }
        else
        {
            // Shows the back button again and clears the logo, in case a recording had hidden
            // them.
            ResetAfterVideoRecording();

            if (panelType == PanelType.normal)
            {
                // The first-finish reward is granted only online. The flag is saved locally before
                // the points are awarded.
                if (SocialManager.Instance.m_bIsConnectedToInternet)
                {
                    if (SocialManager.Instance.userHasUsedFinishProcess == false)
                    {
                        SocialManager.Instance.userHasUsedFinishProcess = true;
                        SocialManager.Instance.localUserInfo.hasUsedFinishProcess = true;
                        SocialManager.Instance.localUserInfo.Save();
                        SocialManager.Instance.AwardPoints("used_finish_process");
                    }
                }
            }

            // A countdown effect left over from an interrupted recording is destroyed.
            if (ReferenceManagerStart.Instance.toonCountdownObject != null)
            {
                GameObject.Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
            }

            if (panelType == PanelType.normal)
            {
                CompleteStepsHandler.Instance.StopButtonJiggling();
                CompleteStepsHandler.Instance.completeMasterPanel.SetActive(false);
                // The step flow is reset to step 1 for the next time the panel opens.
                CompleteStepsHandler.Instance.CurrentCompleteStep = 1;
                CompleteStepsHandler.Instance.tutorial = false;
            }
            else if (panelType == PanelType.competition)
            {
                // A failed competition check returns here, with the panel still open and the error
                // shown, so nothing is closed or saved.
                bool competitionSubmitted = SubmitCompetitionEntry();
                if (!competitionSubmitted)
                {
                    return;
                }
            }

            // Clears the hero texture that ShowCompletePanel placed on the shared material.
            authorRenderer.sharedMaterial.mainTexture = null;
            authorRenderer.sharedMaterial.SetTexture("_EmissionMap", null);

            // The challenge gallery follows only if it is not skipped, a challenge is active and
            // the user is online. Close gets the same value, so inUse stays true on that path.
            bool returnToChallenge = !skipGallery && ChallengeManager.Instance.activeChallenge != null && SocialManager.Instance.m_bIsConnectedToInternet;

            Close(false, returnToChallenge);
            ChallengeManager.Instance.ClearMeshReward();

            DesignInfo design = ShapeManager.Instance.GetDesign();
            // Both inputs are trimmed before comparing, so "Tree " against a stored "Tree" counts
            // as unchanged and triggers no save.
            string title = titleInput.value.Trim();
            string description = descriptionInput.value.Trim();

            if (title != design.title || design.description != description)
            {
                design.title = title;
                design.description = description;
                design.modificationDate = DateTime.Now;
                // Aligning lastChangeSaveTime with lastChange marks the design as saved, so the
                // next CompleteReadyForSnapshot does not treat it as modified.
                ShapeManager.Instance.lastChangeSaveTime = design.lastChange;
                HandleSocialEvents.Instance.SaveChanges(design, false);
            }

            if (returnToChallenge)
            {
                ChallengeManager.Instance.ShowChallengeGallery();
            }
            else
            {
                ShapeManager.Instance.ShowHideEditorSlidePanel(true);

                // The first-design flag is saved locally in every case, but the server is told
                // only when online.
                if (SocialManager.Instance.userHasCreatedFirstDesign == false)
                {
                    SocialManager.Instance.userHasCreatedFirstDesign = true;
                    SocialManager.Instance.localUserInfo.hasCreatedFirstDesign = true;
                    SocialManager.Instance.localUserInfo.Save();
                    if (SocialManager.Instance.m_bIsConnectedToInternet) { SocialManager.Instance.UserCreatedFirstDesign(null); }
                }

                DesignManager.Instance.LeaveEditor(false, viewMoreChallengeDesigns, false, false, null, false, true, false);
            }
        }
    }

	/// <summary>
	/// Checks the title, description, email, age group and agreement in that order. Only the first
	/// failure is reported, through the speech bubble and a flash on its error object. It returns
	/// false for a failed check or the offline popup, and true after a submission is sent.
	/// </summary>
	private bool SubmitCompetitionEntry() {
		bool required = false;
		GameObject errorIndicator = null;
		string analyticsProperty = string.Empty;
		
		string email = emailInput.value.Trim();
        bool emailValidationResult = Regex.IsMatch(email, @"^[A-Z0-9._%+-]+@(?:[A-Z0-9-]+\.)+(?:[A-Z]{2,4}|museum)$", RegexOptions.IgnoreCase);
		//Title always MANDATORY
		if (ShapeManager.Instance.GetDesign().title.Trim() == String.Empty && titleInput.value.Trim() == String.Empty) {
			if (titleInput.value.Trim() != string.Empty) {
				DesignInfo design = ShapeManager.Instance.GetDesign();
                design.title = titleInput.value.Trim();
                design.modificationDate = DateTime.Now;
                ShapeManager.Instance.lastChangeSaveTime = design.lastChange;
                HandleSocialEvents.Instance.SaveChanges(design, false);
            }
			else {
				// The title error is raised when both the stored design title and the title input
				// are empty.
				required = true;
				errorIndicator = missingTitleError;
				analyticsProperty = "MissingTitle";
			}

		}
		//Description always MANDATORY
		else if (descriptionInput.value.Trim() == String.Empty) {
			required = true;
			errorIndicator = missingDescriptionError;
			analyticsProperty = "MissingDescription";
		}
		//Email MANDATORY if as guest
        //if the user is logged in already and has an invalid email, allow them to submit
		else if (!emailValidationResult && UserSettings.Instance.GetCodeID() == 0) {
			required = true;
			errorIndicator = missingEmailError;
			analyticsProperty = "InvalidEmail";
		}
		//Always MANDATORY
		else if (ageRangePopup.value == _defaultAgeGroupValue) {
			// The popup still shows the placeholder captured in ShowCompletePanel, so no age group
			// was chosen.
			required = true;
			errorIndicator = ageGroupError;
			analyticsProperty = "MissingAgeGroup";
		}
		
		//Always MANDATORY
		else if (agreementToggle.value == false) {
			required = true;
			errorIndicator = notAgreedError;
			analyticsProperty = "NotAgreed";
		}
		if (!required) {
			if (SocialManager.Instance.m_bIsConnectedToInternet) {
                // Even when an email is not required, a valid one is written to the account, to
                // SocialManager and to the settings input.
                if (emailValidationResult)
                {
					SocialManager.Instance.SetEmail(email, HandleSocialEvents.Instance.gameObject);
					SocialManager.Instance.m_sEmail = email;
					UserSettings.Instance.emailInput.value = email;
				}
				
				// The existing submission's design_id, or empty if there is none. It is passed to
				// SubmitDesignToCompetition, and a non-empty value is logged as an updated entry.
				string previousDesignID = Competition.Instance.currentCompetitionDetails != null &&
										Competition.Instance.currentCompetitionDetails.userSubmission != null ? 
										Competition.Instance.currentCompetitionDetails.userSubmission.design_id : string.Empty;
										
				//If a previous submission already exists
				if (previousDesignID != string.Empty)
				{
					AnalyticsManager.Instance.LogEvent("Competition:Entry:Updated");
				}
				
				DesignInfo currentDesign = ShapeManager.Instance.GetDesign();
                SocialManager.Instance.SubmitDesignToCompetition(Competition.Instance.currentCompetitionDetails.id, currentDesign.globalUID, descriptionInput.value, ageRangePopup.value, false, Competition.Instance.gameObject, previousDesignID);
                DesignManager.Instance.ShowLoadingIndicator(false);
                // Flags the submission on Competition after the request has been sent.
                Competition.Instance.justSubmitEntry = true;
			}
			else if (!SocialManager.IsConnectedToInternet)
			{
                // Shows a connection error popup and returns false, so the panel stays open.
                var lanMgr = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(lanMgr.GetTextValue("PopupTitle17"), lanMgr.GetTextValue("ConnectionError"), lanMgr.GetTextValue("ButtonOk"), null);
				return false;
			}
		}
		//Error fill-ing
		if (required) {
			// The speech bubble key is the same string as the analytics property, for example
			// "MissingTitle". The tween is reset before it plays, so every failed attempt flashes
			// the error again. Each error object needs a TweenColor.
			speechBubble.SaySomething(analyticsProperty, string.Empty);
			errorIndicator.GetComponent<TweenColor>().ResetToBeginning();
			errorIndicator.GetComponent<TweenColor>().PlayForward();
			return false;
		}
		return true;
	}

    /// <summary>
    /// Stops the spin tween and leaves the camera where it is in the turn. The pivot stays, so
    /// ResumeCompletedRotation can carry on from there.
    /// </summary>
    public void PauseCompleteRotation()
    {
        if (_rotationParent != null)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
            iTween.Stop(_rotationParent);
        }
    }

    public void ResumeCompletedRotation()
    {
        if (_rotationParent != null)
        {
            // iTween RotateBy amounts are in full turns, so z -1 with a linear loop gives one full
            // turn every cameraSpinSpeed seconds, which is 20 s by default.
            iTween.RotateBy(_rotationParent, iTween.Hash("z", -1f, "time", cameraSpinSpeed, "easetype",
            "linear", "looptype", "loop"));
        }
    }

    /*--------------*/
    /* VIDEO RECORDING */
    /*--------------*/
    
    public void OpenCodecLink(bool bConfirmed)
    {
        // Handler for the yes/no codec popup, which calls it by name with the user's choice. Only
        // a yes opens the external page in the browser and shows a confirmation.
        if(bConfirmed)
        {
            Application.OpenURL("https://sourceforge.net/projects/x264vfw/");
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitleLinkOpened"), LanguageManager.Instance.GetTextValue("PopupContentLinkOpened"), LanguageManager.Instance.GetTextValue("ButtonOk"), null);
        }
    }
    
    public void StartRecordingVideo()
    {
        // If Media Foundation H.264 is off and _codecIndex is -1, recording does not start. The
        // user is asked instead, and OpenCodecLink receives the answer.
        if (ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>()._useMediaFoundationH264 == false && ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>()._codecIndex == -1)
        {
            PopupManager.Instance.ShowYesNoPopup(LanguageManager.Instance.GetTextValue("DialogTitleVideoRecording"), LanguageManager.Instance.GetTextValue("DialogContentVideoRecording"), LanguageManager.Instance.GetTextValue("ButtonYes"), LanguageManager.Instance.GetTextValue("ButtonNo"), gameObject, "OpenCodecLink");
            return;
        }

        LoginManager.Instance.backButton.gameObject.SetActive(false);
        ChallengeManager.Instance.ClearMeshReward();
        CompleteStepsHandler.Instance.ClearForRecord();
        
        //Close video playback panel if active
        if(HelpManager.Instance.currentMoviePanel.transform.parent.gameObject.activeSelf)
        {
            // If a movie is playing, its panel is closed and the file at its path is deleted.
            HelpManager.Instance.CloseMoviePanel();
            //Destroy this file as video playback is active
            if(File.Exists(HelpManager.Instance._currentMovie.path))
            {
                File.Delete(HelpManager.Instance._currentMovie.path);
            }
        }
        
        CompleteStepsHandler.Instance.deleteVideoWarningObject.SetActive(false);
        AnalyticsManager.Instance.LogEvent("Video:Recorder:Start");
        // The camera starts spinning before the countdown, so the countdown already shows the
        // turning view.
        StartRotateEditorShapesCamera();
        // Handle kept for EndCompleteDesignProcess to stop when the capture is ended early.
        videoCaptureCoroutine = StartCoroutine(StartCountdown());

    }

    /// <summary>
    /// Waits 1 s and quits if the editor has been closed. It then plays the countdown effect and
    /// waits for its particle start delay plus duration, for example 0.5 + 3 = 3.5 s. Capture then
    /// starts with a timer, and after 60 s it is stopped if it is still running.
    /// </summary>
    public IEnumerator StartCountdown()
    {
        ShapeManager.Instance.showLogo = true;
        if(SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.AwardPoints("record_video_started");
        }
        yield return new WaitForSeconds(1.0f);
        if(ShapeManager.Instance.isEditorEnabled == false)
        {
            yield break;
        }
        ReferenceManagerStart.Instance.toonCountdownObject = GameObject.Instantiate(ReferenceManagerStart.Instance.toonCountdownPrefab, ReferenceManagerStart.Instance.toonCountdownParent);
        ParticleSystem particles = ReferenceManagerStart.Instance.toonCountdownObject.GetComponent<ParticleSystem>();
        yield return new WaitForSeconds(particles.main.startDelay.Evaluate(0) + particles.main.duration);
        ReferenceManagerSplash.Instance.micInput.enabled = true;
        micSensitivitySlider.value =  0.0f;
        recordingTimeSlider.value = 0.0f;
        // The countdown object can be gone if EndCompleteDesignProcess ran during the wait.
        // Capture then never starts.
        if (ReferenceManagerStart.Instance.toonCountdownObject != null && ShapeManager.Instance.isEditorEnabled)
        {
            GameObject.Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
            CompleteStepsHandler.Instance.StartRecording();
            CaptureBase movieBase = ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>();
            movieBase.StartCapture();
            // Ticks every 0.1 s and is cancelled by name in VideoRecordingEnded.
            InvokeRepeating("IncreaseElapsedRecordingTime", 0.0f, 0.1f);
            yield return new WaitForSeconds(60.0f);
            AnalyticsManager.Instance.LogEvent("Video:Recorder:RecordedFullMinute");
            // Checked because the capture may already have stopped by other means by the end of
            // the minute.
            if (movieBase.IsCapturing())
            {
                movieBase.StopCapture();
                ReferenceManagerSplash.Instance.micInput.enabled = false;
                ShapeManager.Instance.showLogo = false;
                StartCoroutine(VideoRecordingEnded());
            }
        }
    }

    /// <summary>
    /// Cancels the timer, stops the spin and switches CompleteStepsHandler to its finished state.
    /// After a 1 s wait it builds a ShortVideo from the last capture and plays it, marks the last
    /// step done and shows the back button again.
    /// </summary>
    private IEnumerator VideoRecordingEnded()
    {
        CancelInvoke("IncreaseElapsedRecordingTime");
        micSensitivitySlider.value = 0.0f;
        StopRotatingEditorShapesCamera();
        CompleteStepsHandler.Instance.FinishRecording();
        yield return new WaitForSeconds(1f);
        ShortVideo shortVideo = CreateShortVideoFromLastCapture();
        HelpManager.Instance.StartPlayVideo(shortVideo);
        CompleteStepsHandler.Instance.hasDoneLastStep = true;
        ResetAfterVideoRecording();
    }

    private void ResetAfterVideoRecording()
    {
        ShapeManager.Instance.showLogo = false;
        LoginManager.Instance.backButton.gameObject.SetActive(true);
    }

    private void IncreaseElapsedRecordingTime()
    {
        // Runs every 0.1 s through InvokeRepeating, so 600 ticks fill the 60 second recording.
        // Each tick adds 1/600, which makes the slider reach 1.0 after the minute.
        recordingTimeSlider.value += 1.0f / 600.0f;
    }

    /// <summary>
    /// Built from CaptureBase.LastFilePath. For example, "C:/Videos/clip.mp4" gives the title
    /// "clip" and the extension ".mp4", dot included, with the full path kept for playback and
    /// deletion.
    /// </summary>
    public ShortVideo CreateShortVideoFromLastCapture()
    {
        CaptureBase movieBase = ReferenceManagerSplash.Instance.movieBase.GetComponent<CaptureBase>();

        string lastFilePath = movieBase.LastFilePath;
        string lastFileName = System.IO.Path.GetFileNameWithoutExtension(lastFilePath);
        string lastExtension = System.IO.Path.GetExtension(lastFilePath);

        Debug.Log(lastFileName + "-------" + lastExtension);
        ShortVideo newVideo = new ShortVideo();
        newVideo.localFile = true;
        newVideo.title = lastFileName;
        newVideo.extension = lastExtension;
        newVideo.path = lastFilePath; 
        newVideo.videoType = EnuVideoType.Recorded;

        return newVideo;
    }

    /// <summary>
    /// The coroutine runs on MakerAssets, so it is tied to that object rather than to this panel.
    /// </summary>
    public void SaveCapturedVideoToDisk()
    {
        MakerAssets.Instance.StartCoroutine(DoSaveVideo());
    }

    public IEnumerator DoSaveVideo()
    {
        CompleteStepsHandler.Instance.deleteVideoWarningObject.SetActive(false);
        // Waits until the MovieCapture file input flow of MakerAssets has finished before
        // resetting the panel.
        yield return MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.MovieCapture, 0));
        
        CompleteStepsHandler.Instance.ResetToStandardPanel();
        // A design opened only to record a video goes back to the normal load reason, and the
        // editor is left. PressedOKAfterSave and DeleteCapturedVideo follow the same rule.
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.recordVideo)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.LeaveEditor();
        }

        if(SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.AwardPoints("recorded_video");
        }
        AnalyticsManager.Instance.LogEvent("Video:Recorder:Saved");
        
    }

    public void PressedOKAfterSave()
    {
        CompleteStepsHandler.Instance.ResetToStandardPanel();
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.recordVideo)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.LeaveEditor();
        }
    }

    public void DeleteCapturedVideoConfirmation()
    {
        StartCoroutine(DeleteCapturedVideo());
    }

    /// <summary>
    /// Closes the capture player and calls File.Delete again each frame until it no longer throws,
    /// swallowing the exceptions. The panel reset, analytics and editor exit happen only after the
    /// delete succeeds.
    /// </summary>
    public IEnumerator DeleteCapturedVideo()
    {
        HelpManager.Instance.avProMovieForCaptures.CloseVideo();
        bool deleted = false;
        while(deleted == false)
        {
            try
            {
                File.Delete(HelpManager.Instance._currentMovie.path);
                deleted = true;
            }
            catch
            {

            }
            if (deleted == false)
            {
                yield return null;
            }
        }

        CompleteStepsHandler.Instance.ResetToStandardPanel();
        AnalyticsManager.Instance.LogEvent("Video:Recorder:Deleted");
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.recordVideo)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.LeaveEditor();
        }
    }

    #region //Shapes Camera Rotation Methods
    /// <summary>
    /// Places a new pivot at the orbit target plus totalPositionShift and puts the camera under it.
    /// Setting transform.parent keeps the camera's world pose. Its original parent, rotation and
    /// position are saved first, so StopRotatingEditorShapesCamera can restore them.
    /// </summary>
    private void StartRotateEditorShapesCamera()
    {
        _rotationParent = new GameObject();   
        _shapesCameraParent = ReferenceManagerSplash.Instance.editorShapesCamera.transform.parent;
        _origCameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation;
        _origCameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;     

        CameraOrbit cameraOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
        _rotationParent.transform.position = cameraOrbit.target.transform.position + cameraOrbit.totalPositionShift;
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.parent = _rotationParent.transform;

        completeRotationActive = true;

        iTween.RotateBy(_rotationParent, iTween.Hash("z", -1f, "time", cameraSpinSpeed, "easetype", "linear", "looptype", "loop"));
    }

    /// <summary>
    /// Reverses StartRotateEditorShapesCamera: the camera gets its parent back, the pivot is
    /// destroyed, and the saved world rotation and position are restored before CameraOrbit is
    /// updated.
    /// </summary>
    private void StopRotatingEditorShapesCamera()
    {
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.parent = _shapesCameraParent;
        Destroy(_rotationParent);
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = _origCameraRotation;
        ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = _origCameraPosition;
        
        CameraOrbit cameraOrbit = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
        cameraOrbit.UpdateInternalValues();

        completeRotationActive = false;
    }
    #endregion
}
