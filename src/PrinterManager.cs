using System.IO;
using UnityEngine;

/// <summary>
/// The printer tab: whether the design may be printed, the gcode files received for printing
/// (kept under gcodePath) and the now-printing panel. No printer is reached.
/// </summary>
public class PrinterManager : MonoBehaviour
{
    public static PrinterManager Instance;

    public UploadProgressBar printingProgressBar;
    public UILabel nowPrintingLabel;
    public UILabel printStatusLabel;
    public GameObject printButton;
    public bool showPrinterTab;
    public string gcodePath;
    public string currentGcodeFile;

    void Awake()
    {
        Instance = this;
        gcodePath = Path.Combine(Application.persistentDataPath, "gcode");
        Directory.CreateDirectory(gcodePath);
    }

    public void SetDesignPrintable(bool printable)
    {
        printButton.SetActive(printable);
    }

    public void OnGcodeReceived(string name)
    {
        currentGcodeFile = Path.Combine(gcodePath, name.Substring(0, Mathf.Min(6, name.Length)) + ".gcode");
        printingProgressBar.sliderValue = 1f;
        UpdateNowPrintingPanel();
    }

    public void SetPrintStatusInfoForTime(float progress)
    {
        printStatusLabel.text = Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f) + "%";
    }

    // A printer found on the old network is not the one on the new network.
    public void SwitchedWifiNetwork()
    {
        UpdateNowPrintingPanel();
    }

    public void UpdateNowPrintingPanel()
    {
        nowPrintingLabel.text = currentGcodeFile != null && File.Exists(currentGcodeFile) ? Path.GetFileNameWithoutExtension(currentGcodeFile) : string.Empty;
    }
}
