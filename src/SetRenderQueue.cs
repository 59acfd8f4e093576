/*
 * Gives this object's renderer a private material copy with the chosen render queue, and destroys
 * that copy with the object.
 */
using UnityEngine;

public class SetRenderQueue : MonoBehaviour
{
    public int renderQueue = 3000;

    private Material mMat;

    private void Start()
    {
        Renderer r = GetComponent<Renderer>();
        if (r == null)
        {
            ParticleSystem ps = GetComponent<ParticleSystem>();
            if (ps != null) r = ps.GetComponent<Renderer>();
        }
        if (r != null)
        {
            mMat = new Material(r.sharedMaterial);
            mMat.renderQueue = renderQueue;
            r.material = mMat;
        }
    }

    private void OnDestroy()
    {
        // The copy was created in Start, so this component owns it and frees it here.
        if (mMat != null)
            Destroy(mMat);
    }
}
