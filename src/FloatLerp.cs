using System;
using UnityEngine;

// Moves a value to a target over a fixed duration measured on the given clock.
public class FloatLerp
{
    private float value;
    private float from;
    private float to;
    private float startTime;
    private float duration;
    private bool idle = true;
    private Func<float> clock;
    private Action<float> onChange;

    public FloatLerp(float init, float duration, Func<float> clock, Action<float> onChange = null)
    {
        value = to = init;
        this.duration = duration;
        this.clock = clock;
        this.onChange = onChange;
    }

    public float Value { get { return value; } }

    public bool IsIdle()
    {
        return idle;
    }

    public void LerpTo(float target)
    {
        from = value;
        to = target;
        startTime = clock();
        idle = false;
    }

    public void SetInstantly(float target)
    {
        to = target;
        idle = true;
        Set(target);
    }

    public void Update()
    {
        if (idle)
            return;
        float t = duration > 0f ? Mathf.Clamp01((clock() - startTime) / duration) : 1f;
        idle = t >= 1f;
        Set(idle ? to : Mathf.Lerp(from, to, t));
    }

    private void Set(float newValue)
    {
        value = newValue;
        if (onChange != null)
            onChange(newValue);
    }
}
