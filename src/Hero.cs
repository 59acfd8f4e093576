/*
 * Holds the attachment points for a hero's parts and the animation state to play. Clear removes
 * only the children that carry a HeroPart, so other objects under a slot stay in place.
 */
using UnityEngine;

public class Hero : MonoBehaviour
{
    public Transform headTransform;
    public Transform hairTransform;
    public Transform beardTransform;
    public Transform eyeTransform;
    public Transform noseTransform;
    public Transform mouthTransform;
    public Transform earTransform;
    public Transform backTransform;
    public Transform rightHandTransform;
    public Transform auraTransform;
    public Transform baseTransform;
    public string animationName = "idle";
    public Animator _anim;
    public Behaviour avatarMovement;
    public LookAt lookAt;
    public UnityEngine.AI.NavMeshAgent navMeshAgent;

    public void UpdateAnimation()
    {
        // Plays the state by name, and does nothing without an Animator.
        if (_anim != null) _anim.Play(animationName);
    }

    public void Clear(bool resetAnimation)
    {
        foreach (Transform slot in new[] { headTransform, hairTransform, beardTransform, eyeTransform, noseTransform, mouthTransform, earTransform, backTransform, rightHandTransform, auraTransform, baseTransform })
        {
            // Unassigned slots are skipped, so a hero may leave any attachment point empty.
            if (slot == null) continue;
            for (int i = slot.childCount - 1; i >= 0; i--)
            {
                if (slot.GetChild(i).GetComponent<HeroPart>() != null) Destroy(slot.GetChild(i).gameObject);
            }
        }
        // The animation goes back to idle only when asked, and it plays only after UpdateAnimation
        // is called.
        if (resetAnimation) animationName = "idle";
    }
}
