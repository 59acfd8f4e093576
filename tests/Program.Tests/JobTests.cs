/*
 * Drives the app offline through its managers' singletons, simulated key and mouse input and frame
 * stepping, then checks what they leave: login, adding, selecting, moving, undoing, deleting and
 * saving shapes, and saving a mesh. xUnit makes a new instance for each test, so each test gets
 * its own Session, which Dispose tears down afterwards. Most actions are followed by
 * EngineLoop.RunFrames, so that work spread over frames has run before the asserts. AddCube is the
 * common start: it logs in offline, opens a new Shaper design and drops one cube through
 * AddAndSelectShape.
 */
using System;
using System.IO;
using UnityEngine;
using DataModel;
using Xunit;

// The app's jobs, run through its own classes as the start joins them (offline, no server).
public class JobTests : IDisposable
{
    readonly Session session = new Session();

    public void Dispose()
    {
        session.Dispose();
    }

    [Fact]
    public void LogsInOffline()
    {
        // A Session made without arguments starts with no internet connection, and the offline
        // login depends on that.
        Assert.False(SocialManager.Instance.m_bIsConnectedToInternet);
        Session.LogInOffline();
        Assert.Equal("kid", SocialManager.Instance.m_sUsername);
        Assert.Equal(-1, SocialManager.Instance.m_nUserID);
        Assert.Equal("kid", UserSettings.Instance.profileUsernameLabel.text);
        // Offline, a new user is a local one with the next free negative id.
        UserSettings.Instance.OnLogoutClicked();
        // Fills the create-account form as a user would, then presses its button.
        LoginManager.Instance.newUsernameInput.value = "pal";
        LoginManager.Instance.offlineAddPasswordInput[0].value = "secret";
        LoginManager.Instance.OnCreateAccountClicked();
        // Sixty frames give the account creation time to finish before the login is checked.
        EngineLoop.RunFrames(60);
        Assert.True(SocialManager.IsLoggedIn);
        Assert.Equal(-2, SocialManager.Instance.m_nUserID);
    }

    /// <summary>
    /// Passed as the mesh uid to AddAndSelectShape; the added shape's model must carry it back as
    /// meshUID.
    /// </summary>
    const string Cube = "00000000-0000-4000-8000-000000000001";

    // A new design, opened from the home screen, with a cube dropped from the drawer.
    static GameObject AddCube()
    {
        Session.LogInOffline();
        // Opens the editor for a new Shaper design; the 60 frames that follow let the switch
        // finish before a shape is added.
        DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
        EngineLoop.RunFrames(60);
        ShapeManager.Instance.AddAndSelectShape(Vector3.zero, Cube);
        EngineLoop.RunFrames(5);
        // The newest shape is the last one in the list.
        return ShapeManager.Instance.shapes[ShapeManager.Instance.shapes.Count - 1];
    }

    [Fact]
    public void AddsAShape()
    {
        GameObject shape = AddCube();
        Assert.Single(ShapeManager.Instance.shapes);
        Assert.Equal(Cube, shape.GetComponent<ViewShape>().dataModelShape.modelBase.meshUID);
    }

