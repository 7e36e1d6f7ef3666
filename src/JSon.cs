/*
 * Converts JSON text to and from a tree of Hashtable (objects), ArrayList (arrays) and boxed
 * scalars using LitJson's streaming reader and writer, and also renders that tree as tab-indented
 * text for logging. ParseJson drives the recursive ParseInternalObject/ParseInternalArray pair,
 * which share one JsonReader and each consume tokens until their own end token. ParseJson then
 * lifts the root out from under the empty-string key. ToJson and WriteJson walk the root through
 * the matching WriteInternalObject/WriteInternalArray pair, and Dump prints whichever root field
 * is non-empty.
 */
using LitJson;
using System;
using System.Collections;
using System.Text;
using UnityEngine;

public class JSon : object {
    private Hashtable table = new Hashtable();  // Use for JSON Object
    private ArrayList array = new ArrayList();  // Use for JSON Array

    /// <summary>
    /// Holds the name of the most recent property read, shared across recursion so error messages
    /// can name the field being parsed; it is not reset between parses.
    /// </summary>
    private string _context = string.Empty;

    public JSon() {}

    public Hashtable Table {
        get { return table; }
        set { table = value; }
    }

    public ArrayList Array {
        get { return array; }
        set { array = value; }
    }

    #region Json Parser
    /////////////////////////////////////////////////////////////////////////////////////////
    private void ParseInternalObject(ref Hashtable table, ref JsonReader reader) {
        // t is the pending key: each PropertyName token sets it and the next value token is stored
        // under it. At the root no name precedes the first token, so the root container lands
        // under string.Empty, which ParseJson relies on.
        string t = string.Empty;
        while (reader.Read()) {
            // A property whose value is null adds no key at all, so Contains reports false for it;
            // arrays, by contrast, keep null elements.
            if (reader.Token == JsonToken.PropertyName) {
                _context = t = (string)reader.Value;
            } else if (reader.Token == JsonToken.String) {
                // Hashtable.Add throws ArgumentException if one object repeats a name; ParseJson
                // only catches JsonException, so that exception reaches the caller.
                table.Add(t, (string)reader.Value);
            } else if (reader.Token == JsonToken.Int) {
                table.Add(t, (int)reader.Value);
            } else if (reader.Token == JsonToken.Long) {
                table.Add(t, (long)reader.Value);
            } else if (reader.Token == JsonToken.Double) {
                table.Add(t, (double)reader.Value);
            } else if (reader.Token == JsonToken.Boolean) {
                table.Add(t, (bool)reader.Value);
            } else if (reader.Token == JsonToken.ObjectStart) {
                // The child is added before recursing so the nested call fills it in place; the
                // shared reader is past the child's ObjectEnd when this loop resumes.
                Hashtable child = new Hashtable();
                table.Add(t, child);

                ParseInternalObject(ref child, ref reader);
            } else if (reader.Token == JsonToken.ObjectEnd) {
                return;
            } else if (reader.Token == JsonToken.ArrayStart) {
                ArrayList child = new ArrayList();
                table.Add(t, child);

                ParseInternalArray(ref child, ref reader);
            } else if (reader.Token == JsonToken.ArrayEnd) {
                return;
            } else if (reader.Token == JsonToken.Null) {
                // Do Nothing
            } else {
                // Any other token is logged with the last property name and skipped, and parsing
                // continues.
                Debug.LogError("Field type " + reader.Token + " not supported while parsing field " + _context + ".");
            }
        }
    }

    private void ParseInternalArray(ref ArrayList array, ref JsonReader reader) {
        // Elements are appended in token order, so indices match the JSON array; nested containers
        // are added first and then filled by recursion on the same reader.
        while (reader.Read()) {
            if (reader.Token == JsonToken.ObjectStart) {
                Hashtable child = new Hashtable();
                array.Add(child);

                ParseInternalObject(ref child, ref reader);
            } else if (reader.Token == JsonToken.ObjectEnd) {
                return;
            } else if (reader.Token == JsonToken.ArrayStart) {
                ArrayList child = new ArrayList();
                array.Add(child);

                ParseInternalArray(ref child, ref reader);
            } else if (reader.Token == JsonToken.String) {
                array.Add((string)reader.Value);
            } else if (reader.Token == JsonToken.Int) {
                array.Add((int)reader.Value);
            } else if (reader.Token == JsonToken.Long) {
                array.Add((long)reader.Value);
            } else if (reader.Token == JsonToken.Double) {
                array.Add((double)reader.Value);
            } else if (reader.Token == JsonToken.Boolean) {
                array.Add((bool)reader.Value);
            } else if (reader.Token == JsonToken.Null) {
                // Null is kept as an element so later elements keep their positions.
                array.Add(null);
            } else if (reader.Token == JsonToken.ArrayEnd) {
                return;
            } else {
                Debug.LogError("Field type " + reader.Token + " not supported while parsing array " + _context + ".");
            }
        }
    }
    #endregion

