/*
 * Holds the gears machine: registered gears, rods linking shapes, the powered gear and a speed per
 * gear. SetShapesConnectedState keeps the shapes' connectedShapes lists and the rod list in step.
 * Touching gears get base rods and gears on one axle get joining rods. UpdatePowerFlow walks
 * breadth first from the powered gear, giving each reached gear a direction and a relative speed.
 * Update turns those gears while the machine is powered. A joining rod is drawn by
 * StartDrawingJoiningRod and finished by DrawJoiningRod once both pins are set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DataModel;

/// <summary>
/// The machine of a gears design: its gears and their limits, the rods joining shapes, which
/// gears the powered gear drives (meshing gears turn the other way, gears on one axle turn
/// together) and the machine's power.
/// </summary>
public class GearsManager : MonoBehaviour
{
    public static GearsManager Instance;

    public int maxGears = 20;
    public float minimumGearRadius = 8f, maximumGearRadius = 60f;
    public float minimumGearThickness = 2f, maximumGearThickness = 20f;
    public int minimumGearTeeth = 6, maximumGearTeeth = 40;
    public float minimumGearToothAngle = -5f, maximumGearToothAngle = 5f;
    public float minimumGearToothWidth = -2f, maximumGearToothWidth = 2f;
    public float minimumGearToothLength = 2f, maximumGearToothLength = 10f;
    public float minimumGearToothSkew = -5f, maximumGearToothSkew = 5f;
    public float minimumGearToothValley = -2f, maximumGearToothValley = 2f;
    public float minimumGearToothValleyAngle = -5f, maximumGearToothValleyAngle = 5f;
    public float minimumGearToothTwist = -30f, maximumGearToothTwist = 30f;
    public float pinholeRadius = 1.5f, pinSubtractorGap = 1f, excessRequiredForGearPinholes = 2f, pinBaseHeight = 1f;
    /// <summary>
    /// Rotation in degrees per second for a gear of relative speed 1.
    /// </summary>
    public float degreesPerSecond = 45f;
    public Color selectedColour = new Color(1f, 0.6f, 0f), defaultColour = Color.white;
    public GameObject gearVariablesPanel;
    public GameObject pinWithJigsawBasePrefab;

    /// <summary>
    /// Gears registered by SetupGear; destroyed entries are dropped at the start of
    /// UpdatePowerFlow.
    /// </summary>
    public List<GFGear> currentGearList = new List<GFGear>();
    /// <summary>
    /// Every rod between shapes: base rods for meshing gears, joining rods for gears on one axle
    /// and hinged rods for a gear and a part.
    /// </summary>
    public List<ConnectingRod> rods = new List<ConnectingRod>();
    public GFGear poweredGear;
    public GFGear selectedGear;
    public ConnectingRod inProgressRod;
    public GameObject pinStart, pinEnd;
    public bool gearSettingsShowing, addedInitialGear, restoreMachinePower, positioningParts, machinePowered;

    /// <summary>
    /// Relative speed of each gear reached from the powered gear; Update only turns gears found
    /// here.
    /// </summary>
    readonly Dictionary<GFGear, float> _speeds = new Dictionary<GFGear, float>();

    void Awake()
    {
        Instance = this;
        // Without an assigned prefab, a placeholder with pin_top and pin_base children is built so
        // lookups of those children find them.
        if (pinWithJigsawBasePrefab == null) pinWithJigsawBasePrefab = new GameObject("PinWithJigsawBase");
        foreach (string part in new[] { "pin_top", "pin_base" })
        {
            if (pinWithJigsawBasePrefab.transform.Find(part) == null) new GameObject(part).transform.SetParent(pinWithJigsawBasePrefab.transform, false);
        }
    }

    void Update()
    {
        if (!machinePowered) return;
        foreach (KeyValuePair<GFGear, float> s in _speeds)
        {
            // Counter-clockwise gears turn positive about z. Example: relative speed 0.5 at 45
            // degrees per second turns 22.5 degrees per second.
            if (s.Key != null) s.Key.transform.Rotate(0f, 0f, (s.Key.CCW ? 1f : -1f) * s.Value * degreesPerSecond * Time.deltaTime);
        }
    }

    public void SetupGear(GameObject go, DataModelShape data = null)
    {
        // Existing components are reused, so calling SetupGear again on the same object adds no
        // duplicates.
        GFGearGen gen = go.GetComponent<GFGearGen>() ?? go.AddComponent<GFGearGen>();
        GFGear gear = go.GetComponent<GFGear>() ?? go.AddComponent<GFGear>();
        if (go.GetComponent<MeshFilter>() == null) go.AddComponent<MeshFilter>();
        if (go.GetComponent<MeshRenderer>() == null) go.AddComponent<MeshRenderer>();
        ViewShape vs = go.GetComponent<ViewShape>();
        // A gear shape gets pin subtractors until it has at least three, and existing ones are
        // kept.
        if (vs != null)
        {
            vs._gearGen = gen;
            while (vs.pinSubtractors.Count < 3) vs.pinSubtractors.Add(NewPinSubtractor(go.transform));
        }
        if (data != null)
        {
            // Only radius, thickness, tooth count and tooth length are taken from the saved shape.
            DataModelShapeBase m = data.modelBase;
            gen.radius = m.gearRadius;
            gen.thickness = m.gearThickness;
            gen.numberOfTeeth = m.toothCount;
            gen.tipLength = m.toothLength;
        }
        // The first gear registered becomes the powered gear when none is set.
        if (!currentGearList.Contains(gear)) currentGearList.Add(gear);
        if (poweredGear == null) poweredGear = gear;
    }

    GameObject NewPinSubtractor(Transform parent)
    {
        GameObject pin = new GameObject("PinSubtractor");
        pin.layer = LayerMask.NameToLayer("Shapes"); // the layer the editor's pointer hits
        pin.transform.SetParent(parent, false);
        pin.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // a cylinder along the gear's axis, its Y scale the length
        // X and Z give the pinhole's diameter; a radius of 1.5 makes it 3 units wide.
        pin.transform.localScale = new Vector3(pinholeRadius * 2f, 1f, pinholeRadius * 2f);
        pin.AddComponent<MeshFilter>();
        MeshRenderer pinRenderer = pin.AddComponent<MeshRenderer>();
        pinRenderer.enabled = false;
        pinRenderer.sharedMaterial = new Material(Shader.Find("Standard")); // the highlight colours it while a rod is drawn
        pin.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f); // the cylinder's box, so its ends poke past the gear's faces
        return pin;
    }

    // Parts get one pinhole for each attachment point of their mesh.
    public void AddPinholeSubtractors(ViewShape vs)
    {
        DataModelMesh mesh = vs.dataModelMesh ?? MeshManager.Instance.GetMeshData(vs.dataModelShape.modelBase.meshUID);
        // With no mesh data or no attachment points the count is 0, and existing subtractors are
        // never removed.
        int count = mesh != null && mesh.attachmentPoints != null ? mesh.attachmentPoints.Length : 0;
        while (vs.pinSubtractors.Count < count) vs.pinSubtractors.Add(NewPinSubtractor(vs.transform));
    }

    // The parts' numbers are shown nowhere in this build, so none is kept.
    public void AssignShapeNumber(ViewShape vs)
    {
    }

    public ConnectingRod GetShapesConnectingRod(ViewShape a, ViewShape b, ConnectingRod.ConnectionType type)
    {
        // Returns the first rod of the given type for which Contains(a, b) holds, or null.
        return rods.Find(r => r != null && r.connectionType == type && r.Contains(a, b));
    }

    public List<ConnectingRod> GetAllConnectingRodsToAndFromShape(ViewShape vs)
    {
        return rods.FindAll(r => r != null && r.ContainsSingle(vs));
    }

    public ViewShape GetGearConnectedToThisGear(GFGear gear)
    {
        ViewShape vs = gear.view;
        // Returns a connected gear that has a base rod with this one, or null for a gear without a
        // shape.
        return vs == null ? null : vs.connectedShapes.Find(s => s != null && s.IsGear && GetShapesConnectingRod(vs, s, ConnectingRod.ConnectionType.baseRod) != null);
    }

    public void SetShapesConnectedState(bool fromUser, ViewShape a, ViewShape b, bool connected, ConnectingRod.ConnectionType type = ConnectingRod.ConnectionType.baseRod, GameObject rodObject = null)
    {
        // Null shapes and joining a shape to itself are ignored.
        if (a == null || b == null || a == b) return;
        ConnectingRod rod = GetShapesConnectingRod(a, b, type);
        if (connected)
        {
            // The link is added in both directions, so either shape finds the other.
            if (!a.connectedShapes.Contains(b)) a.connectedShapes.Add(b);
            if (!b.connectedShapes.Contains(a)) b.connectedShapes.Add(a);
            if (rod == null)
            {
                // A given rod object's existing ConnectingRod is reused; otherwise a new rod
                // object is created.
                rod = rodObject != null ? rodObject.GetComponent<ConnectingRod>() ?? rodObject.AddComponent<ConnectingRod>() : new GameObject("ConnectingRod").AddComponent<ConnectingRod>();
                rod.viewOne = a;
                rod.viewTwo = b;
                rod.connectionType = type;
                rods.Add(rod);
                // Base rods live only in the rods list, while joining and hinged rods are also
                // added to the first shape's connectingRods.
                if (type != ConnectingRod.ConnectionType.baseRod) a.connectingRods.Add(rod);
                rod.RefreshMesh();
            }
        }
        else
        {
            if (rod != null)
            {
                rods.Remove(rod);
                a.connectingRods.Remove(rod);
                b.connectingRods.Remove(rod);
                Destroy(rod.gameObject);
            }
            // The shapes stay in each other's connectedShapes while any rod of another type still
            // links them.
            if (!rods.Exists(r => r != null && r.Contains(a, b)))
            {
                a.connectedShapes.Remove(b);
                b.connectedShapes.Remove(a);
            }
        }
        if (fromUser) // the design keeps the user's joins: meshing, loading and clearing the canvas leave them as they are
        {
            if (a.dataModelShape != null) a.dataModelShape.modelBase.isJoined = a.GetJoinedShape() != null;
            if (b.dataModelShape != null) b.dataModelShape.modelBase.isJoined = b.GetJoinedShape() != null;
            UpdatePowerFlow(false);
        }
    }

    // A gear meshes with every other gear it touches; other joined parts follow their rods.
    public void ProcessViewShapeUpdates(ViewShape vs, bool connect = false, bool updatePower = false)
    {
        if (vs == null) return;
        if (vs.IsGear)
        {
            // Every other gear's link is set to whether it touches this gear, so a gear moved away
            // loses its base rod and one moved into contact gains it.
            GFGear gear = vs._gearGen.gear;
            foreach (GFGear other in currentGearList)
            {
                if (other != null && other != gear) SetShapesConnectedState(false, vs, other.view, gear.isTouching(other));
            }
        }
        // Rods touching the shape are redrawn after it moves.
        foreach (ConnectingRod rod in GetAllConnectingRodsToAndFromShape(vs)) rod.RefreshMesh();
        if (updatePower) UpdatePowerFlow(false);
    }

    public void SetJoinedShapes()
    {
        List<GFGear> gears = currentGearList.FindAll(g => g != null);
        for (int i = 0; i < gears.Count; i++)
        {
            for (int j = i + 1; j < gears.Count; j++)
            {
                Vector3 d = gears[i].transform.position - gears[j].transform.position;
                // Gears count as on one axle when their x and y match within 0.01 and they differ
                // only along z.
                bool sameAxle = Mathf.Abs(d.x) < 0.01f && Mathf.Abs(d.y) < 0.01f;
                // Gears on one axle are rejoined only when both were saved as joined. Otherwise
                // they get no link, and gears on different axles mesh when touching.
                if (sameAxle && gears[i].view.dataModelShape.modelBase.isJoined && gears[j].view.dataModelShape.modelBase.isJoined)
                    SetShapesConnectedState(false, gears[i].view, gears[j].view, true, ConnectingRod.ConnectionType.joiningRod);
                else if (!sameAxle)
                    SetShapesConnectedState(false, gears[i].view, gears[j].view, gears[i].isTouching(gears[j]));
            }
        }
    }

    // From the powered gear outwards: a meshing gear turns the other way at speed times the radius ratio.
    public void UpdatePowerFlow(bool resetPoweredGear, bool refreshRods = false)
    {
        // Destroyed gears are removed first, so the search below never starts from a missing gear.
        currentGearList.RemoveAll(g => g == null);
        // A reset or missing powered gear is replaced by the first gear saved with hasPower, or
        // else by the first gear in the list.
        if (resetPoweredGear || poweredGear == null || !currentGearList.Contains(poweredGear))
            poweredGear = currentGearList.Find(g => g.view != null && g.view.dataModelShape != null && g.view.dataModelShape.modelBase.hasPower) ?? currentGearList.FirstOrDefault();
        _speeds.Clear();
        foreach (GFGear g in currentGearList)
        {
            // Every gear is marked unpowered first, so only gears the walk reaches end up with
            // hasPower.
            if (g.view != null && g.view.dataModelShape != null) g.view.dataModelShape.modelBase.hasPower = false;
        }
        if (poweredGear == null) return;
        Queue<GFGear> open = new Queue<GFGear>();
        _speeds[poweredGear] = 1f;
        open.Enqueue(poweredGear);
        while (open.Count > 0)
        {
            GFGear g = open.Dequeue();
            if (g.view.dataModelShape != null) g.view.dataModelShape.modelBase.hasPower = true;
            foreach (ViewShape other in g.view.connectedShapes)
            {
                if (other == null || !other.IsGear) continue;
                GFGear o = other._gearGen.gear;
                // Each gear gets its speed once, from the first path that reaches it, so loops in
                // the machine are not queued again.
                if (_speeds.ContainsKey(o)) continue;
                // A link without a base rod is taken as a shared axle, meaning the same direction
                // and speed.
                bool axle = GetShapesConnectingRod(g.view, other, ConnectingRod.ConnectionType.baseRod) == null;
                o.CCW = axle ? g.CCW : !g.CCW;
                // Example: a driver at speed 1 with radius 20 turns a meshing gear of radius 10 at
                // speed 2 in the opposite direction. The 0.01 floor avoids dividing by a zero
                // radius.
                _speeds[o] = axle ? _speeds[g] : _speeds[g] * g.gearGen.radius / Mathf.Max(0.01f, o.gearGen.radius);
                open.Enqueue(o);
            }
        }
        if (refreshRods)
        {
            foreach (ConnectingRod rod in rods)
            {
                if (rod != null) rod.RefreshMesh();
            }
        }
    }

    // Switching off while editing can remember that the machine ran, so it restarts after the edit.
    public void ToggleMachinePower(bool on, bool restoreAfterEdit = false, bool refreshPower = false)
    {
        // The OR keeps a remembered running state across repeated switch-offs during one edit.
        if (!on && restoreAfterEdit) restoreMachinePower = restoreMachinePower || machinePowered;
        // Switching on clears the remembered state.
        if (on) restoreMachinePower = false;
        machinePowered = on;
        // Switching off without refreshPower keeps _speeds as they are, and Update simply stops
        // turning the gears.
        if (on || refreshPower) UpdatePowerFlow(false);
    }

    public void InitialiseMachine(bool newDesign)
    {
        // Passing null clears every gear and rod, not a single shape.
        RemoveGearsFromList(null);
        machinePowered = false;
        restoreMachinePower = false;
        addedInitialGear = false;
        DeselectGears();
    }

    public void RemoveGearsFromList(ViewShape vs)
    {
        if (vs != null)
        {
            ShapeDeleted(vs);
            return;
        }
        // Rod objects are destroyed before the list is cleared, so none is left in the scene.
        foreach (ConnectingRod rod in rods)
        {
            if (rod != null) Destroy(rod.gameObject);
        }
        rods.Clear();
        currentGearList.Clear();
        _speeds.Clear();
        poweredGear = null;
        selectedGear = null;
    }

    public void ShapeDeleted(ViewShape vs)
    {
        if (vs == null) return;
        // FindAll returns a new list, so removing rods inside this loop does not disturb the
        // iteration.
        foreach (ConnectingRod rod in GetAllConnectingRodsToAndFromShape(vs))
        {
            SetShapesConnectedState(false, rod.viewOne, rod.viewTwo, false, rod.connectionType);
        }
        // Back-links that no rod remains for are also cleared on the other shapes.
        foreach (ViewShape other in vs.connectedShapes)
        {
            if (other != null) other.connectedShapes.Remove(vs);
        }
        vs.connectedShapes.Clear();
        GFGear gear = vs.GetComponent<GFGear>();
        if (gear != null)
        {
            currentGearList.Remove(gear);
            // Losing the powered gear lets UpdatePowerFlow below choose a new one.
            if (poweredGear == gear) poweredGear = null;
            if (selectedGear == gear) DeselectGears();
        }
        UpdatePowerFlow(false);
    }

    public IEnumerator SelectGear(GFGear gear)
    {
        // The selection is applied one frame after the coroutine starts.
        yield return null;
        selectedGear = gear;
        UpdateGearPanel(gearSettingsShowing);
    }

    public void DeselectGears()
    {
        selectedGear = null;
        UpdateGearPanel(false);
    }

    public void UpdateGearPanel(bool show)
    {
        // The settings panel only shows while a gear is selected.
        gearSettingsShowing = show && selectedGear != null;
        if (gearVariablesPanel != null) gearVariablesPanel.SetActive(gearSettingsShowing);
    }

    // Pinholes light up while a rod is drawn; only the one under the finger when given.
    public void TogglePinholeHighlight(bool on, GameObject pin)
    {
        foreach (GFGear g in currentGearList)
        {
            if (g == null || g.view == null) continue;
            foreach (GameObject p in g.view.pinSubtractors)
            {
                // With a null pin every pinhole is coloured; with a pin only that one is.
                // Renderer.material gives each pinhole its own material instance.
                if (p != null) p.GetComponent<Renderer>().material.color = on && (pin == null || pin == p) ? selectedColour : defaultColour;
            }
        }
    }

    public void StartDrawingJoiningRod(GameObject pin)
    {
        // Any earlier rod being drawn, and rods that have lost an end, are removed before a new
        // draw starts.
        DeleteAnyUnstableJoiningRods();
        pinStart = pin;
        pinEnd = null;
        inProgressRod = new GameObject("JoiningRod").AddComponent<ConnectingRod>();
        // The rod's first end is the shape that owns the starting pin.
        inProgressRod.viewOne = pin.GetComponentInParent<ViewShape>();
        inProgressRod.startPin = pin;
        inProgressRod.fingerPosition = pin.transform.position;
        inProgressRod.RefreshMesh();
        // Puts ShapeManager in rod-drawing mode until DrawJoiningRod resets it.
        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.DrawJoiningRod;
        TogglePinholeHighlight(true, null);
    }

    // A rod between two gears puts them on one axle; a gear and a part are hinged.
    public void DrawJoiningRod()
    {
        // Without both pins this returns at once, leaving the drawing mode and highlights as they
        // are.
        if (pinStart == null || pinEnd == null) return;
        ViewShape one = pinStart.GetComponentInParent<ViewShape>(), two = pinEnd.GetComponentInParent<ViewShape>();
        // Shapes that are already joined to something cannot take another joining rod.
        if (one != null && two != null && one != two && one.GetJoinedShape() == null && two.GetJoinedShape() == null)
        {
            ConnectingRod rod = new GameObject("JoiningRod").AddComponent<ConnectingRod>();
            rod.startPin = pinStart;
            rod.endPin = pinEnd;
            ConnectingRod.ConnectionType type = one.IsGear && two.IsGear ? ConnectingRod.ConnectionType.joiningRod : ConnectingRod.ConnectionType.hingedRod;
            Vector3 toAxle = one.transform.position - two.transform.position; // the second gear goes on top of the first, on its axle
            // The offset's x and y are the first shape's position minus the second's, and its z is
            // the first shape's lowest bound minus the second's highest.
            if (type == ConnectingRod.ConnectionType.joiningRod) two.Move(new Vector3(toAxle.x, toAxle.y, one.GetBound(false).min.z - two.GetBound(false).max.z), ShapeManager.Instance.CurrentTime);
            // Passing fromUser as true updates each shape's isJoined flag and recomputes the power
            // flow.
            SetShapesConnectedState(true, one, two, true, type, rod.gameObject);
            if (type == ConnectingRod.ConnectionType.hingedRod) rod.AddHingeJoints();
        }
        // Pins, highlights and the drawing mode are cleared whether or not a rod was made.
        pinStart = pinEnd = null;
        TogglePinholeHighlight(false, null);
        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.None;
    }

    // The rod being drawn goes; pinStart stays for the release's DrawJoiningRod.
    public void DeleteAnyUnstableJoiningRods()
    {
        if (inProgressRod != null) Destroy(inProgressRod.gameObject);
        inProgressRod = null;
        // ToList copies the matches, so rods can be removed from the list inside the loop.
        foreach (ConnectingRod rod in rods.Where(r => r != null && (r.viewOne == null || r.viewTwo == null)).ToList())
        {
            rods.Remove(rod);
            Destroy(rod.gameObject);
        }
        // Entries for rod objects already destroyed elsewhere are also dropped.
        rods.RemoveAll(r => r == null);
    }

    // For printing, every part is laid flat in a row on the platform.
    public void LayoutDesignPartsForExport()
    {
        // positioningParts stays true until the coroutine has placed every part.
        positioningParts = true;
        StartCoroutine(LayoutParts());
    }

    IEnumerator LayoutParts()
    {
        // The machine is switched off first, so turning gears do not undo the layout.
        ToggleMachinePower(false);
        float x = 0f;
        foreach (GameObject go in ShapeManager.Instance.shapes)
        {
            ViewShape vs = go != null ? go.GetComponent<ViewShape>() : null;
            if (vs == null) continue;
            Bounds b = vs.GetBound(false);
            go.transform.rotation = Quaternion.identity;
            // Example: with a pinhole radius of 1.5, a part 10 wide is placed at x = 5, and the
            // next, 20 wide, starts at 13 and is placed at 23.
            go.transform.position = new Vector3(x + b.extents.x, 0f, b.extents.z);
            x += b.size.x + pinholeRadius * 2f;
            // One part is placed per frame.
            yield return null;
        }
        positioningParts = false;
    }
}
