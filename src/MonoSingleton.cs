using UnityEngine;

public abstract class MonoSingleton : MonoBehaviour
{
    public abstract void ReleaseInstance();
}

public abstract class MonoSingleton<T> : MonoSingleton where T : MonoSingleton<T>
{
}
