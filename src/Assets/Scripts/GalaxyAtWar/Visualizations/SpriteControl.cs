/*
 * A GuiControl that applies its state to the first tk2dSprite found on this object or its
 * children. Enabling toggles that sprite's object, visibility sets its alpha and color fades set
 * its whole color.
 */
using UnityEngine;

public class SpriteControl : GuiControl
{
    private Transform childTransform;
    private tk2dSprite sprite;

    public string SpriteId
    {
        // Resolves the name to an id on the cached sprite, so it needs Start to have run.
        set { sprite.spriteId = sprite.GetSpriteIdByName(value); }
    }

    protected override void Start()
    {
        base.Start();

        sprite = GetComponentInChildren<tk2dSprite>();
        childTransform = sprite.transform;
    }

    protected override void OnEnabled()
    {
        childTransform.gameObject.SetActive(true);
    }

    protected override void OnDisabled()
    {
        childTransform.gameObject.SetActive(false);
    }

    protected override void OnVisibilityChanged(float ratio)
    {
        var color = sprite.color;
        color.a = ratio;
        sprite.color = color;
    }

    protected override void OnColorChanged(Color color)
    {
        sprite.color = color;
    }
}
