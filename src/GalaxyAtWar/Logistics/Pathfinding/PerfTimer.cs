using System.Diagnostics;

public static class PerfTimer
{
    private static long startTicks;

    public static void BeginSingle()
    {
        startTicks = Stopwatch.GetTimestamp();
    }

    public static long EndSingle()
    {
        return Stopwatch.GetTimestamp() - startTicks;
    }
}
