using System;
using UnityEngine;

// The map's mouse and keys. Update (run each frame by GalaxyAtWarTacticalView) reads Input, finds the Visualization
// under the cursor and raises the events below; positions are screen pixels (bottom-left origin), drag deltas pixels
// per frame, and a handler returning true has consumed the event. A release is raised a frame late, once the GUI's
// OnGUI has seen it: a GUI button that took it (StartGUIAction) keeps its click from reaching the map.
public static class GalaxyAtWarInput
{
    // the cursor may move this many pixels between press and release of a click
    const float ClickTolerance = 5.0f;
    const KeyCode FlatToggleKey = KeyCode.Tab;

    public static event Func<Visualization, Vector2, bool> HoverOn;
    public static event Func<Visualization, Vector2, bool> HoverOff;
    public static event Func<Visualization, Vector2, bool> FocusChanged;
    public static event Func<Visualization, Vector2, bool> LeftPress;
    public static event Func<Visualization, Vector2, bool> LeftRelease;
    public static event Func<Visualization, Vector2, bool> LeftClick;
    public static event Func<Visualization, Vector2, bool> RightPress;
    public static event Func<Visualization, Vector2, bool> RightRelease;
    public static event Func<Visualization, Vector2, bool> RightClick;
    public static event Func<Vector2, bool> LeftDrag;
    public static event Func<Vector2, bool> RightDrag;
    // delta: a share of the zoom range, positive zooms in (the wheel turned away from the player)
    public static event Func<float, Vector2, bool> ZoomInOut;
    public static event Action FlatToggle;

    static int blockades;
    static bool guiAction;
    static Visualization hovered;
    static Visualization focused;
    static Vector2 lastPosition;

    // per mouse button (0 left, 1 right)
    static bool[] pressed = new bool[2];
    static bool[] dragged = new bool[2];
    static bool[] releasePending = new bool[2];
    static Vector2[] pressPosition = new Vector2[2];
    static Vector2[] releasePosition = new Vector2[2];
    static Visualization[] releaseTarget = new Visualization[2];

    public static void PushBlockade()
    {
        blockades++;
    }

    public static void PopBlockade()
    {
        if (blockades > 0)
            blockades--;
    }

    public static bool IsBlocked()
    {
        return blockades > 0;
    }

    // The current mouse action belongs to the GUI until the buttons are released: no drag or click of it reaches the map.
    public static void StartGUIAction()
    {
        guiAction = true;
    }

    public static void Update()
    {
        Vector2 position = Input.mousePosition;
        Vector2 delta = position - lastPosition;
        lastPosition = position;

        bool blocked = IsBlocked();
        Visualization under = blocked ? null : _visualizationAt(position);

        if (under != hovered)
        {
            if (hovered != null)
                _raise(HoverOff, hovered, position);
            hovered = under;
            if (hovered != null)
                _raise(HoverOn, hovered, position);
        }

        _updateButton(0, LeftPress, LeftRelease, LeftClick, LeftDrag, under, position, delta, blocked);
        _updateButton(1, RightPress, RightRelease, RightClick, RightDrag, under, position, delta, blocked);

        if (!pressed[0] && !pressed[1])
            guiAction = false;

        if (blocked)
            return;

        float wheel = Input.GetAxis("Mouse ScrollWheel");
        if (wheel != 0.0f && ZoomInOut != null)
            ZoomInOut(wheel, position);

        if (Input.GetKeyDown(FlatToggleKey) && FlatToggle != null)
            FlatToggle();
    }

    static void _updateButton(int button, Func<Visualization, Vector2, bool> press, Func<Visualization, Vector2, bool> release,
        Func<Visualization, Vector2, bool> click, Func<Vector2, bool> drag, Visualization under, Vector2 position, Vector2 delta, bool blocked)
    {
        // last frame's release: always raised, so that the view ends what the press began
        if (releasePending[button])
        {
            releasePending[button] = false;
            pressed[button] = false;
            bool consumed = _raise(release, releaseTarget[button], releasePosition[button]);
            if (!consumed && !dragged[button] && !guiAction && !blocked)
                _raise(click, releaseTarget[button], releasePosition[button]);
            releaseTarget[button] = null;
        }

        if (Input.GetMouseButtonDown(button) && !blocked)
        {
            pressed[button] = true;
            dragged[button] = false;
            pressPosition[button] = position;

            if (button == 0 && under != focused)
            {
                focused = under;
                _raise(FocusChanged, focused, position);
            }
            _raise(press, under, position);
        }
        else if (pressed[button] && delta != Vector2.zero)
        {
            if (Vector2.Distance(pressPosition[button], position) > ClickTolerance)
                dragged[button] = true;
            if (!guiAction && !blocked && drag != null)
                drag(delta);
        }

        if (pressed[button] && Input.GetMouseButtonUp(button))
        {
            releasePending[button] = true;
            releasePosition[button] = position;
            releaseTarget[button] = under;
        }
    }

    static bool _raise(Func<Visualization, Vector2, bool> handlers, Visualization visualization, Vector2 position)
    {
        if (handlers != null)
        {
            foreach (Func<Visualization, Vector2, bool> handler in handlers.GetInvocationList())
            {
                if (handler(visualization, position))
                    return true;
            }
        }
        return false;
    }

    static Visualization _visualizationAt(Vector2 position)
    {
        Camera camera = Camera.main;
        RaycastHit hit;
        if (camera == null || !Physics.Raycast(camera.ScreenPointToRay(position), out hit))
            return null;
        return hit.collider.GetComponent<Visualization>();
    }
}
