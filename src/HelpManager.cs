/*
 * Help mode recolours every listed help button with the highlight colour and puts back the colours
 * it saved when help mode ends. A help movie is built as a ShortVideo that points at a local mp4
 * in the Help folder under StreamingAssets. It then goes through StartPlayVideo, the same path
 * other videos take, which records the movie, sets the title and shows the panel and its parent.
 * Playing a help movie and closing the movie panel both turn help mode off.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Help mode and help movies: with help on, the next control pressed plays its movie in the movie
/// panel. Also plays the user's recorded videos.
/// </summary>
public class HelpManager : MonoBehaviour
{
    public static HelpManager Instance;

    public bool helping;
    public GameObject currentMoviePanel;
    public UILabel movieTitleLabel;
    public List<UISprite> validHelpButtons = new List<UISprite>();
    public Color helpHighlightColour = new Color(1f, 0.8f, 0f);
    public RenderHeads.Media.AVProVideo.MediaPlayer avProMovieForCaptures;
    public ShortVideo _currentMovie;
    List<Color> _buttonColours = new List<Color>();

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        if (currentMoviePanel != null) currentMoviePanel.SetActive(false);
    }

    public void ToggleHelp()
    {
        SetHelping(!helping);
    }

    void SetHelping(bool on)
    {
        // Returning when nothing changes stops a second "on" from overwriting the saved colours
        // with the highlight colour.
        if (on == helping) return;
        helping = on;
        if (on) _buttonColours.Clear();
        for (int i = 0; i < validHelpButtons.Count; i++)
        {
            if (validHelpButtons[i] == null) continue;
            if (on) _buttonColours.Add(validHelpButtons[i].color);
            // When help mode turns off, a button with no saved colour at its index falls back to
            // white.
            validHelpButtons[i].color = on ? helpHighlightColour : (i < _buttonColours.Count ? _buttonColours[i] : Color.white);
        }
    }

    public void PlayMovie(string movieName)
    {
        SetHelping(false);
        ShortVideo movie = new ShortVideo();
        movie.title = movieName;
        movie.extension = ".mp4";
        movie.localFile = true;
        // For movieName "Intro" the path is dataPath/StreamingAssets/Help/Intro.mp4.
        movie.path = Path.Combine(Path.Combine(Application.dataPath, "StreamingAssets"), Path.Combine("Help", movieName + ".mp4"));
        StartPlayVideo(movie);
    }

    public void StartPlayVideo(ShortVideo video)
    {
        _currentMovie = video;
        if (movieTitleLabel != null) movieTitleLabel.text = video.title;
        if (currentMoviePanel != null)
        {
            currentMoviePanel.SetActive(true);
            // The parent is activated as well, so the panel shows even when its container was
            // hidden.
            currentMoviePanel.transform.parent.gameObject.SetActive(true);
        }
    }

    public void CloseMoviePanel()
    {
        if (avProMovieForCaptures != null) avProMovieForCaptures.CloseVideo();
        if (currentMoviePanel != null)
        {
            currentMoviePanel.SetActive(false);
            currentMoviePanel.transform.parent.gameObject.SetActive(false);
        }
        SetHelping(false);
    }
}
