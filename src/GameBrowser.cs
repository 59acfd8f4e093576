/*
 * Specialises ChallengeListBrowser for maze challenges, wrapping its selection and results and
 * adding game creation. Playing makes the first GameMaker game active in Playing state, resets the
 * maze's per-play counters and opens the selected game's template design in the editor. NewGame
 * instead opens a new Voxel design for editing. Back from the editor, the game's template is
 * offered and FinishedNewGame submits it as a user challenge. AddedGame then refreshes the search
 * and opens the new challenge by id.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The browser of games users make (mazes): search, the selected game and playing it, and making
/// a new game from one of the user's designs, then publishing it.
/// </summary>
public class GameBrowser : ChallengeListBrowser
{
    public static GameBrowser Instance;

    public bool hasMadeMaze;
    public List<DesignInfo> templateDesigns = new List<DesignInfo>();
    public GameObject templatePanel;
    public GameObject createGameLoading;
    public GameObject newToMazesPanel;
    public GameObject[] newToMazesSteps = new GameObject[2];
    public UIInput gameTitleInput;

    /// <summary>
    /// Fixes the challenge type this browser works with to maze.
    /// </summary>
    protected override Challenge.ChallengeType Type
    {
        get { return Challenge.ChallengeType.maze; }
    }

    public GameObject selectedGamePanel
    {
        get { return selectedPanel; }
    }

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // Null entries are skipped, so any of these panels or templates may be unassigned.
        foreach (GameObject panel in new[] { resultTemplate != null ? resultTemplate.gameObject : null, favouriteUserTemplate != null ? favouriteUserTemplate.gameObject : null, browserPanel, selectedPanel, templatePanel, createGameLoading, newToMazesPanel })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    public Challenge GetSelectedGame()
    {
        return selected;
    }

    public string GetSelectedGameDesignUID()
    {
        // Returns an empty string when nothing is selected.
        return selected != null ? selected.templateDesignUID : string.Empty;
    }

    public void HideSelectedGame()
    {
        HideSelected();
    }

    public void ClearGames()
    {
        results.Clear();
        HideSelected();
    }

    public void ClearTemplateDesigns()
    {
        templateDesigns.Clear();
    }

    public void OpenGameById(int challengeId)
    {
        OpenById(challengeId);
    }

    public void SelectGameIfWaiting(Challenge challenge)
    {
        SelectIfWaiting(challenge);
    }

    public void PlaySelectedGame()
    {
        // If the template design is not found by UID, the design from a notification is used
        // instead; with neither, nothing happens.
        DesignInfo design = selected != null ? DesignManager.Instance.GetDesign(selected.templateDesignUID) ?? DesignManager.Instance.designFromNotification : null;
        if (design == null)
        {
            return;
        }
        // The first game is the maze when GameMaker.Awake had to create the list itself, and the
        // cast below tolerates any other type.
        GameMaker.Instance.activeGame = GameMaker.Instance.games[0];
        GameMaker.Instance.gameState = GameState.Playing;
        MazeMaker maze = GameMaker.Instance.activeGame as MazeMaker;
        if (maze != null)
        {
            // The run count and rating flag are per play, so they are reset each time a game
            // starts.
            maze.runsThisPlay = 0;
            maze.sawRatingThisPlay = false;
        }
        GameMaker.Instance.gameBrowserPanel.SetActive(false);
        DesignManager.Instance.selectedDesign = design;
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;
        DesignManager.Instance.StartGoToEditor("Edit", HandleSocialEvents.Instance.gameObject);
    }

    public void NewGame(bool fromComplete)
    {
        GameMaker.Instance.activeGame = GameMaker.Instance.games[0];
        GameMaker.Instance.gameState = GameState.Editing;
        MazeMaker maze = GameMaker.Instance.activeGame as MazeMaker;
        if (maze != null)
        {
            maze.fromComplete = fromComplete;
        }
        GameMaker.Instance.gameBrowserPanel.SetActive(false);
        // Clearing the selected design makes the editor open a new Voxel design rather than an
        // existing one.
        DesignManager.Instance.selectedDesign = null;
        DesignManager.Instance.StartGoToEditor("Create", HandleSocialEvents.Instance.gameObject, false, EnuDesignType.Voxel);
    }

    // Back from the editor on a game's design: it is offered as a template to publish.
    public void BackFromNewGame()
    {
        DesignInfo template = GameMaker.Instance.activeGame != null ? GameMaker.Instance.activeGame.templateDesign : null;
        // The Contains check keeps one entry per template when the user returns from the editor
        // repeatedly.
        if (template != null && !templateDesigns.Contains(template))
        {
            templateDesigns.Add(template);
        }
        templatePanel.SetActive(true);
    }

    public void FinishedNewGame()
    {
        BackFromNewGame();
        DesignInfo template = GameMaker.Instance.activeGame != null ? GameMaker.Instance.activeGame.templateDesign : null;
        // Without a template, its saved file or an internet connection, the template panel stays
        // open and nothing is submitted.
        if (template == null || !System.IO.File.Exists(template.FilePath) || !SocialManager.Instance.m_bIsConnectedToInternet)
        {
            return;
        }
        // An empty or whitespace title falls back to the template design's own title.
        string title = gameTitleInput != null && gameTitleInput.value.Trim() != string.Empty ? gameTitleInput.value.Trim() : template.title;
        createGameLoading.SetActive(true);
        // hasMadeMaze is set when the request is sent, before any reply arrives.
        hasMadeMaze = true;
        SocialManager.Instance.AddUserChallenge(title, template.description, (int)template.designType, template.globalUID, (int)Challenge.ChallengeType.maze, HandleSocialEvents.Instance.gameObject);
    }

    public void AddedGame(int challengeId)
    {
        templatePanel.SetActive(false);
        SearchWithCurrentSettings();
        // challengeId is the id of the newly added challenge, so it opens after the refreshed
        // search.
        OpenById(challengeId);
    }

    public void BackButtonPressed()
    {
        // Back closes the innermost panel first: the selected game, then the template panel, then
        // the whole browser.
        if (selectedPanel.activeSelf)
        {
            HideSelected();
        }
        else if (templatePanel.activeSelf)
        {
            templatePanel.SetActive(false);
        }
        else
        {
            GameMaker.Instance.HideGameBrowser();
        }
    }
}
