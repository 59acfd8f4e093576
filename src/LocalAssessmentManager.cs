using UnityEngine;

/// <summary>
/// Whether curriculum challenges are assessed on this device (by the teacher) rather than online.
/// </summary>
public class LocalAssessmentManager : MonoBehaviour
{
    public static LocalAssessmentManager Instance;

    public bool localAssessment;

    void Awake()
    {
        Instance = this;
        localAssessment = PlayerPrefs.GetInt("LocalAssessment", localAssessment ? 1 : 0) == 1;
    }

    public bool LocalAssessmentActive()
    {
        return localAssessment;
    }

    public void SetLocalAssessment(bool on)
    {
        localAssessment = on;
        PlayerPrefs.SetInt("LocalAssessment", on ? 1 : 0);
    }
}
