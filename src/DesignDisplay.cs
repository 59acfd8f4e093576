using UnityEngine;
using System.Collections;

/// <summary>
/// Displays one design as child objects of this object; state runs Unassigned, then Loading, then
/// Ready, and Clear returns it to Unassigned.
/// </summary>
public class DesignDisplay : MonoBehaviour {
	internal DesignInfo displayedDesign;
	internal string displayUid = string.Empty;
	public static bool hasRocketDesign = false;
	private int scanTimeout = 60;
	private bool launchActive;
	private float launchVel;
	private Vector3 origPosition;
	public bool autoScale;

	internal State state;
	internal enum State {Unassigned, Loading, Filling, Ready};

	void Start () {

	}

	public void Clear()
	{
		state = State.Unassigned;
		
		sentDataReq = false;
				displayedDesign = null;
				displayUid = string.Empty;
		// Particle children are kept so the launch effect survives; only built shapes are
		// destroyed.
		foreach (Transform child in gameObject.transform) {
			if(child.gameObject.GetComponent<ParticleSystem>() == null){
				Destroy(child.gameObject);
			}
		}
		hasRocketDesign = false;
		launchActive = false;
	}

	bool sentDataReq;
	public bool DisplayDesign(string uid) {
		// Reassigning while a design is shown destroys every built shape and keeps particle
		// children, like Clear.
		if(state != State.Unassigned || displayedDesign != null)
		{
			foreach (Transform child in gameObject.transform) 
			{
				if(child.gameObject.GetComponent<ParticleSystem>() == null){
					Destroy(child.gameObject);
				}
			}

		}
		displayUid = uid;
		
		displayedDesign = DesignManager.Instance.GetDesign(uid);
		
		if (displayedDesign == null) {
			if(!HandleSocialEvents.Instance.isWaitingForOwnedDesigns)
				Search.Instance.OnSubmit(uid, true, 0);
		}
		state = State.Loading;
		sentDataReq = false;
		return true;
		}

	void Update () 
	{
		// While unassigned, this picks the first owned design linked to the rocket challenge, so
		// no rocket stays blank until Clear or DisplayDesign.
		if(state == State.Unassigned) {
			DesignInfo info;
			if (DesignManager.Instance.ownedDesigns.Count > 0) {
				for(int i = 0; i < DesignManager.Instance.ownedDesigns.Count; i++) {
					info = DesignManager.Instance.ownedDesigns[i];
					if(info.linkedTitle == "Blast off!") {
						DisplayDesign(info.globalUID);
						hasRocketDesign = true;
						break;
					}
				}
			}

		}
		else if (state == State.Loading)
		{
			if (displayedDesign == null || displayedDesign.shapeList.Count == 0)
			{
				// Checks for the design only once every 60 frames rather than every frame.
				if ((scanTimeout-=1) <= 0)
				{
					displayedDesign = DesignManager.Instance.GetDesign(displayUid);
					scanTimeout = 60;
					// sentDataReq limits the data request to one per DisplayDesign call, even
					// though the check repeats.
					if ( displayedDesign != null && !sentDataReq && !HandleSocialEvents.Instance.isWaitingForOwnedDesigns)
					{
						sentDataReq = true;
						SocialManager.Instance.GetDesignData(displayUid, null);
					}
				}

			}
			else
			{
				if (autoScale) {
					// Resets scale before building so the bounds pass below measures the unscaled
					// model.
					transform.localScale = new Vector3 (1f, 1f, 1f);
				}
				StartCoroutine(loadDesign());
				state = State.Ready;
			}
		}
		if(launchActive){
			transform.localPosition += ((Vector3)(Vector3.up*(launchVel*Time.deltaTime)));
			// Speed grows by 50 units per second plus 2x the current speed per second, so the
			// climb accelerates roughly exponentially.
			launchVel += ((Time.deltaTime*50)+2*Time.deltaTime*launchVel);

		}
	}

