/*
 * Stands in for analytics by printing each event, and times a login session.
 */
using UnityEngine;

/// <summary>
/// Writes the app's analytics events and screens to the log; nothing is sent out.
/// </summary>
public class AnalyticsManager : MonoBehaviour
{
    public static AnalyticsManager Instance;

    public bool shownGalleryEngagement;
    public int designsSaved;
    public float sessionStart = -1f;

    void Awake()
    {
        Instance = this;
    }

    public void LogEvent(string eventName, float value = -1f)
    {
        // -1 means no value, so a real value of -1 is not printed.
        Debug.Log("Analytics: " + eventName + (value != -1f ? " " + value : string.Empty));
    }

    public void LogScreen(string screenName)
    {
        LogEvent("Screen:" + screenName);
    }

    public void LogUnityAnalyticsEvent(string eventName)
    {
        LogEvent(eventName);
    }

    public void LoggedIn()
    {
        sessionStart = Time.realtimeSinceStartup;
        designsSaved = 0;
        LogEvent("User:LoggedIn");
    }

    public void LoggedOut()
    {
        // Session length in real seconds since LoggedIn; -1, which is not printed, when no session
        // began.
        LogEvent("User:LoggedOut", sessionStart < 0 ? -1f : Time.realtimeSinceStartup - sessionStart);
        LogEvent("User:DesignsSaved", designsSaved);
        // Reset so a later logout without login reports no length.
        sessionStart = -1f;
    }
}
