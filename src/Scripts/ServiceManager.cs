/*
 * Attaches a platform service component to this GameObject in Awake and publishes it through the
 * static Interface field so other code can reach platform features, then keeps the object alive
 * across scene loads. Awake always sets the platform to Steamworks, so only the Steam service is
 * created as the code stands.
 */
using UnityEngine;
using MCDebug;

[RegisterInDebugMenu]
public class SCServiceManagerChannel : LoggerChannel
{

}

public class SCServiceManager : MonoBehaviour
{

    public enum PlatformType
    {
        Steamworks,
        Android,
        iOS
    }

    public static PlatformServiceBase Interface;
    public PlatformType CurrentPlatform;

    void Awake()
    {
        CurrentPlatform = PlatformType.Steamworks;

        switch (CurrentPlatform)
        {
            case PlatformType.Steamworks:
                Interface = gameObject.AddComponent<PlatformServiceSteam>();
                break;
            case PlatformType.Android:
                Interface = gameObject.AddComponent<PlatformServiceAndroid>();
                break;
            case PlatformType.iOS:
                Interface = gameObject.AddComponent<PlatformServiceIOS>();
                break;
            default:
                break;
        }
    }

    void Start()
    {
        DontDestroyOnLoad(gameObject);
    }

    private void LeaderboardPagination(string content)
    {
        print(content);        
    }

    private void NextScene()
    {
    }  

}
