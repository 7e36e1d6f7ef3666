public class AnalyticsEventBase
{
  public AnalyticsEventBase()
  {

  }

  public virtual string GetEventType()
  {
    return GetType().Name;
  }

  public virtual JSon GenerateEvent()
  {
    return new JSon();
  }
}

public class AnalyticsCycledEvent : AnalyticsEventBase
{
  protected float _timeStamp;

  public AnalyticsCycledEvent()
  {
    _timeStamp = UnityEngine.Time.time;
  }

  public virtual bool Query()
  {

    if (UnityEngine.Time.time - _timeStamp > 30)
    {
      _timeStamp = UnityEngine.Time.time;

      return true;
    }

    return false;
  }
}
