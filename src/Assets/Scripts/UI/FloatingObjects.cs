/*
 * Animated immediate-mode GUI controls, grouped into named layers that live in one static
 * dictionary. Callers register controls into a layer and call UpdateAll each frame to advance
 * every control's state machine and drop finished controls. They also call OnGUIAll from the GUI
 * callback to draw the layers in ascending order. Each control waits its delay, then plays an
 * AnimationDuration-long appear animation in which a white cover fades away while the width grows.
 * It then stays visible and accepts input, and when dismissed it plays the reverse before it is
 * removed. Subclasses supply the content and cover drawing, and those that read styles need Skin
 * set through SetSkin before they are constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal class UIControl
{
    //Layer system exists because you can't just add new items to dictionaries during foreach loops.

    private class LayerInfo
    {
        public string name;
        /// <summary>
        /// Run by UpdateAll whenever this layer's list is found empty; set by
        /// DismissSingleLayerAndPerformAction.
        /// </summary>
        public Action actionAfterDismiss;
        public List<UIControl> registeredControls;
        /// <summary>
        /// Draw order for OnGUIAll, lowest first; it stays 0 unless SetLayerOrder sets it.
        /// </summary>
        public int order;
        public LayerInfo()
        {
            registeredControls = new List<UIControl>();
        }

        /// <summary>
        /// True only when every registered control is in the visible state; an empty layer counts
        /// as ready because 0 equals 0.
        /// </summary>
        public bool IsReadyForUserInput()
        {
            var readyForInput = from p in registeredControls where p.isReadyForInput select p;
            return readyForInput.Count() == registeredControls.Count;
        }
    }


    /// <summary>
    /// Shared by all controls. A layer is created on first registration or by SetLayerOrder, and
    /// UpdateAll removes it once its list is empty.
    /// </summary>
    private static Dictionary<string, LayerInfo> layers = new Dictionary<string, LayerInfo>();

    public const float AnimationDuration = 0.25f;
    public const float Delay = 0.1f;
    public const float DelayShort = 0.01f;

    private Func<Rect> myGetRect;
    /// <summary>
    /// Without a rect function, myRect is read as coordinates on a 1024x768 canvas centered on the
    /// screen. For example, on a 1920-wide screen a rect.x of 100 gives 960 - 512 + 100 = 548.
    /// </summary>
    protected Rect DesiredRect
    {
        get
        {
            if (myGetRect != null)
                return myGetRect();
            else
                return new Rect(Screen.width / 2f - 512f + myRect.x, Screen.height / 2f - 384f + myRect.y, myRect.width, myRect.height);
        }
    }
    private Rect myRect;

    protected string myText;
    protected float myDelay;

    public static GUISkin Skin;

    private StateMachine sm;

    /// <summary>
    /// Becomes true only after state_invisible has run its entry step, which sets all three flags;
    /// UpdateAll removes the control at that point.
    /// </summary>
    public bool IsDismissed
    {
        get
        {
            return !visible && !whiteCoverVisible && isDismissed;
        }
    }

    /// <summary>
    /// Horizontal scale used in OnGUI; the appear state overwrites it in the same call that first
    /// makes the control visible.
    /// </summary>
    private float scaleProgress = 1f;
    /// <summary>
    /// Lerp factor for the cover color: 0 draws the cover opaque white and 1 draws it fully
    /// transparent.
    /// </summary>
    private float alphaProgress;

    protected bool visible;
    /// <summary>
    /// Set by Dismiss and never cleared; RegisterSingleControl ignores controls that have it set.
    /// </summary>
    protected bool dismissing;
    protected bool isDismissed;
    protected bool whiteCoverVisible;

    /// <summary>
    /// True only while in state_visible; buttons ignore clicks at any other time.
    /// </summary>
    protected bool isReadyForInput;

    public UIControl(Rect rect, string text, float delay)
    {
        myRect = rect;
        myText = text;
        myDelay = delay;
        sm = new StateMachine(state_waitingToAppear);
    }

    public UIControl(Func<Rect> getRect, string text, float delay)
    {
        myGetRect = getRect;
        myText = text;
        myDelay = delay;
        sm = new StateMachine(state_waitingToAppear);
    }

    public static void SetSkin(GUISkin skin)
    {
        Skin = skin;
    }

    /// <summary>
    /// A layer that still has no controls at the next UpdateAll is removed, and its order is lost
    /// with it.
    /// </summary>
    public static void SetLayerOrder(string layerName, int order)
    {
        if (!layers.ContainsKey(layerName))
        {
          LayerInfo info = new LayerInfo();
          info.name = layerName;
          info.order = order;
          layers.Add(layerName, info);
 
        }
        else
            layers[layerName].order = order;
    }

    public static void RegisterControl(string layerName, UIControl control)
    {
        if (!layers.ContainsKey(layerName))
        {
            LayerInfo info = new LayerInfo();
            info.name = layerName;
            layers.Add(layerName, info);
        }

        layers[layerName].registeredControls.Add(control);
    }

    /// <summary>
    /// Adds the control only if every control already in the layer is dismissing. A second request
    /// while one control is shown is dropped, but a new control can join while the old one fades
    /// out.
    /// </summary>
    public static void RegisterSingleControl(string layerName, UIControl control)
    {
        if (!layers.ContainsKey(layerName))
        {
            LayerInfo info = new LayerInfo();
            info.name = layerName;
            layers.Add(layerName, info);
        }

        var l = from p in layers[layerName].registeredControls where p.dismissing == false select p;

        if(l.Count() == 0)
            layers[layerName].registeredControls.Add(control);
    }

    public static void UpdateAll()
    {
        List<string> layersToBeRemoved = new List<string>();
        // Iterates over a snapshot so that actions run below can add layers to the dictionary
        // without breaking the enumeration.
        foreach (var pair in layers.ToList())
        {
            List<UIControl> list = pair.Value.registeredControls;

            for (int i = 0; i < list.Count; i++)
            {
                list[i].Update();

                if (list[i].IsDismissed)
                {
                    // Decrementing i stops the control that slides into this index from being
                    // skipped.
                    list.RemoveAt(i--);
                    
                }
            }

            // The emptiness check is repeated after the action, so an action that registers new
            // controls into this same layer keeps the layer alive.
            if (pair.Value.actionAfterDismiss != null && list.Count == 0)
                pair.Value.actionAfterDismiss();

            if (list.Count == 0)
                layersToBeRemoved.Add(pair.Key);
        }

        foreach (string layerNameToBeRemoved in layersToBeRemoved)
            layers.RemoveWhere((string s, LayerInfo i) => {
                return s == layerNameToBeRemoved;
            });

        layersToBeRemoved.Clear();
    }

    /// <summary>
    /// Starts the disappear sequence for every control in the layer and stores the action, which
    /// UpdateAll runs once all of them have been removed. If the layer does not exist, the action
    /// is never stored or run.
    /// </summary>
    public static void DismissSingleLayerAndPerformAction(string layerName, Action action)
    {
        if (layers.ContainsKey(layerName))
        {
            LayerInfo list = layers[layerName];
            List<UIControl> t = list.registeredControls;

            for (int i = 0; i < t.Count; i++)
            {
                t[i].Dismiss();
            }

            list.actionAfterDismiss = action;
        }
    }

    /// <summary>
    /// Matches by prefix, so "Menu" dismisses "Menu", "MenuOptions" and so on; no action is
    /// attached.
    /// </summary>
    public static void DismissLayerGroup(string layerName)
    {
        List<string> layersWithGivenName = layers.FindAllWhere((string k, LayerInfo v) =>
        {
            return k.StartsWith(layerName);
        });

        foreach(string s in layersWithGivenName)
        {
            if (layers.ContainsKey(s))
            {
                List<UIControl> list = layers[s].registeredControls;

                for (int i = 0; i < list.Count; i++)
                {
                    list[i].Dismiss();
                }
            }
        }
    }
    public static void OnGUIAll()
    {
        // Higher orders are drawn later and so appear on top; layers with equal order keep the
        // dictionary's enumeration order.
        var p = layers.OrderBy(p2 => p2.Value.order).Select(k => k.Value);

        foreach (var pair in p)
        {
            // While any control in a layer is still animating, only Layout and Repaint reach that
            // layer. It keeps drawing but receives no mouse or keyboard events.
            if(!pair.IsReadyForUserInput() && Event.current.type != EventType.Layout && Event.current.type != EventType.Repaint)
            {
                continue;
            }

            List<UIControl> list = pair.registeredControls;
            for (int i = 0; i < list.Count; i++)
            {
                list[i].OnGUI();
            }
        }

    }

    /// <summary>
    /// Works from any state, including while still waiting to appear; the control then waits
    /// myDelay again before it starts disappearing.
    /// </summary>
    private void Dismiss()
    {
        dismissing = true;
        sm.SwitchState(state_waitingToDisappear);
    }

    void state_invisible()
    {
        if (sm.EnterState)
        {
            isDismissed = true;
            visible = false;
            whiteCoverVisible = false;
        }

    }
    void state_waitingToAppear()
    {
        if (sm.TimeInState > myDelay)
        {
            sm.SwitchState(state_appear);
        }
    }
    void state_appear()
    {
        if (sm.EnterState)
        {
            visible = true;
            whiteCoverVisible = true;
        }

        // Scale stays at the DelayShort minimum for the first half and then grows linearly, while
        // alpha rises linearly. For example, at t = 0.1875 scale is 1 - 0.0625/0.25*2 = 0.5 and
        // alpha is 0.75.
        scaleProgress = Mathf.Clamp(1f - (AnimationDuration - sm.TimeInState) / AnimationDuration * 2f, DelayShort, 1f);
        alphaProgress = Mathf.Clamp01(1f - (AnimationDuration - sm.TimeInState) / AnimationDuration);

        if (sm.TimeInState > AnimationDuration && !dismissing)
        {
            alphaProgress = scaleProgress = 1f;
            sm.SwitchState(state_visible);
        }
    }
    void state_waitingToDisappear()
    {
        if (sm.TimeInState > myDelay)
        {
            sm.SwitchState(state_disappear);
        }
    }
    void state_disappear()
    {

        if (sm.EnterState)
        {
            visible = true;
            whiteCoverVisible = true;
        }

        // Mirrors the appear curve: width stays full for the first half and then shrinks, while
        // alpha falls. At t = 0.1875 scale is 0.5 and alpha is 0.25, so the cover is mostly
        // opaque.
        scaleProgress = Mathf.Clamp((AnimationDuration - sm.TimeInState) / AnimationDuration * 2f, DelayShort, 1f);
        alphaProgress = Mathf.Clamp01((AnimationDuration - sm.TimeInState) / AnimationDuration);

        if (sm.TimeInState > AnimationDuration)
        {
            alphaProgress = scaleProgress = 0f;
            sm.SwitchState(state_invisible);
        }
    }

    void state_visible()
    {
        if (sm.EnterState)
        {
            whiteCoverVisible = false;
            visible = true;
            isReadyForInput = true;
        }

        // Clears the input flag when the state machine leaves this state, which Dismiss causes by
        // switching away.
        if (sm.ExitState)
        {
            isReadyForInput = false;
        }
    }

    private void Update()
    {
        sm.Update();
    }

    protected void OnGUI()
    {
        GUI.depth = 50;
        // Scales only horizontally, about the rect center; the matrix is reset at the end so the
        // next control starts unscaled.
        GUIUtility.ScaleAroundPivot(new Vector2(scaleProgress, 1f), DesiredRect.center);
        if (visible)
        {
            OnGUIContent();
            // Content is drawn first with its own color, then the cover is drawn over it in white
            // faded by alphaProgress.
            GUI.color = Color.Lerp(Color.white, new Color(1f, 1f, 1f, 0f), alphaProgress);
            if (whiteCoverVisible)
            {
                OnGUICover();
            }
        }
        GUI.matrix = Matrix4x4.identity;
    }

    protected virtual void OnGUIContent()
    {

    }

    protected virtual void OnGUICover()
    {

    }
}

/// <summary>
/// Draws caller-supplied content through four timed color phases, then stops drawing it; it has no
/// cover.
/// </summary>
internal class FloatingMusicDescription : UIControl
{
    private Action<Rect> myOnGUI;
    private int colorIndex;

    private Color colorA;
    private Color colorB;
    private float colorLerp;
    private float lerpAdd;

    public FloatingMusicDescription(float delay, Func<Rect> getRect, Action<Rect> onGui)
        : base(getRect, String.Empty, delay)
    {
        myOnGUI = onGui;
    }

    protected override void OnGUIContent()
    {
        // Phases in order: hold clear, fade clear to white, hold white, fade white to clear; each
        // phase ends when colorLerp passes 1.
        if (colorIndex == 0)
        {
            colorA = Color.clear;
            colorB = Color.clear;
            lerpAdd = 0.002f;
        }
        else if (colorIndex == 1)
        {
            colorA = Color.clear;
            colorB = Color.white;
            lerpAdd = 0.005f;
        }
        else if (colorIndex == 2)
        {
            colorA = Color.white;
            colorB = Color.white;
            lerpAdd = 0.00125f;
        }
        else if (colorIndex == 3)
        {
            colorA = Color.white;
            colorB = Color.clear;
            lerpAdd = 0.005f;
        }
        else
        {
            // Past phase 3 nothing is drawn.
            return;
        }

       
        // Advances once per call, that is once per GUI event rather than per unit of time; for
        // example, phase 1 steps by 0.005 and passes 1 after about 200 calls.
        colorLerp += lerpAdd;
        GUI.color = Color.Lerp(colorA, colorB, colorLerp);
        if(colorLerp > 1)
        {
          colorLerp = 0;
          colorIndex++;
        }
        myOnGUI.Invoke(DesiredRect);
    }

    protected override void OnGUICover()
    {
    }
}

/// <summary>
/// Draws caller-supplied content in white, under a white-box cover whose style is read once from
/// Skin and shared by all instances.
/// </summary>
internal class FloatingHud : UIControl
{
    private Action<Rect> myOnGUI;

    public static GUIStyle whiteStyle;

    public FloatingHud(float delay, Func<Rect> getRect, Action<Rect> onGui)
        : base(getRect, String.Empty, delay)
    {
        
        // Skin must already be set through SetSkin, since GetStyle is called on it here.
        if (whiteStyle == null)
            whiteStyle = Skin.GetStyle("MainMenu: Button White Box");
      
        myOnGUI = onGui;
    }

    protected override void OnGUIContent()
    {
        
        GUI.color = Color.white;
        myOnGUI.Invoke(DesiredRect);
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, whiteStyle);
    }
}

/// <summary>
/// Button at a rect that can change per frame, which runs the given action when clicked while
/// visible.
/// </summary>
internal class FloatingButton : UIControl
{
    private Action myAction;

    public static GUIStyle buttonStyle;
    public static GUIStyle whiteStyle;

    public FloatingButton(Func<Rect> getRect, string text, float delay, Action action)
        : base(getRect, text, delay)
    {
        myAction = action;

        if (buttonStyle == null)
            buttonStyle = Skin.GetStyle("Ingame: Floating Button");

        if (whiteStyle == null)
            whiteStyle = Skin.GetStyle("MainMenu: Button White Box");
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        
        // Acts on a click only once the control is visible, so a click during an animation plays
        // no sound and runs nothing.
        if (GUI.Button(DesiredRect, myText, buttonStyle))
            if (isReadyForInput)
            {
                SoundsManager.TriggerOneShotEvent("GUI:Click");
                myAction.Invoke();
            }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, whiteStyle);
    }
}
