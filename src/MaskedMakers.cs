/*
 * Spawns, shows and removes two character models in the scene, loading male and female prefabs
 * from Resources, and drives their animations and a speech bubble. ComeOnDown creates them through
 * Creation and snaps them on screen, while Leave destroys them. AreVisible reports whether the boy
 * object exists. SaySomething writes text into one of several labels chosen by LoginManager's
 * visibleIdx, reshaping the text with ArabicFixer for the fa-IR culture. A separate single model
 * for the complete screen is created or reused, tweened in with iTween, and then either destroyed
 * at once or tweened out and destroyed through a callback.
 */
using System.Collections;

using System.Collections.Generic;
using System;

using UnityEngine;
using DataModel;

using SmartLocalization;





using ArabicSupport;

public class MaskedMakers : MonoBehaviour
{

    /// <summary>
    /// Assigned in Awake, so the last instance to wake is the one other code reaches.
    /// </summary>
    public static MaskedMakers Instance;

    private GameObject _boyObject;
    private GameObject _girlObject;

    public Transform maskedMakerParent; // the transform that the masked makers will (get added to / get parented to)

    public GameObject maskedMakerLight; // the masked makers won't be visible until this is active!

    public float constantZValue;

    public Transform boyOnScreenPosition, boyOffScreenPosition;
    public Transform girlOnScreenPosition, girlOffScreenPosition;

    public Transform approachCameraTransform;

    public GameObject leftSpeechBubble;
    public UILabel[] leftSpeechLabel;

    public UIButton skipButton;
    public GameObject tappingFingerObject;
    public Vector3 tappingHandSignalLocalPosition;
    private Vector3 _origTappingFingerLocalPosition;

    // the title of the game
    public GameObject maskedMakersTitleObject;

    public Light homeSceneLight;
    public Color homeSceneLightColor;

    private bool _awaitingLastStep = false;

    public Color activeProgressDotColour;

    public GameObject newUserProgressDotSpritesRoot;
    public UISprite[] newUserProgressDotSprites;

    private Animator _boyAnimator;
    private Animator _girlAnimator;

    private TweenPosition _boyTweenPosition;
    private TweenPosition _girlTweenPosition;

