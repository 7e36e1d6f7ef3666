/*
 * Each frame after updates, turns this object toward lookAtTarget, keeping its current up
 * direction.
 */
using UnityEngine;
 
public class CameraFacingBillboard : MonoBehaviour 
{
	private Transform myTransform;
	public Transform lookAtTarget;

	void Awake()
	{
   		myTransform = transform;
	}
   	
	void LateUpdate()
	{
		myTransform.LookAt(lookAtTarget, myTransform.up); 

	}
}
