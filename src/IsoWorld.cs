/*
 * Runs the 3D isometric hub scene. It switches the scene on and off opposite the editor's cameras,
 * turns mouse clicks into hero navigation, moves between maps, and drives the daily challenge
 * notice board and the rocket character's dialogue. ToggleVisibility is the main switch: showing
 * places the hero at the exit point chosen by heroLocation, and hiding first closes an open rocket
 * dialogue. Update reads the flags set by ActivateRocketGuy and ShowDailyChallenge. Each frame it
 * turns the two characters toward each other and refreshes the countdown. Paths out to the editor
 * or challenge browser hand off the challenge and then call ToggleVisibility(false).
 */
using UnityEngine;
using System;

public class IsoWorld : MonoBehaviour {
    /// <summary>
    /// Assigned in Awake, so the last instance to awake wins. BackFromDailyChallenge and
    /// ActivateRocketGuy read cameras and targets through it.
    /// </summary>
    public static IsoWorld Instance;

    /// <summary>
    /// Mirrors the active state that ToggleVisibility last gave isoWorldRoot. No other method here
    /// writes it.
    /// </summary>
    public bool visible;
    public GameObject isoWorldRoot;
    public GameObject cameraTarget;
    public Camera isoWorldCamera;
    public GameObject mainSquare;
    public GameObject arcadeInterior;


    public Animator noticeBoardAnim;

    public TweenColor dailyScreenTween;
    public UILabel dailyScreenTitle;
    public UILabel dailyScreenDescription;

    /// <summary>
    /// True between ShowDailyChallenge and ResetLookingAtDailyChallenge. It gates the countdown in
    /// Update and decides whether ToggleVisibility shows noticeBoardUi again.
    /// </summary>
    [NonSerialized]
    public bool lookingAtDailyChallenge;

    public UILabel dailyCounterHours;
    public UILabel dailyCounterMinutes;
    public UILabel dailyCounterSeconds;

    public GameObject noticeBoardUi;

    public UISprite dailyButtonBackgroundSprite;
    public UISprite dailyButtonIconSprite;
    public UILabel dailyButtonLabel;
    public GameObject dailyIconButton;
    public GameObject dailyOfflineImage;

    public ParticleSystem launchParticle;
    public GameObject clickMarker;
    private Animator clickAnim;

    //Maps
    public GameObject competitionHallM;

    public GameObject hero;

    /// <summary>
    /// Camera focus of the current map. ChangeMap replaces it, and the camera zooms back to it when
    /// leaving the rocket dialogue or the notice board.
    /// </summary>
    [NonSerialized]
    public Transform currentMapDefaultCameraTarget;
    /// <summary>
    /// MoveHeroToLocation resets this to null before each new click destination.
    /// </summary>
    public Transform doorToEnter;

    /// <summary>
    /// Cast to int to index heroExitRoomTransforms in HeroExitRoom, so every DoorType value used
    /// must be a valid index into that array.
    /// </summary>
    public DoorType heroLocation = DoorType.academy;

    public GameObject[] buildings;
    public GameObject[] buildingComponentsToDisable;

    public Transform newAccountCameraTarget;

    /// <summary>
    /// Indexed by DoorType value in HeroExitRoom. CancelRocket also reads index 7 directly.
    /// </summary>
    public Transform[] heroExitRoomTransforms;

    //Rocketguy
    [NonSerialized]
    public bool rocketGuyActive;
    public GameObject RocketGuy;
    public GameObject RocketGuyUI;
    public GameObject noRocketButtons;
    public GameObject hasRocketButtons;

    public UILabel rocketGuyDescriptionLabel;
    public Transform RocketGuyCameraPos;
    public DesignDisplay RocketPad;
    public DesignDisplay RocketFlight;

