/*
 * Marker attribute for fields, allowed once per field and carrying no data.
 */
using System;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class SerializableFieldAttribute : System.Attribute
{
    public SerializableFieldAttribute()
    {
    }
}
