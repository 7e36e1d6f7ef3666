/*
 * Unity component whose two static methods return without doing anything.
 */
using UnityEngine;


public class GalaxyAtWarHud : MonoBehaviour {
    private static GalaxyAtWarHud Instance;

    public static void ShowFleetPanelTest(float x, float y) {
    }

    public static void HideFleetPanelTest() {
    }
}