    // Use this for initialization
    void Awake() {
        Instance = this;
        // The hero is the editor's own avatar, so the splash reference manager must already hold
        // editorHero when this runs.
        hero = ReferenceManagerSplash.Instance.editorHero.gameObject;
        currentMapDefaultCameraTarget = cameraTarget.transform; // the first map's view, until ChangeMap names another
        // iTween RotateBy counts whole turns, so the hall spins one full turn around z every 12
        // seconds, linear and looping forever.
        iTween.RotateBy(competitionHallM, iTween.Hash("z", 1, "time", 12.0f, "easetype", "linear", "looptype", "loop"));
        // Cached so that each click in MoveHeroToLocation can restart the marker animation without
        // another lookup.
        clickAnim = clickMarker.GetComponent<Animator>();
    }

    void Update() {
        if(rocketGuyActive) {
            var heroPos = hero.transform.position;
            var RocketGuyPos = RocketGuy.transform.position;

            // Each target is moved to the other character's height so LookAt only yaws the bodies.
            // For example, a hero at y=0 looking at a rocket guy at y=2 gets a target at y=0, so
            // there is no tilt.
            heroPos.y = RocketGuy.transform.position.y;
            RocketGuyPos.y = hero.transform.position.y;

            hero.transform.LookAt(RocketGuyPos, Vector3.up);
            RocketGuy.transform.LookAt(heroPos, Vector3.up);

            // The LookAt components get the real, unflattened positions, separate from the body
            // rotation above.
            RocketGuy.GetComponent<LookAt>().lookAtTargetPosition = hero.transform.position;
            RocketGuy.GetComponent<LookAt>().looking = true;
            hero.GetComponent<LookAt>().lookAtTargetPosition = RocketGuy.transform.position;
            hero.GetComponent<LookAt>().looking = true;
        }

        if(lookingAtDailyChallenge && noticeBoardAnim.gameObject.activeInHierarchy) {
            // Time left until 24 hours after the daily challenge's creation date. For example,
            // created at 10:00 and now 21:30 UTC shows 12:30:00.
            TimeSpan timeToGo = ChallengeManager.Instance.dailyChallenge.creationDate.AddHours(24) - DateTime.UtcNow;

            dailyCounterHours.text = timeToGo.Hours.ToString("00");
            dailyCounterMinutes.text = timeToGo.Minutes.ToString("00");
            dailyCounterSeconds.text = timeToGo.Seconds.ToString("00");

            // Once the deadline passes, the board is rebuilt from the challenge MakerAssets now
            // returns. The check repeats every frame while timeToGo stays negative.
            if (timeToGo < TimeSpan.Zero && !_updatingNoticeBoard) {
                UpdateNoticeBoard();
            }
        }
    }

    /// <summary>
    /// Raised for the whole run of UpdateNoticeBoard and checked by Update before it calls the
    /// method.
    /// </summary>
    bool _updatingNoticeBoard;
    public void UpdateNoticeBoard() {
        _updatingNoticeBoard = true;

        Challenge dailyChallenge = MakerAssets.Instance.GetDailyChallenge();

        dailyScreenTitle.text = dailyChallenge.title;
        dailyScreenDescription.text = dailyChallenge.subtitle;

        // Looks up the user's design only when the challenge has a design UID.
        DesignInfo potentialDesignInfo = dailyChallenge.UserDesignUID != string.Empty ? DesignManager.Instance.GetDesign(dailyChallenge.UserDesignUID) : null;

        // The offline image replaces the button only when all three hold: the challenge has a
        // design UID, there is no internet, and the design is missing or its data isn't loaded.
        bool designHasNotLoaded = dailyChallenge.UserDesignUID != string.Empty && !SocialManager.Instance.m_bIsConnectedToInternet 
            && (potentialDesignInfo == null || !potentialDesignInfo.isDataLoaded);

        dailyOfflineImage.SetActive(designHasNotLoaded);
        dailyIconButton.gameObject.SetActive(!designHasNotLoaded);

        // Icon, background and size follow three states in priority order: Status "complete", then
        // no design UID, then a design in progress. For example, a started challenge with a UID
        // gets the third icon and colour.
        dailyButtonIconSprite.spriteName = dailyChallenge.Status == "complete" ? "MAK_Finish Buttons_Finish Flag" :
            string.IsNullOrEmpty(dailyChallenge.UserDesignUID) ? "MAK_Challenge - Green Flag" : "MAK_Challenge - Yellow Flag 80px";

        dailyButtonBackgroundSprite.color = dailyChallenge.Status == "complete" ? new Color(0.949f, 0.482f, 0.490f) : string.IsNullOrEmpty(dailyChallenge.UserDesignUID) ? new Color(0.992f, 0.745f, 0.219f)
             : new Color(0.509f, 0.737f, 0f);
        dailyButtonIconSprite.width = dailyChallenge.Status == "complete" ? 62 : 66;
        dailyButtonIconSprite.height = dailyChallenge.Status == "complete" ? 62 : 66;
        // Both "complete" and "started" read Edit; any other status reads Start.
        dailyButtonLabel.text = dailyChallenge.Status == "complete" || dailyChallenge.Status == "started" ? "Edit" : "Start";

        _updatingNoticeBoard = false;
    }

