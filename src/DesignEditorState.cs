/*
 * Snapshot of one editor action for undo and redo, tagged with an action type and a modification
 * time. Each constructor fills only the fields its action needs: shape states, a hero part swap,
 * opacity targets, a skin or hair colour, a whole hero, or an item string. The remaining fields
 * keep their defaults.
 */
using System;
using System.Collections.Generic;
using DataModel;
using UnityEngine;
using VacuumShaders.TextureAdjustments;

public class DesignEditorState
{
    public UndoRedoType actionType;
    public long modificationTime;
    public List<UndoRedoState> shapeStatesList = new List<UndoRedoState>();
    public string parentUID = string.Empty;
    public MeshType meshType;
    public string addedPartName;
    public string removedPartName;
    public Color singleColour;
    public Color[] crepTargets;
    public Adjust_HueSaturateLightness[] hueTargets;
    public DataModelHero dataModelHero;
    public string itemData;

    public DesignEditorState(GameObject undoObject, UndoRedoType type, long time)
        : this(new List<GameObject> { undoObject }, type, time)
    {
    }

    /// <summary>
    /// Null entries are skipped, so shapeStatesList can be shorter than undoObjects; each kept
    /// object becomes an UndoRedoState built immediately.
    /// </summary>
    public DesignEditorState(List<GameObject> undoObjects, UndoRedoType type, long time, string parent = "")
    {
        actionType = type;
        modificationTime = time;
        parentUID = parent;
        foreach (GameObject undoObject in undoObjects)
        {
            if (undoObject != null) shapeStatesList.Add(new UndoRedoState(undoObject));
        }
    }

    public DesignEditorState(MeshType slot, string addedPart, string removedPart, long time)
    {
        actionType = UndoRedoType.ChangeHeroPart;
        meshType = slot;
        addedPartName = addedPart;
        removedPartName = removedPart;
        modificationTime = time;
    }

    /// <summary>
    /// The arrays are kept by reference, so later changes the caller makes to them show up in this
    /// state.
    /// </summary>
    public DesignEditorState(MeshType slot, Color[] creps, Adjust_HueSaturateLightness[] hues, long time)
    {
        actionType = UndoRedoType.ChangeOpacity;
        meshType = slot;
        crepTargets = creps;
        hueTargets = hues;
        modificationTime = time;
    }

    /// <summary>
    /// HeroSkin maps to the skin colour action; every other slot, not only hair, maps to the hair
    /// colour action.
    /// </summary>
    public DesignEditorState(MeshType slot, Color colour, long time)
    {
        actionType = slot == MeshType.HeroSkin ? UndoRedoType.ChangeHeroSkinColour : UndoRedoType.ChangeHeroHairColour;
        meshType = slot;
        singleColour = colour;
        modificationTime = time;
    }

    public DesignEditorState(DataModelHero hero, long time)
    {
        actionType = UndoRedoType.ChangeHeroAll;
        dataModelHero = hero;
        modificationTime = time;
    }

    public DesignEditorState(string item, UndoRedoType type, long time)
    {
        itemData = item;
        actionType = type;
        modificationTime = time;
    }
}
