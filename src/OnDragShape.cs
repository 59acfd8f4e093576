using UnityEngine;
using System.Collections;
using SmartLocalization;

/// <summary>
/// This script manages the drag and drop of shape thumbnails from the palatte
/// on the right hand side of the screen into the 3D scene
/// </summary>
public class OnDragShape : MonoBehaviour
{	
	/// <summary>
	/// Only isGroup gets an explicit initialiser; isShape starts false and becomes true only in
	/// SetMeshInfo.
	/// </summary>
	private bool isShape, isGroup = false; // what type of object are we dealing with
	public GameObject target;					// what are we dragging
	
	public bool inShapeExplorer = false; // if this is set, pressing and releasing adds/moves the shape
	
	private bool isPressed = false;			// if true then the shape is acted on as a drag or tap
	
	private DataModelMesh dataModelMesh;
	
	public GameObject removeFromDrawerButton, // referenced by delete shape script
		loadingIndicator; // when we are doing a load we (sometimes) show this texture
		
	public UITexture iconTexture;
	
	public GameObject lockIconObject, newIconObject, 
		noResultObject,
		selectedObject;
	
	public UISprite indicator;
	
	private static float MAX_DRAG_THRESHOLD_FOR_ADD = 50.0f; // if this is set high, drag further to add to the scene
	private static float MAX_DRAG_THRESHOLD_FOR_TAP = 40.0f; // if this is set high, drag further before the press stops counting as a tap
	

	public UIDragScrollView dragPanelContents;
	
	private Vector2 mouseDownLocation;
	private bool dragged = false;
	private bool draggedTooFarToAdd = false;
	
	public int chainFlashTimes = 10;
	
	private float timePressed = 0.0f;
	
	private static float MAX_TIME_FOR_TAP = 1.0f;
	
	public bool isShapeTemplate = true;
	
	
	public DataModelMesh GetMesh
	{
		get
		{
			return dataModelMesh;
		}
	}
	
	public string uniqueID
	{
		get
		{
			// Empty until SetMeshInfo has run, so callers comparing ids against an unset thumbnail
			// get an empty string.
			return isShape ? dataModelMesh.uniqueID : string.Empty;
		}
	}
	
	public bool MeshUnlocked
	{
		get
		{
			// Throws if SetMeshInfo has not supplied a mesh.
			return dataModelMesh.unlocked;
		}
	}
	
	private void Awake()
	{
		if(target == null)
		{
			target = gameObject;
		}
		
		// Overwrites any inspector value, so the scroll view reference always comes from this
		// object or is null.
		dragPanelContents = GetComponent<UIDragScrollView>();
	}
	
	void OnDestroy()
	{
		if (dataModelMesh != null)
		{
			// Unsubscribing keeps the mesh from calling back into a destroyed thumbnail.
			dataModelMesh.onMeshChangedE -= OnMeshChanged;
		}
	}
	private void Update()
	{
		if(!dragged && isPressed)
		{
			if(SocialManager.Instance.application == EnuApplication.Pictodeck || 
				SocialManager.Instance.application == EnuApplication.Maker3D || 
				SocialManager.Instance.application == EnuApplication.StickABug)
			{
				// In these applications a press held longer than MAX_TIME_FOR_TAP seconds without
				// dragging stops counting as a tap.
				if(Time.time - timePressed > MAX_TIME_FOR_TAP)
				{
					isPressed = false;
				}
			}
		}
	}

	/// <summary>
	/// Simulates a full tap; relies on isPressed and dragged both being false beforehand so the
	/// release is handled as a tap.
	/// </summary>
	public void TriggerOnPress()
	{
		OnPress(true);
		OnPress(false);
	}
	