    public void ToggleVisibility(bool show) {
        // Returns early when the world is already in the requested state, so the hero isn't placed
        // again and the cameras aren't toggled twice.
        if(show == isoWorldRoot.activeInHierarchy) {
            return;
        }

        if(show) {
            HeroExitRoom();
        } else {
            // Closes the rocket dialogue before hiding, so its camera zoom and look-at state are
            // reset.
            if(RocketGuyUI.activeSelf) {
                CancelRocket();
            }
        }

        isoWorldRoot.SetActive(show);
        visible = show;

        hero.SetActive(show);
        noticeBoardUi.SetActive(show && lookingAtDailyChallenge);

        // The editor and UI cameras always take the opposite state to the iso world, so only one
        // of the two views renders.
        ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.SetActive(!show);
        ReferenceManagerSplash.Instance.designBoundsCamera.gameObject.SetActive(!show);
        ReferenceManagerStart.Instance.otherUICamera.gameObject.SetActive(!show);
        ReferenceManagerStart.Instance.uiBarsEditorScreenCamera.gameObject.SetActive(!show);

        // The hero object is the editor avatar, so its animator flag switches between the 3D idle
        // and the editor's own animation.
        if (ReferenceManagerSplash.Instance.editorHero._anim != null) {
			ReferenceManagerSplash.Instance.editorHero._anim.SetBool("in3d", show);
			if (show) {
				ReferenceManagerSplash.Instance.editorHero._anim.Play("Idle");
			} else {
				ReferenceManagerSplash.Instance.editorHero.UpdateAnimation();
			}
        }
        
        // Movement, look-at and the nav agent run only while the world is shown. This whole block
        // is skipped when avatarMovement is null.
        if(ReferenceManagerSplash.Instance.editorHero.avatarMovement != null) {    
            ReferenceManagerSplash.Instance.editorHero.avatarMovement.enabled = show;
            ReferenceManagerSplash.Instance.editorHero.lookAt.enabled = show;
            ReferenceManagerSplash.Instance.editorHero.navMeshAgent.enabled = show;
        }
        ReferenceManagerSplash.Instance.editorHero.baseTransform.gameObject.SetActive(!show);

        if(!show) {                         //Put the hero on the couch
            hero.transform.position = new Vector3(0, 0, 26.5f);
        }
        RocketPad.Launch(false);
    }

