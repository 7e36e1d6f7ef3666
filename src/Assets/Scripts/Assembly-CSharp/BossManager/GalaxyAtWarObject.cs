/*
 * Provides a shared base for game-state objects with a process-wide registry: each constructor
 * takes the next number from a static counter as Id and adds the object to the list for its exact
 * runtime type. InitializeTypes must run before any object is built, because it creates those
 * per-type lists by scanning for public subclasses and sets up the Fleet name generator. Fields
 * marked MultiField are copied to and from Hashtables by reflection, with typed lists converted to
 * ArrayList and back. Lookup, delete and tick helpers all work on the same per-type lists, and
 * Cleanup empties them and resets the counter.
 */
using MCDebug;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Empty channel type, used as the generic argument that routes serialization log lines.
/// </summary>
[RegisterInDebugMenu]
public class Serialization : LoggerChannel
{
}

/// <summary>
/// Marker attribute: only fields carrying it are written and read by SerializeObject and
/// DeserializeObject.
/// </summary>
public class MultiFieldAttribute : Attribute
{

}

public class GalaxyAtWarAttribute : Attribute
{

}


public class GalaxyAtWarObject
{
    private static int s_ID = 0;

    /// <summary>
    /// Throws if InitializeTypes has not created a list for the concrete type; every construction,
    /// including the one inside CreateObject, consumes an Id and registers the object.
    /// </summary>
    protected GalaxyAtWarObject()
    {
        Id = s_ID++;
        collections[GetType()].Add(this);
    }

    [MultiField]
    public int Id;

    /// <summary>
    /// Keyed by exact runtime type, so a lookup through a base type does not see instances of its
    /// subclasses.
    /// </summary>
    private static Dictionary<Type, List<GalaxyAtWarObject>> collections = new Dictionary<Type, List<GalaxyAtWarObject>>();
    private static Dictionary<Type, CompositeNameGenerator> nameGenerators = new Dictionary<Type, CompositeNameGenerator>();

    /// <summary>
    /// Whitelist matched against the declared field type; a field of any other type is logged as
    /// unsupported and skipped, not written.
    /// </summary>
    static List<Type> _serializableTypes = new List<Type>(new Type[] { typeof(int), typeof(bool), typeof(Vector2), typeof(Vector3), typeof(float), typeof(string),
        typeof(ArrayList), typeof(Hashtable), typeof(ActorId), typeof(PlanetSystemType), typeof(ProductionTask.ProductionType), typeof(FleetBattle.SubPhase),
        typeof(PlanetInvasion.SubPhase), typeof(EFleetType), typeof(List<int>), typeof(List<float>), typeof(List<ActorId>), typeof(Dictionary<ActorId, List<float>>) });

    /// <summary>
    /// Turns the typed lists into ArrayLists of boxed elements; listed types without an entry, such
    /// as Hashtable or Dictionary&lt;ActorId, List&lt;float&gt;&gt;, are put in the table as the
    /// same object.
    /// </summary>
    static Dictionary<Type, Func<object, object>> _customSerializers = new Dictionary<Type, Func<object, object>>() {
        { typeof(List<int>), (input) => { ArrayList table = new ArrayList(); List<int> list = input as List<int>; for(int i=0; i<list.Count; i++) table.Add(list[i]); return table; } },
        { typeof(List<ActorId>), (input) => { ArrayList table = new ArrayList(); List<ActorId> list = input as List<ActorId>; for(int i=0; i<list.Count; i++) table.Add(list[i]); return table; } },
        { typeof(List<float>), (input) => { ArrayList table = new ArrayList(); List<float> list = input as List<float>; for(int i=0; i<list.Count; i++) table.Add(list[i]); return table; } }
    };

    /// <summary>
    /// Reverse conversions; each element must unbox exactly as int or float, and ActorId values
    /// pass through int on the way.
    /// </summary>
    static Dictionary<Type, Func<object, object>> _customDeserializers = new Dictionary<Type, Func<object, object>>() {
        { typeof(List<int>), (input) => { List<int> table = new List<int>(); ArrayList list = input as ArrayList; for(int i=0; i<list.Count; i++) table.Add((int)list[i]); return table; } },
        { typeof(List<ActorId>), (input) => { List<ActorId> table = new List<ActorId>(); ArrayList list = input as ArrayList; for(int i=0; i<list.Count; i++) table.Add((ActorId)((int)list[i])); return table; } },
        { typeof(List<float>), (input) => { List<float> table = new List<float>(); ArrayList list = input as ArrayList; for(int i=0; i<list.Count; i++) table.Add((float)list[i]); return table; } }
    };


    /// <summary>
    /// Lists are emptied but their keys kept, so objects can be built again without another
    /// InitializeTypes, which would throw on the duplicate keys.
    /// </summary>
    public static void Cleanup()
    {
        s_ID = 0;
        foreach (KeyValuePair<Type, List<GalaxyAtWarObject>> pair in collections)
        {
            pair.Value.Clear();
        }
        foreach (KeyValuePair<Type, CompositeNameGenerator> pair in nameGenerators)
        {
            pair.Value.ReleaseAll();
        }
    }