	public void OnPress(bool pressed)
	{
		// While the shape editor is open, a tap on a different shape asks to save first; the press
		// only records the start point.
		if(ShapeEditor.IsShapeEditorEnabled)
		{
			if(!pressed)
			{
				if(!dragged)
				{
					if(PopulateAssets.Instance.selectedShapeId != uniqueID)
					{
						ShapeEditor.Instance.ShowSaveDialog();
					}
				}
				dragged = false;
			}
			else
			{
				// Returning here skips the normal press state, so isPressed stays unset for editor
				// taps.
				mouseDownLocation = UICamera.currentTouch.pos;
				return;
			}
		}
		
		if(ColorPicker.isEyeDropperEnabled)
		{
			return;
		}
		
		if(pressed)
		{
			isPressed = true;
			
			mouseDownLocation = UICamera.currentTouch != null ? UICamera.currentTouch.pos : Vector2.zero;
			
			timePressed = Time.time;
			
			draggedTooFarToAdd = false;
		}
		else
		{
			// A release counts as a tap only if the press began here and never passed the drag
			// threshold.
			if(!dragged && isPressed)
			{
				if(inShapeExplorer)
				{
					ShapeExplorer.Instance.SelectShape(this);
				}
				else if(dataModelMesh != null)
				{
					if(dataModelMesh.unlocked == false)
					{
						
						// Locked shapes are only blocked outside the toy designer; there they fall
						// through and are added normally.
						if(ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.ToyDesigner  )
						{
							string designType = ShapeManager.Instance.GetFriendlyModuleName(ShapeManager.Instance.GetDesign().designType);
							AnalyticsManager.Instance.LogEvent(designType + ":Button:LockedShape");
						
							//SB-1161 If user is not connected then we should show a different message instead
							if(!SocialManager.Instance.m_bIsConnectedToInternet)
							{
								LanguageManager languageManager = LanguageManager.Instance;
								PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionErrorTitle"),
												languageManager.GetTextValue("PopupContentShapeLockedOffline"),
												languageManager.GetTextValue("ButtonOk"), null, string.Empty,
                                                PopupType.message, string.Empty, "");
							}
							else if(ShapeExplorer.Instance != null)
							{
								ShapeExplorer.Instance.OpenOnCard(dataModelMesh.uniqueID);
							}
							return;
						}
					}
					
					//make sure we have the baseData
					if(dataModelMesh.isBaseDataLoaded == false && dataModelMesh.GetBaseData(true) == false)
					{
						if(SocialManager.Instance.m_bIsConnectedToInternet)
						{
							// shapeToAdd records which shape to place once the fetched mesh data
							// arrives.
							ShapeManager.Instance.shapeToAdd = dataModelMesh.uniqueID;
							SocialManager.Instance.GetMeshData(dataModelMesh.uniqueID, gameObject);
						}
						else
						{
							LanguageManager languageManager = LanguageManager.Instance;
							PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionErrorTitle"),
											languageManager.GetTextValue("PopupContentMissingMeshData"),
											languageManager.GetTextValue("ButtonOk"), null, string.Empty,
							PopupType.message, string.Empty, "");
						}
						
						// at this point the iconobject shoud be hidden by default until the user taps it and it no longer gets treated as new
						if(newIconObject != null && newIconObject.activeSelf == true)
						{
							dataModelMesh.newShape = false;
							newIconObject.SetActive(false);	
						}
						return;
					}
					
					// In the toy designer, a selected attachment point that already holds a shape
					// means tap replaces it instead of adding.
					if(ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner && ShapeManager.Instance.selectedAttachmentPoint != null && ShapeManager.Instance.ShapeAtPosition(ShapeManager.Instance.selectedAttachmentPoint.transform.position) != null)
					{
						ShapeManager.Instance.ReplaceShape(uniqueID);
					}
					else if(dataModelMesh.meshType == DataModel.MeshType.BLOCK)
					{
						// Blocks are not captured while the blocker tutorial runs.
						if(Singleton<World>.Instance.blockerTutorialActive == false)
						{
							StartCoroutine(Singleton<World>.Instance.AddCapture(dataModelMesh));
						}
					}
					else
					{
						StartCoroutine(AddNewLayer(true));
					}
				}
				else
				{
					Debug.Log("DataModelMesh null in OnDragShape.OnPress");
				}
			}
			
			// at this point the iconobject shoud be hidden by default until the user taps it and it no longer gets treated as new
			if(newIconObject != null && newIconObject.activeSelf == true)
			{
				dataModelMesh.newShape = false;
				newIconObject.SetActive(false);
			}
			
			// Reset on every release so the next press starts clean, and scrolling the drawer is
			// re-enabled.
			isPressed = false;
			dragged = false;
			