    public bool IsMouseOverWalkableTerrain(Vector2 currentMousePixels, out Transform hitTransform, out Vector3 mousePositionOnCanvas) {
        // While the shape explorer is open, nothing counts as walkable, and the method returns
        // false with null and zero outputs.
        if(!ShapeExplorer.Instance.rootObject.activeInHierarchy) {
            // First ray, from the UI camera against the interface layers. Any hit means the click
            // belongs to the UI and is rejected.
            LayerMask uiLayer = (1 << LayerMask.NameToLayer("UILayer")) | (1 << LayerMask.NameToLayer("UIBars")) 
                | (1 << LayerMask.NameToLayer("PopupLoadDrawerItems")) | (1 << LayerMask.NameToLayer("MoviePlayer")) | (1 << LayerMask.NameToLayer("Popups"));
        
            Ray ray = ReferenceManagerStart.Instance.otherUICamera.ScreenPointToRay(currentMousePixels);
            RaycastHit hit = new RaycastHit();
        
            if(Physics.Raycast(ray, out hit, Mathf.Infinity, uiLayer)) {    //UI Layer?
                hitTransform = null;
                mousePositionOnCanvas = Vector3.zero;
                return false;
            }
            // Second ray, from the iso camera, tests only the Hero and UILayer layers. A hit
            // counts only if its collider is tagged Walkable, Door or Hero, and the hit point is
            // then returned.
            uiLayer = (1 << LayerMask.NameToLayer("Hero")) | (1 << LayerMask.NameToLayer("UILayer"));

            ray = isoWorldCamera.ScreenPointToRay(currentMousePixels);

            if(Physics.Raycast(ray, out hit, Mathf.Infinity, uiLayer)) {
                if (hit.collider.tag == "Walkable" || hit.collider.tag == "Door" || hit.collider.tag == "Hero") {
                    hitTransform = hit.collider.transform;
                    mousePositionOnCanvas = hit.point;
                    return true;
                }
            }
        }
        hitTransform = null;
        mousePositionOnCanvas = Vector3.zero;
        return false;
    }

    public void MoveHeroToLocation(Vector3 location) {
        if(rocketGuyActive) {
            return;
        }

        doorToEnter = null;

        // An inactive hero is not moved. The marker animation restarts at time 0, so repeated
        // clicks replay it.
        if(hero.activeSelf) {
            hero.GetComponent<UnityEngine.AI.NavMeshAgent>().SetDestination(location);

            clickMarker.transform.position = location;
            clickMarker.SetActive(true);
            clickAnim.Play("click_anim", -1, 0);
        }
    }

    public void ChangeMap(GameObject from, GameObject to) {
        // The destination map must contain children named "appear_from_" plus the source map's
        // name, and "camera_target_transform". Both lookups are used without null checks.
        to.SetActive(true);

        Transform heroSpawn = to.transform.Find("appear_from_" + from.name);
        Transform cameraTgt = to.transform.Find("camera_target_transform");

        ManualHeroPlacement(heroSpawn);

        currentMapDefaultCameraTarget = cameraTgt;

        // Started by name so it runs after this frame's map switch.
        StartCoroutine("ZoomOutCamera");

        from.SetActive(false);
    }

    System.Collections.IEnumerator ZoomOutCamera() {
        // Waits two frames, then snaps cameraTarget to the new map's focus and zooms the camera
        // there.
        yield return null;
        yield return null;
        cameraTarget.transform.position = currentMapDefaultCameraTarget.transform.position;
        CameraFader.Instance.ZoomCamera(isoWorldCamera, currentMapDefaultCameraTarget.position, 0.85f, 110, 440);
    }

    public void HeroExitRoom() {
        Transform heroSpawn = heroExitRoomTransforms[(int)heroLocation];

        ManualHeroPlacement(heroSpawn);
    }

    public void ManualHeroPlacement(Transform targetTransform) {
        // The agent is disabled and its nextPosition is set so that, on re-enabling, it starts
        // from the new spot instead of pulling the hero back. The target's local Euler angles
        // become the hero's world rotation.
        hero.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;

        hero.GetComponent<UnityEngine.AI.NavMeshAgent>().nextPosition = targetTransform.position;
        hero.transform.position = targetTransform.position;
        hero.transform.eulerAngles = targetTransform.localEulerAngles;

        hero.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = true;
    }

    public void ShowDailyChallenge() {
        lookingAtDailyChallenge = true;
        // Slows the notice board animator to a tenth of normal speed while it is in focus.
        // ResetLookingAtDailyChallenge restores 1.
        noticeBoardAnim.speed = 0.1f;
        noticeBoardUi.SetActive(true);
    }

    public void BackFromDailyChallenge() {

        ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
        // Passes the target Transform itself, where the other zooms in this class pass a position.
        CameraFader.Instance.ZoomCamera(Instance.isoWorldCamera, Instance.currentMapDefaultCameraTarget, 1.85f, 104f, 440f);

        ResetLookingAtDailyChallenge();
    }

