/*
 * Holds one goal's display caption and whether it has been accomplished.
 */
using UnityEngine;

public class GoalPresentationInfo
{
	public string caption;
	public bool accomplished;
}
