/*
 * Links one shape's data model and mesh data to a Unity GameObject and keeps the view in step with
 * them. EvaluateShape is the hub: edit methods change the model, then call it to rebuild the
 * transform, the vertices or the gear geometry, the materials, the colliders and the size
 * warnings. Once no shape action is running, it starts the ProcessAfterMegafiers coroutine, which
 * refreshes the mesh collider and runs boolean operations against overlapping shapes or gear
 * pinhole subtractors. Every instance shares the allViewShapes registry, one progress bar and one
 * cancel flag. SetupView must run before any edit method, because they all read dataModelShape and
 * dataModelMesh.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using DataModel;

public class ViewShape : MonoBehaviour
{
    // File info
    public string             uniqueId;                                  // The time in ticks this object was created. Used for matching shape references.
    /// <summary>
    /// Cached transform of this GameObject, set in Awake and again in SetupView; EvaluateShape
    /// writes position, rotation and flip signs through it.
    /// </summary>
    public Transform          _transform;
    /// <summary>
    /// Source of every position, scale, colour, gradient and modifier value that EvaluateShape
    /// reads; it must be assigned through SetupView before any edit method runs.
    /// </summary>
    public DataModelShape     dataModelShape      = null;                 // Data model for this shape
    /// <summary>
    /// Assigned through SetMeshInfo, so the OnMeshChanged subscription always follows the current
    /// mesh data; OnEnable, OnDisable and OnDestroy add or remove that same subscription.
    /// </summary>
    public DataModelMesh      dataModelMesh       = null;                 // Data model for this mesh
    
    // Gears
    public Mesh               meshForDisplay = null;                      // null, or mesh version generated from the basemesh
    /// <summary>
    /// For gears this is the same Mesh object as meshForDisplay, so every destroy path checks that
    /// the two differ before destroying it; other shapes hold a separate copy, which EvaluateShape
    /// overwrites while appliedCSG is false.
    /// </summary>
    public Mesh               meshForCollision = null;                    // null, or mesh version generated from the basemesh
    /// <summary>
    /// Hidden child object that holds meshForCollision and carries the CSG components;
    /// ProcessAfterMegafiers finds the owning ViewShape through its parent transform.
    /// </summary>
    public GameObject         collisionObject = null;
    public GameObject         wireframeObject = null;
    /// <summary>
    /// When this is true and the pinholes are visible, UpdatePinSubtractorPositions calls
    /// GearPinholeRefresh, which clears the flag again.
    /// </summary>
    public bool               gearNeedsPinholeRefresh = false;
    /// <summary>
    /// Set by SetupView, AdjustGearVariables and RemovePinSubtractorCSG; while it is set,
    /// EvaluateShape calls GearMeshRefresh, which regenerates the gear and clears the flag.
    /// </summary>
    public bool               gearMeshUpdated = false;
    public bool               aligningGearInProgress = false;
    /// <summary>
    /// Set when GearPinholeRefresh starts its subtraction; CsgProgressHandler clears it once
    /// progress reaches 1, but only when pin subtractors exist.
    /// </summary>
    public bool               csgInProgress = false;

    [HideInInspector]
    public GFGearGen          _gearGen;
    public int[]              connectedPinholes;  // which pinholes on this gear are linked to external attachments?
    /// <summary>
    /// For gears, UpdatePinSubtractorPositions writes to entries 0 to 2, so a gear with subtractors
    /// needs at least three; other shapes need one entry per mesh attachment point.
    /// </summary>
    public List<GameObject>   pinSubtractors = new List<GameObject>(); // cylinders to booleanify pinholes in a separate thread
    public List<ViewShape>    connectedShapes = new List<ViewShape>();
    /// <summary>
    /// EvaluateShape refreshes the mesh of each rod in this list for gears, and also searches every
    /// other shape's list for rods that contain this shape.
    /// </summary>
    public List<ConnectingRod> connectingRods = new List<ConnectingRod>();
    public int                worldHingeIndex;
    GameObject                worldPin;           // this is the 'world pin' shapes dangle from when in world platform mode.
    GameObject                _pinBase;
    GameObject                _pinTop;

    /// <summary>
    /// Set after a boolean pass in ProcessAfterMegafiers; while it is true, EvaluateShape stops
    /// copying fresh vertices into meshForCollision. CreateCollisionMesh resets it to false.
    /// </summary>
    public bool    appliedCSG = false;
    /// <summary>
    /// Raised by CsgProgressHandler when the CSG code reports a failure; ProcessAfterMegafiers
    /// checks it after the group union and stops there.
    /// </summary>
    bool    errorInCSG = false;
    /// <summary>
    /// Set by the geometry edits; the next ProcessAfterMegafiers reassigns the MeshCollider's mesh
    /// and then clears the flag.
    /// </summary>
    bool    colliderNeedsUpdating = false;
    /// <summary>
    /// True while this shape's evaluation or boolean pass is still unfinished; a boolean started by
    /// another shape leaves shapes with this flag set out of its merge list.
    /// </summary>
    public  bool    evaluationPending = false;
    /// <summary>
    /// NONE means no boolean has consumed this shape yet; any other value is the CSG type of the
    /// shape that took it in. ProcessAfterMegafiers skips shapes that are already marked.
    /// </summary>
    public  ModifierType mergedByCSG;

    // Modifiers
    public Material[]       currentMaterials;
    [HideInInspector]
    public float            currentOutlineWidth = 0.5f;
    /// <summary>
    /// Filled by dataModelShape.GetComponents during EvaluateShape, together with the shear and
    /// extra matrices below; the three are also reused to place attachment-point pin subtractors.
    /// </summary>
    public Vector3          currentScale;
    public Matrix4x4        currentShearMatrix;
    public Matrix4x4        currentExtraMatrix;
    /// <summary>
    /// The combined scale, shear and extra matrix from the last EvaluateShape run that reached its
    /// end; early returns leave the previous value in place.
    /// </summary>
    public Matrix4x4        lastFinalMatrix;
    public float            zValue;
    [HideInInspector]
    public Color            currentColorOutline = Color.black;
    [HideInInspector]       
    public float            currentGradRamp;
    [HideInInspector]       
    public float            currentGradTexRamp;
    [HideInInspector]
    public float            currentTexScaleX = 0.5f;
    [HideInInspector]
    public float            currentTexScaleY = 0.5f;
    [HideInInspector]
    public float            currentTexOffsetX;
    [HideInInspector]
    public float            currentTexOffsetY;

    // For highlights when selecting shapes
    private Material        _mat = null;
    public bool             isSelected = false;

    /// <summary>
    /// Shared by every shape, so at most one CSG progress bar is tracked at a time. EvaluateShape
    /// creates it when it is missing; CsgProgressHandler or ProcessAfterMegafiers deletes it and
    /// sets the field back to null.
    /// </summary>
    public static UploadProgressBar progressBar = null;
    /// <summary>
    /// One flag for all shapes: CancelCSG sets it, and the next CsgProgressHandler call clears it
    /// and returns false to stop the running operation.
    /// </summary>
    public static bool              cancelCSG = false;
    /// <summary>
    /// Objects that overlap this shape while it is selected. The list holds each object once and
    /// stays sorted by the lowest z of each object's collider bounds.
    /// </summary>
    private  List<GameObject>       collidingObjects = new List<GameObject>();
    public  bool                    gearPinholesVisible = true;
    /// <summary>
    /// Copied from SetupView's createCollision argument; when it is false, EvaluateShape neither
    /// adds nor updates a MeshCollider on non-text shapes.
    /// </summary>
    bool                            shouldCreateCollision = true;

    /// <summary>
    /// Registry of every ViewShape; the first Awake creates the list and each Awake appends its own
    /// shape.
    /// </summary>
    public static List<ViewShape> allViewShapes = null;

    /// <summary>
    /// A shape counts as a gear only once _gearGen is assigned. For gear meshes, EvaluateShape
    /// fills it from a GFGear component, so before that first evaluation IsGear reads false even
    /// for a gear mesh.
    /// </summary>
    public bool IsGear
    {
        get
        {
            if (_gearGen != null)
                return true;

            return false;
        }
    }

    /// <summary>
    /// These gradient getters read straight from the model, so they reflect model changes before
    /// the material is updated by EvaluateShape.
    /// </summary>
    public GradientType     GradientSelection
    {
        get
        {
            return dataModelShape.modelBase.baseGradient;
        }
    }

    public GradientType     TextureGradientSelection
    {
        get
        {
            return dataModelShape.modelBase.textureGradient;
        }
    }
    

    public GradientOrientation GradientOrientation
    {
        get
        {
            return dataModelShape.modelBase.baseGradientOrientation;
        }
    }

    public GradientOrientation  TextureGradientOrientation
    {
        get
        {
            return dataModelShape.modelBase.textureGradientOrientation;
        }
    }

    public bool             Selected 
    {
        get
        {
            return isSelected;
        }
        

        set
        {
            // Called from ShapeManager - make sure you don't call when all shapes are selected as this is slow!
            if (_mat != null && value != isSelected)
            {
            }
            isSelected = value;
        }
    }
    
    public  float _pulseSpeed = 2.0f;
    public  float _colourPulseDifference = 0.2f;
    public  float _pulseThreshold = 0.8f;

    /// <summary>
    /// Ensures a MeshRenderer exists, then assigns the shared Maker3D material. Reading
    /// renderer.material afterwards gives this renderer its own material instance, and that
    /// instance is kept in _mat.
    /// </summary>
    void Awake()
    {
        if (allViewShapes == null)
            allViewShapes = new List<ViewShape>();

        allViewShapes.Add(this);

        if (this.gameObject.GetComponent<MeshRenderer>() == null)
            this.gameObject.AddComponent<MeshRenderer>();

        GetComponent<Renderer>().material = ShapeManager.Instance.materialMaker3DObject;
        _transform = this.gameObject.transform;
        _mat = GetComponent<Renderer>().material;
    }

    /// <summary>
    /// Moves the OnMeshChanged subscription from the previous mesh data to meshData, so that only
    /// the current mesh's change events rebuild this shape, then rebuilds at once. meshData must
    /// not be null, because it is dereferenced for the subscription.
    /// </summary>
    public void             SetMeshInfo(DataModelMesh meshData)
    {
        // Unregister and re-register
        if (dataModelMesh != null)
            dataModelMesh.onMeshChangedE -= OnMeshChanged;

        dataModelMesh = meshData;
        dataModelMesh.onMeshChangedE += OnMeshChanged;
            
        // Fire event to refresh all
        OnMeshChanged();
    }

    public DataModelMesh    GetMeshInfo()
    {
        return dataModelMesh;
    }

    /// <summary>
    /// Same as the full overload, at ShapeManager's current time and with the default flags.
    /// </summary>
    public void SetupView(DataModelShape dataShape)
    {
        SetupView(dataShape, ShapeManager.Instance.CurrentTime);
    }

    /// <summary>
    /// Binds the shape to its data and builds its meshes through SetMeshInfo. When importingMesh is
    /// set, the mesh data comes from MeshImporter's current mesh instead of being looked up by
    /// meshUID. createCollision decides whether EvaluateShape later adds a MeshCollider.
    /// </summary>
    public void             SetupView(DataModelShape dataShape, float fTime, bool importingMesh = false,bool unlockingShape = false, bool drawnShape = false, bool createCollision = true)
    {
        _transform = this.gameObject.transform;
        dataModelShape = dataShape;
        shouldCreateCollision = createCollision;
        // The layer is chosen in order: drawn or imported shapes go to ImportedMesh; unlocking
        // shapes go to Popups when a mesh reward is awaited and to PopupScrollLayer otherwise;
        // every other shape goes to Shapes.
        this.gameObject.layer = (drawnShape || importingMesh) ? LayerMask.NameToLayer("ImportedMesh") : (unlockingShape? (ChallengeManager.Instance.awaitingMeshReward ? LayerMask.NameToLayer("Popups") : LayerMask.NameToLayer("PopupScrollLayer")) : LayerMask.NameToLayer("Shapes"));
        this.gameObject.tag = "Layer";
        uniqueId = System.DateTime.Now.Ticks.ToString();

        DataModelMesh dataMesh = importingMesh ?  MeshImporter.Instance.CurrentMesh : MeshManager.Instance.GetMeshData(dataShape.modelBase.meshUID);

        // The flag is set before SetMeshInfo, so the EvaluateShape run that follows from
        // OnMeshChanged regenerates the gear geometry.
        if (IsGear)
        {
            gearMeshUpdated = true;
        }
        // Set mesh data - this registers event for OnMeshChanged for refreshing shape
        SetMeshInfo(dataMesh);

        // RemoveModifier, RemovePinSubtractorCSG and UpdatePinSubtractorPositions restore these
        // stored materials to the renderer.
        currentMaterials = this.GetComponent<Renderer>().sharedMaterials;

        // The gear that GearsManager marks as powered gets hasPower set in its model.
        if (IsGear && _gearGen.gear == GearsManager.Instance.poweredGear)
        {
            dataModelShape.modelBase.hasPower = true;
        }

        // A shape already merged by a boolean stays invisible and has its collider disabled;
        // EvaluateShape also skips such shapes unless it is forced or running in image maker STL
        // mode.
        if (dataModelShape.modelBase.wasMergedByBoolean)
        {
            this.gameObject.GetComponent<Renderer>().enabled = false;
            if (this.gameObject.GetComponent<Collider>())
                this.gameObject.GetComponent<Collider>().enabled = false;
        }
    }

    /// <summary>
    /// Adding an object that is already listed does nothing, and so does removing one that is
    /// absent. After each add the list is re-sorted by the lower z of the object's MeshCollider
    /// bounds, or of its first Collider when it has none, so every added object needs some
    /// Collider.
    /// </summary>
    public void AddRemoveCollisionObject(GameObject other, bool add)
    {
        if (add)
        {
            if (collidingObjects.FindAll(go => go == other).Count == 0)
            {
                collidingObjects.Add(other);
                // For example, objects whose bounds have a minimum z of 0.5 and of -1 end up
                // ordered with the -1 object first.
                collidingObjects = collidingObjects.OrderBy(go => go.GetComponent<MeshCollider>() == null ? go.GetComponent<Collider>().bounds.min.z : go.GetComponent<MeshCollider>().bounds.min.z).ToList();
            }
        }
        else
        {
            if (collidingObjects.FindAll(go => go == other).Count > 0)
            {
                collidingObjects.Remove(other);
            }
        }
        
    }

    void OnTriggerEnter(Collider other)
    {
        // Overlaps are recorded only while this shape's GameObject is in the ShapeManager
        // selection; the loop compares this object with each selected entry.
        foreach (GameObject go3 in ShapeManager.Instance.selectedShapes)
        {
            if (this.transform.gameObject == go3)
            {

                AddRemoveCollisionObject(other.gameObject, true);
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        // Mirrors OnTriggerEnter: the overlapping object is dropped only while this shape is
        // selected, so an exit that happens after deselection leaves the entry in the list.
        foreach (GameObject go3 in ShapeManager.Instance.selectedShapes)
        {
            if (this.transform.gameObject == go3)
            {
                AddRemoveCollisionObject(other.gameObject, false);
            }
        }
    }

    // Register on Enable/deregister on disable
    void OnEnable()
    {
        // Pairs with OnDisable, so a disabled shape ignores mesh change events and picks them up
        // again when it is re-enabled.
        if (dataModelMesh != null)
        {
            dataModelMesh.onMeshChangedE += OnMeshChanged;
        }
    }

    void OnDisable()
    {
        if (dataModelMesh != null)
        {
            dataModelMesh.onMeshChangedE -= OnMeshChanged;
        }
    }

    void OnDestroy()
    {
        if (dataModelMesh != null)
        {
            dataModelMesh.onMeshChangedE -= OnMeshChanged;
        }
        // Destroys each mesh this shape may own exactly once: the MeshFilter's mesh when it is not
        // the display mesh, then the display mesh, then the collision mesh only when it is a
        // separate object, which it is not for gears.
        if (gameObject.GetComponent<MeshFilter>().sharedMesh != meshForDisplay)
        {
            Destroy(gameObject.GetComponent<MeshFilter>().sharedMesh);
        }
        if (meshForDisplay != null)
        {
            Destroy(meshForDisplay);
        }
        if (meshForCollision != null && (meshForCollision != meshForDisplay))
        {
            Destroy(meshForCollision);
        }
    }

    // On demand, clones the source shape and creates a mesh collider that is CSG-friendly.
    public void CreateCollisionMesh()
    {
        // Works for both generated and cube meshes
        if (IsGear)
        {
            // Gears share the display mesh as their collision mesh, so a gear's collision mesh
            // changes whenever its display mesh does.
            meshForCollision = meshForDisplay;
        }
        else
        {
           // Every other shape gets a new mesh built from a clone of the mesh data, so its
           // collision mesh stays independent of the display mesh.
           meshForCollision = MeshManager.Instance.GetMesh(dataModelMesh.Clone() as DataModelMesh);
        }

        // The collision child is created only once, with a hidden renderer that shares this
        // shape's material; later calls only swap its mesh and keep the renderer hidden.
        if (collisionObject == null)
        {
            collisionObject = new GameObject(dataModelMesh.meshName + " Collision");
            collisionObject.transform.parent = this.transform;
            collisionObject.layer = LayerMask.NameToLayer("Shapes");
            MeshFilter meshFilter      = collisionObject.AddComponent<MeshFilter>();
            meshFilter.mesh = meshForCollision;
            MeshRenderer meshRenderer = collisionObject.AddComponent<MeshRenderer>();            
            meshRenderer.material = this.gameObject.GetComponent<MeshRenderer>().sharedMaterial;
            meshRenderer.enabled = false;
        }
        else
        {
            collisionObject.GetComponent<MeshFilter>().mesh = meshForCollision;
            MeshRenderer mr = collisionObject.GetComponent<MeshRenderer>();
            mr.enabled = false;
        }
    
        // Removing any CSGObject and clearing appliedCSG lets the next EvaluateShape copy fresh
        // vertices into the new collision mesh, and lets the next boolean start from that mesh.
        CsgUnityMaster.CSGObject csgObject = collisionObject.GetComponent<CsgUnityMaster.CSGObject>();
        if (csgObject != null)
            Destroy(csgObject);
        appliedCSG = false;
    }

    // Used to update mesh information after modifying our mesh data.
    public void OnMeshChanged()
    {
        // Names the object "shapeID-meshName", for example "12-cube" for shape 12 with a mesh
        // named cube.
        this.gameObject.name = dataModelShape.modelBase.shapeID + "-" + dataModelMesh.meshName;

        // Don't duplicate base mesh data if already loaded
        bool createRealCopy = (ShapeManager.Instance.GetDesign() != null) && (ShapeManager.Instance.GetDesign().designType != EnuDesignType.Curator);

            // Generate new mesh and apply
            Mesh temp = MeshManager.Instance.GenerateMesh(gameObject, dataModelMesh, createRealCopy);

            // Force a wireframe regeneration if needed
            if (wireframeObject != null && meshForDisplay != null)
            {
                // The wireframe is removed before the old display mesh is destroyed, because
                // RemoveWireframeObject passes meshForDisplay to WireframeManager.DestroyWireMesh.
                RemoveWireframeObject();
            }

            // Destroy old display mesh
            if (meshForDisplay != null)
            {
                Destroy(meshForDisplay);
            }
            // Destroy old collision mesh - if it is a real copy only
            if (meshForCollision != null && (meshForCollision != meshForDisplay))
            {
                // The collision mesh is destroyed only when it is a separate object; for gears it
                // is the display mesh that was just destroyed above.
                Destroy(meshForCollision);
            }

            // The new display mesh must be in place before CreateCollisionMesh, which gives gears
            // this same object as their collision mesh.
            meshForDisplay = temp;

            // Create copy of mesh - the generated version is low detail and we want a high-detail accurate version for CSG
            CreateCollisionMesh();

            // Refresh shape
            evaluationPending = true;

        // In Maker3D, a CubeX mesh whose model scale has zero z gets an extrusion by the negated
        // globalShapeExtrudeAmount. Extrude evaluates the shape itself, so each branch ends in
        // exactly one EvaluateShape.
        if ((SocialManager.Instance.application == EnuApplication.Maker3D) && (dataModelMesh.meshType == DataModel.MeshType.CubeX))
        {
            if (this.dataModelShape.GetScale(ShapeManager.Instance.CurrentTime).z == 0f)
                Extrude(-ShapeManager.Instance.globalShapeExtrudeAmount, 0f);
            else
                EvaluateShape(ShapeManager.Instance.CurrentTime);
        }
        else
            EvaluateShape(ShapeManager.Instance.CurrentTime);


        // Mirror shape if negative x and negative y (two negatives cancel)
        Vector2 scale = dataModelShape.GetScale(ShapeManager.Instance.CurrentTime);

        // Exactly one negative axis negates the whole localScale vector, including z: a scale of
        // (-1, 2) flips it, (-1, -2) does not. This runs after EvaluateShape, so the negation
        // holds until the next evaluation resets the signs from the isFlipped flags.
        if ((scale.x < 0 && scale.y >= 0) || (scale.x >= 0 && scale.y < 0))
            _transform.localScale *= -1;
    }

    /// <summary>
    /// Prepares a shape for a new edit by undoing the boolean preview: it shows the shape's own
    /// renderer, hides the collision object and, when a boolean was applied, builds a fresh
    /// collision mesh. Shapes already merged by a boolean are left untouched.
    /// </summary>
    public void ActionBegun()
    {
        // fix merged state
        if (dataModelShape.modelBase.wasMergedByBoolean)
            return;

        // enable mesh renderer - it was disabled by CSG in apply
        GetComponent<Renderer>().enabled = true;

        // remove boolean subtraction and force new copy for CSG ready applications
        if (collisionObject != null)
        {
            // Disable collision object
            collisionObject.GetComponent<Renderer>().enabled = false;

            // CreateCollisionMesh already puts the new mesh on the collision object and clears
            // appliedCSG; the assignment after it sets that same mesh again.
            if (this.appliedCSG)
            {
                // regen collision mesh
                CreateCollisionMesh();
                // reapply srt

                collisionObject.GetComponent<MeshFilter>().mesh = meshForCollision;
            }
        }
    }
    
    /// <summary>
    /// On gears the gear's pin references are refreshed first; the pin dimensions are updated in
    /// every case.
    /// </summary>
    public void SetPinReferences(bool onGear, GameObject jrPinPosition = null)
    {
        if (onGear)
        {
            _gearGen.gear.SetPinReferences();
        }
        UpdatePinDimensions();
    }
    // another method to update the dimensions when scaling has occurred. 
    public void UpdatePinDimensions()
    {
        // Recalculating the mesh bounds first makes the renderer's world bounds match the current
        // vertices.
        Vector3 bounds = GetBound(true).size;

        float bh = GearsManager.Instance.pinBaseHeight;
        if (IsGear && _gearGen.gear.pin != null)
        {
            // Example: with a world bound depth of 2 and a pinBaseHeight of 0.5, gearSize z is 1,
            // the pin base sits at z -1.5, and the top sits 3.6 further along at z 2.1.
            Vector3 gearSize = new Vector3(0, 0, bounds.z / 2f);

            Vector3 basePosition = new Vector3(0, 0, -(bounds.z / 2) - bh);
            Vector3 topPosition = basePosition + new Vector3(0, 0, 3.6f);

            _gearGen.gear.UpdatePinDimensions(basePosition, topPosition, gearSize);
        }
    }

    /// <summary>
    /// Replaces any existing world pin with a new instance of the pin prefab, turned 180 degrees
    /// about x, and records the hinge index. Both child transforms are looked up by name, so the
    /// prefab must contain pin_top and pin_base.
    /// </summary>
    public void CreateWorldPin(int hingeIndex)
    {
        if (worldPin != null)
        {
            DestroyWorldPin();
        }

        worldHingeIndex = hingeIndex;

        worldPin = GameObject.Instantiate(GearsManager.Instance.pinWithJigsawBasePrefab, Vector3.zero, Quaternion.identity) as GameObject;
        worldPin.transform.localPosition = Vector3.zero;
        worldPin.transform.localEulerAngles = new Vector3(180, 0f, 0);
        _pinTop = worldPin.transform.Find("pin_top").gameObject;
        _pinBase = worldPin.transform.Find("pin_base").gameObject;

        _pinBase.transform.localScale = Vector3.one;
        _pinTop.transform.localScale = Vector3.one;

        UpdatePinDimensions();
    }

    /// <summary>
    /// Clears all three references, so that later checks of worldPin in EvaluateShape and
    /// CreateWorldPin see that no pin exists.
    /// </summary>
    public void DestroyWorldPin()
    {
        if (worldPin == null)
            return;

        GameObject.Destroy(worldPin.gameObject);
        worldPin = null;
        _pinTop = null;
        _pinBase = null;
    }

    /// <summary>
    /// Returns the shape at the other end of the first joining or hinged rod attached to this
    /// shape, or null when there is none; base rods are ignored.
    /// </summary>
    public ViewShape GetJoinedShape()
    {
        List<ConnectingRod> rods = GearsManager.Instance.GetAllConnectingRodsToAndFromShape(this);

        foreach (ConnectingRod rod in rods)
        {
            if (rod.connectionType == ConnectingRod.ConnectionType.joiningRod ||
                rod.connectionType == ConnectingRod.ConnectionType.hingedRod)
            {
                return rod.viewOne == this ? rod.viewTwo : rod.viewOne;
            }
        }

        return null;
    }

    public void OutputDebug(float fTime)
    {
    }
    
    /// <summary>
    /// Moves the data model first and then copies its position into the transform, so the view
    /// follows the model. For gears, except during extrusion and for meshes whose name contains
    /// "custom", it re-evaluates the links to every other gear, aligns to the nearest touching gear
    /// and refreshes the connecting rods.
    /// </summary>
    public void Move(Vector3 vDelta, float fTime, bool allowMoveBelowZeroZ = true, bool moveChildren = true)
    {
        // An existing wireframe is removed because it would no longer line up with the moved
        // shape.
        if (meshForDisplay != null && wireframeObject != null)
        {
            RemoveWireframeObject();
        }

        // Move model
        dataModelShape.Move(vDelta, fTime, moveChildren);

        // Move child object
        _transform.localPosition = dataModelShape.GetPosition(fTime);

        bool shouldGearsAutoConnect = IsGear && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Extrude && !dataModelMesh.meshName.Contains("custom");

        if (shouldGearsAutoConnect)
        {
            GFGear gear = GetComponent<GFGear>();

            // -1 means no tooth count is stored; only then is the current count recorded, so later
            // moves keep the value stored by the first one.
            if (gear.toothCountBeforeMove == -1)
            {
                gear.toothCountBeforeMove = dataModelShape.modelBase.toothCount;
            }

            // loop through all other gears, disconnect any that aren't still touching
            foreach (GFGear otherGear in GearsManager.Instance.currentGearList)
            {
                if (otherGear.view.dataModelMesh.meshName.Contains("custom"))
                    continue;
                
                // For each other non-custom gear, SetShapesConnectedState receives the result of
                // the touching test as its fourth argument, so links are made or broken according
                // to the new position.
                if (gear != otherGear)
                {
                    if (gear.isTouching(otherGear))
                    {
                        GearsManager.Instance.SetShapesConnectedState(false, this, otherGear.view, true, ConnectingRod.ConnectionType.baseRod, null);
                    }
                    else
                    {
                        GearsManager.Instance.SetShapesConnectedState(false, this, otherGear.view, false, ConnectingRod.ConnectionType.baseRod, null);
                    }
                }
            }

            // find out what gears you are (still) touching
            List<GFGear> touchingGears = _gearGen.gear.GetTouchingGears();

            // The joined shape and its joining rod are only used when that shape is itself a gear;
            // otherwise both stay null and the rod updates below are skipped.
            ViewShape otherShape = GetJoinedShape();
            GFGear otherShapeGear = otherShape != null && otherShape.IsGear ? otherShape._gearGen.gear : null;
            ConnectingRod rod = otherShapeGear == null ? null : GearsManager.Instance.GetShapesConnectingRod(this, otherShape, ConnectingRod.ConnectionType.joiningRod);

            if (touchingGears.Count > 0)
            {
                // if touching gears, get the closest gear to align to
                GameObject nearestGear = touchingGears[0].gameObject;

                // Picks the touching gear nearest by centre distance, starting from the first
                // entry; ties keep the earlier gear.
                foreach (GFGear nearGear in touchingGears)
                {
                    if (Vector3.Distance(this.gameObject.transform.position, nearGear.transform.position) < Vector3.Distance(this.gameObject.transform.position, nearestGear.transform.position))
                    {
                        nearestGear = nearGear.gameObject;
                    }
                }

                gear.gearGen.Align(nearestGear.GetComponent<GFGear>().gearGen);

                if (otherShapeGear != null && rod != null)
                {
                    // update join placement - this refers to placement relative to centers of both gears
                    rod.UpdatePlacement(nearestGear.GetComponent<GFGear>().CCW != otherShapeGear.CCW && nearestGear != otherShapeGear);
                }
            }
            else if (otherShapeGear != null && rod != null)
            {
                // With no touching gear, the rod is placed with true, and the joined gear copies
                // this gear's rotation when the two differ.
                rod.UpdatePlacement(true);

                if (this.transform.rotation != otherShapeGear.transform.rotation)
                {
                    otherShapeGear.MatchRotation(gear);
                }
            }

            // update and join meshes
            foreach (ConnectingRod connectedRod in GearsManager.Instance.GetAllConnectingRodsToAndFromShape(this))
            {
                // Every rod attached to this shape has its mesh refreshed after the alignment, so
                // it follows the final gear positions.
                connectedRod.RefreshMesh();
            }
        }
    }

    public void Shear(Vector3 vCenter, Vector2 vShear, float fTime)
    {
        ViewShape vs = ShapeManager.Instance.GetGroupKing(String.Empty).GetComponent<ViewShape>();
        // The shear is applied in a frame built from the group king's rotation and the selection
        // controls' forward and up directions.
        Quaternion qCurrent = ShapeManager.Instance.GetGroupKing(String.Empty).transform.rotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsUpNormalised);

        dataModelShape.Shear(vCenter, qCurrent, vShear, fTime);

        // The flag makes the next ProcessAfterMegafiers reassign the MeshCollider's mesh to the
        // sheared collision mesh.
        colliderNeedsUpdating = true;
        EvaluateShape(fTime);
    }

    public void Scale(Vector3 vCenter, Vector3 vScale, bool bLocalScale, float fTime)
    {
        // Gear meshes ignore vCenter and the y and z factors: only the radius is multiplied by
        // vScale.x and clamped to GearsManager's range, so a radius of 10 scaled by 1.5 becomes 15
        // unless that exceeds the maximum.
        if (dataModelMesh.meshType == MeshType.Gear)
        {
            dataModelShape.modelBase.gearRadius *= vScale.x;
            dataModelShape.modelBase.gearRadius = Mathf.Clamp( dataModelShape.modelBase.gearRadius, GearsManager.Instance.minimumGearRadius, GearsManager.Instance.maximumGearRadius);

            ViewShape shape = GetJoinedShape();

            if (shape != null && shape.IsGear)
            {
                GFGear g1 = shape._gearGen.gear;

                ConnectingRod rod = GearsManager.Instance.GetShapesConnectingRod(this, shape, ConnectingRod.ConnectionType.joiningRod);
                // For a joined gear, the joining rod's placement follows whether this gear still
                // has room for pinholes at its new radius.
                rod.UpdatePlacement(HasRoomForPinholes());
            }
        }
        else
        {
            // Other shapes scale about vCenter in the group king's rotation, and their child
            // shapes are moved to match.
            Quaternion qCurrent = ShapeManager.Instance.GetGroupKing(String.Empty).transform.rotation;
            dataModelShape.Scale(vCenter, qCurrent, vScale, bLocalScale, fTime);

            ScaleAllChildShapes(vCenter, vScale, fTime);
        }

        colliderNeedsUpdating = true;
        EvaluateShape(fTime);

        // Mirror shape if negative x and negative y (two negatives cancel)
        if ((vScale.x < 0 && vScale.y >= 0) || (vScale.x >= 0 && vScale.y < 0))
            _transform.localScale = new Vector3(_transform.localScale.x * -1, _transform.localScale.y * -1, _transform.localScale.z);
    }

    public void Scale(Vector3 vCenter, Vector3 vScale, bool bLocalScale)
    {
        Scale(vCenter, vScale, bLocalScale, ShapeManager.Instance.CurrentTime);
    }

    /// <summary>
    /// Children are the shapes whose parentShapeID equals this shape's shapeID. Each child's
    /// top-centre point is measured from vCenter; that offset is scaled in this shape's local axes
    /// and turned back into world space, and the child moves by the change. For example, a local
    /// offset of (2, 0, 0) scaled by (1.5, 1, 1) becomes (3, 0, 0), a move of (1, 0, 0) in local
    /// terms.
    /// </summary>
    public void ScaleAllChildShapes(Vector3 vCenter, Vector3 vScale, float fTime)
    {
        foreach (GameObject shape in ShapeManager.Instance.shapes)
        {
            ViewShape vs = shape.GetComponent<ViewShape>();
            if (vs.dataModelShape.modelBase.parentShapeID == dataModelShape.modelBase.shapeID)
            {
                // The child's display mesh must already be built, because its bounds give the
                // point to move; the centre is pushed up by the z extent to reach the top face.
                var bounds = vs.meshForDisplay.bounds;
                var centerWorld = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + new Vector3(0, 0, bounds.extents.z));
                var actualDistance = centerWorld - vCenter;
                var tempDistance = this.transform.worldToLocalMatrix.MultiplyVector(actualDistance);
                tempDistance.Scale(vScale);
                var finalDistance = this.transform.localToWorldMatrix.MultiplyVector(tempDistance);
                Vector3 moveDelta = finalDistance - actualDistance;
                // Move is called with moveChildren left true, so the child's own children also
                // move in the data model.
                vs.Move(moveDelta, fTime);
            }
        }
    }

    public void Rotate(Vector3 vCenter, float fRotation, float fTime)
    {
        // The model rotates by fRotation degrees about -z in the group king's frame, while the
        // children turn by the same angle about this shape's world -forward axis through Rotate3D.
        Quaternion qCurrent = ShapeManager.Instance.GetGroupKing(String.Empty).transform.rotation;
        Quaternion qRotationDelta = Quaternion.AngleAxis(fRotation, -Vector3.forward);

        dataModelShape.Rotate(vCenter, qCurrent, qRotationDelta, fTime);

        Quaternion worldRotationDelta = Quaternion.AngleAxis(fRotation, -this.transform.forward);

        RotateAllChildShapes(vCenter, worldRotationDelta, fTime);
        EvaluateShape(fTime);
    }

    public void Rotate3D(Vector3 vCenter, Quaternion worldRotation, float fTime)
    {
        // Turns the shape about vCenter by a world rotation. The transform's rotation is changed
        // directly, and the offset from vCenter is rotated and applied as a move. For example, an
        // offset of (1, 0, 0) turned 90 degrees about z becomes (0, 1, 0), so magicMove is (-1, 1,
        // 0).
        var offset = this.transform.position - vCenter;

        //rotate myself
        var newRot = worldRotation * this.transform.rotation;
        this.transform.rotation = newRot;

        float zRotation = this.dataModelShape.GetRotation(fTime);

        // The model keeps its own z rotation separately, so the snap rotation stored is the new
        // rotation with that z rotation taken back out.
        Quaternion newDataModelRot = newRot * Quaternion.AngleAxis(-zRotation, -Vector3.forward);
        SetSnapRotation(newDataModelRot, fTime);

        Vector3 rotatedOffset = worldRotation * offset;

        Vector3 magicMove = rotatedOffset - offset;
        // moveChildren is false here; the children are moved and turned by RotateAllChildShapes
        // below instead.
        Move(magicMove, fTime, true, false);

        RotateAllChildShapes(vCenter, worldRotation, fTime);
    }

    public void RotateAllChildShapes(Vector3 vCenter, Quaternion worldRotation, float fTime)
    {
        foreach (GameObject shape in ShapeManager.Instance.shapes)
        {
            ViewShape vs = shape.GetComponent<ViewShape>();
            if (vs.dataModelShape.modelBase.parentShapeID == dataModelShape.modelBase.shapeID)
            {
                // Rotate3D on each child calls this method again for that child, so the whole tree
                // of descendants turns about the same centre.
                vs.Rotate3D(vCenter, worldRotation, fTime);
            }
        }
    }

    public float Extrude(float extrudeDelta, float fTime)
    {
        // Returns how far the shape actually changed. For gears the thickness drops by
        // extrudeDelta and is clamped: a thickness of 2 with a delta of -0.5 becomes 2.5 and the
        // method returns -0.5, and clamping shrinks the returned amount to match.
        float actualExtrusion = extrudeDelta;
        if (dataModelMesh.meshType == MeshType.Gear)
        {
            float previousThickness = dataModelShape.modelBase.gearThickness;

            dataModelShape.modelBase.gearThickness -= extrudeDelta;
            dataModelShape.modelBase.gearThickness = Mathf.Clamp(dataModelShape.modelBase.gearThickness, GearsManager.Instance.minimumGearThickness, GearsManager.Instance.maximumGearThickness);

            float newThickness = dataModelShape.modelBase.gearThickness;
            actualExtrusion = previousThickness - newThickness;
        }
        else
        {
            var prevzScale = dataModelShape.GetScale(fTime).z;
            var zScale = dataModelShape.Extrude(extrudeDelta, fTime);

            // The z factor returned by the model's Extrude is applied to the children about this
            // shape's position, so they move along this shape's local z.
            ScaleAllChildShapes(this.transform.position, new Vector3(1f, 1f, zScale), fTime);

            var newzScale = dataModelShape.GetScale(fTime).z;
            // For other shapes, the result is the change in model z scale divided by 50: a z scale
            // going from 100 to 150 returns -1.
            actualExtrusion = (prevzScale - newzScale) / 50f;
        }

        colliderNeedsUpdating = true;
        EvaluateShape(fTime);
        return actualExtrusion;
    }

    public void Raise(float raiseDelta, float fTime)
    {
        dataModelShape.Raise(raiseDelta, fTime);

        EvaluateShape(fTime);
    }

    /// <summary>
    /// The slider's name picks the gear property, and value is used as a fraction interpolated
    /// between GearsManager's minimum and maximum for it. An unknown name changes no property but
    /// still runs the refresh below.
    /// </summary>
    public void AdjustGearVariables(GameObject slider, float value, float fTime)
    {
        switch (slider.name)
        {
            case "Slider (Angle)":
                dataModelShape.modelBase.toothAngleOffset = GearsManager.Instance.minimumGearToothAngle + value * (GearsManager.Instance.maximumGearToothAngle - GearsManager.Instance.minimumGearToothAngle);
                break;
            case "Slider (Width)":
                dataModelShape.modelBase.toothWidth = GearsManager.Instance.minimumGearToothWidth + value * (GearsManager.Instance.maximumGearToothWidth - GearsManager.Instance.minimumGearToothWidth);
                break;
            case "Slider (Count)":
                // The cast truncates: with a minimum of 8, a maximum of 40 and a value of 0.5 the
                // count is 24, while 0.99 gives 39, so the maximum is reached only at a value of
                // 1.
                dataModelShape.modelBase.toothCount = (int)(GearsManager.Instance.minimumGearTeeth + value * (GearsManager.Instance.maximumGearTeeth - GearsManager.Instance.minimumGearTeeth));

                // The slider needs a child named value_label with a UILabel, which shows the new
                // count.
                UILabel label = slider.transform.Find("value_label").GetComponent<UILabel>();

                label.text = dataModelShape.modelBase.toothCount.ToString();
                break;
            case "Slider (Length)":
                dataModelShape.modelBase.toothLength = GearsManager.Instance.minimumGearToothLength + value * (GearsManager.Instance.maximumGearToothLength - GearsManager.Instance.minimumGearToothLength);
                break;
            case "Slider (Skew)":
                dataModelShape.modelBase.toothSkew = GearsManager.Instance.minimumGearToothSkew + value * (GearsManager.Instance.maximumGearToothSkew - GearsManager.Instance.minimumGearToothSkew);
                break;
            case "Slider (Valley)":
                dataModelShape.modelBase.toothValleySize = GearsManager.Instance.minimumGearToothValley + value * (GearsManager.Instance.maximumGearToothValley - GearsManager.Instance.minimumGearToothValley);
                break;
            case "Slider (ValleyAngle)":
                dataModelShape.modelBase.toothValleyAngleOffset = GearsManager.Instance.minimumGearToothValleyAngle + value * (GearsManager.Instance.maximumGearToothValleyAngle - GearsManager.Instance.minimumGearToothValleyAngle);
                break;
            case "Slider (Twist)":
                dataModelShape.modelBase.twistAngle = GearsManager.Instance.minimumGearToothTwist + value * (GearsManager.Instance.maximumGearToothTwist - GearsManager.Instance.minimumGearToothTwist);
                break;
        }

        ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.AdjustGear;
        ShapeManager.Instance.anyActionMade = true;
        // Pinholes are hidden during the adjustment; because gearMeshUpdated is set, EvaluateShape
        // runs GearMeshRefresh, which recomputes their visibility through HasRoomForPinholes.
        gearPinholesVisible = false;
        gearMeshUpdated = true;
        EvaluateShape(fTime);
    }

    public GameObject AddWireframeObject(Transform shape, Mesh mesh, Material mat)
    {
        // For an empty mesh the method returns null; callers store that result, so the shape stays
        // without a wireframe until a later pass tries again.
        if (mesh.vertexCount == 0)
        {
            Debug.Log("Attempted to add wireframe to empty mesh");
            return null;
        }

        // Add another 3D object hierarchy to newly created wireframe shape (from image maker)
        // Have to do it this way because the shape and the wireframe don't match up correctly otherwise, or the shape scales the wireframe outside of their hierarchy
        GameObject wireObject = new GameObject();
        wireObject.name = "wireframe";
        wireObject.transform.parent = shape;
        wireObject.transform.localPosition = Vector3.zero;
        wireObject.transform.localRotation = Quaternion.identity;
        wireObject.transform.localScale = Vector3.one;
        wireObject.layer = LayerMask.NameToLayer("Shapes");

        MeshRenderer mr = wireObject.AddComponent<MeshRenderer>();
        MeshFilter mf = wireObject.AddComponent<MeshFilter>();
        // The wireframe child uses the passed mesh object itself; RemoveWireframeObject later
        // hands the display mesh to WireframeManager.DestroyWireMesh.
        mf.sharedMesh = mesh;
        mr.material = mat;
        wireObject.AddComponent<TheAmazingWireframeGenerator>();

        return wireObject;
    }

    public void RemoveWireframeObject()
    {
        // Does nothing when no wireframe exists; otherwise it releases the wire mesh, destroys the
        // child and clears the reference, so the next boolean pass builds a new one.
        if (wireframeObject != null)
        {
            WireframeManager.DestroyWireMesh(meshForDisplay);

            Destroy(wireframeObject);
            wireframeObject = null;
        }
    }

    IEnumerator RemoveCancelledCSG()
    {
        // remove modifier
        yield return null; // must wait a frame to allow processbar to destroy
        // Runs after a CSG failure or cancel: it removes the shape's CSG modifier, rebuilds the
        // meshes through OnMeshChanged, and ends the current action in ShapeManager.
        RemoveModifier(dataModelShape.GetCSGType());

        OnMeshChanged();

        ShapeManager.Instance.ActionComplete();
    }


    // Returns true if should continue with operation, false if cancel
    bool CsgProgressHandler(float progress, bool error)
    {
        // On failure the user sees a message, the special mode is cancelled and removal of the
        // modifier is scheduled, but the handler still returns true and goes on to the progress
        // updates below.
        if (error)
        {
            Debug.Log("Got fail from CSG code");
            ShapeManager.Instance.ShowMessageAtTop(SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreenBooleanFail"), string.Empty);

            DesignManager.Instance.CancelSpecialMode();
            errorInCSG = true;
            StartCoroutine(RemoveCancelledCSG());
        }
        else if (cancelCSG == true)
        {
            // A cancel request is used up once: the shared flag resets, the shared bar is deleted,
            // and returning false stops the operation.
            cancelCSG = false;
            if (progressBar != null)
                progressBar.DeleteMe();
            progressBar = null;

            StartCoroutine(RemoveCancelledCSG());

            return false;
        } 
        
        // When pin subtractors exist, progress only clears csgInProgress on completion and leaves
        // the bar alone; otherwise the bar follows progress and is deleted once progress reaches
        // 1.
        if (pinSubtractors.Count > 0)
        {
            if (progress >= 1)
                csgInProgress = false;
        }
        else
        {
            if (progressBar)
            {
                progressBar.sliderValue = progress;

                if (progress >= 1)
                {
                    progressBar.DeleteMe();
                    progressBar = null;
                }
            }
        }

        return true;
    }

    void CancelCSG()
    {
        // wait until we reach in the update loop (finish current loop) then exit delegate by returning false
        cancelCSG = true;
    }

    IEnumerator ProcessAfterMegafiers(bool doCSG)
    {
        // Waits one frame before doing anything. It then refreshes the MeshCollider if flagged
        // and, when doCSG is set and the shape is not already merged, runs the boolean: first a
        // union with the other selected shapes when the shape belongs to a group, then the main
        // operation with overlapping shapes, or with the pin subtractors for gear designs.
        yield return null;

        //subtraction or intersection
        // CSG / Boolean stuff - gears just don't bother with collisions, the csg will handle it


        bool showCSG = (PlayerPrefs.GetInt("SubtractIntersectOnDownload", 0) == 0);

        // In the image maker, the boolean is shown only when the product type is an STL file.
        if (SocialManager.Instance.isImageMaker && SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
        {
            showCSG = false;
        }
        // Replace collider mesh if generated and needed (text objects have box collider)
        if (colliderNeedsUpdating && (bool)GetComponent<Collider>())
        {
            // Only a MeshCollider is refreshed; text shapes carry a BoxCollider and fail the type
            // check.
            if (((Collider)GetComponent<Collider>()).GetType() == typeof(MeshCollider))
            {
                MeshCollider collider = (MeshCollider)GetComponent<Collider>();

                if ((bool)collider)
                {
                    // Setting sharedMesh to null first makes the MeshCollider rebuild even when
                    // the same mesh object is assigned again.
                    collider.sharedMesh = null;
                    collider.sharedMesh = meshForCollision;
                }
            }

            colliderNeedsUpdating = false;
        }

        // A shape already consumed by another shape's boolean does not start its own.
        if (doCSG && mergedByCSG == ModifierType.NONE )
        {
            CsgUnityMaster.CSGObject csgObject = collisionObject.GetComponent<CsgUnityMaster.CSGObject>();
            if (csgObject == null)
            {
                csgObject = collisionObject.AddComponent<CsgUnityMaster.CSGObject>();
            }

            // Update wireframe, if exists or needed
            bool gearsDesign = (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Gears);
            // Gear designs never get a wireframe here.
            if (wireframeObject == null && !gearsDesign)
            {
                wireframeObject = AddWireframeObject(transform, meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject);
            }
            else if (wireframeObject != null && !wireframeObject.activeSelf)
            {
                wireframeObject.SetActive(true);
            }

            // Without showCSG, the shape's renderer is hidden only when a wireframe stands in for
            // it; with showCSG, the collision object is shown in place of the shape's own
            // renderer.
            if (!showCSG && wireframeObject != null)
                gameObject.GetComponent<Renderer>().enabled = false;
                
                
            if (showCSG)
            {
                gameObject.GetComponent<Renderer>().enabled = false;
                collisionObject.GetComponent<Renderer>().enabled = true;
            }

            // grouping
            if (!string.IsNullOrEmpty(dataModelShape.modelBase.groupUID))
            {
                // Derived from all selected objects only - not any in the project!
                bool unionedGroup = false;

                // The union list starts with this collision object. Each other selected shape not
                // yet merged joins it, is marked with this shape's CSG type, hidden and given a
                // wireframe. Every selected shape's collision object gets a CSGObject, including
                // this one and the ones that were skipped.
                List<GameObject> groupCollisionObjects = new List<GameObject>();
                groupCollisionObjects.Add(collisionObject);
                foreach (GameObject go in ShapeManager.Instance.selectedShapes)
                {
                    ViewShape vs = go.GetComponent<ViewShape>();
                    // If is self or already evaluated, skip for this union operation, otherwise add collision to group
                    if (go != gameObject && !vs.dataModelShape.modelBase.wasMergedByBoolean && vs.mergedByCSG == ModifierType.NONE)
                    {
                        groupCollisionObjects.Add(vs.collisionObject);
                        vs.mergedByCSG = dataModelShape.GetCSGType();
                        go.GetComponent<Renderer>().enabled = false;

                        // Wireframe display
                        if (vs.wireframeObject == null)
                        {
                            vs.wireframeObject = AddWireframeObject(go.transform, vs.meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject);
                        }
                        else if (!vs.wireframeObject.activeSelf)
                        {
                            vs.wireframeObject.SetActive(true);
                        }
                    }

                    // Group objects are unioned together as a first step
                    CsgUnityMaster.CSGObject groupCsgObject = vs.collisionObject.GetComponent<CsgUnityMaster.CSGObject>();
                    if (groupCsgObject == null)
                    {
                        groupCsgObject = vs.collisionObject.AddComponent<CsgUnityMaster.CSGObject>();
                    }
                }

                // perform union if group
                try
                {
                    errorInCSG = false;
                    // yield return on StartCoroutine waits for the union to finish before the main
                    // operation begins; the lambda sends progress through CsgProgressHandler.
                    yield return StartCoroutine(csgObject.PerformCSG(CsgUnityMaster.CsgOperation.ECsgOperation.eUnion, groupCollisionObjects.ToArray(), (progress, error) => CsgProgressHandler(progress, error), true));

                }
                finally
                {
                    unionedGroup = true;
                }

                // A reported error stops the coroutine here, after showing the failure message and
                // hiding the loading indicator.
                if (!unionedGroup || errorInCSG == true)
                {
                    ShapeManager.Instance.ShowMessageAtTop(SmartLocalization.LanguageManager.Instance.GetTextValue("EditorScreenBooleanFail"), string.Empty);
                    DesignManager.Instance.CancelSpecialMode();
                    ShapeManager.Instance.HideLoadingIndicator();
                    yield break;
                }
            }

            // Full CSG!

            // List of objects to CSG with will contain all pillar subtractors for gears, all shapes for 3D boolean
            List<GameObject> objectsToMerge = new List<GameObject>();
            // This shape's own collision object goes first in the list that the operation
            // receives.
            objectsToMerge.Add(collisionObject);
           

            Bounds masterBounds = collisionObject.GetComponent<MeshFilter>().sharedMesh.bounds;

            if (!gearsDesign)
            {
                // With showCSG, every shape in the project is a candidate. Shapes ignoring
                // booleans are marked and skipped; this shape and merged, pending or already
                // consumed shapes are skipped; the rest join only if their world boxes overlap
                // this shape's.
                if (showCSG)
                {
                    // reset affected groups list
                    ShapeManager.Instance.groupsAffectedByBoolean.Clear();

                    // 3D boolean combine or subtract - find objects to be included in boolean operation

                    foreach (GameObject go2 in ShapeManager.Instance.shapes)
                    {
                        ViewShape vs = go2.GetComponent<ViewShape>();
                        if (vs.dataModelShape.modelBase.isIgnoringBoolean)
                        {
                            vs.mergedByCSG = dataModelShape.GetCSGType();
                            continue;
                        }
                        if (go2 != gameObject && !vs.dataModelShape.modelBase.wasMergedByBoolean && !vs.evaluationPending)
                        {
                            if (vs.mergedByCSG == ModifierType.NONE)
                            {
                                // AABBIntersect compares the display meshes' world-space boxes, a
                                // cheap test before the costly boolean.
                                if (!AABBIntersect(this.gameObject, go2))
                                {
                                    Debug.Log("Skipping shape " + go2.name + " as it doesn't intersect");
                                    continue;
                                }

                                objectsToMerge.Add(vs.collisionObject);

                                // mark for bounds update if not a lone shape
                                if (!string.IsNullOrEmpty(vs.dataModelShape.modelBase.groupUID))
                                {
                                    if (!ShapeManager.Instance.groupsAffectedByBoolean.Contains(vs.dataModelShape.modelBase.groupUID))
                                    {
                                        ShapeManager.Instance.groupsAffectedByBoolean.Add(vs.dataModelShape.modelBase.groupUID);
                                    }
                                }
                            }
                        }
                    }

                    // Remove collision object from all parents that will be subtracted, process csg object on all collision objects branches
                    foreach (GameObject subtractor in objectsToMerge)
                    {
                        // This loop also covers this shape's own collision object. Each owner is
                        // found through the parent that CreateCollisionMesh set, marked with this
                        // shape's CSG type, hidden, and given a CSGObject; wireframes are added
                        // only for unions.
                        Transform t = subtractor.transform.parent;
                        ViewShape vs = t.GetComponent<ViewShape>();
                        vs.mergedByCSG = dataModelShape.GetCSGType();
                        vs.GetComponent<Renderer>().enabled = false;

                        // Wireframe display
                        if (dataModelShape.GetCSGType() == ModifierType.UNION)
                        {
                            if (vs.wireframeObject == null)
                            {
                                vs.wireframeObject = AddWireframeObject(t, vs.meshForDisplay, ShapeManager.Instance.wireframeMaterialMaker3DObject);
                            }
                            else if (!vs.wireframeObject.activeSelf)
                            {
                                vs.wireframeObject.SetActive(true);
                            }
                        }

                        CsgUnityMaster.CSGObject csgObjectTwo = vs.collisionObject.GetComponent<CsgUnityMaster.CSGObject>();
                        if (csgObjectTwo == null)
                        {
                            csgObjectTwo = vs.collisionObject.AddComponent<CsgUnityMaster.CSGObject>();
                        }
                    }
                }
            }
            else
            {
                // Gears - all pinholes (all pin lengths!) are already passed in as an objectToMerge list
                
                // Add pinholes to the list of objects to merge
                foreach (GameObject subtractor in pinSubtractors)
                {
                    // For gear designs the list is this collision object plus every pin
                    // subtractor, each given a CSGObject if it lacks one.
                    objectsToMerge.Add(subtractor);
                    CsgUnityMaster.CSGObject csgObjectTwo = subtractor.GetComponent<CsgUnityMaster.CSGObject>();
                    if (csgObjectTwo == null)
                    {
                        csgObjectTwo = subtractor.AddComponent<CsgUnityMaster.CSGObject>();
                    }
                }
            }

            // CSG: Subtract or intersect all objects that are to be merged with the master gear. 
            if (showCSG)
            {
                try
                {
                    errorInCSG = false;
                    CsgUnityMaster.CsgOperation.ECsgOperation operation;
                    if (dataModelShape.GetCSGType() == ModifierType.UNION)
                        operation = CsgUnityMaster.CsgOperation.ECsgOperation.eUnion;
                    else if (dataModelShape.GetCSGType() == ModifierType.SUBTRACTION)
                        operation = CsgUnityMaster.CsgOperation.ECsgOperation.eIntersection;
                    else
                        operation = CsgUnityMaster.CsgOperation.ECsgOperation.eSubtract;


                    // The operation coroutine is awaited, and its progress runs through
                    // CsgProgressHandler, which can stop it through the shared cancel flag.
                    yield return StartCoroutine(csgObject.PerformCSG(operation, objectsToMerge.ToArray(), (progress, error) => CsgProgressHandler(progress, error), showCSG));
                }
                finally
                {
                    appliedCSG = true;
                }

                if (appliedCSG == false)
                    appliedCSG = true;
            }         
            else
            {
                // Without showCSG no operation runs, so the shared progress bar is removed here.
                if (progressBar != null)
                    progressBar.DeleteMe();
                progressBar = null;
            }

            // evaluationPending is cleared only on the doCSG path; without doCSG the coroutine
            // only refreshes the collider and hides the loading indicator.
            evaluationPending = false;
        }

        ShapeManager.Instance.HideLoadingIndicator();
    }
    
    // quick check making sure these AABBs overlap in all axes. 
    public bool AABBIntersect(GameObject a, GameObject b)
    {
        //generate bounds here      
        Bounds aBounds = getWorldBounds(a);
        Bounds bBounds = getWorldBounds(b);

        return aBounds.Intersects(bBounds);
    }

    public Bounds getWorldBounds(GameObject shape)
    {
        // Walks every vertex of the MeshFilter's shared mesh, moves each into world space, and
        // keeps the lowest and highest value per axis. For example, world vertices (0, 0, 0) and
        // (2, 4, 1) give a centre of (1, 2, 0.5) and a size of (2, 4, 1).
        Vector3 vertexMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 vertexMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        try
        {
            Mesh mesh = shape.GetComponent<MeshFilter>().sharedMesh;
            foreach (Vector3 v in mesh.vertices)
            {
                // Convert from local to world
                Vector3 wv = shape.gameObject.transform.localToWorldMatrix.MultiplyPoint(v);

                for (int i = 0; i < 3; i++)
                {
                    if (vertexMin[i] > wv[i])
                    {
                        vertexMin[i] = wv[i];
                    }
                    if (vertexMax[i] < wv[i])
                    {
                        vertexMax[i] = wv[i];
                    }
                }
            }
        }
        catch (Exception err)
        {
            // Errors such as a missing MeshFilter are logged, and the box is built from whatever
            // extremes had been reached.
            Debug.LogWarning("Something went wrong in AABB test: " + err.ToString());
        }

        // Create AABB bounds
        return new Bounds((vertexMax + vertexMin) / 2, vertexMax - vertexMin);
    }

    public void ApplyCSG()
    {
    }

    void HideWireframes()
    {
        // Deactivates every shape's active wireframe rather than destroying it;
        // ProcessAfterMegafiers reactivates them on its next boolean pass.
        foreach (GameObject go in ShapeManager.Instance.shapes)
        {
            ViewShape vs = go.GetComponent<ViewShape>();
            if (vs.wireframeObject && vs.wireframeObject.activeSelf)
            {
                vs.wireframeObject.SetActive(false);
            }
        }
    }

    public bool HasRoomForPinholes()
    {
        if (!IsGear)
            return false;
        // A pinhole needs one pin radius, plus the gap, plus a full diameter measured from the
        // centre; the gear has room when its radius under its teeth, plus the allowed excess, is
        // larger than that.
        float minimumSizeRequired = GearsManager.Instance.pinholeRadius + GearsManager.Instance.pinSubtractorGap + GearsManager.Instance.pinholeRadius * 2f;
        // Example: a pinholeRadius of 1 and a gap of 0.5 need 3.5; a radius of 5 with tips of 1
        // gives 4, and with no excess 3.5 - 4 - 0 is -0.5, below zero, so the gear has room.
        float gearMinimumRadius = _gearGen.radius - _gearGen.tipLength;
        if (minimumSizeRequired - gearMinimumRadius - GearsManager.Instance.excessRequiredForGearPinholes < 0)
        {
            // The subtractors are shown when the gear has room and hidden otherwise, except in STL
            // product creation in the image maker, where their renderers are left as they are.
            if (!SocialManager.Instance.isImageMaker || SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
            {
                foreach (GameObject gos in pinSubtractors)
                {
                    gos.GetComponent<Renderer>().enabled = true;
                }
            }
            return true;
        }

        if (!SocialManager.Instance.isImageMaker || SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
        {
            foreach (GameObject gos in pinSubtractors)
            {
                gos.GetComponent<Renderer>().enabled = false;
            }
        }

        return false;
    }

    public void EvaluateShape(float fTime, bool forceProcess = false)
    {
        // Rebuilds the view from the model at fTime. In the image maker, shadow casting is
        // switched off while ProductCreator is rendering meshes.
        if (SocialManager.Instance.isImageMaker == true)
        {
            // optimisation
            if (ProductCreator.meshRendering)
                gameObject.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Pre-calced CSG shapes are not evaluated
        if (dataModelShape.modelBase.wasMergedByBoolean && !forceProcess)
        {
            // Merged shapes clear their pending flag and return, unless forceProcess is set or the
            // image maker is making an STL file.
            evaluationPending = false;
            if (!SocialManager.Instance.isImageMaker || SocialManager.Instance.productCreatorType != EnuProductType.STLFile)
                return;
        }

        // Evaluate matrices for shape
        Vector3 vPosition;
        float fAngle;
        Color colMaterial,colMaterial2,colGradient,colTexGradient;
        Vector3 vRotation;
        float fMetallic,fSmoothness,fNormalStrength;
        dataModelShape.GetComponents(fTime, out vPosition, out fAngle, out currentScale, out currentShearMatrix, out currentExtraMatrix, out colMaterial, out colMaterial2, out currentColorOutline, out colGradient, out colTexGradient, out currentTexScaleX, out currentTexScaleY, out currentTexOffsetX, out currentTexOffsetY, out currentGradRamp, out currentGradTexRamp, out currentOutlineWidth, out vRotation, out fMetallic, out fSmoothness, out fNormalStrength);

        // A NaN position or angle leaves the transform where it was; the rotation applies
        // vRotation as Euler angles after turning fAngle degrees about -z.
        if (!float.IsNaN(vPosition.x) && !float.IsNaN(vPosition.y) && !float.IsNaN(fAngle))
        {
            _transform.localPosition = new Vector3(vPosition.x, vPosition.y, vPosition.z);
            _transform.rotation = Quaternion.Euler(vRotation) * Quaternion.AngleAxis(fAngle, -Vector3.forward);
        }

        // Magnitudes are kept and the signs come from the flip flags: a localScale of (-2, 3, 1)
        // with isFlipped false and isFlippedY true becomes (2, -3, 1).
        _transform.localScale = new Vector3((dataModelShape.modelBase.isFlipped ? -1 : 1) * Mathf.Abs(_transform.localScale.x),
                                             (dataModelShape.modelBase.isFlippedY ? -1 : 1) * Mathf.Abs(_transform.localScale.y),
                                              (dataModelShape.modelBase.isFlippedZ ? -1 : 1) * Mathf.Abs(_transform.localScale.z));

        // With this order, MultiplyPoint applies currentExtraMatrix first, then the shear, then
        // the scale.
        Matrix4x4 finalMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, currentScale) * currentShearMatrix * currentExtraMatrix;

        // The base mesh data is loaded the first time it is needed.
        if (dataModelMesh.isBaseDataLoaded == false)
            dataModelMesh.GetBaseData();

        // Gear pinholes
        if (pinSubtractors.Count > 0)
        {
            // The subtractors are placed using the currentScale and matrices that GetComponents
            // just filled.
            UpdatePinSubtractorPositions();
        }

        // Create new version of mesh (dataMesh) from original for gear
        if (dataModelMesh.meshType == DataModel.MeshType.Gear)
        {
            // _gearGen is filled from the GFGear component here, which is the point at which
            // IsGear starts returning true.
            if (_gearGen == null && GetComponent<GFGear>() != null)
                _gearGen = GetComponent<GFGear>().gearGen;

            // the new gear has been initialised - fiddle with mesh
            if (gearMeshUpdated)
            {
                GearMeshRefresh();
            }

            foreach (GameObject pinSubtractor in pinSubtractors)
            {
                // Pinhole colliders are enabled or disabled with gearPinholesVisible.
                pinSubtractor.GetComponent<Collider>().enabled = gearPinholesVisible;
            }

            // Always a dirty hack, but unlike other shape types, we don't know our scale at spawn-time
            UpdatePinDimensions();

            // Gears never start ProcessAfterMegafiers from here; GearMeshRefresh starts it when
            // the mesh is regenerated.
            evaluationPending = false;

            // join the shapes.
            if (connectingRods.Count > 0)
            {
                foreach (ConnectingRod rod in connectingRods)
                {
                    rod.RefreshMesh();
                }
            }

            // refresh all rods that exist on THIS shape
            foreach (GameObject go in ShapeManager.Instance.shapes)
            {
                // Rods are stored on whichever shape created them, so every shape's list is
                // searched for rods that contain this one.
                ViewShape v = go.GetComponent<ViewShape>();
                foreach (ConnectingRod rod in v.connectingRods)
                {
                    if (rod.ContainsSingle(this))
                        rod.RefreshMesh();
                }
            }
        }

        else if (((int)dataModelMesh.meshType < 100) && (dataModelMesh.vertices != null))
        {
            // Now, apply this matrix to our mesh data and evaluate the new mesh
            Vector3[] newVertices = new Vector3[dataModelMesh.vertices.Length];

            // Mesh types numbered 100 and up, or meshes without vertices, skip this branch and
            // only log a warning. Each base vertex is moved by finalMatrix into a new array.
            for (int i = 0; i < dataModelMesh.vertices.Length; ++i)
                newVertices[i] = finalMatrix.MultiplyPoint(dataModelMesh.vertices[i]);

            // Because CSG version is lower quality and does not benefit from subdividing, see following line
            const int MAX_SUBDIVISION_VERTEX_COUNT = 100; // high quality CSG resulted in a spire on the top of the mesh

            // Keeps meshForDisplay pointing at the MeshFilter's current mesh, destroying a
            // separate stale display mesh first.
            if (meshForDisplay != GetComponent<MeshFilter>().sharedMesh)
            {
                Destroy(meshForDisplay);
                meshForDisplay = GetComponent<MeshFilter>().sharedMesh;
            }

            Mesh subdividedMesh = null;

            MeshHelper mh = GetComponent<MeshHelper>();

            // Only meshes with fewer than 100 vertices are subdivided; larger meshes are used as
            // they are.
            bool needsSubdivision = dataModelShape.GetRequiresSubdivision() && (newVertices.Length < MAX_SUBDIVISION_VERTEX_COUNT);
            ModifierType csgShapeModifierType = dataModelShape.GetCSGType();

            // Optimise finished shapes
            if (ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.None &&
                ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.DrawJoiningRod &&
                ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.SelectDimension)
            {               
                // During an action other than none, drawing a joining rod or selecting a
                // dimension, subdivision and booleans are skipped and all wireframes are hidden;
                // this shape's wireframe is destroyed unless the action is orbit, move, rotate, 3D
                // rotate or raise.
                HideWireframes();
                needsSubdivision = false;
                csgShapeModifierType = ModifierType.NONE;

                if (wireframeObject && ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.CameraOrbit &&
                    ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Move &&
                    ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Rotate &&
                    ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Rotate3D &&
                    ShapeManager.Instance.currentShapeAction != ShapeManager.ShapeActionType.Raise)
                {
                    RemoveWireframeObject();
                }
            }
            else
                // Claim evaluation has completed if still pending for non-CSG
                // shapes when in none - solves coming back from a file download,
                // unhandled off-screen performing boolean, but retaining original
                // shape on screen.
                if (csgShapeModifierType == ModifierType.NONE)
                {
                    evaluationPending = false;
                }
                

            // optimisation: can decide to hold off displaying a high-quality version for a more dynamic response while drawing.
            if (needsSubdivision || csgShapeModifierType != ModifierType.NONE)
            {
                // Show loading shape progress bar
                if (!progressBar)
                {
                    // hideBarrier is true when DesignManager had no loading indicator; only in
                    // that case does the bar get a cancel callback.
                    bool hideBarrier = (DesignManager.Instance.loadingIndicator == null);
                    ShapeManager.Instance.HideLoadingIndicator();

                    if (hideBarrier)
                    {
                        progressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, SmartLocalization.LanguageManager.Instance.GetTextValue("PopupContent4"), () => CancelCSG()).GetComponent<UploadProgressBar>();
                    }
                    else
                    {
                        progressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, SmartLocalization.LanguageManager.Instance.GetTextValue("PopupContent4"), null).GetComponent<UploadProgressBar>();
                    }
                }

                // Store a copy of the vertex data in case we need to destroy it (copy per shape, must not be references)
                meshForDisplay.vertices = newVertices;
            }
            else
            {
                // Both branches write the same transformed vertices to the display mesh, which the
                // MeshFilter shows.
                meshForDisplay.vertices = newVertices;
            }

            // If CSG - this provides a copy for subtraction or union
            if (!appliedCSG)
            {
                // While no boolean has been applied, the collision mesh receives a separate copy
                // of the same vertices; once appliedCSG is set, it is left as it is.
                Vector3[] csgNewVertices = new Vector3[newVertices.Length];
                Array.Copy(newVertices, 0, csgNewVertices, 0, newVertices.Length);
                // Update the copy with the vertices AND update the bounds for camera framing on an empty shape (must be updated BEFORE subdividing)
                meshForCollision.vertices = csgNewVertices;
                meshForCollision.RecalculateBounds();
            }

            // If we modified the display mesh - destroy it and subdivide (has to be on working display version or
            // our CSG copy will subdivide too!) - BEFORE megafications are applied, if any
            if (needsSubdivision)
            {
                // Destroy finished mesh to make way for subdivided version
                subdividedMesh = Instantiate(meshForDisplay);
                // Instantiate makes a copy of the display mesh; the old display mesh and any
                // separate collision mesh are destroyed, and both fields and the MeshFilter then
                // point at the one subdivided copy.
                Destroy(meshForDisplay);

                if (meshForCollision != null && (meshForCollision != meshForDisplay))
                {
                    Destroy(meshForCollision);
                }

                meshForDisplay = subdividedMesh;

                // Update GameObject with mesh
                meshForCollision = subdividedMesh;
                GetComponent<MeshFilter>().sharedMesh = subdividedMesh;

                if (mh == null)
                    mh = _transform.gameObject.AddComponent<MeshHelper>();

                // Subdivides in place by ShapeManager's subdivisionAmountForModifiers, adding a
                // MeshHelper first when the shape lacks one.
                mh.Subdivide(subdividedMesh, ShapeManager.Instance.subdivisionAmountForModifiers);
      
                // Force modifier update to operate on new display mesh if it has been made
                MegaModifyObject megaModifyObject = GetComponent<MegaModifyObject>();
                if (megaModifyObject)
                {
                    // A MegaModifyObject on the shape is told that its mesh changed, so it works
                    // on the subdivided mesh.
                    megaModifyObject.MeshUpdated();
                }
            }

            // Update the dimensions of the pinholes if they exist
            if (worldPin != null)
            {
                UpdatePinDimensions();
            }

            // If we're not manipulating, apply megafictions and possibly process boolean for this shape in a separate thread
            //        give any pending isMoving actions a chance to cancel (move is last action performed before isMoving set to false and we are removed)
            if (ShapeManager.Instance.currentShapeAction == ShapeManager.ShapeActionType.None)
                StartCoroutine("ProcessAfterMegafiers", csgShapeModifierType != ModifierType.NONE);
        }
        else
        {
            Debug.LogWarning("Bad mesh load attempt. Type is: " + dataModelMesh.meshType + " (in Shaper), vertices are: " + (dataModelMesh.vertices == null ? "NULL" : "not null, count: "+ dataModelMesh.vertices.Length));
        }
        
        // Reading renderer.material gives this renderer its own instance, so the property changes
        // below affect only this shape.
        Material mat = GetComponent<Renderer>().material;

        // Update Material based on current settings
        // Update shader settings
        if (SocialManager.Instance.application == EnuApplication.Maker3D)
        {
            // phongish
            mat.color = colMaterial;
            // Maker3D drives the Standard shader properties _Metallic, _Glossiness and _BumpScale.
            mat.SetFloat("_Metallic",  fMetallic);
            mat.SetFloat("_Glossiness", fSmoothness);
            mat.SetFloat("_BumpScale", fNormalStrength);

            // Because fog no longer exists in shader, we need to do HMTL color names manually
            Color32 c = mat.color;
            int m = (int)(fMetallic / 255f);
            int g = (int)(fSmoothness / 255f);
            int n = (int)(fNormalStrength / 255f);

            mat.name = "Shape-" + c.r.ToString("X") + c.g.ToString("X") + c.b.ToString("X") + "." + m.ToString("X") + "." + g.ToString("X") + "." + n.ToString("X");
        }
        else
        {
            // Other applications drive the gradient shader with two base colours, the gradient
            // colours, and the texture tiling and offset.
            mat.SetColor("_Color", colMaterial);
            mat.SetColor("_Color2", colMaterial2);
            mat.SetColor("_Gradient", colGradient);
            mat.SetColor("_TexGradient", colTexGradient);

            mat.SetTextureScale("_MainTex", new Vector2(currentTexScaleX, currentTexScaleY));
            mat.SetTextureOffset("_MainTex", new Vector2(currentTexOffsetX, currentTexOffsetY));

            // fix for ramps, should fix material to accept appropiate values
            mat.SetFloat("_Bound", RuntimeEditor.ConvertRange(0f, 1f, 0f, 5f, currentGradRamp));
            mat.SetFloat("_TexBound", RuntimeEditor.ConvertRange(0f, 1f, 0f, 5f, currentGradTexRamp));

            // update shader gradient state (base)
            switch (dataModelShape.modelBase.baseGradient)
            {
                // Gradient style is encoded as NONE 0.5, LINEAR 0 and RADIAL 1; for LINEAR,
                // orientation is 0 for VERTICAL and 1 otherwise, and the texture gradient below
                // uses the same codes.
                case DataModel.GradientType.NONE:
                    mat.SetFloat("_GradStyle", 0.5f);
                    break;
                case DataModel.GradientType.LINEAR:
                    mat.SetFloat("_GradStyle", 0f);
                    mat.SetFloat("_GradOrientation", dataModelShape.modelBase.baseGradientOrientation == DataModel.GradientOrientation.VERTICAL ? 0 : 1);
                    break;
                case DataModel.GradientType.RADIAL:
                    mat.SetFloat("_GradStyle", 1.0f);
                    break;
            }

            // update shader gradient state (texture)
            switch (dataModelShape.modelBase.textureGradient)
            {
                case DataModel.GradientType.NONE:
                    mat.SetFloat("_TexGradStyle", 0.5f);
                    break;
                case DataModel.GradientType.LINEAR:
                    mat.SetFloat("_TexGradStyle", 0f);
                    mat.SetFloat("_TexGradOrientation", dataModelShape.modelBase.textureGradientOrientation == DataModel.GradientOrientation.VERTICAL ? 0 : 1);
                    break;
                case DataModel.GradientType.RADIAL:
                    mat.SetFloat("_TexGradStyle", 1.0f);
                    break;
            }
        }

        // Update warning information - bounds could've changed.
        if (!SocialManager.Instance.isImageMaker)
        {
            // Outside the image maker the project bounds are recomputed. Colliders and warnings
            // follow only for unmerged shapes in a non-Curator design or for the mesh being
            // imported.
            ShapeManager.Instance.CalculateBounds();
            
            if ((ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Curator) || MeshImporter.Instance.CurrentMesh == dataModelMesh)
            {
                if (!dataModelShape.modelBase.wasMergedByBoolean)
                {
                    if (dataModelShape.modelBase.isText)
                    {
                        // Text shapes get a BoxCollider sized to the local bounds of the display
                        // mesh, recalculated just before.
                        BoxCollider col = gameObject.GetComponent<BoxCollider>();
                        if (col == null)
                        {
                            col = gameObject.AddComponent<BoxCollider>();
                        }

                        meshForDisplay.RecalculateBounds();

                        col.center = meshForDisplay.bounds.center;
                        col.size = meshForDisplay.bounds.size;

                        if (!SocialManager.Instance.isImageMaker)
                        {
                            GetTextWarnings();
                        }
                    }
                    else
                    {
                        if (shouldCreateCollision)
                        {
                            MeshCollider mc = gameObject.GetComponent<MeshCollider>();
                            if (mc == null)
                            {
                                mc = gameObject.AddComponent<MeshCollider>();
                            }
                            // The MeshCollider receives the collision mesh, which after
                            // subdivision is the same object as the display mesh.
                            mc.sharedMesh = meshForCollision;
                        }

                        // Update shape Warnings
                        if (!SocialManager.Instance.isImageMaker)
                        {
                            // Shape warnings use the renderer's world bounds, taken after
                            // recalculating the mesh bounds.
                            GetShapeWarnings(GetBound(true));
                        }
                    }
                }
            }
        }
        
        lastFinalMatrix = finalMatrix;
    }
    
    public void GearMeshRefresh()
    {
        // Copies the gear fields from the model into _gearGen and regenerates through
        // ggp.GenerateGear; without model data or _gearGen it returns without changing anything.
        if (dataModelShape == null || dataModelShape.modelBase == null || _gearGen == null)
            return;

        // The thickness is compared before the fields are copied; after copying the two values
        // would always be equal.
        bool reevaluatePinholes = (_gearGen.thickness != dataModelShape.modelBase.gearThickness);

        _gearGen.radius = dataModelShape.modelBase.gearRadius;
        _gearGen.thickness = dataModelShape.modelBase.gearThickness;
        _gearGen.numberOfTeeth = dataModelShape.modelBase.toothCount;
        _gearGen.tipLength = dataModelShape.modelBase.toothLength;
        _gearGen.tipSize = dataModelShape.modelBase.toothWidth;
        _gearGen.tipAngleOffset = dataModelShape.modelBase.toothAngleOffset;
        _gearGen.skew = dataModelShape.modelBase.toothSkew;
        _gearGen.valleySize = dataModelShape.modelBase.toothValleySize;
        _gearGen.valleyAngleOffset = dataModelShape.modelBase.toothValleyAngleOffset;
        _gearGen.twistAngle = dataModelShape.modelBase.twistAngle;

        _gearGen.ggp.GenerateGear(_gearGen);

        if (reevaluatePinholes)
        {
            // graphically update pinholes
            UpdatePinSubtractorZScale();
        }

        // After generation the pinhole visibility is recomputed, the collider is refreshed without
        // a boolean, and the flag is cleared so the next EvaluateShape does not regenerate again.
        gearPinholesVisible = HasRoomForPinholes();
        colliderNeedsUpdating = true;
        StartCoroutine("ProcessAfterMegafiers", false);
        gearMeshUpdated = false;
    }

    public void GearToothCountRefresh()
    {
        // graphically update pinholes
        _gearGen.numberOfTeeth = dataModelShape.modelBase.toothCount;
        // Regenerates with only the tooth count updated; every other generator field keeps its
        // last value.
        _gearGen.ggp.GenerateGear(_gearGen);
    }
    
    // called by shapeManager on pinholeShapeChange, because there is no opportunity while in game.
    public void GearPinholeRefresh()
    {
        // Runs only when the image maker is making an STL file; in every other case it does
        // nothing.
        if (!SocialManager.Instance.isImageMaker || (SocialManager.Instance.productCreatorType != EnuProductType.STLFile))
            return;

        if (pinSubtractors.Count > 0)
        {
            List<GameObject> objects = new List<GameObject>();
            objects.Add(gameObject);

            // A fresh CSGObject is added and every other one on the object is destroyed, leaving
            // exactly the new one; the same is done for each pin subtractor. The list holds this
            // gear first and then the subtractors.
            CsgUnityMaster.CSGObject base_csgObject = gameObject.AddComponent<CsgUnityMaster.CSGObject>();

            // only remove extra copies to avoid threaded release problems!
            CsgUnityMaster.CSGObject[] bases = gameObject.GetComponents<CsgUnityMaster.CSGObject>();

            foreach (CsgUnityMaster.CSGObject go in bases)
            {
                if (go != null && go != base_csgObject)
                    GameObject.Destroy(go);
            }

            // Add gear pins
            foreach (GameObject gearPin in pinSubtractors)
            {
                CsgUnityMaster.CSGObject pinCsgObject = gearPin.AddComponent<CsgUnityMaster.CSGObject>();
                objects.Add(gearPin);

                CsgUnityMaster.CSGObject[] gearPins = gearPin.GetComponents<CsgUnityMaster.CSGObject>();

                foreach (CsgUnityMaster.CSGObject go in gearPins)
                {
                    if (go != null && go != pinCsgObject)
                        GameObject.Destroy(go);
                }
            }


            csgInProgress = true;
            errorInCSG = false;

            // The subtraction is not awaited: ProcessAfterMegafiers starts straight after it,
            // gearNeedsPinholeRefresh is cleared at once, and csgInProgress is cleared by the
            // handler when progress reaches 1.
            StartCoroutine(base_csgObject.PerformCSG(CsgUnityMaster.CsgOperation.ECsgOperation.eSubtract, objects.ToArray(), (progress, error) => CsgProgressHandler(progress, error), true));
            gearNeedsPinholeRefresh = false;
            StartCoroutine("ProcessAfterMegafiers", false);
        }
    }

    public void ProcessMegafiers(bool doCSG)
    {
        // Public entry point that starts the boolean and collider coroutine by name.
        StartCoroutine("ProcessAfterMegafiers", doCSG);
    }

    public void UpdatePinSubtractorPositions()
    {
        if (IsGear)
        {
            // Example: a pinholeRadius of 1 and a gap of 0.5 give an offset of 2.5; the first
            // pinhole sits at (0, 2.5, 0) and the next two are rotated 120 and 240 degrees about
            // z, spaced evenly around the centre.
            float offset = GearsManager.Instance.pinholeRadius * 2 + GearsManager.Instance.pinSubtractorGap;

            Vector3 pinPosition = new Vector3(0f, offset, 0f);

            pinSubtractors[0].transform.localPosition = pinPosition;
            pinPosition = Quaternion.Euler(0f, 0f, 120f) * pinPosition;
            pinSubtractors[1].transform.localPosition = pinPosition;
            pinPosition = Quaternion.Euler(0f, 0f, 120f) * pinPosition;
            pinSubtractors[2].transform.localPosition = pinPosition;

            // While pinholes are hidden, any CSGObject on this gear is removed and the stored
            // materials are restored if the renderer shows others.
            if (!gearPinholesVisible)
            {
                if (GetComponent<CsgUnityMaster.CSGObject>() != null)
                    RemovePinSubtractorCSG();

                if (currentMaterials != null && GetComponent<Renderer>().sharedMaterials != currentMaterials)
                {
                    GetComponent<Renderer>().sharedMaterials = currentMaterials;
                }
            }
            else if (gearPinholesVisible && gearNeedsPinholeRefresh)
            {
                // Visible pinholes that are flagged for refresh run the subtraction again.
                GearPinholeRefresh();
            }
        }
        else
        {	
            // Iterate through attachment points - non gear.
            if (dataModelMesh.attachmentPoints != null && dataModelMesh.attachmentPoints.Length > 0)
            {
                // Calculate what scale/transform the anchor points will align with
                // remember that we need a preview and a final width for these as we apply them!
                for (int i = 0; i < dataModelMesh.attachmentPoints.Length; ++i)
                {

                    // Attachment points are scaled by a twentieth of currentScale, then sheared
                    // and transformed, and their z is multiplied by 0.55 (0.25 times 2.2), so a z
                    // of 2 becomes 1.1. pinSubtractors needs at least as many entries as there are
                    // attachment points.
                    Matrix4x4 finalMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, currentScale / 20F) * currentShearMatrix * currentExtraMatrix;
                    Vector3 localVertexPoint = finalMatrix.MultiplyPoint(dataModelMesh.attachmentPoints[i]);
                    localVertexPoint.z = 0.25f * 2.2f * localVertexPoint.z;
                    pinSubtractors[i].transform.localPosition = localVertexPoint;
                }
            }

            UpdatePinSubtractorZScale();
        }
    }

    public void UpdatePinSubtractorZScale()
    {
        if (pinSubtractors == null)
            return;

        if (IsGear)
        {
            // Here currentScale is a local copy of the first subtractor's scale that hides the
            // field. Its y becomes thickness / 2 + 0.1, so a thickness of 3 gives 1.6, and that
            // scale is given to every subtractor.
            Vector3 currentScale = pinSubtractors[0].transform.localScale;
            currentScale.y = _gearGen.thickness / 2f + 0.1f;
	        foreach (GameObject gearPin in pinSubtractors)
	        {
	            gearPin.transform.localScale = currentScale;
	        }
        }
        else
        {
            // Iterate through attachment points
            for (int i = 0; i < dataModelMesh.attachmentPoints.Length; ++i)
            {
                // In this branch currentScale is the field from EvaluateShape. The y scale is -0.5
                // times z plus 2, so a z of 1 gives 1.5 and a z of -2 gives 3.
                Matrix4x4 finalMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, currentScale / 20F) * currentShearMatrix * currentExtraMatrix;
                Vector3 localVertexPoint = finalMatrix.MultiplyPoint(dataModelMesh.attachmentPoints[i]);
                float szScale = -0.5f * localVertexPoint.z + 2f;
                var currentYScale = pinSubtractors[i].transform.localScale;
                currentYScale.y = szScale;
                pinSubtractors[i].transform.localScale = currentYScale;
            }
        }
    }

    void RemovePinSubtractorCSG()
    {
        // only remove extra copies to avoid threaded release problems!
        CsgUnityMaster.CSGObject csgObject = GetComponent<CsgUnityMaster.CSGObject>();
        // Removes the CSGObject from this shape and from each subtractor, restores the stored
        // materials, and marks the gear mesh for regeneration on the next EvaluateShape.
        if (csgObject != null)
            GameObject.Destroy(csgObject);

        foreach (GameObject o in pinSubtractors)
        {
            CsgUnityMaster.CSGObject other = o.GetComponent<CsgUnityMaster.CSGObject>();
            if (other != null)
                GameObject.Destroy(other);
        }

        // reset materials -
        ViewShape viewShape = GetComponent<ViewShape>();
        // viewShape is this same component, so its stored materials are the ones restored.
        GetComponent<Renderer>().sharedMaterials = viewShape.currentMaterials;

        viewShape.gearMeshUpdated = true;
    }

    public void GoToTimeEvent(float i)
    {
        // Re-evaluates the shape at the given time, for example when the timeline moves.
        EvaluateShape(i);
    }

    public void GetTextWarnings()
    {
        if (WarningManager.Instance != null)
        {
            Mesh m = GetComponent<MeshFilter>().sharedMesh;
            int textLength = dataModelShape.modelBase.text.Length;

            // Text is flagged when its height is at or below textSizeYMinimum, or its width at or
            // below the character count times textCharacterXMinimum: five characters with a
            // minimum of 0.2 are flagged at a width of 1 or less. Both checks use the MeshFilter's
            // local bounds.
            if ((m.bounds.size.y <= WarningManager.Instance.textSizeYMinimum) || (m.bounds.size.x <= (textLength * WarningManager.Instance.textCharacterXMinimum)))
            {
                WarningManager.Instance.AddWarning("This text is small and may\nnot print clearly", gameObject);
            }
            else
            {
                // Add and remove use the identical message string, so the removal matches the
                // warning added earlier.
                WarningManager.Instance.RemoveWarning("This text is small and may\nnot print clearly", gameObject);
            }
        }
    }

    public void GetShapeWarnings(Bounds bounds)
    {
        if (WarningManager.Instance != null)
        {
            // All three dimensions must be at or below their limits; a shape that is small in only
            // one axis is not flagged.
            if ((bounds.size.x <= WarningManager.Instance.shapeMinimumSize) && (bounds.size.y <= WarningManager.Instance.shapeMinimumSize) && (bounds.size.z <= WarningManager.Instance.shapeMinimumHeight))
            {
                WarningManager.Instance.AddWarning("shape is small and may\nnot print clearly", gameObject);
            }
            else
            {
                WarningManager.Instance.RemoveWarning("shape is small and may\nnot print clearly", gameObject);
            }
        }
    }

    public void PlaybackStartEvent()
    {
    }

    public void PlaybackStopEvent()
    {
    }

    public void SetGradRamp(float fValue, float fTime, string sColorTemp)
    {
        // sColorTemp names the colour property the ramp belongs to, as SetGradientSettings passes
        // "_Color" or "_Color2".
        dataModelShape.SetGradRamp(fValue, fTime, sColorTemp);

        EvaluateShape(fTime);
    }

    public void SetGradientType(GradientType type)
    {
        dataModelShape.modelBase.baseGradient = type;

        EvaluateShape(ShapeManager.Instance.CurrentTime);
    }

    public void SetGradientOrientation(GradientOrientation orientation)
    {
        dataModelShape.modelBase.baseGradientOrientation = orientation;

        EvaluateShape(ShapeManager.Instance.CurrentTime);
    }

    public void SetTextureGradientType(GradientType type)
    {
        dataModelShape.modelBase.textureGradient = type;

        EvaluateShape(ShapeManager.Instance.CurrentTime);
    }

    public void SetTextureGradientOrientation(GradientOrientation orientation)
    {
        dataModelShape.modelBase.textureGradientOrientation = orientation;

        EvaluateShape(ShapeManager.Instance.CurrentTime);
    }

    public void SetOutlineWidth(float fValue, float fTime)
    {
        dataModelShape.SetOutlineWidth(fValue, fTime);

        EvaluateShape(fTime);
    }

    public bool ToggleSnapping()
    {
        return dataModelShape.ToggleSnapping();
    }

    public void SetSnapRotation(Quaternion rotation, float fTime)
    {
        dataModelShape.SetSnapRotation(rotation, fTime);
    }

    public void AddModifier(DataModel.ModifierType type)
    {
        // No evaluation happens here; the flag takes effect at the next ProcessAfterMegafiers,
        // started by a later EvaluateShape.
        dataModelShape.AddModifier(type);

        // CSG has to be recalculated when shape is modified
        colliderNeedsUpdating = true;
    }

    public void RemoveModifier(DataModel.ModifierType type)
    {
        // After the model drops the modifier, the stored materials are restored and every shape's
        // wireframe is hidden.
        dataModelShape.RemoveModifier(type);

        GetComponent<Renderer>().sharedMaterials = currentMaterials;

        HideWireframes();
    }

    public List<float> GetModifierParams(DataModel.ModifierType type)
    {
        return dataModelShape.GetModifierParams(type, 0);
    }

    public void SetModifierParams(DataModel.ModifierType type, List<float> modifierParams, float fTime = 0)
    {
        dataModelShape.SetModifierParams(type, modifierParams, 0);         
        
        // CSG has to be recalculated when shape is modified
        colliderNeedsUpdating = true;
    }

    public void SetColor(string colProperty, Color col, float fTime, bool evaluate = true)
    {
        // Passing evaluate as false lets a caller set several values and evaluate once afterwards.
        dataModelShape.SetColor(col, colProperty, fTime);

        if (evaluate)
            EvaluateShape(fTime);
    }

    public void SetMetallic(float fValue, float fTime, bool evaluate = true)
    {
        dataModelShape.SetMetallic(fValue, fTime);

        if (evaluate)
            EvaluateShape(fTime);
    }

    public void SetSmoothness(float fValue, float fTime, bool evaluate = true)
    {
        dataModelShape.SetSmoothness(fValue, fTime);

        if (evaluate)
            EvaluateShape(fTime);
    }

    public void SetNormalStrength(float fValue, float fTime, bool evaluate = true)
    {
        dataModelShape.SetNormalStrength(fValue, fTime);

        if (evaluate)
            EvaluateShape(fTime);
    }



    public void SetGradientSettings(bool bIsTextureGradient, Color cColor, Color cColor2, GradientType type, float fGradientRamp, GradientOrientation orientation, float fTime)
    {
        // A texture gradient stores its colours under "_Color2" and "_TexGradient" with the ramp
        // keyed by "_Color2"; the base gradient uses "_Color", "_Gradient" and a ramp keyed by
        // "_Color". One evaluation follows at the end.
        if (bIsTextureGradient)
        {
            dataModelShape.SetColor(cColor, "_Color2", fTime);
            dataModelShape.SetColor(cColor2, "_TexGradient", fTime);
            dataModelShape.modelBase.textureGradient = type;
            dataModelShape.modelBase.textureGradientOrientation = orientation;
            dataModelShape.SetGradRamp(fGradientRamp, fTime, "_Color2");
        }
        else
        {
            dataModelShape.SetColor(cColor, "_Color", fTime);
            dataModelShape.SetColor(cColor2, "_Gradient", fTime);
            dataModelShape.modelBase.baseGradient = type;
            dataModelShape.modelBase.baseGradientOrientation = orientation;
            dataModelShape.SetGradRamp(fGradientRamp, fTime, "_Color");
        }

        EvaluateShape(fTime);
    }
        
    public void SetTextureScale(float valX, float valY, float fTime)
    {
        dataModelShape.SetTextureScale(valX, valY, fTime);

        EvaluateShape(fTime);
    }

    public void SetTextureOffset(float fOffsetX, float fOffsetY, float fTime)
    {
        dataModelShape.SetTextureOffset(fOffsetX, fOffsetY, fTime);

        EvaluateShape(fTime);
    }

    public Bounds GetBound(bool recalculateMeshBounds)
    {
        // Returns the renderer's world-space bounds, optionally after recalculating the shared
        // mesh's bounds so that they follow the current vertices.
        if (recalculateMeshBounds)
            GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();

        Bounds b = GetComponent<Renderer>().bounds;

        return b;
    }

    public bool AssureMinimalSize(Vector3 vCenter, float fTime)
    {
        // Don't scale too small
        Bounds b = GetBound(false);

        const float MINIMUM_SHAPE_DIMENSION = 0.01f;

        // many equations check for AABB == _/\_ and will divide by zero if not fixed
        if (Mathf.Abs(b.size.x) < MINIMUM_SHAPE_DIMENSION || Mathf.Abs(b.size.y) < MINIMUM_SHAPE_DIMENSION)
        {
            // assuming its infinite, but if you're below the minimum size, apply a multiplier to make it just AT the minimum.
            float xScaleComponent = MINIMUM_SHAPE_DIMENSION / b.size.x;
            float yScaleComponent = MINIMUM_SHAPE_DIMENSION / b.size.y;

            // only reset to one
            Vector2 finalMultipliers = Vector2.one;
            finalMultipliers.x = (xScaleComponent) > 1 ? xScaleComponent : 1;
            finalMultipliers.y = (yScaleComponent) > 1 ? yScaleComponent : 1;

            // Z keeps a multiplier of 1, so the shape's depth is left as it is.
            Scale(vCenter, new Vector3(finalMultipliers.x, finalMultipliers.y, 1), true, fTime);

            return true;
        }

        return false;
    }
}
