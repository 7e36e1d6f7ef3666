/*
 * Spins each child about the Z axis every frame using the game timer's delta, so the spin follows
 * GalaxyAtWarTimer rather than Unity's clock.
 */
using UnityEngine;

public class SystemSelector : MonoBehaviour
{
    private Transform[] childTransforms;

    void Start()
    {
        childTransforms = new Transform[transform.childCount];
        for (int i = 0; i < transform.childCount; ++i)
        {
            childTransforms[i] = transform.GetChild(i);
        }
    }

    void Update()
    {
        for (int i = 0; i < childTransforms.Length; ++i)
        {
            // Speed grows with index and direction alternates; child 0 turns +200°/s, child 1
            // −300°/s, child 2 +400°/s.
            childTransforms[i].localEulerAngles += Vector3.forward*GalaxyAtWarTimer.deltaTime*(200+i*100)*((i & 1) == 0 ? 1f : -1f);
        }
    }
}