	private IEnumerator loadDesign()
	{
		while (displayedDesign == null)
			yield return null; // Wait until our displayed design is valid

		// Flight behaviour is paused while the model is rebuilt and rotated, then enabled again
		// after.
		rocket_flight rf = this.gameObject.GetComponent<rocket_flight>();
		if (rf != null) {
			rf.enabled = false;
		}
		
		// Rotation is reset so built shapes and measured bounds follow the tank's axes.
		this.gameObject.transform.localRotation = Quaternion.identity;
		ShapeManager.Instance.LoadDesign(displayedDesign, this.gameObject, this.gameObject, EnuDesignType.Shaper, false, false);
		yield return StartCoroutine(ShapeManager.Instance.FillCanvasAndGoToEditor(this.gameObject, this.gameObject, false));
		while (ShapeManager.Instance.bIsWaitingForMissingMeshes || DesignManager.Instance.gettingMeshesForDesign)
			yield return null; // Wait until any missing meshes are collected (happens when loading other people's designs)
		
		yield return StartCoroutine(ShapeManager.Instance.FillCanvas(this.gameObject, false));
		
		// Find the bound of the model and size it to fit the display tank
		Vector3 min = new Vector3 (float.MaxValue, float.MaxValue, float.MaxValue);
		Vector3 max = new Vector3 (float.MinValue, float.MinValue, float.MinValue);
		foreach (Transform child in this.gameObject.transform) 
		{
			// Particle children hold no shape mesh and would skew the bounds.
			if(child.gameObject.GetComponent<ParticleSystem>() != null) continue;

			GameObject shape = child.gameObject;
			shape.layer = 25; // Set the layer of the shape to make it visible to the camera
			ViewShape v = shape.GetComponent<ViewShape>();
			if (v != null)
			{
				foreach (Vector3 vertex in v.dataModelMesh.vertices)
				{
					Vector3 scaledVert = shape.transform.localToWorldMatrix.MultiplyVector(Vector3.Scale(vertex, v.currentScale));
					for (int i = 0; i < 3; i++)
					{
						if (scaledVert[i] > max[i])
							max[i] = scaledVert[i];
						
						if (scaledVert[i] < min[i])
							min[i] = scaledVert[i];
					}
				}
			}
		}

		// Find the max dimension of the bounds. Skew it along the z so we fit in larger 
		// This might result in some shapes being a bit bigger than it needs to be
		if (autoScale) {
			Vector3 boundsSize = max-min;
			// Depth is divided by 1.2 so deep models fit larger; a depth of 1.2 counts as 1.0.
			float maxBound = Mathf.Max(boundsSize.x, boundsSize.y, boundsSize.z/1.2f);
			const float maxDim = 1.5f; // Goal size along the largest axis
			// Example: a largest bound of 3 gives a scale of 0.5, bringing it to 1.5.
			transform.localScale = new Vector3(maxDim/maxBound,maxDim/maxBound,maxDim/maxBound);
		}

		this.gameObject.transform.localEulerAngles = new Vector3(90f, 180f, 0f);
		
		if (rf != null) {
			rf.enabled = true;
		}

		ShapeManager.Instance.ClearCanvas (false, false);

		// The challenge is marked complete only when no local record exists for this user and
		// design, so repeat loads add nothing.
		if (MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, ChallengeManager.Instance.GetRocketShipChallenge().id, displayedDesign.globalUID) == null) {
			MakerAssets.Instance.UpdateUserChallenge (ChallengeManager.Instance.GetRocketShipChallenge(), SocialManager.Instance.m_nUserID, displayedDesign.globalUID, "complete", null);
		}
	}

	public void Launch(bool active)
	{
		if(active){
			IsoWorld.Instance.launchParticle.Play (true);
		} else {
			IsoWorld.Instance.launchParticle.Stop ();
		}
		// turn on or off some parameter controlling the launch vehicle itself
		if(origPosition == Vector3.zero){
			origPosition = this.transform.localPosition;
		} else {
			this.transform.localPosition = origPosition;
		}
		launchVel = 0;
		launchActive = active;
	}

	public bool IsLaunching()
{
		return launchActive;
}
}
