using UnityEngine;

/// <summary>
/// The game zone: the games that can be made (the maze first), the one active and whether it is
/// being edited or played, the game browser and rating a game after playing it.
/// </summary>
public class GameMaker : MonoBehaviour
{
    public static GameMaker Instance;

    public GameBase[] games = new GameBase[0];
    [System.NonSerialized] public GameBase activeGame;
    public GameState gameState = GameState.Editing;
    public GameObject gameBrowserPanel;
    public GameObject rateGamePanel;

    void Awake()
    {
        Instance = this;
        if (games == null || games.Length == 0)
        {
            games = new GameBase[] { gameObject.AddComponent<MazeMaker>() };
        }
    }

    void Start()
    {
        foreach (GameObject panel in new[] { gameBrowserPanel, rateGamePanel })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    public void OpenGameBrowser()
    {
        activeGame = games[0];
        gameState = GameState.Editing;
        gameBrowserPanel.SetActive(true);
        GameBrowser.Instance.Open();
    }

    public void HideGameBrowser()
    {
        gameBrowserPanel.SetActive(false);
        GameBrowser.Instance.Close();
        activeGame = null;
        gameState = GameState.Editing;
    }

    public void ShowRateGamePanel()
    {
        rateGamePanel.SetActive(true);
        MazeMaker maze = activeGame as MazeMaker;
        if (maze != null)
        {
            maze.sawRatingThisPlay = true;
        }
    }

    public void RateGame(int stars)
    {
        Challenge game = GameBrowser.Instance.GetSelectedGame();
        rateGamePanel.SetActive(false);
        if (game != null)
        {
            game.myRating = stars;
            SocialManager.Instance.RateChallenge(game.id, stars, HandleSocialEvents.Instance.gameObject);
        }
    }
}