    // Keys pressed together for one frame, as the desktop input reads them.
    static void Keys(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) Input.PressKey(k);
        // Two frames pass after the press, so the app has read the keys before the test goes on.
        EngineLoop.RunFrames(2);
    }

    // A tap of the pointer (down one frame, up the next) where the camera shows the point.
    static void Tap(Vector3 world)
    {
        // The world point projected through the editor's shapes camera, so the pointer lands on
        // the shape on screen.
        Vector3 p = ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(world);
        Input.SetMouse(new Vector2(p.x, p.y), 0, true);
        EngineLoop.RunFrames(1);
        Input.SetMouse(new Vector2(p.x, p.y), 0, false);
        // Fifteen frames after the release let the tap's handling finish before the next step.
        EngineLoop.RunFrames(15);
    }

    [Fact]
    public void SelectsAShapeWithThePointer()
    {
        GameObject shape = AddCube();
        ShapeManager.Instance.DeselectAllShapes();
        // Two taps are made after the deselect; afterwards the first shape must be the only one
        // selected.
        Tap(shape.transform.position);
        Tap(shape.transform.position);
        Assert.Single(ShapeManager.Instance.selectedShapes);
        Assert.Same(ShapeManager.Instance.shapes[0], ShapeManager.Instance.selectedShapes[0]);
    }

    [Fact]
    public void MovesAShapeAndUndoesAndRedoes()
    {
        Vector3 before = AddCube().transform.position;
        // Only a change of position is checked, not its direction or distance.
        Keys(KeyCode.LeftArrow);
        Vector3 moved = ShapeManager.Instance.shapes[0].transform.position;
        Assert.NotEqual(before, moved);
        // Undo and redo are checked with exact Vector3 equality against the positions recorded
        // before and after the move.
        Keys(KeyCode.LeftControl, KeyCode.Z);
        Assert.Equal(before, ShapeManager.Instance.shapes[0].transform.position);
        Keys(KeyCode.LeftControl, KeyCode.Y);
        Assert.Equal(moved, ShapeManager.Instance.shapes[0].transform.position);
    }

    [Fact]
    public void SavesADesignAndLoadsItBack()
    {
        AddCube();
        Keys(KeyCode.LeftArrow);
        Vector3 moved = ShapeManager.Instance.shapes[0].transform.position;
        string uid = ShapeManager.Instance.GetDesign().globalUID;
        // After the save and 60 frames the editor holds no shapes, and a .psv file named by the
        // design's uid exists under PATH_DESIGNS.
        ShapeManager.Instance.SaveCanvas(true);
        EngineLoop.RunFrames(60);
        Assert.Empty(ShapeManager.Instance.shapes);
        Assert.True(File.Exists(MakerAssets.PATH_DESIGNS + uid + ".psv"));
        // The offline user must still be logged in after the restart, because the design is then
        // looked up again by uid and opened for editing.
        session.Restart();
        Assert.Equal("kid", SocialManager.Instance.m_sUsername);
        DesignManager.Instance.selectedDesign = DesignManager.Instance.GetDesign(uid);
        DesignManager.Instance.StartGoToEditor("Edit", null);
        EngineLoop.RunFrames(60);
        Assert.Single(ShapeManager.Instance.shapes);
        Assert.Equal(moved, ShapeManager.Instance.shapes[0].transform.position);
    }

    [Fact]
    public void DeletesAShape()
    {
        AddCube();
        // Called without naming a shape; with only the cube present, the list must be empty two
        // frames later.
        ShapeManager.Instance.DeleteShape();
        EngineLoop.RunFrames(2);
        Assert.Empty(ShapeManager.Instance.shapes);
    }

    [Fact]
    public void SavesAMeshAndLoadsItBack()
    {
        Session.LogInOffline();
        DataModelMesh mesh = new DataModelMesh();
        // Fills the metadata contract's own fields from the shared filler, then sets tags to null
        // and sets the geometry and other values directly.
        DataModelTests.FillFields(mesh, typeof(DataModelMeshMetadata));
        mesh.tags = null;
        mesh.meshType = MeshType.SimpleMesh;
        mesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up };
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up };
        mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.attachmentPoints = new[] { Vector3.one };
        mesh.attachmentRotations = new[] { Vector3.forward };
        mesh.initialScale = 3f;
        mesh.isBaseDataLoaded = true;
        mesh.Save(true, true, true);
        DataModelMesh back = new DataModelMesh();
        // The metadata is read back from the .mshmeta file named by the mesh's uniqueID;
        // GetBaseData(true) must then load the geometry, which is compared array by array.
        back.DoDeserializeMetadata(File.ReadAllBytes(MakerAssets.PATH_MESHES + mesh.uniqueID + ".mshmeta"));
        Assert.True(back.GetBaseData(true));
        // Metadata is compared through the JSON of the contract's declared ProtoMember fields
        // only.
        Assert.Equal(DataModelTests.Json(mesh, typeof(DataModelMeshMetadata)), DataModelTests.Json(back, typeof(DataModelMeshMetadata)));
        Assert.Equal(mesh.vertices, back.vertices);
        Assert.Equal(mesh.uv, back.uv);
        Assert.Equal(mesh.normals, back.normals);
        Assert.Equal(mesh.triangles, back.triangles);
        Assert.Equal(mesh.attachmentPoints, back.attachmentPoints);
        Assert.Equal(mesh.attachmentRotations, back.attachmentRotations);
        Assert.Equal(mesh.initialScale, back.initialScale);
    }
}
