/*
 * Runs one tutorial at a time from the tutorials list, chosen by name without regard to case. The
 * active tutorial, its step index and a paused flag are the shared state. ShowStep makes only the
 * current step's panel visible, and none while paused, and sets the overlay to match. NextPressed,
 * DeletedBug and ShapeDeletedFromMenu advance the step and end the tutorial after its last step,
 * marking it unlocked. ControlBlockedByTutorial reads the same state.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the step-by-step popup tutorials: one at a time, each step showing its panel, with an
/// optional overlay and controls locked while it runs.
/// </summary>
public class PopupTutorials : MonoBehaviour
{
    public static PopupTutorials Instance;

    public List<PopupTutorial> tutorials = new List<PopupTutorial>();
    public GameObject overlay;
    PopupTutorial _active;
    int _step;
    bool _paused;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // Every tutorial's root panel starts hidden; StartPopupTutorial shows the chosen one.
        if (overlay != null) overlay.SetActive(false);
        foreach (PopupTutorial tutorial in tutorials)
        {
            if (tutorial.rootPanel != null) tutorial.rootPanel.SetActive(false);
        }
    }

    public PopupTutorial ActiveTutorial
    {
        get { return _active; }
    }

    public bool PopupTutorialActive
    {
        // False while paused, even though ActiveTutorial is still set.
        get { return _active != null && !_paused; }
    }

    public string ActiveTutorialName
    {
        get { return _active != null ? _active.name : string.Empty; }
    }

    public int ActiveTutorialStep
    {
        get { return _step; }
    }

    PopupTutorial Find(string tutorialName)
    {
        // Returns the first tutorial whose name matches, ignoring case, or null.
        return tutorials.Find(t => string.Equals(t.name, tutorialName, System.StringComparison.OrdinalIgnoreCase));
    }

    public bool PopupTutorialExists(string tutorialName)
    {
        return Find(tutorialName) != null;
    }

    public void StartPopupTutorial(string tutorialName)
    {
        PopupTutorial tutorial = Find(tutorialName);
        if (tutorial == null)
        {
            return;
        }
        // A running tutorial is ended first, so its onComplete runs before the new one's onStart.
        if (_active != null)
        {
            EndCurrentTutorial();
        }
        _active = tutorial;
        _step = 0;
        _paused = false;
        if (tutorial.rootPanel != null) tutorial.rootPanel.SetActive(true);
        if (tutorial.onStart != null) tutorial.onStart.Execute();
        ShowStep();
    }

    void ShowStep()
    {
        for (int i = 0; i < _active.steps.Count; i++)
        {
            Step step = _active.steps[i];
            if (step.panel != null) step.panel.SetActive(i == _step && !_paused);
        }
        SetOverlaysActive(!_paused);
    }

    public void NextPressed(bool fromButton)
    {
        if (_active == null)
        {
            return;
        }
        if (_active.onNext != null) _active.onNext.Execute();
        _step++;
        // onNext runs before the increment; e.g. with three steps, Next on step 2 gives 3, so the
        // tutorial is marked unlocked and ended.
        if (_step >= _active.steps.Count)
        {
            _active.unlocked = true;
            EndCurrentTutorial();
            return;
        }
        ShowStep();
    }

    public void ForceTutorialToFinishStep()
    {
        if (_active != null && _active.steps.Count > 0)
        {
            // Jumps to the last step without ending the tutorial; one more NextPressed ends it.
            _step = _active.steps.Count - 1;
            ShowStep();
        }
    }

    public void EndCurrentTutorial()
    {
        if (_active == null)
        {
            return;
        }
        PopupTutorial ended = _active;
        foreach (Step step in ended.steps)
        {
            if (step.panel != null) step.panel.SetActive(false);
        }
        if (ended.rootPanel != null) ended.rootPanel.SetActive(false);
        if (overlay != null) overlay.SetActive(false);
        // State is reset before onComplete runs, so onComplete can start another tutorial without
        // it being undone here.
        _active = null;
        _step = 0;
        _paused = false;
        if (ended.onComplete != null) ended.onComplete.Execute();
    }

    public void PauseTutorial()
    {
        if (_active != null)
        {
            _paused = true;
            ShowStep();
        }
    }

    public void ResumeTutorial()
    {
        if (_active != null)
        {
            _paused = false;
            ShowStep();
        }
    }

    public void SetOverlaysActive(bool on)
    {
        // Shown only when requested, when a tutorial is active and when that tutorial has
        // requiresOverlay set.
        if (overlay != null) overlay.SetActive(on && _active != null && _active.requiresOverlay);
    }

    public bool ControlBlockedByTutorial(string control)
    {
        // A control is blocked only while an active tutorial that hides shape controls is not yet
        // unlocked, and only if it is missing from showControls; unlocked stays set after a
        // finish, so a restarted tutorial blocks nothing.
        return _active != null && !_active.unlocked && _active.hideShapeControls && !_active.showControls.Contains(control);
    }

    public void DeletedBug()
    {
        NextPressed(false);
    }

    public void ShapeDeletedFromMenu()
    {
        NextPressed(false);
    }
}
