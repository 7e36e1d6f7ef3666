/*
 * A base for on-screen elements that fades its color toward a requested target over one second and
 * passes enable, visibility and color changes to subclasses through virtual hooks. Setting
 * CurrentColor only records the target. A two-state StateMachine, created in Awake and stepped in
 * Update, notices the difference in color_idle and runs the fade in color_update. Enabled and
 * VisibilityRatio call their hooks only when the value actually changes.
 */
using UnityEngine;

public class GuiControl : MonoBehaviour
{
    private const float COLOR_LERP_DURATION = 1f;

    private StateMachine colorMachine;

    protected Color _color;
    protected Color _initialColor;
    protected Color _targetColor = Color.white;

    protected bool _enabled = true;
    protected float _visibilityRatio = 1f;

    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            var prevEnabled = _enabled;

            _enabled = value;

            if (prevEnabled != value)
            {
                if (value) OnEnabled();
                else OnDisabled();
            }
        }
    }

    public float VisibilityRatio
    {
        get { return _visibilityRatio; }
        set
        {
            var prevValue = _visibilityRatio;

            _visibilityRatio = value;

            if (prevValue != value)
            {
                OnVisibilityChanged(value);
            }
        }
    }

    public Color CurrentColor
    {
        // Returns the color shown now, which lags the value last assigned until the fade finishes.
        get { return _color; }
        set
        {
            _targetColor = value;
        }
    }

    protected virtual void Awake()
    {
        colorMachine = new StateMachine(color_idle);
    }

    protected virtual void Start()
    {
        
    }

    protected virtual void Update()
    {
        colorMachine.Update();
    }

    protected void color_idle()
    {
        var target = _targetColor;
        // Alpha is copied from the current color, so only RGB differences start a fade; alpha
        // follows VisibilityRatio instead.
        target.a = _color.a;

        if (target != _color)
        {
            _initialColor = _color;
            colorMachine.SwitchState(color_update);
        }
    }

    protected void color_update()
    {
        // Interpolates from the color captured at the start of the fade; for example, 0.5 s into
        // the state gives the halfway color.
        _color = Color.Lerp(_initialColor, _targetColor, colorMachine.TimeInState / COLOR_LERP_DURATION);
        _color.a = _visibilityRatio;

        // Once the elapsed fraction passes 1, the color snaps exactly to the target and the
        // machine returns to idle.
        if (colorMachine.TimeInState / COLOR_LERP_DURATION > 1f)
        {
            colorMachine.SwitchState(color_idle);
            _initialColor = _color = _targetColor;
            _color.a = _visibilityRatio;
        }

        // Called on every fade frame, including the final snapped one, so subclasses always
        // receive the end color.
        OnColorChanged(_color);
    }

    protected virtual void OnEnabled()
    {

    }

    protected virtual void OnDisabled()
    {

    }

    protected virtual void OnVisibilityChanged(float ratio)
    {

    }

    protected virtual void OnColorChanged(Color color)
    {
    }
}
