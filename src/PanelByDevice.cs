/*
 * Each time this is enabled, shows either the desktop or the mobile panel according to
 * PerfManager's small-screen flag, defaulting to desktop when there is no PerfManager.
 */
using UnityEngine;

public class PanelByDevice : MonoBehaviour
{
	public GameObject desktopPanel, mobilePanel;
	
	private void OnEnable()
	{
		desktopPanel.SetActive(PerfManager.Instance == null ? true : !PerfManager.Instance.isSmallScreen);
		mobilePanel.SetActive(PerfManager.Instance == null ? false : PerfManager.Instance.isSmallScreen);
	}
}
