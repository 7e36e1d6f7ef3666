using ExitGames.Client.Photon;
using ExitGames.Client.Photon.LoadBalancing;

// Typed reads of the room and player custom properties; a missing or mistyped value gives the type's default.
public static class RoomExtensions
{
    public static T GetProperty<T>(this RoomInfo room, ERoomProperties property)
    {
        return GetValue<T>(room.CustomProperties, property.ToString());
    }

    public static T GetProperty<T>(this RoomInfo room, string key)
    {
        return GetValue<T>(room.CustomProperties, key);
    }

    public static bool IsGameRunning(this Room room)
    {
        return room.GetProperty<bool>(ERoomProperties.isGameRunning);
    }

    internal static T GetValue<T>(Hashtable properties, string key)
    {
        object value = properties != null ? properties[key] : null;
        return value is T ? (T)value : default(T);
    }
}
