using System;
using System.Xml.Serialization;

public class NetExportAttribute : Attribute
{
    public ulong Id;
}
