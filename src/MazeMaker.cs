/*
 * Keeps two named positions, "start" and "end", as text entries in the design's game data and
 * mirrors them with marker objects spawned from prefabs. SetItem rewrites an entry and then calls
 * UpdateItems, which re-places the markers from the data. A new design puts the points a third of
 * the platform width either side of centre, and a resize clamps them back onto the platform.
 * StartRun stamps the time and puts the hero on the start marker. Update then walks the hero by
 * the input axes, refuses steps into active voxels, and on reaching the end reports the elapsed
 * milliseconds as a challenge completion.
 */
using System.Globalization;
using UnityEngine;

/// <summary>
/// The maze game: a start and an end point placed on the design (kept in its game data as
/// "start x y z" and "end x y z"), and runs of the maze hero from one to the other.
/// </summary>
public class MazeMaker : GameBase
{
    public GameObject startPointPrefab;
    public GameObject endPointPrefab;
    public GameObject mazeHero;
    public float reachDistance = 10f;
    public float heroSpeed = 30f;
    public bool fromComplete;
    public int runsThisPlay;
    public bool sawRatingThisPlay;
    /// <summary>
    /// Marker objects; each is null while its item is absent or after ClearItemObjects.
    /// </summary>
    GameObject _startPoint, _endPoint;
    /// <summary>
    /// Time.time when the current run began; a negative value means no run is active, and Update
    /// checks this before moving anything.
    /// </summary>
    float _runStart = -1f;

    public override void DesignCreated()
    {
        base.DesignCreated();
        // With a platform width of 90, start goes to (-30, 0, 0) and end to (30, 0, 0), and each
        // call rebuilds the markers through SetItem.
        SetItem("start", new Vector3(-DesignManager.Instance.GetPlatformWidth() / 3f, 0f, 0f));
        SetItem("end", new Vector3(DesignManager.Instance.GetPlatformWidth() / 3f, 0f, 0f));
    }

    // A game opened to be played starts its first run at once.
    public override void DesignLoaded()
    {
        base.DesignLoaded();
        if (GameMaker.Instance.gameState == GameState.Playing)
        {
            StartRun();
        }
    }

    public void SetItem(string item, Vector3 position)
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();
        if (design == null || design.gameData == null)
        {
            return;
        }
        // The trailing space in the prefix keeps "start" from matching a longer name; every old
        // entry for the item goes, so this add leaves one.
        design.gameData.items.RemoveAll(i => i.StartsWith(item + " "));
        // Invariant culture keeps '.' as the decimal point, so GetItem can split on spaces and
        // parse back, e.g. "end 30 0 0".
        design.gameData.items.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", item, position.x, position.y, position.z));
        UpdateItems();
    }

    Vector3? GetItem(DesignInfo design, string item)
    {
        // Only the first matching entry is read; null means the item is not set.
        string entry = design.gameData.items.Find(i => i.StartsWith(item + " "));
        if (entry == null)
        {
            return null;
        }
        string[] parts = entry.Split(' ');
        return new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture));
    }

    GameObject Place(GameObject existing, GameObject prefab, Vector3? position)
    {
        // A missing position destroys the marker, and the caller stores the returned null in its
        // field.
        if (position == null)
        {
            if (existing != null) Destroy(existing);
            return null;
        }
        if (existing == null && prefab != null)
        {
            // A marker is instantiated only once and only moved afterwards.
            existing = Instantiate(prefab);
        }
        if (existing != null)
        {
            existing.transform.localPosition = position.Value;
        }
        return existing;
    }

    public override void UpdateItems()
    {
        // With no design or game data the markers are destroyed rather than left showing stale
        // points.
        DesignInfo design = ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null;
        if (design == null || design.gameData == null)
        {
            ClearItemObjects();
            return;
        }
        _startPoint = Place(_startPoint, startPointPrefab, GetItem(design, "start"));
        _endPoint = Place(_endPoint, endPointPrefab, GetItem(design, "end"));
    }

    // Points left outside a smaller platform are brought back to its edge.
    public override void PlatformResized()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();
        if (design == null || design.gameData == null)
        {
            return;
        }
        // Width bounds x and height bounds z; y is kept as it is.
        float halfWidth = DesignManager.Instance.GetPlatformWidth() / 2f, halfHeight = DesignManager.Instance.GetPlatformHeight() / 2f;
        foreach (string item in new[] { "start", "end" })
        {
            Vector3? position = GetItem(design, item);
            if (position != null)
            {
                Vector3 p = position.Value;
                // With a half width of 20, a point at x = 35 moves to x = 20; each SetItem call
                // also re-places the markers.
                SetItem(item, new Vector3(Mathf.Clamp(p.x, -halfWidth, halfWidth), p.y, Mathf.Clamp(p.z, -halfHeight, halfHeight)));
            }
        }
    }

    public override void ClearItemObjects()
    {
        if (_startPoint != null) Destroy(_startPoint);
        if (_endPoint != null) Destroy(_endPoint);
        _startPoint = _endPoint = null;
    }

    public void DeselectItems()
    {
    }

    public void StartRun()
    {
        GameMaker.Instance.gameState = GameState.Playing;
        // Counted on every call, including restarts.
        runsThisPlay++;
        _runStart = Time.time;
        // Without a start marker the hero stays where it is, yet the timer still starts.
        if (mazeHero != null && _startPoint != null)
        {
            mazeHero.transform.position = _startPoint.transform.position;
        }
    }

    void Update()
    {
        // Nothing moves until StartRun sets _runStart, and nothing moves again once a run has
        // ended.
        if (_runStart < 0f || mazeHero == null || _endPoint == null || GameMaker.Instance.gameState != GameState.Playing)
        {
            return;
        }
        // The arrow keys walk the hero over the maze, which DesktopInputManager leaves to the game while it is played;
        // a step into a wall (a voxel in the cell the hero would stand in) is not taken.
        Vector3 step = mazeHero.transform.position + new Vector3(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"), 0f) * heroSpeed * Time.deltaTime;
        PicaVoxel.Volume volume = World.Instance.modifyTerrain.voxelObject;
        // Turns the target world point into voxel-array coordinates of the current frame by
        // dividing by the voxel size.
        Vector3 cell = volume.GetCurrentFrame().transform.InverseTransformPoint(step) / volume.VoxelSize;
        // x and y are floored but z is rounded; a null or inactive voxel counts as empty space.
        PicaVoxel.Voxel? wall = volume.GetCurrentFrame().GetVoxelAtArrayPosition(Mathf.FloorToInt(cell.x), Mathf.FloorToInt(cell.y), Mathf.RoundToInt(cell.z));
        if (wall == null || !wall.Value.Active)
        {
            mazeHero.transform.position = step;
        }
        // The reach test uses the hero's position whether or not this frame's step was taken.
        if (Vector3.Distance(mazeHero.transform.position, _endPoint.transform.position) < reachDistance)
        {
            // A run of 12.3456 seconds gives 12345 ms.
            int timeMs = (int)((Time.time - _runStart) * 1000f);
            // Cleared before reporting, so each run reports its completion once.
            _runStart = -1f;
            Challenge game = GameBrowser.Instance.GetSelectedGame();
            // Reported only when a game is selected and SocialManager has an internet connection.
            if (game != null && SocialManager.Instance.m_bIsConnectedToInternet)
            {
                SocialManager.Instance.UpdateUserChallenge(game.templateDesignUID, "complete", game.id, HandleSocialEvents.Instance.gameObject, timeMs, true);
            }
        }
    }
}
