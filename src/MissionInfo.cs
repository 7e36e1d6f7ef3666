/*
 * A serializable mission record whose public fields can be set one at a time from name/value
 * string pairs through reflection.
 */
using UnityEngine;
using System;
using System.Reflection;

[Serializable]
public class MissionInfo {

    public string name;
    public string id;
    public string map;
    public string description;
    public string splashName;
    public int opponentDifficulty;
    public int numOptionalObjectives;
    public string opponentScript;
    public string scenarioScript;
    public string optionalObjectivesScript;

    /// <summary>
    /// property[0] names the field, matched case-insensitively against every public field, and
    /// property[1] holds its text; a name matching no field changes nothing.
    /// </summary>
    public void SetProperty(string[] property) {
        FieldInfo[] fieldInfos = this.GetType().GetFields();
        foreach (var f in fieldInfos) {
            if (String.Compare(property[0], f.Name, StringComparison.OrdinalIgnoreCase) == 0) {
                // Int fields are parsed, so "3" stores 3 while "three" logs an error and leaves
                // the field as it was; other fields take the raw string.
                if (f.FieldType == typeof(System.Int32)) {
                    int intVal;
                    if (int.TryParse(property[1], out intVal)) {
                        f.SetValue(this, intVal);
                    } else {
                        Debug.LogError("Could not convert " + property[0] + ": " + property[1] + " to int.");
                    }
                } else
                    f.SetValue(this, property[1]);
            }
        }
    }
}
