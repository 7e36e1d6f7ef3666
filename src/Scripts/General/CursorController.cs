/*
 * Hides the system cursor outside the editor, logs a cursor file path at start, and tracks whether
 * the left or right mouse button is held.
 */
using UnityEngine;

public class CursorController : MonoBehaviour
{
    bool buttonPressed;

    void Start()
    {
        Screen.showCursor = Application.isEditor;
        Debug.Log(Application.dataPath + "/cursor_normal.cur");
    }

    void Update()
    {
        if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
        {
            if (!buttonPressed)
            {
                buttonPressed = true;
            }
        }
        else if (buttonPressed)
        {
            buttonPressed = false;
        }
    }
}
