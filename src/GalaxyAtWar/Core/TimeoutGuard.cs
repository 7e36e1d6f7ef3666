/*
 * Tracks one global countdown against Unity's Time.time; IsTimeout is true only while running and
 * once more than the limit has passed, e.g. started at 10 with 30, true after 40.
 */
using UnityEngine;

class TimeoutGuard
{
	public const float DEFAULT_TIMEOUT = 30.0f;
	
	private static float startTime;
	private static float timeout;

	private static bool isRunning;
	
	public static void StartCountdown( float maximumDuration)
	{
		startTime = Time.time;
		timeout =maximumDuration;
		isRunning = true;
	}
	
	public static void StopCountdown()
	{
		startTime = Time.time;
		isRunning = false;
	}

	public static bool IsTimeout()
	{
		if (!isRunning) return false;
		return (Time.time - startTime >timeout);
	}




}
