using UnityEngine;

/// <summary>
/// A game made in the editor (GameMaker.games): its tutorial progress, the design it is built
/// on, and what it does as the design is made, loaded, resized and left.
/// </summary>
public class GameBase : MonoBehaviour
{
    public bool tutorial;
    public int tutorialStep;
    public DesignInfo templateDesign;
    // The challenge type a game design is saved with (ProductCreator reads 5 as a game).
    public int challengeType = 5;

    // Null takes the design in the editor.
    public void SetTemplateDesign(DesignInfo design)
    {
        templateDesign = design ?? (ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null);
    }

    public virtual void DesignCreated()
    {
        DesignInfo design = ShapeManager.Instance.GetDesign();
        if (design != null && design.gameData == null)
        {
            design.gameData = new DataModel.DataModelGameData();
        }
        UpdateItems();
    }

    public virtual void DesignLoaded()
    {
        UpdateItems();
    }

    public virtual void UpdateItems()
    {
    }

    public virtual void ClearItemObjects()
    {
    }

    public virtual void PlatformResized()
    {
        UpdateItems();
    }

    public virtual void LeftEditor()
    {
        ClearItemObjects();
        GameMaker.Instance.gameState = GameState.Editing;
        if (tutorial)
        {
            tutorialStep++;
        }
    }
}