    public void ResetLookingAtDailyChallenge() {
        noticeBoardAnim.speed = 1f;

        // Reverses the daily screen colour tween and hides the board UI before clearing the flag
        // that drives the countdown.
        dailyScreenTween.PlayReverse();
        noticeBoardUi.SetActive(false);

        lookingAtDailyChallenge = false;
    }

    public void StartDailyChallengePressed() {
        Challenge dailyChallenge = MakerAssets.Instance.GetDailyChallenge();

        // Unlike UpdateNoticeBoard, the design lookup here runs even with an empty UID, and the
        // offline test also requires a challenge type other than EMPTY.
        DesignInfo potentialDesignInfo = DesignManager.Instance.GetDesign(dailyChallenge.UserDesignUID);

        bool designHasNotLoaded = dailyChallenge.challengeType != ChallengeType.EMPTY && dailyChallenge.UserDesignUID != string.Empty
            && !SocialManager.Instance.m_bIsConnectedToInternet && (potentialDesignInfo == null || !potentialDesignInfo.isDataLoaded);

        // When offline without loaded design data, only a popup appears and the world stays
        // visible. Otherwise the challenge opens and the world is hidden.
        if(designHasNotLoaded) {
            PopupManager.Instance.ShowInfoPopup("Oh no!", "You'll have to go online to edit this challenge.", "OK", null);
            return;
        } else {
            ChallengeBrowser.Instance.StartCustomChallenge(dailyChallenge);
            ToggleVisibility(false);
        }
    }

    public void ActivateRocketGuy(bool active, bool hasRocket = false) {
        // Ignored entirely during a launch, so the dialogue can't open or close mid-flight.
        if(RocketPad.IsLaunching()) {
            return;
        }

        rocketGuyActive = active;
        noRocketButtons.SetActive(!hasRocket);
        hasRocketButtons.SetActive(hasRocket);

        RocketGuyUI.SetActive(active);

        // Closing zooms back to the map focus, resets the rocket guy's rotation and stops both
        // look-ats. Opening zooms toward RocketGuyCameraPos at the current orthographic size.
        if(!active) {
            CameraFader.Instance.ZoomCamera(Instance.isoWorldCamera, Instance.currentMapDefaultCameraTarget.position, 0.85f, 160, 440);
            RocketGuy.transform.localEulerAngles = new Vector3(0, 0, 0);
            RocketGuy.GetComponent<LookAt>().looking = false;
            hero.GetComponent<LookAt>().looking = false;
        } else {
            CameraFader.Instance.ZoomCamera(Instance.isoWorldCamera, Instance.RocketGuyCameraPos.position, 0.85f, isoWorldCamera.orthographicSize, 160);
        }
        if(hasRocket) {
            rocketGuyDescriptionLabel.text = "Hey Maker! Do you want to launch into challenges, or edit your rocket?";
        } else {
            rocketGuyDescriptionLabel.text = "Hey, Maker! Make us a rocket and we can go to space! There's challenges up there! You can even make your own challenges!";
        }
    }

    public void EditRocket() {
        // Closing the dialogue first means ToggleVisibility(false) finds RocketGuyUI inactive and
        // doesn't run CancelRocket as well.
        ActivateRocketGuy(false);
        ChallengeBrowser.Instance.StartCustomChallenge(ChallengeManager.Instance.GetRocketShipChallenge(), DesignDisplay.hasRocketDesign);
        ToggleVisibility(false);

        RocketPad.Clear();
        RocketFlight.Clear();
    }

    public void CancelRocket() {
        ActivateRocketGuy(false);
        // rocketGuyActive is already false by now, so MoveHeroToLocation accepts this walk away
        // from the rocket guy.
        MoveHeroToLocation(heroExitRoomTransforms[7].position);
    }

    public void LaunchRocket() {
        ActivateRocketGuy(false);
        // The dialogue closes before the launch starts, because ActivateRocketGuy is ignored once
        // RocketPad reports launching. One second later the browser opens and the world hides.
        Invoke("GoToUserChallenges", 1f);
        hero.SetActive(false);
        RocketPad.Launch(true);
    }

    public void GoToUserChallenges() {
        ChallengeManager.Instance.OpenChallengeBrowser();
        ToggleVisibility(false);
    }
}
