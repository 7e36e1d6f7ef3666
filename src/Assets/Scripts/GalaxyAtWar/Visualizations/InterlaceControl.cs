/*
 * Makes the child sprites flicker. It waits a random interval with every child at the local
 * origin, then offsets the children alternately one unit left and right for a short random
 * duration, then returns to waiting. The hooks show or hide the child objects and write color or
 * alpha to each child sprite, using arrays that Start fills.
 */
using UnityEngine;

public class InterlaceControl : GuiControl
{
    private Transform[] transforms;
    private tk2dSprite[] sprites;
    private float interval;
    private float duration;

    private StateMachine sm;

    protected override void Start()
    {
        transforms = new Transform[transform.childCount];
        sprites = new tk2dSprite[transform.childCount];

        int index = 0;
        foreach (var t in transform)
        {
            sprites[index] = ((Transform)t).GetComponent<tk2dSprite>();
            transforms[index++] = (Transform)t;
        }

        // The first wait is 5–12 s; later waits are drawn from 5–20 s at the end of each flicker.
        interval = Random.Range(5f, 12f);
        duration = Random.Range(.1f, .3f);

        sm = new StateMachine(state_waiting);
    }

    private void state_waiting()
    {
        if (sm.EnterState)
        {
            foreach (var t in transforms) t.localPosition = Vector3.zero;
        }

        if (sm.TimeInState > interval)
        {
            sm.SwitchState(state_action);
        }
    }

    private void state_action()
    {
        if (sm.EnterState)
        {
            var position = Vector3.left;

            foreach (var t in transforms)
            {
                t.localPosition = position;
                // Flipping the sign alternates the offsets; with three children they go left,
                // right, left.
                position *= -1f;
            }
        }

        if (sm.TimeInState > duration)
        {
            sm.SwitchState(state_waiting);

            interval = Random.Range(5f, 20f);
            duration = Random.Range(.1f, .3f);
        }
    }

    protected override void Update()
    {
        // The base machine runs the color fade, and this one runs the flicker timing
        // independently.
        base.Update();

        sm.Update();
    }

    protected override void OnEnabled()
    {
        foreach (var t in transforms) t.gameObject.SetActive(true);
    }

    protected override void OnDisabled()
    {
        foreach (var t in transforms) t.gameObject.SetActive(false);
    }

    protected override void OnVisibilityChanged(float ratio)
    {
        foreach (var s in sprites)
        {
            // Only alpha is replaced, so each sprite keeps its RGB.
            var color = s.color;
            color.a = ratio;
            s.color = color;
        }
    }

    protected override void OnColorChanged(Color color)
    {
        foreach (var s in sprites)
        {
            s.color = color;
        }
    }
}
