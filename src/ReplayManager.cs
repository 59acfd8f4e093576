using System.Collections;
using UnityEngine;

/// <summary>
/// Replays how a design was built: its shapes appear one after another in the order they were
/// added, until the replay ends or the editor is left.
/// </summary>
public class ReplayManager : MonoBehaviour
{
    public static ReplayManager Instance;

    public float stepTime = 0.5f;
    public bool replaying;

    void Awake()
    {
        Instance = this;
    }

    public void StartReplay()
    {
        EndReplay();
        replaying = true;
        foreach (GameObject shape in ShapeManager.Instance.shapes)
        {
            if (shape != null) shape.SetActive(false);
        }
        StartCoroutine(Replay());
    }

    IEnumerator Replay()
    {
        foreach (GameObject shape in ShapeManager.Instance.shapes.ToArray())
        {
            yield return new WaitForSeconds(stepTime);
            if (shape != null) shape.SetActive(true);
        }
        replaying = false;
    }

    public void EndReplay()
    {
        if (!replaying)
        {
            return;
        }
        StopAllCoroutines();
        replaying = false;
        foreach (GameObject shape in ShapeManager.Instance.shapes)
        {
            if (shape != null) shape.SetActive(true);
        }
    }
}
