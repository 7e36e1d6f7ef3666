using UnityEngine;

// Base of the components on pooled objects (see Recycler): told when their object is spawned and when it is freed.
public class RecyclableObject : MonoBehaviour
{
    public bool acquiredByRecycler;

    public virtual void OnSpawned()
    {
    }

    public virtual void OnAboutToFree()
    {
    }
}
