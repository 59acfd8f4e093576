/*
 * Builds a CSV of the current user's non-deleted owned designs in memory and writes it to the
 * given path in one call, replacing any existing file.
 */
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes a report of the user's designs (title, module, dates, sharing) as a CSV file.
/// </summary>
public class ReportGenerator : MonoBehaviour
{
    public static ReportGenerator Instance;

    void Awake()
    {
        Instance = this;
    }

    public void GenerateReportAtLocation(string path)
    {
        StringBuilder report = new StringBuilder("User,Title,Module,Created,Modified,Shared\n");
        foreach (DesignInfo design in DesignManager.Instance.ownedDesigns)
        {
            if (design.isDeleted) continue;
            // The title is quoted with its inner quotes doubled, so My "cat" becomes "My ""cat""".
            // Both dates use the yyyy-MM-dd HH:mm format, and module and shared are written
            // unquoted.
            report.AppendFormat("\"{0}\",\"{1}\",{2},{3:yyyy-MM-dd HH:mm},{4:yyyy-MM-dd HH:mm},{5}\n", SocialManager.Instance.m_sUsername, (design.title ?? string.Empty).Replace("\"", "\"\""),
                design.designType, design.creationDate, design.modificationDate, design.isShared);
        }
        File.WriteAllText(path, report.ToString());
    }
}
