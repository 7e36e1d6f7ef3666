using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AnalyticsManager : MonoSingleton
{
  static AnalyticsManager instance;

  List<AnalyticsCycledEvent> cycledEvents = new List<AnalyticsCycledEvent>();
  Hashtable headers = new Hashtable();
  List<WWW> actionsInProgress = new List<WWW>();

  public AnalyticsManager()
  {
  }

  void Awake()
  {
    instance = this;

    headers.Add("Content-Type", "application/x-www-form-urlencoded");
  }

  void Start()
  {
  }

  public static void RegisterCycledEvent(AnalyticsCycledEvent _event)
  {
    instance.cycledEvents.Add(_event);
  }

  void SendEventInternal(AnalyticsEventBase _event)
  {
    JSon json = _event.GenerateEvent();
    json.Set("Event Type", _event.GetEventType());
    StartCoroutine(SendCoroutine(json.ToJson()));
  }

  IEnumerator SendCoroutine(string text)
  {
    var form = new WWWForm();
    form.AddField("event", text);
    var www = new WWW("http://analytics.example/mongodb/inject.php", form);

    actionsInProgress.Add(www);

    yield return www;
  }

  void Update()
  {
    for(int i = 0; i < cycledEvents.Count; i++)
    {
      if (cycledEvents[i].Query())
      {
        SendEventInternal(cycledEvents[i]);
      }
    }

    actionsInProgress.RemoveAll(www => www.isDone || !string.IsNullOrEmpty(www.error));
  }

  public static void SendEventNow(AnalyticsEventBase _event)
  {
    if (!Application.isEditor)
    {
      instance.SendEventInternal(_event);
    }
  }

  public static bool IsReady()
  {
    return instance.actionsInProgress.Count == 0;
  }

  public override void ReleaseInstance()
  {
    instance = null;
  }
}
