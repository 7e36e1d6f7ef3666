using System.Collections.Generic;
using UnityEngine;

// Pools the objects the game makes and drops often (visualizations, their marks, sound and music players). Spawn reuses
// a freed instance of the prefab or instantiates one; Free puts it back. Pooled objects are kept under the recycler,
// which lives in the first scene and is kept across level loads.
public class Recycler : MonoBehaviour
{
    public static Recycler instance;

    public GameObject systemPrefab;
    public GameObject warpLinePrefab;
    public GameObject fleetGroupPrefab;
    public GameObject transportFleetPrefab;
    public GameObject planetSystemSelectionPrefab;
    public GameObject planetSystemHoverPrefab;
    public GameObject fleetGroupSelectorPrefab;
    public GameObject fleetGroupHoverPrefab;
    public GameObject soundRecyclable;
    public GameObject musicRecyclable;

    private Dictionary<GameObject, Stack<GameObject>> freeObjects = new Dictionary<GameObject, Stack<GameObject>>();

    void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public static GameObject Spawn(GameObject prefab)
    {
        GameObject go = null;
        Stack<GameObject> pool;
        if (instance.freeObjects.TryGetValue(prefab, out pool))
        {
            while (go == null && pool.Count > 0)
            {
                go = pool.Pop();
            }
        }

        if (go == null)
        {
            go = (GameObject)Instantiate(prefab);
            go.transform.parent = instance.transform;
        }

        go.SetActive(true);
        foreach (RecyclableObject recyclable in go.GetComponents<RecyclableObject>())
        {
            recyclable.acquiredByRecycler = true;
            recyclable.OnSpawned();
        }
        return go;
    }

    public static void Free(GameObject prefab, ref GameObject go)
    {
        if (go == null)
        {
            return;
        }

        Stack<GameObject> pool;
        if (!instance.freeObjects.TryGetValue(prefab, out pool))
        {
            pool = new Stack<GameObject>();
            instance.freeObjects.Add(prefab, pool);
        }

        if (!pool.Contains(go))
        {
            foreach (RecyclableObject recyclable in go.GetComponents<RecyclableObject>())
            {
                recyclable.OnAboutToFree();
                recyclable.acquiredByRecycler = false;
            }
            go.SetActive(false);
            go.transform.parent = instance.transform;
            pool.Push(go);
        }
        go = null;
    }
}