    /// <summary>
    /// Checks the boy object only; it becomes true after Creation and false after Leave.
    /// </summary>
    public bool AreVisible => _boyObject != null;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        _origTappingFingerLocalPosition = tappingFingerObject.transform.localPosition;
    }

    public void Creation()
    {
        // Spawned at the off-screen point with the on-screen rotation; setting parent afterwards
        // keeps the world position it has at that moment.
        _boyObject = Instantiate(Resources.Load("masked_makers/masked_maker_male") as GameObject, boyOffScreenPosition.position, boyOnScreenPosition.rotation) as GameObject;
        _boyObject.transform.parent = maskedMakerParent;
        _boyAnimator = _boyObject.GetComponentInChildren<Animator>();

        _girlObject = Instantiate(Resources.Load("masked_makers/masked_maker_female") as GameObject, girlOffScreenPosition.position, girlOnScreenPosition.rotation) as GameObject;
        _girlObject.transform.parent = maskedMakerParent;
        _girlAnimator = _girlObject.GetComponentInChildren<Animator>();
    }

    int _newUserTutorialStepIndex = -1;
    public int CurrentIntroIndex
    {
        get { return _newUserTutorialStepIndex; }
    }

    public void ComeOnDown()
    {
        // Guards against spawning duplicates; once the models exist, later calls do nothing.
        if (_boyObject == null)
        {
            Creation();
            maskedMakerLight.SetActive(true);
            if ((bool)_boyObject)
            {
                // Copies the marker's local position, so the model appears on screen at once
                // instead of at its off-screen spawn point.
                _boyObject.transform.localPosition = boyOnScreenPosition.localPosition;
            }
            if ((bool)_girlObject)
            {
                _girlObject.transform.localPosition = girlOnScreenPosition.localPosition;
            }
        }
    }

    public void Leave()
    {
        // Unity's bool check also treats destroyed objects as false; nulling the fields lets
        // AreVisible and ComeOnDown see the models as gone.
        if (_boyObject)
        {
            Destroy(_boyObject);
            _boyObject = null;
        }
        if (_girlObject)
        {
            Destroy(_girlObject);
            _girlObject = null;
        }
    }

    /// <summary>
    /// The passed object is compared by reference with each stored model; any other object is
    /// ignored.
    /// </summary>
    public void FinishedWalk(GameObject spriteObject)
    {
        if (spriteObject == _boyObject && _boyAnimator != null)
        {
            _boyAnimator.Play("Nod Head");
        }
        else if (spriteObject == _girlObject && _girlAnimator != null)
        {
            _girlAnimator.Play("Wave Hand");
        }
    }

    void HasResumedPositionOnScreen()
    {
        // Both animators must exist, so Creation has to have run first.
        _girlAnimator.Play("Relax");
        _boyAnimator.Play("Relax");
    }

    public IEnumerator PauseAndSaySomething(float seconds, string character, string text, bool clearExisting)
    {
        yield return new WaitForSeconds(seconds);
        SaySomething(character, text, clearExisting);
    }

    public void SaySomething(string character, string text, bool clearExisting)
    {
        var speechBubble = leftSpeechBubble;
        // visibleIdx must be a valid index into leftSpeechLabel or this throws.
        var speechLabel = leftSpeechLabel[LoginManager.Instance.visibleIdx];

        // Hiding the bubble here and reactivating it below restarts it when clearExisting is true.
        if (clearExisting) { leftSpeechBubble.SetActive(false); }

        if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
            text = ArabicFixer.Fix(text,false,false); // do farsi fix, needs to match smartlocalize values folder!

        // Any other character value leaves the text unshown; for either speaker only the boy
        // animator plays the talk clip.
        if (character == "boy" || character == "girl")
        {
            speechLabel.text = text;
            speechBubble.SetActive(true);
            // activeSelf is true right after SetActive(true), so the typewriter is reset every
            // time.
            if (speechBubble.activeSelf) { speechLabel.GetComponent<TypewriterEffect>().ResetToBeginning(); }

            if (_boyAnimator != null)
            {
                _boyAnimator.Play("talk");
            }
        }
	}


    private IEnumerator ShowTappingFinger()
    {
        // Waits 3.5 seconds, then restores the original position in case the finger was moved
        // earlier.
        yield return new WaitForSeconds(3.5f);
        tappingFingerObject.transform.localPosition = _origTappingFingerLocalPosition;
        tappingFingerObject.SetActive(true);
    }

    GameObject _completeMaker;

    public void ShowMaskedMakersOnCompleteScreen()
    {
        if (_completeMaker == null)
        {
            var competitionFinish = DesignManager.Instance.competitionFinishPanel.inUse;
            // Outside a competition finish, Range(0, 2) returns 0 or 1, giving each prefab even
            // odds; during one, the referee prefab is always used.
            var makerName = competitionFinish ? "referee_female" : UnityEngine.Random.Range(0, 2) == 0 ? "masked_maker_male" : "masked_maker_female";

            _completeMaker = Instantiate(Resources.Load("masked_makers/" + makerName) as GameObject, ChallengeManager.Instance.maskedMakerOffscreenTransform.transform.position, ChallengeManager.Instance.maskedMakerOffscreenTransform.rotation) as GameObject;
        }
        else
        {
            // A reused model has its running tween, such as a hide in progress, stopped before it
            // moves on screen again.
            iTween.Stop(_completeMaker);
        }
        

        _completeMaker.transform.localScale = Vector3.one * ChallengeManager.Instance.maskedMakerScale;
        DesignManager.Instance.SetLayerRecursively(_completeMaker, LayerMask.NameToLayer("Popups"));
        iTween.MoveTo(_completeMaker, iTween.Hash(
            "position", ChallengeManager.Instance.maskedMakerOnscreenTransform.position,
            "time", 0.75f,
            "easetype", "easeOutQuad"
        ));
    }

    public void HideMaskedMakersOnCompleteScreen(bool instant)
    {
        if (_completeMaker == null)
        {
            return;
        }
        if (instant)
        {
            // After Destroy the field compares equal to null, so the next show spawns a fresh
            // model.
            Destroy(_completeMaker);
        }
        else
        {
            iTween.MoveTo(_completeMaker, iTween.Hash(
                "position", ChallengeManager.Instance.maskedMakerOffscreenTransform.position,
                "time", 0.5f,
                "easetype", "linear",
                "oncomplete", "DestroyMakerFromComplete",
                "oncompletetarget", this.gameObject
            ));
        }
    }

    // required because itween can't call the function on destroy...
    private void DestroyMakerFromComplete()
    {
        // Called by iTween as the oncomplete target on this component's game object once the
        // off-screen move ends.
        Destroy(_completeMaker);
    }
}