			if(dragPanelContents != null)
			{		
				dragPanelContents.enabled = true;
			}
		}
	}
	
	public void BreakChains()
	{
		if(isActiveAndEnabled)
		{
			// Coroutines cannot start on an inactive object, so the lock icon is hidden at once in
			// that case.
			StartCoroutine("BreakChainsCoroutine");
		}
		else
		{
			lockIconObject.SetActive(false);
		}
	}
	
	private IEnumerator BreakChainsCoroutine()
	{
		lockIconObject.GetComponent<UISprite>().spriteName = "chain_broken";
		// Toggles visibility each 0.1 s; with the default 10 flips that is one second, then the
		// icon is hidden for good.
		for(int i = 0; i < chainFlashTimes; ++i)
		{
			lockIconObject.SetActive(!lockIconObject.activeSelf);
			yield return new WaitForSeconds(0.1f);				
		}
		lockIconObject.SetActive(false);
	}
	
	public void OnTextureChanged()
	{
		if(dataModelMesh != null && iconTexture != null)
		{
			iconTexture.mainTexture = dataModelMesh.GetTexture();
			
			if(iconTexture.mainTexture != null)
			{
				// The loading indicator is hidden only once a real texture is present.
				loadingIndicator.SetActive(false);
			}
		}
	}
	
	// when the user drags a shape into the scene the mesh cannot be at 0 0 0 (in the center of our scene)
	// this is because it is relative to the canvas so must be added below zero
	// but also because when there are no layers having a meshtransform of 0, 0, 0 turns everything red
	// this is a problem when adding the first shape, but not the second as the canvas is centered at the first meshtransform's position
	public IEnumerator AddNewLayer(bool inCentre)
	{
		if(inCentre == true)
		{
			// turn the loading indicator on early on so it gets a chance to show for really small ones as well
			ShapeManager.Instance.ShowLoadingIndicator(false);
			
			// need to do this becayse iTween paths must be at more than zero to initialise successfully and (?) because we want to be loading first
			yield return null;
			
			if(isShape)
			{
				// The last argument is false for the toy designer, true for every other design
				// type.
				ShapeManager.Instance.AddAndSelectShape(Vector3.zero, uniqueID, true, ShapeManager.Instance.GetDesign().designType != EnuDesignType.ToyDesigner);
			}
		}
		else
		{
			// drag onto the plane under the mouse position
			Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(DesktopInputManager.Instance.LastMousePosition);
			// Uses the XY plane unless the camera looks mostly sideways to it (cosine under 0.5,
			// past 60 degrees), then a plane facing the camera.
			Plane p = new Plane(Vector3.forward, Vector3.zero);
			if(Mathf.Abs(Vector3.Dot(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, Vector3.forward)) < 0.5f)
			{
				p = new Plane(ReferenceManagerSplash.Instance.editorShapesCamera.transform.forward, Vector3.zero);
			}
			
			float distance = 0;
			if(p.Raycast(ray, out distance))
			{
				Vector3 hitPos = ray.GetPoint(distance);
			
				if(isShape)
				{
					ShapeManager.Instance.AddAndSelectShape(hitPos, uniqueID, true, false);
				}
				// Switching to Move lets the continuing drag carry the new shape with the pointer.
				ShapeManager.Instance.currentShapeAction = ShapeManager.ShapeActionType.Move;
				DesktopInputManager.Instance.lastMousePositionOnCanvas = hitPos;
			}		 
		}
		
		yield break;
	}
	
	private void OnDrag(Vector2 delta)
	{
		//send to the shape editor if that drawer is open
		//in ShapeExplorer since ALL models can be dragged, check OnDragShape.inShapeExplorer
		if( (ShapeEditor.Instance != null && ShapeEditor.IsShapeEditorEnabled && !ShapeEditor.Instance.drawShape ) || (inShapeExplorer))
		{
			if(dragged == false)
			{
				// Compares squared distances: moving more than 40 pixels (1600 squared) makes it a
				// drag.
				if((mouseDownLocation - UICamera.currentTouch.pos).sqrMagnitude > MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP)
				{
					dragged = true;
				}
			}
			return;
		}
		
		if(isPressed)
		{
			Transform raycastedTransform = null;
			Vector3 raycastHit = Vector3.zero;
			bool isMouseOverCanvas = ShapeManager.Instance != null && ShapeManager.Instance.IsMouseOverCanvas(DesktopInputManager.Instance.LastMousePosition, out raycastedTransform, out raycastHit );
			
			// Placement starts only over the canvas, for an unlocked mesh, before the pointer has
			// moved too far vertically.
			if(isMouseOverCanvas && dataModelMesh.unlocked == true && draggedTooFarToAdd == false)
			{
				// at this point the iconobject shoud be hidden by default until the user taps it and it no longer gets treated as new
				if(newIconObject != null && newIconObject.activeSelf == true)
				{
					dataModelMesh.newShape = false;
					newIconObject.SetActive(false);
				}
				
				if(dataModelMesh.meshType == DataModel.MeshType.BLOCK)
				{
					if(dataModelMesh.isBaseDataLoaded == false && dataModelMesh.GetBaseData(true) == false)
					{
						if(SocialManager.Instance.m_bIsConnectedToInternet)
						{
							if(ShapeManager.Instance != null)
							{
								ShapeManager.Instance.shapeToAdd = dataModelMesh.uniqueID;
								SocialManager.Instance.GetMeshData(uniqueID, HandleSocialEvents.Instance.gameObject);
							}
						}
						else
						{
							LanguageManager languageManager = LanguageManager.Instance;
							PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("ConnectionErrorTitle"),
											languageManager.GetTextValue("PopupContentMissingMeshData"),
											languageManager.GetTextValue("ButtonOk"), null, string.Empty,
							PopupType.message, string.Empty, "");
						}
						
						return;
					}
					
					
					// No new capture starts while a voxel brush already exists.
					if(Singleton<World>.Instance != null && VoxelPersistance.Brush == null)
					{
						if(Singleton<World>.Instance.blockerTutorialActive == false)
						{
							StartCoroutine(Singleton<World>.Instance.AddCapture(dataModelMesh));
						}
					}
				}
				else
				{
					if(dataModelMesh.isBaseDataLoaded == false && dataModelMesh.GetBaseData(true) == false)
					{
						if(SocialManager.Instance.m_bIsConnectedToInternet)
						{
							if(ShapeManager.Instance != null)
							{
								ShapeManager.Instance.shapeToAdd = dataModelMesh.uniqueID;
								SocialManager.Instance.GetMeshData(uniqueID, HandleSocialEvents.Instance.gameObject);
							}
							
							ShapeManager.Instance.ShowLoadingIndicator(false);
						}
						else
						{
							LanguageManager languageManager = LanguageManager.Instance;
							PopupManager.Instance.ShowInfoPopup (languageManager.GetTextValue ("ConnectionErrorTitle"),
                                                                 languageManager.GetTextValue ("PopupContentMissingMeshData"),
											                     languageManager.GetTextValue ("ButtonOk"), null, string.Empty,
                                                                 PopupType.message, string.Empty, "");
						}
						return;
					}
                    
       			    StartCoroutine(AddNewLayer(false));
				}
				
				//stops us from dragging the meshes too
				isPressed = false;
				
				if(dragPanelContents != null)
				{		
					dragPanelContents.enabled = false;
				}
			}
			else
			{
				// Not yet over the canvas: the drag may be scrolling the drawer instead.
				if(dragged == false)
				{
					if((mouseDownLocation - UICamera.currentTouch.pos).sqrMagnitude > MAX_DRAG_THRESHOLD_FOR_TAP * MAX_DRAG_THRESHOLD_FOR_TAP)
					{
						dragged = true;
						return;
					}
				}
				
				if(draggedTooFarToAdd == false)
				{
				
					// Only vertical travel counts here; over 50 pixels up or down means scrolling,
					// so this press can no longer add a shape.
					if(Mathf.Abs((mouseDownLocation - UICamera.currentTouch.pos).y) > MAX_DRAG_THRESHOLD_FOR_ADD)
					{
						draggedTooFarToAdd = true;
					}
				}				
			}
		}
	}
  	
	/// <summary>
	/// info about the mesh to display on this gameobject's thumbnail
	/// </summary>
	/// <param name="meshData">Mesh data.</param>
	public void SetMeshInfo(DataModelMesh meshData)
	{
		// Every thumbnail set this way is a shape; the old mesh's callback is dropped before the
		// reference changes.
		isShape = true;
		isGroup = false;	
				
		//unsubscribe from old mesh, if we're doing that	
		if (dataModelMesh != null)
		{
			dataModelMesh.onMeshChangedE -= OnMeshChanged;
		}
	
		dataModelMesh = meshData;
		
		if(dataModelMesh != null && target != null)
		{
			//subscribe to mesh change callback
			dataModelMesh.onMeshChangedE += OnMeshChanged;
			target.name = "Shape" + dataModelMesh.uniqueID;
		
			OnMeshChanged();
			
			// The lock icon is left untouched for thumbnails sitting in the toy designer grid.
			if(lockIconObject != null && transform.parent != null && transform.parent.parent != null && transform.parent.parent.gameObject != ReferenceManagerStart.Instance.shape3DInToyDesignerGrid)
			{
				lockIconObject.SetActive(!dataModelMesh.unlocked);
			}
		}
		else
		{
			Debug.LogWarning("SetMeshInfo called with null meshData " + meshData + " or target " + target);
		}
	}
	
		
	private void OnMeshChanged()
	{
	}

		
}
