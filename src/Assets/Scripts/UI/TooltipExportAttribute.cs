/*
 * Attribute holding an Id and a flag marking custom-drawn tooltips.
 */
using System;

public class TooltipExportAttribute : Attribute
{
    public ulong Id;
    public bool IsCustomDrawn;

    public TooltipExportAttribute()
    {
    }

    public TooltipExportAttribute(bool isCustomDrawn)
    {
        IsCustomDrawn = isCustomDrawn;
    }
}
