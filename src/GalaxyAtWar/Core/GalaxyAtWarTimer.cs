/*
 * Holds a global scaled game clock advanced once per frame by Tick, which Pause and Resume freeze
 * through a nesting counter; the sine values are oscillations derived from that clock.
 */
using UnityEngine;

public class GalaxyAtWarTimer
{
	public static float deltaTime = 0;
	public static float time;
	/// <summary>
	/// Starts at zero, so Tick adds no time until Reset or SetMultiplier sets it.
	/// </summary>
	public static float multiplier;
	public static float sine;
	public static float sine2;
	public static float sine4;
	private static int pauseCounter;

	public static void Pause()
	{
		pauseCounter++;
	}

	public static void Resume()
	{
		// Extra Resume calls are logged and clamped at zero so a later Pause still freezes time.
		if((--pauseCounter) < 0)
		{
			Debug.LogError("Negative pause counter!");
			pauseCounter = 0;
		}
	}

	public static bool Tick()
	{
		if(pauseCounter != 0)
		{
			deltaTime = 0;
			return false;
		}
		deltaTime = Time.deltaTime * multiplier;
		time += deltaTime;
		// sine repeats every 2π seconds of scaled time, sine2 and sine4 at two and four times that
		// rate.
		sine = Mathf.Sin(time);
		sine2 = Mathf.Sin(time * 2);
		sine4 = Mathf.Sin(time * 4);
		return true;
	}

	public static void Reset()
	{
		deltaTime = 0;
		time = 0;
		multiplier = 1;
	}

	public static void SetMultiplier(float mult)
	{
		multiplier = mult;
	}

	public static void SetTime(float time)
	{
		GalaxyAtWarTimer.time = time;
	}
}