    public static void SerializeObject(GalaxyAtWarObject gawObject, Hashtable table)
    {
        List<FieldInfo> fields = new List<FieldInfo>();

        // Private fields declared on base classes are not returned by this lookup; the public Id
        // is found through the second call.
        fields.AddRange(gawObject.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance));
        fields.AddRange(gawObject.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance));

        foreach (FieldInfo field in fields)
        {
            if (field.GetCustomAttributes(typeof (MultiFieldAttribute), true).Length == 0)
                continue;

            object value = field.GetValue(gawObject);

            MCDebug.Logger.LogInfo<Serialization>("Serializing field " + field.Name + " of class " + gawObject.GetType().Name);

            if (value == null)
            {
                // Null is written as an empty string or a new default instance, e.g. an empty
                // List<int>; a field type without a parameterless constructor makes this throw.
                value = field.FieldType == typeof(string) ? string.Empty : Activator.CreateInstance(field.FieldType);
                MCDebug.Logger.LogInfo<Serialization>("Field " + field.Name + " was null when serializing object " + gawObject.GetType().Name);
            }

            if (_serializableTypes.Contains(field.FieldType))
            {

                if (value != null && _customSerializers.ContainsKey(field.FieldType))
                {
                    value = _customSerializers[value.GetType()].Invoke(value);
                    MCDebug.Logger.LogInfo<Serialization>("Using custom serializer for field " + field.Name + " of type " + field.FieldType);
                }

                table[field.Name] = value;
            }
            else
            {
                MCDebug.Logger.LogError<Serialization>("Unsupported field " + field.Name + " of type " + field.FieldType);
            }
        }
    }
    public static ArrayList SerializeObjectsOfType<T>()
        where T : GalaxyAtWarObject
    {
        ArrayList result = new ArrayList();
        List<GalaxyAtWarObject> list = new List<GalaxyAtWarObject>();
        GetAllByType<T>(ref list);
        // The list is the live registry list, so a Serialize override that creates or deletes
        // objects of T would break this enumeration.
        foreach (T gawObject in list)
        {
            Hashtable table = new Hashtable();
            gawObject.Serialize(table);
            result.Add(table);
        }
        return result;
    }

    public static bool DeserializeObject(GalaxyAtWarObject gawObject, Hashtable table)
    {
        List<FieldInfo> fields = new List<FieldInfo>();

        fields.AddRange(gawObject.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance));
        fields.AddRange(gawObject.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance));

        foreach (FieldInfo field in fields)
        {
            if (field.GetCustomAttributes(typeof(MultiFieldAttribute), true).Length == 0)
                continue;

            MCDebug.Logger.LogInfo<Serialization>("Deserializing field " + gawObject.GetType().Name + "." + field.Name + " of type " + field.FieldType);

            // A missing key aborts the whole object and returns false, leaving fields read earlier
            // already overwritten.
            if (!table.ContainsKey(field.Name))
            {
                MCDebug.Logger.LogError<Serialization>("Data inconsistent when deserializing class " + gawObject.GetType().Name + ". Table does not contain field " + field.Name + " of type " + field.FieldType);
                return false;
            }

            object obj = table[field.Name];

            // Field types outside the whitelist are logged and left unchanged without making the
            // result false.
            if (_serializableTypes.Contains(field.FieldType))
            {
                if(_customDeserializers.ContainsKey(field.FieldType))
                {
                    MCDebug.Logger.LogInfo<Serialization>("Using custom deserializer for field " + gawObject.GetType().Name + "." + field.Name + " of type " + field.FieldType);
                    obj = _customDeserializers[field.FieldType].Invoke(obj);
                }
                field.SetValue(gawObject, obj);
            }
            else
            {
                MCDebug.Logger.LogError<Serialization>("Cannot deserialize field " + gawObject.GetType().Name + "." + field.Name + " of type " + field.FieldType);
            }
        }
        return true;
    }

    public static IEnumerable<GalaxyAtWarObject> DeserializeObjectsOfType<T>(ArrayList list)
        where T : GalaxyAtWarObject, new()
    {
        List<GalaxyAtWarObject> deserializedObjects = new List<GalaxyAtWarObject>();
        // Elements that are not Hashtables, or whose Deserialize fails, are logged and left out;
        // the result holds the rest in input order.
        foreach (object element in list)
        {
            Hashtable table = element as Hashtable;
            if (table != null)
            {
                T gawObject = CreateObject<T>(table);
                if (gawObject == null)
                {
                    Debug.LogError("Could not deserialize object of type " + typeof(T).ToString());
                    continue;
                }
                deserializedObjects.Add(gawObject);
            }
            else
            {
                Debug.LogError("Invalid data type, when deserializing object of type " + typeof(T).ToString());
                continue;
            }
        }
        return deserializedObjects;
    }

    public static T CreateObject<T>(Hashtable table)
        where T : GalaxyAtWarObject, new()
    {
        // The parameterless constructor registers the object with a fresh Id before Deserialize
        // replaces that Id with the stored one; on failure null is returned though the object
        // stays registered.
        T gawObject = new T();
        if (gawObject.Deserialize(table))
        {
            return gawObject;
        }
        return null;
    }

    protected virtual void Serialize(Hashtable table)
    {
        SerializeObject(this, table);
    }

    protected virtual bool Deserialize(Hashtable table)
    {
        return DeserializeObject(this, table);
    }

    /// <summary>
    /// Hook with no default work; nothing in this class calls it.
    /// </summary>
    public virtual void OnDeserializationComplete()
    {

    }

    public static void InitializeTypes()
    {
        // Scans the assembly of the method that calls this, so the subclasses must live there; a
        // second call throws on keys already added.
        Assembly assembly = Assembly.GetCallingAssembly();
        foreach (Type type in assembly.GetTypes())
        {
            if (type.IsClass && type.IsPublic && type.IsSubclassOf(typeof(GalaxyAtWarObject)))
            {
                collections.Add(type, new List<GalaxyAtWarObject>());
            }
        }
        nameGenerators.Add(typeof(Fleet), CompositeNameGenerator.Create(GalaxyAtWarRules.FleetGeneratorSegments));
    }

    /// <summary>
    /// Returns null for any type without a generator; only Fleet gets one here.
    /// </summary>
    public static string GenerateName<T>()
    {
        Type type = typeof(T);

        if (nameGenerators.ContainsKey(type))
        {
            return nameGenerators[type].GenerateName();
        }
        return null;
    }

    public static void ReleaseName<T>(string s)
    {
        Type type = typeof(T);

        if (nameGenerators.ContainsKey(type))
        {
            nameGenerators[type].ReleaseName(s);
        }
    }

    public static T GetById<T>(int id) where T : GalaxyAtWarObject
    {
        Type type = typeof(T);
        List<GalaxyAtWarObject> list = collections[type];
        // Linear search by Id; a miss is logged as an error and gives null.
        T obj = (T)list.Find(delegate(GalaxyAtWarObject _obj) { return id == _obj.Id; });
        if (obj != null)
        {
            return obj;
        }

        MCDebug.Logger.LogError("Object of type " + type.Name + " with id " + id + " does not exist!");
        return null;
    }

    /// <summary>
    /// Unlike GetById, a miss is silent: false is returned and obj keeps its prior value.
    /// </summary>
    public static bool TryGetById<T>(int id, ref T obj) where T : class
    {
        Type type = typeof(T);
        List<GalaxyAtWarObject> list = collections[type];
        GalaxyAtWarObject foundObj = list.Find(delegate(GalaxyAtWarObject _obj) { return id == _obj.Id; });
        if (foundObj == null)
        {
            return false;
        }

        obj = foundObj as T;
        return true;
    }

    public static bool Exists<T>(int id)
    {
        Type type = typeof(T);
        List<GalaxyAtWarObject> list = collections[type];
        return list.Find(delegate(GalaxyAtWarObject obj) { return id == obj.Id; }) != null ? true : false;
    }

    /// <summary>
    /// Hands back the live registry list rather than a copy, so changes to it change the registry.
    /// </summary>
    public static void GetAllByType<T>(ref List<GalaxyAtWarObject> list)
    {
        Type type = typeof(T);
        list = collections[type];
    }

    /// <summary>
    /// The type argument is not used: every type draws from the one shared counter that
    /// constructors also advance.
    /// </summary>
    public static int GetNextId<T>()
    {
        return s_ID++;
    }

    public static void DeleteById<T>(int id)
    {
        Type type = typeof(T);
        List<GalaxyAtWarObject> list = collections[type];
        // Removes the object from lookups and ticking; nothing else about it is touched.
        list.RemoveAll(delegate(GalaxyAtWarObject o) { return o.Id == id; });

    }

    public static void Tick<T>()
    {
        Type type = typeof(T);
        List<GalaxyAtWarObject> list = collections[type];

        // Count is read on each pass, so objects added during a tick are ticked in the same loop.
        if (list != null)
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Tick();
            }
    }

    public static string DumpIds<T>()
    {
        Type type = typeof(T);
        string result = string.Empty;
        if (collections.ContainsKey(type))
        {
            for (int i = 0; i < collections[type].Count; i++)
            {
                // Ids 3, 5 and 8 give "3, 5, 8."; an empty or unknown type gives an empty string.
                result += collections[type][i].Id + (i < collections[type].Count - 1 ? ", " : ".");
            }
        }
        return result;
    }

    public static void TickAll()
    {
        // Uses foreach, so a Tick that adds to or removes from the list being walked makes the
        // enumerator throw.
        foreach (KeyValuePair<Type, List<GalaxyAtWarObject>> pair in collections)
        {
            foreach (GalaxyAtWarObject obj in pair.Value)
                obj.Tick();
        }
    }

    protected virtual void Tick()
    {

    }
}
