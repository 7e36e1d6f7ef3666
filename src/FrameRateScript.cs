using System;
using UnityEngine;

public class FPSEvent : AnalyticsEventBase
{
  float fps = 0.0f;
  public FPSEvent(float fps)
  {
    this.fps = fps;
  }

  public override JSon GenerateEvent()
  {
    JSon jsonObj = new JSon();
    jsonObj.Set("Processor Type", UnityEngine.SystemInfo.processorType);
    jsonObj.Set("Processor Count", UnityEngine.SystemInfo.processorCount);
    jsonObj.Set("System Memory Size Count", UnityEngine.SystemInfo.systemMemorySize);
    jsonObj.Set("UID", UnityEngine.SystemInfo.deviceUniqueIdentifier);
    jsonObj.Set("Graphics Device Name", UnityEngine.SystemInfo.graphicsDeviceName);
    jsonObj.Set("Graphics Device ID", UnityEngine.SystemInfo.graphicsDeviceID);
    jsonObj.Set("Graphics Device Vendor", UnityEngine.SystemInfo.graphicsDeviceVendor);
    jsonObj.Set("Graphics Device Vendor ID", UnityEngine.SystemInfo.graphicsDeviceVendorID);
    jsonObj.Set("Graphics Device Model", UnityEngine.SystemInfo.deviceModel);
    jsonObj.Set("Pixel Fill Rate", UnityEngine.SystemInfo.graphicsPixelFillrate);
    jsonObj.Set("Graphics Device Memory Size", UnityEngine.SystemInfo.graphicsMemorySize);
    jsonObj.Set("Graphics Device Shader Level", UnityEngine.SystemInfo.graphicsShaderLevel);
    jsonObj.Set("Graphics Device Supports Shadows", UnityEngine.SystemInfo.supportsShadows.ToString());
    jsonObj.Set("Graphics Device Supports Image Effects", UnityEngine.SystemInfo.supportsImageEffects.ToString());
    jsonObj.Set("Graphics Device Supports Render Texture", UnityEngine.SystemInfo.supportsRenderTextures.ToString());
    jsonObj.Set("Graphics Device Version", UnityEngine.SystemInfo.graphicsDeviceVersion);
    jsonObj.Set("Avarage Frames Per Second", fps);
    jsonObj.Set("Desktop Resolution", UnityEngine.Screen.currentResolution.width.ToString() + "x" + UnityEngine.Screen.currentResolution.height.ToString());
    jsonObj.Set("Resolution", UnityEngine.Screen.width + "x" + UnityEngine.Screen.height);
    jsonObj.Set("FullScreen", UnityEngine.Screen.fullScreen.ToString()); 

    return jsonObj;
  }
}
