// Stands in for the Photon Unity SDK's CustomTypes: registers the Unity value types that the game's messages carry.
using System;
using ExitGames.Client.Photon;
using UnityEngine;

// In no namespace: the game calls it with only ExitGames.Client.Photon.LoadBalancing imported.
public static class CustomTypes
{
    public static void Register()
    {
        Protocol.RegisterType(typeof(Vector2), (byte)'W', o => { var v = (Vector2)o; return Floats(v.x, v.y); }, b => new Vector2(F(b, 0), F(b, 1)));
        Protocol.RegisterType(typeof(Vector3), (byte)'V', o => { var v = (Vector3)o; return Floats(v.x, v.y, v.z); }, b => new Vector3(F(b, 0), F(b, 1), F(b, 2)));
        Protocol.RegisterType(typeof(Quaternion), (byte)'Q', o => { var q = (Quaternion)o; return Floats(q.x, q.y, q.z, q.w); }, b => new Quaternion(F(b, 0), F(b, 1), F(b, 2), F(b, 3)));
    }

    static byte[] Floats(params float[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(bytes, i * 4);
        return bytes;
    }

    static float F(byte[] bytes, int index)
    {
        return BitConverter.ToSingle(bytes, index * 4);
    }
}
