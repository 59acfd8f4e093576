/*
 * Drives the complete screen's step flow. AdvanceCompleteStep lowers the first raised shield,
 * records the step number and hands that step's button to Update to rock, until no shield is left
 * and the last step is done. StartMiniTutorial raises every shield to begin again at step 1.
 * ResetToStandardPanel, ClearForRecord, StartRecording and FinishRecording switch panels in and
 * out around recording a video.
 */
using UnityEngine;

/// <summary>
/// The steps of the design complete screen (title, save, share, record). Each button waits under a
/// shield until the step before it is done; the next button to press jiggles.
/// </summary>
public class CompleteStepsHandler : MonoBehaviour
{
    public static CompleteStepsHandler Instance;

    public GameObject completeMasterPanel;
    public GameObject standardBottomPanel;
    public GameObject standardRewardPanel;
    public GameObject polaroidPanel;
    public GameObject broadcastPanel;
    public GameObject broadcastErrorTokens;
    public GameObject broadcastErrorTerms;
    public GameObject descriptionError;
    public GameObject deleteVideoWarningObject;
    public GameObject inputTutorialObject;
    public GameObject cancelButton;
    public GameObject recordButton;
    public GameObject recordingIndicator;
    public GameObject strikethroughPublic;
    /// <summary>
    /// Ordered by step; the first active shield is the one that comes down next.
    /// </summary>
    public GameObject[] buttonShields = new GameObject[4];
    public GameObject[] stepButtons = new GameObject[0];
    public UIInput broadcastInput;
    public UIToggle broadcastTermsToggle;
    public UILabel broadcastUsernameLabel;
    public bool tutorial;
    public bool hasDoneLastStep;
    /// <summary>
    /// Starts at 1 and becomes i + 2 when shield i comes down.
    /// </summary>
    public int CurrentCompleteStep = 1;
    /// <summary>
    /// The one button Update rocks, or null when none is rocking.
    /// </summary>
    GameObject _jiggling;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        GameObject[] hidden = { completeMasterPanel, broadcastPanel, broadcastErrorTokens, broadcastErrorTerms, descriptionError, deleteVideoWarningObject, inputTutorialObject, recordingIndicator };
        foreach (GameObject panel in hidden)
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    void Update()
    {
        if (_jiggling != null)
        {
            // Rocks the button up to 5 degrees each way about z. Sin(20t) is about 3.2 swings a
            // second.
            _jiggling.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 20f) * 5f);
        }
    }

    void Jiggle(GameObject button)
    {
        // Only one button rocks at a time; the one before is set upright first.
        StopButtonJiggling();
        _jiggling = button;
    }

    public void StopButtonJiggling()
    {
        if (_jiggling != null)
        {
            // Update no longer touches this button, so its rotation must be reset here.
            _jiggling.transform.localRotation = Quaternion.identity;
        }
        _jiggling = null;
    }

    public bool AllShieldsActive()
    {
        foreach (GameObject shield in buttonShields)
        {
            // Null shields are skipped, so an array that is empty or all null counts as all
            // active.
            if (shield != null && !shield.activeSelf)
            {
                return false;
            }
        }
        return true;
    }

    public void SetShieldVisibility(bool visible)
    {
        foreach (GameObject shield in buttonShields)
        {
            if (shield != null) shield.SetActive(visible);
        }
    }

    public void StartMiniTutorial()
    {
        tutorial = true;
        CurrentCompleteStep = 1;
        SetShieldVisibility(true);
        if (inputTutorialObject != null) inputTutorialObject.SetActive(true);
    }

    public void AdvanceCompleteStep()
    {
        if (inputTutorialObject != null) inputTutorialObject.SetActive(false);
        // With shields off, on, on, on, the second one comes down: the step becomes 3 and
        // stepButtons[1] rocks, if it exists.
        for (int i = 0; i < buttonShields.Length; i++)
        {
            if (buttonShields[i] != null && buttonShields[i].activeSelf)
            {
                buttonShields[i].SetActive(false);
                CurrentCompleteStep = i + 2;
                if (i < stepButtons.Length) Jiggle(stepButtons[i]);
                return;
            }
        }
        // No raised shield is left, so the last step is done and nothing rocks.
        hasDoneLastStep = true;
        StopButtonJiggling();
    }

    public void ResetToStandardPanel(bool showRewards = false, bool keepBroadcast = false)
    {
        if (standardBottomPanel != null) standardBottomPanel.SetActive(true);
        if (polaroidPanel != null) polaroidPanel.SetActive(true);
        if (standardRewardPanel != null) standardRewardPanel.SetActive(showRewards);
        // keepBroadcast leaves the broadcast panel as it is.
        if (broadcastPanel != null && !keepBroadcast) broadcastPanel.SetActive(false);
        if (deleteVideoWarningObject != null) deleteVideoWarningObject.SetActive(false);
        if (recordingIndicator != null) recordingIndicator.SetActive(false);
        if (cancelButton != null) cancelButton.SetActive(true);
    }

    public void SaveShareButtonPressed()
    {
        // The title of ShapeManager's design is passed to SaveImageForSharing.
        StartCoroutine(MakerAssets.Instance.SaveImageForSharing(ShapeManager.Instance.GetDesign().title));
    }

    public void ClearForRecord()
    {
        // Clears the screen for recording. FinishRecording brings the master panel back and shows
        // the delete video warning.
        StopButtonJiggling();
        if (completeMasterPanel != null) completeMasterPanel.SetActive(false);
        if (standardBottomPanel != null) standardBottomPanel.SetActive(false);
        if (cancelButton != null) cancelButton.SetActive(false);
    }

    public void StartRecording()
    {
        if (recordingIndicator != null) recordingIndicator.SetActive(true);
    }

    public void FinishRecording()
    {
        if (recordingIndicator != null) recordingIndicator.SetActive(false);
        if (completeMasterPanel != null) completeMasterPanel.SetActive(true);
        if (deleteVideoWarningObject != null) deleteVideoWarningObject.SetActive(true);
    }
}
