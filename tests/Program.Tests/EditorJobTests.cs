/*
 * Drives the editor end to end through the app's own singletons (ShapeManager, DesignManager,
 * World, GearsManager and others), with frames advanced by EngineLoop and pointer, key and scroll
 * state set through Input. xUnit builds a new instance of each class for every test, so every test
 * gets its own Session and ends it in Dispose. Most tests log in or create an account, open the
 * editor with StartGoToEditor, let frames run, act, let frames run again and then assert on
 * shapes, bounds, saved files or server rows. A save followed by StartGoToEditor("Resume") checks
 * that a design reads back as it was left. The online class reads the server's tables as JSON
 * arrays kept under the session's folder.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using DataModel;
using Xunit;

// The editor's jobs, run through the app's own classes as the start joins them, offline.
public class EditorJobTests : IDisposable
{
    /// <summary>
    /// A new Session is made for each test because xUnit makes a new instance of the class for each
    /// one; Dispose below ends it after the test.
    /// </summary>
    readonly Session s = new Session();

    public void Dispose()
    {
        s.Dispose();
    }

    /// <summary>
    /// The mesh id passed to AddAndSelectShape for every shape Add places; the online class repeats
    /// the same literal in SignUpWithACube.
    /// </summary>
    const string Cube = "00000000-0000-4000-8000-000000000001";
    /// <summary>
    /// Reads Instance on every use instead of caching it, so SM keeps pointing at the live
    /// ShapeManager after s.Restart or any other replacement of the singleton.
    /// </summary>
    static ShapeManager SM { get { return ShapeManager.Instance; } }

    // A local user logs in and opens a new design from the home screen.
    static void OpenNew()
    {
        Session.LogInOffline();
        // "Create" with EnuDesignType.Shaper opens an empty shape design; the 60 frames that
        // follow let the editor finish opening before any caller touches SM.
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
        EngineLoop.RunFrames(60);
    }

    static GameObject Add(Vector3 at)
    {
        // AddAndSelectShape also selects the new shape, so tests that Add twice have the second
        // shape selected; SelectsSeveralShapesAndBoundsThem relies on that.
        SM.AddAndSelectShape(at, Cube);
        EngineLoop.RunFrames(5);
        // Takes the last entry of SM.shapes, so the helper assumes a new shape is appended after
        // the five frames have run.
        return SM.shapes[SM.shapes.Count - 1];
    }

    [Fact]
    public void OpensTheEditorAndLeavesIt()
    {
        // Checks that the editor camera is on while a design is open, off after LeaveEditor, that
        // leaving empties SM.shapes, and that "Resume" brings the single cube back, so leaving
        // kept the design.
        OpenNew();
        Assert.True(ReferenceManagerSplash.Instance.editorShapesCamera.enabled);
        Add(Vector3.zero);
        DesignManager.Instance.LeaveEditor();
        EngineLoop.RunFrames(60);
        Assert.False(ReferenceManagerSplash.Instance.editorShapesCamera.enabled);
        Assert.Empty(SM.shapes);
        DesignManager.Instance.StartGoToEditor("Resume", null);
        EngineLoop.RunFrames(60);
        Assert.Single(SM.shapes);
    }

    [Fact]
    public void SelectsSeveralShapesAndBoundsThem()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        GameObject b = Add(new Vector3(20, 0, 0));
        Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;
        // b is already selected by Add, and the additive click on a's screen point adds a after
        // it, which gives the order { b, a }. Each cube is one unit wide, so the pair spans x from
        // -0.5 to 20.5, a width of 21.
        SM.SelectShapeAtPosition(cam.WorldToScreenPoint(a.transform.position), true);
        Assert.Equal(new[] { b, a }, SM.selectedShapes);
        Assert.Equal(21f, SM.currentSelectionBounds.size.x, 1);
        // A non-additive click at the screen corner hits no shape, and the assertion below expects
        // that to clear the whole selection.
        SM.SelectShapeAtPosition(Vector2.zero, false);
        Assert.Empty(SM.selectedShapes);
    }

    [Fact]
    public void ScalesToATypedSizeAndRotates()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        DimensionsManager.Instance.widthInput.value = "30";
        // NGUI's EventDelegate.Execute runs the input's onSubmit handlers as an Enter press would,
        // so the cube's collider width becomes 30 after two frames.
        EventDelegate.Execute(DimensionsManager.Instance.widthInput.onSubmit); // the size typed into the width input
        EngineLoop.RunFrames(2);
        Assert.Equal(30f, a.GetComponent<Collider>().bounds.size.x, 1);
        DesignManager.Instance.platformWidthInput.value = "100"; // the platform's width typed, the height left as shown ("80mm")
        // The platform width is applied on deselect rather than submit; only the width is typed,
        // and GetPlatformWidth must read back exactly 100.
        EventDelegate.Execute(DesignManager.Instance.platformWidthInput.onDeselect);
        Assert.Equal(100f, DesignManager.Instance.GetPlatformWidth(), 0);
        // After this Undo the collider width is 1 again, so the typed size was one undo step and
        // the Undo removed neither the shape nor the platform width.
        SM.Undo(); // the typed size is one step: the shape stays
        EngineLoop.RunFrames(2);
        Assert.Equal(1f, a.GetComponent<Collider>().bounds.size.x, 1);
        Quaternion before = a.transform.rotation;
        SM.ActionBegun();
        // A 60-pixel horizontal drag, from x 700 back to x 640 at the same height; the test only
        // expects the rotation to differ afterwards, not any set angle.
        SM.RotateShape(new Vector3(700, 400, 0), new Vector3(640, 400, 0));
        SM.ActionComplete();
        Assert.NotEqual(before, a.transform.rotation);
        // Two cubes 200 apart dragged down to one unit: the release holds each at the minimum width, its height kept
        GameObject c = Add(new Vector3(100, 0, 0));
        Add(new Vector3(300, 0, 0));
        // The cube at 300 is selected from its Add, and the additive click adds c, so the scale
        // below acts on both cubes.
        SM.SelectShapeAtPosition(ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(c.transform.position), true);
        // A drag of -300 pixels shrinks the pair far below one unit; AssureMinimalShapeSize then
        // clamps each selected shape, so c's width is 0.01 and its z size stays at 1.
        Bounds small = Drag(c, () => { SM.ScaleShape(new Vector3(-300, 0, 0), Vector3.zero, false, false); SM.AssureMinimalShapeSize(SM.selectedShapes); });
        Assert.Equal(0.01f, small.size.x, 3);
        Assert.Equal(1f, small.size.z, 2);
    }

    // A drag on a handle, as the desktop input runs it: one undo step, then the action, then the release.
    static Bounds Drag(GameObject g, Action action)
    {
        // The transform undo entry is taken before the action runs, so Undo can restore the shape
        // as it was before the drag; ActionComplete closes the step, and two frames let the
        // collider bounds catch up.
        SM.AddSelectedAndChildrenToUndo(UndoRedoType.TRANSFORM);
        action();
        SM.ActionComplete();
        EngineLoop.RunFrames(2);
        return g.GetComponent<Collider>().bounds;
    }

    static Bounds UndoRedo(GameObject g, bool undo)
    {
        // true steps back and false steps forward; both wait two frames so the bounds that come
        // back are already updated.
        if (undo) SM.Undo(); else SM.Redo();
        EngineLoop.RunFrames(2);
        return g.GetComponent<Collider>().bounds;
    }

    [Fact]
    public void ShearsExtrudesAndRaisesAndUndoesEach()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        // The shear slides the top half a unit along x, so the bounds run from -0.5 to 1.0, which
        // is 1.5 wide; undo gives 1 again and redo gives 1.5.
        Assert.Equal(1.5f, Drag(a, () => SM.ShearShape(new Vector3(10, 0, 0), Vector3.zero)).size.x, 2); // the top slides half a unit
        Assert.Equal(1f, UndoRedo(a, true).size.x, 2);
        Assert.Equal(1.5f, UndoRedo(a, false).size.x, 2);
        GameObject b = Add(new Vector3(10, 0, 0));
        // The cube spans z -1 to 0, and negative z is up from the turntable. Extruding by -5 moves
        // its top to -6, so the size is 6 while max z stays 0.
        Bounds tall = Drag(b, () => SM.ExtrudeShape(new Vector3(0, 0, -5), Vector3.zero));
        Assert.Equal(6f, tall.size.z, 2);
        Assert.Equal(0f, tall.max.z, 2); // it grows up from the turntable
        Assert.Equal(1f, UndoRedo(b, true).size.z, 2);
        Assert.Equal(6f, UndoRedo(b, false).size.z, 2);
        GameObject c = Add(new Vector3(20, 0, 0));
        // Raising moves the whole cube by the -5 drag: its centre goes from -0.5 to -5.5, and undo
        // and redo switch between the two.
        Assert.Equal(-5.5f, Drag(c, () => SM.RaiseShape(new Vector3(0, 0, -5), Vector3.zero)).center.z, 2);
        Assert.Equal(-0.5f, UndoRedo(c, true).center.z, 2);
        Assert.Equal(-5.5f, UndoRedo(c, false).center.z, 2);
    }

    [Fact]
    public void ResetsFlipsAndSnapsAndUndoesEach()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        Drag(a, () => SM.RaiseShape(new Vector3(0, 0, -5), Vector3.zero));
        // After the raise the centre is -5.5; ResetRaise(true) puts it back down to -0.5.
        SM.ResetRaise(true); // a tap on the raise handle puts the shape down
        Assert.Equal(-0.5f, a.GetComponent<Collider>().bounds.center.z, 2);
        // A flip marks the shape's model as flipped and shows the flip button as selected; the
        // Undo below is checked only through localScale.x returning to 1.
        SM.FlipShape();
        Assert.True(a.GetComponent<ViewShape>().dataModelShape.modelBase.isFlipped);
        Assert.True(SM._flip.GetComponent<UIButtonSelectable>().isSelected);
        SM.Undo();
        Assert.Equal(1f, a.transform.localScale.x);
        Drag(a, () => SM.RaiseShape(new Vector3(0, 0, -5), Vector3.zero));
        // Snapping on brings the raised cube from -5.5 back to about -0.5, checked to one decimal.
        // The snap is an undo step of its own: undo gives -5.5 and redo gives about -0.5.
        SM.ToggleSnapping(); // snapping on drops the shape along the view onto the turntable
        Assert.True(a.GetComponent<ViewShape>().dataModelShape.modelBase.isSnapping);
        Assert.Equal(-0.5f, a.GetComponent<Collider>().bounds.center.z, 1);
        Assert.Equal(-5.5f, UndoRedo(a, true).center.z, 2);
        Assert.Equal(-0.5f, UndoRedo(a, false).center.z, 1);
    }

    [Fact]
    public void GroupsAndUngroups()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        GameObject b = Add(new Vector3(20, 0, 0));
        // Select a, toggle grouping, select b, toggle again: after that pair both shapes carry one
        // non-empty groupUID.
        SM.SelectOrDeselectShape(a, false);
        SM.ToggleGrouping();
        SM.SelectOrDeselectShape(b, false);
        SM.ToggleGrouping();
        string group = a.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID;
        Assert.NotEqual("", group);
        Assert.Equal(group, b.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
        GameObject c = Add(new Vector3(40, 0, 0));
        SM.DeselectAllShapes();
        SM.SelectOrDeselectShape(c, false);
        SM.ToggleGrouping();
        // Selecting a adds its whole group to the selection along with c.
        SM.SelectOrDeselectShape(a, false); // its group comes along
        // CancelGrouping keeps a as the group's king, keeps b's groupUID, and leaves c with an
        // empty groupUID.
        SM.CancelGrouping(); // leaves the group and its king as they were
        Assert.True(a.GetComponent<ViewShape>().dataModelShape.modelBase.isGroupKing);
        Assert.Equal(group, b.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
        Assert.Equal("", c.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
        SM.DeselectAllShapes();
        SM.SelectOrDeselectShape(b, false);
        // Selecting b alone selects both members of its group, which is why the count is 2.
        Assert.Equal(2, SM.selectedShapes.Count);
        SM.ToggleGrouping();
        SM.SelectOrDeselectShape(b, false);
        // The same select and toggle pair used to build the group, run on the group's selection,
        // clears both groupUIDs to empty.
        SM.ToggleGrouping();
        Assert.Equal("", a.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
        Assert.Equal("", b.GetComponent<ViewShape>().dataModelShape.modelBase.groupUID);
    }

    [Fact]
    public void SubtractsOneShapeFromAnother()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        // b is placed half a unit along x, so it overlaps half of a.
        GameObject b = Add(new Vector3(0.5f, 0, 0));
        SM.ToggleSubtractMode();
        // ActionComplete stands for the release that ends the button press, and the 30 frames let
        // the subtraction mode set itself up before ApplyChangesFromSpecialMode.
        SM.ActionComplete(); // the button's release, as the desktop input ends an action
        EngineLoop.RunFrames(30);
        SM.ApplyChangesFromSpecialMode();
        EngineLoop.RunFrames(5);
        GameObject made = SM.selectedShapes[0];
        // The two operands stay in SM.shapes with the result, three in all; the result, selected
        // at index 0, records both creators, and a's renderer is switched off.
        Assert.Equal(3, SM.shapes.Count);
        Assert.Equal(2, made.GetComponent<ViewShape>().dataModelShape.modelBase.createdByShapes.Count);
        Assert.False(a.GetComponent<Renderer>().enabled);
        SM.SaveCanvas(true); // the saved design reads back with its result
        EngineLoop.RunFrames(60);
        DesignManager.Instance.StartGoToEditor("Resume", null);
        EngineLoop.RunFrames(60);
        // Saving and then "Resume" keeps all three shapes, so the result and its hidden operands
        // are stored together.
        Assert.Equal(3, SM.shapes.Count);
    }

    [Fact]
    public void BendsAShape()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        // The SubtractBoolean modifier comes before the bend, and the bend angle is still read as
        // element 0 of GetModifierParams(ModifierType.Bend), so the lookup goes by type, not
        // position.
        a.GetComponent<ViewShape>().AddModifier(ModifierType.SubtractBoolean); // a boolean modifier, which takes no parameters, ahead of the bend
        SM.ToggleBendMode();
        UISlider slider = ReferenceManagerStart.Instance.bendShapePanel.GetComponentInChildren<UISlider>();
        // The slider set to a quarter must give a bend parameter of exactly 90 after two frames.
        slider.value = 0.25f;
        EngineLoop.RunFrames(2);
        Assert.Equal(90f, a.GetComponent<ViewShape>().GetModifierParams(ModifierType.Bend)[0]);
        int corners = a.GetComponent<MeshFilter>().sharedMesh.vertices.Length;
        DesignManager.Instance.ChangeColour(ReferenceManagerStart.Instance.paletteButtons[1]);
        // A palette colour change rebuilds the mesh, and the check expects more vertices than
        // before.
        Assert.True(a.GetComponent<MeshFilter>().sharedMesh.vertices.Length > corners); // a bent shape is drawn subdivided
        SM.ToggleBendMode();
        // A second ToggleBendMode leaves bend mode and hides the bend panel.
        Assert.False(ReferenceManagerStart.Instance.bendShapePanel.activeSelf);
    }

    [Fact]
    public void DuplicatesAndClears()
    {
        OpenNew();
        Add(Vector3.zero);
        SM.DuplicateLayers();
        EngineLoop.RunFrames(2);
        Assert.Equal(2, SM.shapes.Count);
        SM.DeleteAllShapes(true);
        EngineLoop.RunFrames(60);
        Assert.Empty(SM.shapes);
        // Starting a new "Create" design after DeleteAllShapes still gives an empty canvas, and it
        // receives the three shapes below.
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper); // ClearCanvas, then a new empty design
        EngineLoop.RunFrames(60);
        Add(Vector3.zero);
        Add(Vector3.zero); // two identical shapes at one place, which the reopened design holds as one
        Add(new Vector3(2, 0, 0));
        string uid = SM.GetDesign().globalUID;
        SM.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        DesignManager.Instance.StartGoToEditor("Resume", null);
        EngineLoop.RunFrames(60);
        Assert.Equal(uid, SM.GetDesign().globalUID);
        // The reopened design keeps the same globalUID and holds 2 shapes: the two identical cubes
        // at the origin become one, and the cube at x 2 stays separate.
        Assert.Equal(2, SM.shapes.Count);
    }

    [Fact]
    public void ColoursTheSelectedShape()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        // Palette button 2 colours the selected cube pure green, and the renderer's shared
        // material must match Color.green exactly.
        DesignManager.Instance.ChangeColour(ReferenceManagerStart.Instance.paletteButtons[2]);
        EngineLoop.RunFrames(2);
        Assert.Equal(Color.green, a.GetComponent<Renderer>().sharedMaterial.color);
    }

    [Fact]
    public void KeepsAPickedPaletteColourAfterARestart()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        PaletteColor button = ReferenceManagerStart.Instance.paletteButtons[3];
        DesignManager.Instance.ChangeColour(button);
        // The second tap on the same button opens the picker, starting from that button's blue.
        DesignManager.Instance.ChangeColour(button); // a second tap opens the picker, on the button's colour
        Assert.Equal(Color.blue, ColorPicker.Instance.activeColor);
        // The press and release at 640,360 pick white; the button is held for one frame before
        // release, and the picker is accepted afterwards.
        Input.SetMouse(new Vector2(640, 360), 0, true); // a press at the wheel's centre picks white
        EngineLoop.RunFrames(1);
        Input.SetMouse(new Vector2(640, 360), 0, false);
        DesignManager.Instance.AcceptColourPicker();
        EngineLoop.RunFrames(2);
        Assert.Equal(Color.white, a.GetComponent<Renderer>().sharedMaterial.color);
        // Undo takes the cube back to blue, but the palette button keeps white, and it still shows
        // white after s.Restart, so the picked colour is stored outside the undo history.
        SM.Undo();
        EngineLoop.RunFrames(2);
        Assert.Equal(Color.blue, a.GetComponent<Renderer>().sharedMaterial.color);
        s.Restart();
        Assert.Equal(Color.white, ReferenceManagerStart.Instance.paletteButtons[3].GetComponent<Renderer>().sharedMaterial.color);
    }

    [Fact]
    public void AutosavesTheDesign()
    {
        OpenNew();
        Add(Vector3.zero);
        string uid = SM.GetDesign().globalUID;
        SM.AutoSaveDesign();
        EngineLoop.RunFrames(10);
        // The autosave writes its file under MakerAssets.PATH_DESIGNS, named by the design's
        // globalUID with the ".psv" extension.
        Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + ".psv"));
    }

    // The gallery's Replay button opens a saved design to be watched being built; leaving saves nothing.
    [Fact]
    public void ReplaysASavedDesign()
    {
        OpenNew();
        Add(Vector3.zero);
        string uid = SM.GetDesign().globalUID;
        SM.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        // The save time is recorded so the test can show later that replaying and leaving wrote
        // nothing to the file.
        DateTime saved = File.GetLastWriteTimeUtc(MakerAssets.PATH_DESIGNS + uid + ".psv");
        DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign(uid); // as a click on its gallery cell does
        SelectedGalleryItem.Instance.OnReplayClicked();
        // Session.Until waits, here for up to 120 of its steps, until the replay starts; while the
        // replay runs the first shape is hidden, since shapes appear as the design is built again.
        Session.Until(() => ReplayManager.Instance.replaying, 120);
        Assert.False(SM.shapes[0].activeSelf);
        DesignManager.Instance.LeaveEditor();
        EngineLoop.RunFrames(60);
        Assert.Equal(saved, File.GetLastWriteTimeUtc(MakerAssets.PATH_DESIGNS + uid + ".psv"));
    }

    [Fact]
    public void FinishesADesign()
    {
        OpenNew();
        Add(Vector3.zero);
        string uid = SM.GetDesign().globalUID;
        // CompleteDesignButtonPressed opens the finish panel; FinishButtonPressed then closes the
        // editor, emptying SM.shapes, and the design's .psv file must exist on disk.
        DesignManager.Instance.CompleteDesignButtonPressed();
        EngineLoop.RunFrames(60);
        Assert.True(DesignManager.Instance.CurrentFinishPanel.inUse);
        DesignManager.Instance.CurrentFinishPanel.FinishButtonPressed();
        EngineLoop.RunFrames(60);
        Assert.Empty(SM.shapes);
        Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + ".psv"));
    }

    [Fact]
    public void SelectsAllAndDeletesByKeyboard()
    {
        OpenNew();
        Add(Vector3.zero);
        Add(new Vector3(20, 0, 0));
        // Ctrl and A pressed together select both shapes after two frames, and Delete then removes
        // every selected shape.
        Input.PressKey(KeyCode.LeftControl);
        Input.PressKey(KeyCode.A);
        EngineLoop.RunFrames(2);
        Assert.Equal(2, SM.selectedShapes.Count);
        Input.PressKey(KeyCode.Delete);
        EngineLoop.RunFrames(2);
        Assert.Empty(SM.shapes);
    }

    [Fact]
    public void DragsAShapeAndZoomsWithTheMouse()
    {
        OpenNew();
        GameObject a = Add(Vector3.zero);
        Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;
        Vector2 p = cam.WorldToScreenPoint(a.transform.position);
        // The press lands on the cube's screen point, and five 20-pixel steps move it 100 pixels
        // to the right before release; the check only needs x past 1.
        Input.SetMouse(p, 0, true);
        EngineLoop.RunFrames(2);
        for (int i = 1; i <= 5; i++)
        {
            Input.SetMouse(p + new Vector2(20 * i, 0), 0, true);
            EngineLoop.RunFrames(1);
        }
        Input.SetMouse(p + new Vector2(100, 0), 0, false);
        EngineLoop.RunFrames(5);
        Assert.True(a.transform.position.x > 1f);
        float distance = cam.GetComponent<CameraOrbit>().distance;
        // The button is released before the scroll, so the one-frame wheel input acts as a zoom
        // and not as a drag; the orbit distance must change.
        Input.SetMouse(p, 0, false);
        Input.SetScroll(1f);
        EngineLoop.RunFrames(1);
        Input.SetScroll(0f);
        EngineLoop.RunFrames(1);
        Assert.NotEqual(distance, cam.GetComponent<CameraOrbit>().distance);
    }

    [Fact]
    public void ExportsTheDeckTexture()
    {
        OpenNew();
        Add(Vector3.zero);
        // SaveDeckTexture is called by name through SendMessage, and the test waits until exactly
        // one "Deck *.tga" file appears in the session folder.
        SM.SendMessage("SaveDeckTexture");
        Session.Until(() => Directory.GetFiles(s.folder, "Deck *.tga").Length == 1, 200);
        byte[] tga = File.ReadAllBytes(Directory.GetFiles(s.folder, "Deck *.tga")[0]);
        // Bytes 12 and 13 of a TGA header hold the image width as a little-endian 16-bit number,
        // so this reads the exported width.
        Assert.True(BitConverter.ToInt16(tga, 12) >= 9900); // the mosaic spans the deck's 9900 pixels
    }

    [Fact]
    public void PreparesTheDeckPreview()
    {
        OpenNew();
        Add(Vector3.zero);
        Texture2D deck = (Texture2D)SkateboardTouchActions.Instance.deckRenderer.material.mainTexture;
        // Every deck pixel is set to white first, so any pixel that the preview does not overwrite
        // stays white.
        deck.SetPixels(new Color[deck.width * deck.height].Select(c => Color.white).ToArray());
        SM.StartCoroutine(SM.PrepareDeckTexture());
        EngineLoop.RunFrames(5);
        // The snapshot covers x 12 to 1015 and y 93 to 332: 12 + 1003 = 1015 is the last column
        // covered, column 11 before it and column 1016 after it stay white, and 93 + 239 = 332 is
        // still inside.
        Assert.Equal(new Color(0, 0, 0, 0), deck.GetPixel(12, 93)); // the view's snapshot (blank without a renderer) covers the deck area
        Assert.Equal(new Color(0, 0, 0, 0), deck.GetPixel(12 + 1003, 93 + 239));
        Assert.Equal(Color.white, deck.GetPixel(11, 93));
        Assert.Equal(Color.white, deck.GetPixel(12 + 1004, 93));
        Assert.True(SM.boardOverlays.gameObject.activeSelf);
    }

    [Fact]
    public void RecordsAVideoAndDeletesIt()
    {
        OpenNew();
        Add(Vector3.zero);
        DesignManager.Instance.CompleteDesignButtonPressed();
        EngineLoop.RunFrames(30);
        FinishPanel finish = DesignManager.Instance.CurrentFinishPanel;
        RenderHeads.Media.AVProMovieCapture.CaptureBase capture = ReferenceManagerSplash.Instance.movieBase.GetComponent<RenderHeads.Media.AVProMovieCapture.CaptureBase>();
        // StartCapture only builds the file path; StopCapture writes the empty file at
        // LastFilePath, and only while a capture runs. The file exists here only because
        // EndCompleteDesignProcess stops the capture it started.
        finish.StartRecordingVideo();
        Session.Until(() => capture.IsCapturing(), 400);
        finish.EndCompleteDesignProcess();
        // The wait ends when HelpManager plays the movie at the exact path the capture wrote.
        Session.Until(() => HelpManager.Instance._currentMovie != null && HelpManager.Instance._currentMovie.path == capture.LastFilePath, 120);
        Assert.True(File.Exists(capture.LastFilePath));
        // Confirming the delete removes the recorded file within five frames.
        finish.DeleteCapturedVideoConfirmation();
        EngineLoop.RunFrames(5);
        Assert.False(File.Exists(capture.LastFilePath));
    }

    // A gender chosen builds the avatar; a turned bone is saved with it and stands posed when it opens again.
    [Fact]
    public void PosesAnAvatarAndOpensItPosed()
    {
        Session.LogInOffline();
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Avatar);
        EngineLoop.RunFrames(60);
        // The gender must be chosen before the bone lookup, because the avatar is built only then;
        // "Head/BoneTarget" is the handle that selects the Head bone.
        Controller.Instance.ChooseGender("Female");
        Controller.Instance.characterPoser.SelectBone(Controller.Instance.GetAvatar().transform.Find("Head/BoneTarget").gameObject);
        // The 3D rotation turns the selected bone through the shape rotation call, and
        // UpdateBoneRotationValues then stores the pose.
        SM.RotateShape3D(new Vector3(-4, 5, 0), new Vector3(1, 0, 0), Vector3.up, false);
        Controller.Instance.characterPoser.UpdateBoneRotationValues(); // as the pointer's release does
        Quaternion posed = Controller.Instance.GetAvatar().transform.Find("Head").localRotation;
        Assert.NotEqual(Quaternion.identity, posed);
        SM.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        DesignManager.Instance.StartGoToEditor("Resume", null);
        EngineLoop.RunFrames(60);
        Assert.True(Controller.Instance.gameObject.activeSelf);
        // After save and "Resume" the controller is active again, and the Head's localRotation
        // must equal the stored pose exactly.
        Assert.Equal(posed, Controller.Instance.GetAvatar().transform.Find("Head").localRotation);
    }

    [Fact]
    public void CapturesADrawnShapeToTheDrawer()
    {
        OpenNew();
        ShapePanelManager.Instance.OnDrawButtonClicked(true);
        Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;
        // Two pointer strokes on the canvas: a triangle, then one more corner, which Ctrl+Z takes back.
        foreach (Vector3[] stroke in new[] { new[] { Vector3.zero, new Vector3(10, 0, 0), new Vector3(10, 10, 0) }, new[] { new Vector3(-10, 10, 0) } })
        {
            foreach (Vector3 at in stroke)
            {
                Input.SetMouse(cam.WorldToScreenPoint(at), 0, true);
                EngineLoop.Step();
            }
            Input.SetMouse(cam.WorldToScreenPoint(stroke[stroke.Length - 1]), 0, false);
            EngineLoop.Step();
        }
        Assert.Equal(20f, ShapeEditor.Instance.shapeBounds.size.x, 1);
        Input.PressKey(KeyCode.LeftControl);
        // Ctrl+Z takes away only the last corner, so the width goes back to 10.
        Input.PressKey(KeyCode.Z);
        EngineLoop.Step();
        Assert.Equal(10f, ShapeEditor.Instance.shapeBounds.size.x, 1);
        DataModelMesh drawn = ShapeEditor.Instance.editedMesh;
        ShapeEditor.Instance.ShowSaveDialog();
        // Saving passes the drawn mesh to ShapeCapture; Next with the title writes a .png and a
        // .mshmeta under PATH_MESHES, named by the mesh's uniqueID.
        ShapeEditor.Instance.SaveChanges();
        ShapeCapture.Instance.titleInput.value = "Star";
        ShapeCapture.Instance.OnNextButtonPressed();
        Session.Until(() => !ShapeCapture.Instance.rootPanel.activeSelf, 60);
        Assert.True(File.Exists(MakerAssets.PATH_MESHES + drawn.uniqueID + ".png"));
        DataModelMesh back = new DataModelMesh();
        back.DoDeserializeMetadata(File.ReadAllBytes(MakerAssets.PATH_MESHES + drawn.uniqueID + ".mshmeta"));
        Assert.Equal("Star", back.meshName);
        Assert.Equal("_drawn", back.category);
        // The metadata reads back with the typed title and the "_drawn" category, and the new
        // shape on the canvas keeps the drawn width of 10.
        Assert.Equal(10f, SM.selectedShapes[0].GetComponent<Collider>().bounds.size.x, 1); // on the canvas at its drawn size
    }

    [Fact]
    public void MeshesGearsThatDriveEachOtherAndKeepsThem()
    {
        Session.LogInOffline();
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Gears);
        EngineLoop.RunFrames(60);
        for (int i = 0; i < 3; i++)
        {
            // Each gear is added at the origin and then moved 10 units toward it along its own
            // position; the first gear sits at the origin, where the normalized vector is zero, so
            // it does not move.
            SM.AddAndSelectShape(Vector3.zero, "00000000-0000-4000-8000-000000000002"); // the default gear; the next ones go round the first
            SM.MoveShape(-SM.selectedShapes[0].transform.position.normalized * 10f, Vector3.zero, false); // in to mesh with it
            SM.ActionComplete();
        }
        GearsManager gears = GearsManager.Instance;
        gears.StartDrawingJoiningRod(SM.shapes[0].GetComponent<ViewShape>().pinSubtractors[0]); // its pinholes light up
        // Drawing a joining rod is started from the first gear's first pin subtractor, and any
        // unstable rods are removed before the rod is drawn with the pointer.
        gears.DeleteAnyUnstableJoiningRods();
        Camera cam = ReferenceManagerSplash.Instance.editorShapesCamera;
        SM.SelectShapeAtPosition(cam.WorldToScreenPoint(SM.shapes[0].transform.position), false); // an earlier gear, at its centre
        Assert.Equal(SM.shapes[0], SM.selectedShapes.Single());
        // Each pin's screen point is taken 2.6 units toward negative z from its subtractor, at the
        // pin's end over the gear's face.
        Func<int, Vector2> pin = i => cam.WorldToScreenPoint(SM.shapes[i].GetComponent<ViewShape>().pinSubtractors[0].transform.position - new Vector3(0, 0, 2.6f)); // its end, over the gear's face
        // Press on gear 0's pin, then drag and release on gear 2's pin, with two frames for each
        // state, which joins gears 0 and 2 with a rod.
        foreach ((Vector2 p, bool down) in new[] { (pin(0), true), (pin(2), true), (pin(2), false) }) // a press on the first gear's pinhole, a drag, a release on the third's
        {
            Input.SetMouse(p, 0, down);
            EngineLoop.RunFrames(2);
        }
        gears.ToggleMachinePower(true);
        EngineLoop.RunFrames(10);
        GFGear[] g = SM.shapes.Select(s => s.GetComponent<GFGear>()).ToArray();
        Assert.Equal(g[0], gears.poweredGear);
        // Meshing gears turn opposite ways. GFGear.isTouching skips gears at the same x and y, so
        // gear 2 on gear 0's axle does not mesh with it, turns the same way, and its rotation
        // changes.
        Assert.NotEqual(g[0].CCW, g[1].CCW);
        Assert.NotEqual(0f, g[2].transform.rotation.eulerAngles.z);
        Assert.Equal(g[0].CCW, g[2].CCW); // one axle: they turn together
        SM.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        DesignManager.Instance.StartGoToEditor("Resume", null);
        EngineLoop.RunFrames(60);
        Assert.Equal(3, gears.currentGearList.Count);
        // After save and "Resume" the three gears are listed again, every one is marked as
        // powered, and the rod between gears 0 and 2 is found again.
        Assert.All(SM.shapes, s => Assert.True(s.GetComponent<ViewShape>().dataModelShape.modelBase.hasPower));
        ViewShape[] v = SM.shapes.Select(s => s.GetComponent<ViewShape>()).ToArray();
        Assert.NotNull(gears.GetShapesConnectingRod(v[0], v[2], ConnectingRod.ConnectionType.joiningRod)); // still joined, on one axle
        Assert.Equal(v[0]._gearGen.gear.CCW, v[2]._gearGen.gear.CCW);
    }

    [Fact]
    public void BuildsVoxelsWithThePointerAndKeepsThem()
    {
        Session.LogInOffline();
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Voxel);
        EngineLoop.RunFrames(60);
        PicaVoxel.Frame f = World.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
        // The point is the centre of cell 3,3 on the floor, scaled by the volume's VoxelSize and
        // taken into world space, so the first click fills voxel 3,3,0.
        Vector2 p = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(f.transform.TransformPoint(new Vector3(3.5f, 3.5f, 0) * f.ParentVolume.VoxelSize));
        for (int i = 0; i < 2; i++) // on the turntable, then on the top of the first voxel, near its edge toward the camera
        {
            Input.SetMouse(p, 0, true);
            EngineLoop.RunFrames(2);
            Input.SetMouse(p, 0, false);
            // Twenty frames between clicks keep the two clicks from counting as a double click.
            EngineLoop.RunFrames(20); // no double click
            // The second point is on top of the first voxel, near its y edge, and that click adds
            // voxel 3,3,1.
            p = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(f.transform.TransformPoint(new Vector3(3.5f, 3.95f, 1) * f.ParentVolume.VoxelSize));
        }
        Assert.True(f.GetVoxelAtArrayPosition(3, 3, 1).Value.Active);
        SM.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        DesignManager.Instance.StartGoToEditor("Resume", null);
        EngineLoop.RunFrames(60);
        Assert.True(World.Instance.modifyTerrain.voxelObject.GetCurrentFrame().GetVoxelAtArrayPosition(3, 3, 1).Value.Active);
    }

    [Fact]
    public void CapturesVoxelsAndShowsThemInTheirPack()
    {
        // The user's folder, named from the username, GetMd5Hash of the password and a "_-1"
        // suffix, is made first, and the login then uses the same two values.
        Directory.CreateDirectory(MakerAssets.PATH_ROOT + "kid_" + SocialManager.Instance.GetMd5Hash("secret") + "_-1");
        LoginManager.Instance.usernameInput.value = "kid";
        LoginManager.Instance.passwordInput.value = "secret";
        LoginManager.Instance.OnLoginClicked();
        EngineLoop.RunFrames(60);
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Voxel);
        EngineLoop.RunFrames(60);
        PicaVoxel.Frame block = new GameObject("Block").AddComponent<PicaVoxel.Frame>();
        block.XSize = block.YSize = block.ZSize = 2;
        block.GenerateNewFrame(false);
        // PlaceBlock selects the block it places, so CaptureShape captures that 2×2×2 block and
        // ShapeCapture's volume is 2 wide.
        World.Instance.modifyTerrain.PlaceBlock(block); // placed blocks are the selection
        World.Instance.modifyTerrain.CaptureShape();
        Assert.Equal(2, ShapeCapture.Instance.volume.XSize);
        ShapeCapture.Instance.titleInput.value = "Blocks";
        ShapeCapture.Instance.OnNextButtonPressed();
        Session.Until(() => !ShapeCapture.Instance.rootPanel.activeSelf, 60);
        // The captured mesh is filed under the voxel category "_mine", and its metadata reads back
        // with the typed title and MeshType.Voxels.
        string id = HandleSocialEvents.Instance.meshInVoxelCategoriesIds["_mine"][0];
        DataModelMesh back = new DataModelMesh();
        back.DoDeserializeMetadata(File.ReadAllBytes(MakerAssets.PATH_MESHES + id + ".mshmeta"));
        Assert.Equal("Blocks", back.meshName);
        Assert.Equal(MeshType.Voxels, back.meshType);
        ShapeExplorer explorer = ShapeExplorer.Instance;
        explorer.FillPackMeshes(EnuDesignType.Voxel, "_mine"); // as the drawer's reply does
        explorer.Open(EnuDesignType.Voxel);
        GameObject pack = explorer.packsGrid.GetChildList()[0].gameObject;
        // A click on the first pack fills the cards grid, and its first card carries the captured
        // mesh's id.
        pack.SendMessage("OnClick");
        Assert.Equal(id, explorer.cardsGrid.GetChildList()[0].GetComponent<OnDragShape>().uniqueID);
        pack.GetComponent<ShapePackObject>().BeginFlip();
        // Sixty frames let the flip finish: the front picture is hidden and IsFlipping is false.
        EngineLoop.RunFrames(60);
        Assert.False(pack.GetComponent<ShapePackObject>().frontTexture.gameObject.activeSelf);
        Assert.False(pack.GetComponent<ShapePackObject>().IsFlipping);
    }
}

// The editor's online job: templates come from the server stand-in.
public class EditorOnlineJobTests : IDisposable
{
    /// <summary>
    /// Session(true) gives this class the server side, whose tables are JSON files under
    /// folder/server.
    /// </summary>
    readonly Session s = new Session(true);

    public void Dispose()
    {
        s.Dispose();
    }

    // A new account opens a new design and drops a cube in it; the design's id.
    static string SignUpWithACube(bool entry = false)
    {
        Session.CreateAccount("teacher");
        // With entry set, the design starts as a new competition entry instead of a plain shape
        // design; either way a cube is added and the design's globalUID is returned.
        if (entry) Competition.Instance.CreateNewEntry();
        else DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
        EngineLoop.RunFrames(60);
        ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "00000000-0000-4000-8000-000000000001");
        return ShapeManager.Instance.GetDesign().globalUID;
    }

    /// <summary>
    /// Returns the first row of folder/server/table.json whose key field equals value as a string;
    /// a missing file or no matching row gives null.
    /// </summary>
    Newtonsoft.Json.Linq.JObject ServerRow(string table, string key, string value)
    {
        string file = Path.Combine(s.folder, "server", table + ".json");
        if (!File.Exists(file)) return null;
        foreach (Newtonsoft.Json.Linq.JObject row in Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(file)))
            if ((string)row[key] == value) return row;
        return null;
    }

    [Fact]
    public void FinishesWithADescriptionAndSharesIt()
    {
        string uid = SignUpWithACube();
        // After gaining 5 tokens and sharing, both the label and the user's server row must end at
        // 3.
        SocialManager.Instance.GainedTokens(5);
        DesignManager.Instance.CompleteDesignButtonPressed();
        Session.Until(() => DesignManager.Instance.CurrentFinishPanel != null);
        ReferenceManagerStart.Instance.polaroidDescriptionInput.value = "A red box";
        // The description is submitted from the polaroid input, and the share needs both the
        // broadcast text and the terms toggle set before DoActivityShare.
        DesignManager.Instance.SubmitDesignDescription();
        CompleteStepsHandler.Instance.broadcastInput.value = "Look at my box";
        CompleteStepsHandler.Instance.broadcastTermsToggle.value = true;
        DesignManager.Instance.DoActivityShare();
        // Waits for both server rows: the activity for this design, and the design's "desc" saved
        // as "A red box".
        Session.Until(() => ServerRow("activity", "DesignUID", uid) != null && (string)ServerRow("designs", "uid", uid)?["desc"] == "A red box");
        Assert.Equal("Look at my box", (string)ServerRow("activity", "DesignUID", uid)["Description"]);
        Assert.Equal("3", UserSettings.Instance.buttonProfileTokensLabel.text);
        Session.Until(() => (int)ServerRow("users", "username", "teacher")["tokens"] == 3);
    }

    [Fact]
    public void EntersAFinishedDesignInTheCompetition()
    {
        // A competition with id 3 is written before sign-up, so the entry made in SignUpWithACube
        // can point at it.
        File.WriteAllText(Path.Combine(s.folder, "server", "competitions.json"), "[{\"id\":3,\"title\":\"Rockets\",\"description\":\"Fly\"}]");
        string uid = SignUpWithACube(true);
        // The design is saved first, so the server already holds the design that the entry refers
        // to.
        ShapeManager.Instance.SaveCanvas(false); // the stand-in takes entries of designs it keeps
        EngineLoop.RunFrames(60);
        DesignManager.Instance.CompleteDesignButtonPressed();
        FinishPanel finish = DesignManager.Instance.competitionFinishPanel;
        Session.Until(() => finish.inUse);
        finish.titleInput.value = "Rocket";
        finish.descriptionInput.value = "It flies";
        finish.emailInput.value = "kid@example.com";
        finish.ageRangePopup.value = "8-10";
        finish.agreementToggle.value = true;
        finish.FinishButtonPressed();
        // The finish panel's fields are all filled; the entries row for the design must carry
        // competition 3.
        Session.Until(() => ServerRow("entries", "design", uid) != null);
        Assert.Equal(3, (int)ServerRow("entries", "design", uid)["competition"]);
    }

    [Fact]
    public void RatesTheChallengeItFinishes()
    {
        string uid = SignUpWithACube();
        ShapeManager.Instance.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        DesignManager.Instance.LeaveEditor();
        EngineLoop.RunFrames(60);
        // The new challenge uses the saved design and opens selected after the frames, which is
        // why PlaySelectedChallenge needs no selection of its own.
        SocialManager.Instance.AddUserChallenge("Build a tower", "Tall", (int)EnuDesignType.Shaper, uid, 3, HandleSocialEvents.Instance.gameObject);
        EngineLoop.RunFrames(60); // the new challenge opens selected
        ChallengeBrowser.Instance.PlaySelectedChallenge();
        EngineLoop.RunFrames(60);
        DesignManager.Instance.CompleteDesignButtonPressed();
        Session.Until(() => DesignManager.Instance.CurrentFinishPanel != null);
        FinishPanel finish = DesignManager.Instance.CurrentFinishPanel;
        finish.FinishButtonPressed();
        Assert.True(finish.rateChallengePanel.activeSelf);
        // The star is found by its object name "4", and the rating of 4 stars must reach the
        // challenge's ratings on the server, with rateCount 1.
        finish.RateStarPressed(GameObject.Find("4")); // the tappable star, as the start finds it
        finish.CloseChallengeRating();
        Session.Until(() => ServerRow("challenges", "title", "Build a tower")?["ratings"]?.HasValues == true);
        Assert.Equal(4, (int)ServerRow("challenges", "title", "Build a tower")["ratings"][0]["stars"]);
        Assert.Equal(1, ChallengeManager.Instance.activeChallenge.rateCount);
    }

    // An empty maze is neither saved nor published; a built one is, and a run walked to its end sends the completion.
    [Fact]
    public void PublishesABuiltMazeAndPlaysItToTheEnd()
    {
        Session.CreateAccount("teacher");
        GameMaker.Instance.OpenGameBrowser();
        GameBrowser.Instance.NewGame(true);
        EngineLoop.RunFrames(60);
        // The first new game is left empty and is not saved as a template; the later Null check on
        // the challenges table shows that.
        string empty = ShapeManager.Instance.GetDesign().globalUID;
        DesignManager.Instance.LeaveEditor();
        EngineLoop.RunFrames(60);
        GameBrowser.Instance.NewGame(true);
        EngineLoop.RunFrames(60);
        string uid = ShapeManager.Instance.GetDesign().globalUID;
        PicaVoxel.Frame block = new GameObject("Block").AddComponent<PicaVoxel.Frame>();
        block.XSize = block.YSize = block.ZSize = 2;
        block.GenerateNewFrame(false);
        // The 2×2×2 block becomes a wall on cells 7 and 8 of rows 7 and 8.
        World.Instance.modifyTerrain.PlaceBlock(block); // a wall on cells 7-8 of rows 7-8
        PicaVoxel.Frame f = World.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
        foreach (UIButtonSelectable button in new[] { ReferenceManagerStart.Instance.addStartPointButton, ReferenceManagerStart.Instance.addEndPointButton })
        {
            button.OnClick(); // then a click on the floor: the start on cell 4,7, the end on cell 11,7, the wall between
            // Cell centres are scaled by 5 before being taken into world space: the start at 4.5,
            // 7.5 and the end at 11.5, 7.5, with the wall between them.
            Vector2 p = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(f.transform.TransformPoint(new Vector3(button == ReferenceManagerStart.Instance.addStartPointButton ? 4.5f : 11.5f, 7.5f, 0) * 5f));
            Input.SetMouse(p, 0, true);
            EngineLoop.RunFrames(2);
            Input.SetMouse(p, 0, false);
            EngineLoop.RunFrames(20);
        }
        ShapeManager.Instance.SaveCanvas(true);
        // Saving opens the game browser with this game selected and at least one result shown.
        Session.Until(() => GameBrowser.Instance.GetSelectedGameDesignUID() == uid && GameBrowser.Instance.resultsGrid.transform.childCount > 0);
        Assert.Null(ServerRow("challenges", "template", empty));
        GameBrowser.Instance.HideSelectedGame();
        // After the selected game is hidden, a click on the first result cell selects it again
        // before play.
        GameBrowser.Instance.resultsGrid.transform.GetChild(0).SendMessage("OnClick"); // the game browser's cell selects there
        GameBrowser.Instance.PlaySelectedGame();
        EngineLoop.RunFrames(60);
        Transform hero = ((MazeMaker)GameMaker.Instance.activeGame).mazeHero.transform;
        // The hero starts at the start cell's centre, 4.5, 7.5 times 5.
        Assert.Equal(f.transform.TransformPoint(new Vector3(4.5f, 7.5f, 0) * 5f), hero.position);
        Input.SetKey(KeyCode.RightArrow, true);
        EngineLoop.RunFrames(30);
        // After 30 frames holding right the hero is still left of x 35 (cell 7 × 5), the wall's
        // near edge.
        Assert.True(hero.position.x < f.transform.TransformPoint(new Vector3(7, 0, 0) * 5f).x); // stopped by the wall
        Input.SetKey(KeyCode.RightArrow, false);
        Input.SetKey(KeyCode.UpArrow, true); // round the wall
        EngineLoop.RunFrames(5);
        Input.SetKey(KeyCode.UpArrow, false);
        Input.SetKey(KeyCode.RightArrow, true);
        // Up for five frames and then right again gets round the wall, and the wait ends when the
        // server marks the run complete.
        Session.Until(() => (string)ServerRow("userChallenges", "design", uid)?["status"] == "complete");
        Input.SetKey(KeyCode.RightArrow, false);
    }

    [Fact]
    public void ChoosesATemplate()
    {
        string uid = SignUpWithACube();
        ShapeManager.Instance.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        // Marking the challenge complete makes the saved design show up as a template in the
        // search.
        SocialManager.Instance.UpdateUserChallenge(uid, "complete", 1977, HandleSocialEvents.Instance.gameObject);
        EngineLoop.RunFrames(30);
        TemplateBrowser browser = TemplateBrowser.Instance;
        GameObject.Find("templatesButton").SendMessage("OnClick"); // opens the template panel and searches
        BrowserItemClick first = browser.GetBrowserItemByIndex(1); // index 0 holds the blank "Custom" template
        Session.Until(() => first.designInfo != null);
        Assert.Equal(uid, first.designInfo.globalUID);
        // Choosing the template sets it on the challenge browser and closes the template panel.
        first.SendMessage("OnClick");
        Assert.Equal(uid, ChallengeBrowser.Instance.GetTemplateDesign().globalUID);
        Assert.False(browser.browserPanel.activeSelf);
    }
}
