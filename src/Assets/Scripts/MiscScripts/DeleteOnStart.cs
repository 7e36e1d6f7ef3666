/*
 * Destroys its own GameObject as soon as Unity calls Start.
 */
using UnityEngine;

public class DeleteOnStart : MonoBehaviour {

    void Start() {
        DestroyObject(this.gameObject);    
    }
}
