/*
 * Attribute holding one text label, set by the constructor; only subclasses can reassign it.
 */
using System;

namespace MeldaRix.StorageCenter.BusinessLogic.Attributes;

public class ColorLabelAttribute : Attribute
{
    public string Text { get; protected set; }

    public ColorLabelAttribute(string text)
    {
        this.Text = text;
    }
}
