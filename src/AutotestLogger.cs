using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes what the test bot does, one line a step, to autotest_log.txt in persistent data.
/// </summary>
public class AutotestLogger : MonoBehaviour
{
    public string fileName = "autotest_log.txt";

    public void Log(string line)
    {
        Debug.Log("Autotest: " + line);
        File.AppendAllText(Path.Combine(Application.persistentDataPath, fileName), DateTime.Now.ToString("HH:mm:ss") + " " + line + "\n");
    }
}
