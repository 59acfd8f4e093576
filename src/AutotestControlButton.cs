/*
 * Hides the assigned controls on a click and shows them again on a double click.
 */
using UnityEngine;

public class AutotestControlButton : MonoBehaviour {
    public GameObject controls;

    public void OnClick() {
        if (controls.activeSelf) {
            controls.SetActive(false);
        }
    }

    public void OnDoubleClick() {
        if (!controls.activeSelf) {
            controls.SetActive(true);
        }
    }
}