    /// <summary>
    /// Replaces an existing entry instead of throwing as Add would. Only the runtime types listed
    /// in WriteInternalObject are written back out; a value of any other type is silently left out
    /// of the JSON.
    /// </summary>
    public void Set<T>(string key, T value) {
        if (table.Contains(key))
            table[key] = value;
        else
            table.Add(key, value);
    }

    /// <summary>
    /// Returns false after a logged warning when LitJson reports malformed JSON; other exceptions
    /// propagate. Parsing adds to the existing table rather than starting from a new one.
    /// </summary>
    public bool ParseJson(string jsonString) {
        try {
            JsonReader reader = new JsonReader(jsonString);

            ParseInternalObject(ref table, ref reader);

            // Example: for {"a":1} the first token is an unnamed ObjectStart, so table becomes
            // {"": {a:1}} and this line swaps in the inner {a:1}. For [1,2] the list is assigned
            // to array. When neither type is found, both fields stay as they are.
            if (table[string.Empty] is Hashtable)
                table = (Hashtable)table[string.Empty];
            else if (table[string.Empty] is ArrayList)
                array = (ArrayList)table[string.Empty];
        } catch (JsonException e) {
            Debug.LogWarning(e.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pretty-printed counterpart of ToJson that appends to the caller's builder. It picks table
    /// whenever that field is non-null, even if empty, whereas ToJson chooses by Count.
    /// </summary>
    public void WriteJson(ref StringBuilder sb) {
        try {
            JsonWriter writer = new JsonWriter(sb);
            writer.PrettyPrint = true;

            if (table != null) {
                this.WriteInternalObject(ref writer, table);
            }
            // JSON Array
            else if (array != null) {
                this.WriteInternalArray(ref writer, array);
            }
        } catch (InvalidCastException ice) {
            // Raised when a Hashtable key is not a string. Text already appended to sb stays
            // there, so the output may be partial.
            Debug.LogWarning(ice.ToString());
        }
    }

    #region Json Writer
    /////////////////////////////////////////////////////////////////////////////////////////
    private void WriteInternalObject(ref JsonWriter writer, Hashtable _table) {
        writer.WriteObjectStart();

        // Entries come out in Hashtable enumeration order, not insertion order.
        foreach (DictionaryEntry d in _table) {
            string key = (string)d.Key;

            // Types are matched exactly with GetType, so subclasses of Hashtable or ArrayList and
            // unlisted types such as short or decimal match no branch. The property name is
            // written inside each branch, so such an entry is omitted entirely.
            if (d.Value == null) {
                writer.WritePropertyName(key);
                writer.Write("null");
            } else if (d.Value.GetType() == typeof(Hashtable)) {
                writer.WritePropertyName(key);
                this.WriteInternalObject(ref writer, d.Value as Hashtable);
            } else if (d.Value.GetType() == typeof(ArrayList)) {
                writer.WritePropertyName(key);
                this.WriteInternalArray(ref writer, d.Value as ArrayList);
            } else if (d.Value.GetType() == typeof(float)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToSingle(d.Value));
            } else if (d.Value.GetType() == typeof(double)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToDouble(d.Value));
            } else if (d.Value.GetType() == typeof(long)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToInt64(d.Value));
            } else if (d.Value.GetType() == typeof(ulong)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToUInt64(d.Value));
            } else if (d.Value.GetType() == typeof(int)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToInt32(d.Value));
            } else if (d.Value.GetType() == typeof(uint)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToInt32(d.Value));
            } else if (d.Value.GetType() == typeof(bool)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToBoolean(d.Value));
            } else if (d.Value.GetType() == typeof(string)) {
                writer.WritePropertyName(key);
                writer.Write(Convert.ToString(d.Value));
            }
        }

        writer.WriteObjectEnd();
    }

    private void WriteInternalArray(ref JsonWriter writer, ArrayList array) {
        writer.WriteArrayStart();

        // Unlike WriteInternalObject, scalars use is-checks with a ToString fallback, so every
        // element is written: a float is widened to double, and uint, ulong or any other unlisted
        // type becomes a JSON string.
        foreach (var d in array) {
            if (d == null)
                writer.Write("null");
            else if (d.GetType() == typeof(Hashtable))
                this.WriteInternalObject(ref writer, d as Hashtable);
            else if (d.GetType() == typeof(ArrayList))
                this.WriteInternalArray(ref writer, d as ArrayList);
            else if (d is bool)
                writer.Write((bool)d);
            else if (d is int)
                writer.Write((int)d);
            else if (d is long)
                writer.Write((long)d);
            else if (d is double || d is float)
                writer.Write(Convert.ToDouble(d));
            else
                writer.Write(d.ToString());
        }

        writer.WriteArrayEnd();
    }
    #endregion

    /// <summary>
    /// Produces compact output, since PrettyPrint is left unset.
    /// </summary>
    public string ToJson() {
        StringBuilder sb = new StringBuilder();
        JsonWriter writer = new JsonWriter(sb);

        // A non-empty table is chosen over the array. When both are empty, the error is logged and
        // an empty string is returned.
        if (table.Count > 0) {
            this.WriteInternalObject(ref writer, table);
        } else if (array.Count > 0) {
            this.WriteInternalArray(ref writer, array);
        } else {
            Debug.LogError("No data for json to write!");
        }

        return sb.ToString();
    }

    #region Debug Function
    /////////////////////////////////////////////////////////////////////////////////////////
    public string Dump() {
        string ret = string.Empty;

        // Unlike ToJson, this checks the array first. Both empty gives an empty string, and the
        // root starts at depth 1, so every line carries at least one tab.
        if (array.Count > 0) {
            ret += DumpArray(array, 1);
            return ret;
        }

        if (table.Count > 0) {
            ret += DumpHashtable(table, 1);
        }

        return ret;
    }

    /// <summary>
    /// The public entry starts at depth 0, so the outer braces are not indented.
    /// </summary>
    public static string DumpHashtable(Hashtable _table) { return DumpHashtable(_table, 0); }

    private static string DumpHashtable(Hashtable _table, int depth) {
        string ret = string.Empty;
        string indent = string.Empty;

        // The indent is one tab per level, so depth 2 gives two tabs.
        for (int i = 0; i < depth; ++i)
            indent += "\t";

        ret += indent + "{\n";

        foreach (DictionaryEntry d in _table) {
            string key = d.Key.ToString();

            // A key line is followed by its nested block, which indents itself one level deeper.
            // For example, at depth 1 a key b holding {c:1} prints tab "b :", then two tabs "{",
            // two tabs "c : 1" and two tabs "}".
            if (d.Value.GetType() == typeof(Hashtable))
                ret += indent + key + " :\n" + JSon.DumpHashtable((Hashtable)d.Value, depth + 1);
            else if (d.Value.GetType() == typeof(ArrayList))
                ret += indent + key + " :\n" + JSon.DumpArray((ArrayList)d.Value, depth + 1);
            else
                ret += indent + key + " : " + d.Value.ToString() + "\n";
        }

        ret += indent + "}\n";

        return ret;
    }

    private static string DumpArray(ArrayList _array, int depth) {
        string ret = string.Empty;
        string indent = string.Empty;

        for (int i = 0; i < depth; ++i)
            indent += "\t";

        ret += indent + "[\n";

        foreach (var d in _array) {
            // Nested containers are printed without a label line, while scalars each take one line
            // at this level's indent.
            if (d.GetType() == typeof(Hashtable))
                ret += DumpHashtable((Hashtable)d, depth + 1);
            else if (d.GetType() == typeof(ArrayList))
                ret += DumpArray((ArrayList)d, depth + 1);
            else
                ret += indent + d.ToString() + "\n";
        }

        ret += indent + "]\n";

        return ret;
    }
    #endregion
}
