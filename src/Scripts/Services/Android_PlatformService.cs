/*
 * Defines an iOS platform service whose members return fixed values or do nothing; the Android
 * service inherits it unchanged.
 */
using System;
using UnityEngine;

public class PlatformServiceIOS : PlatformServiceBase
{

	public PlatformServiceIOS ()
	{
	}

	public override string PlatformName()
	{
		return "iOS";
	}
	
	public override string UserName()
	{
		return "username iOS";
	}
	
	public override void ClearAllData()
	{
	}

    public override void AchievementUnlock(AchivementType achType)
    {

    }

	public override string Profile{
		set {
		}
		get {
			return "morfi";
		}
    }

    public override int UserRank
    {
        get
        {
            return 1200;
        }
        set
        {

        }
    }

	public override void LeaderboardEntriesForFriends(Action<string> func, bool friends = false)
    {     
    }
    
}

/// <summary>
/// Adds no members, so on Android PlatformName also reports "iOS" and every other value matches the
/// iOS class.
/// </summary>
public class PlatformServiceAndroid : PlatformServiceIOS
{
}
