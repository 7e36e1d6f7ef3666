using System;

public static class Version
{
  public static System.Int32 revisionNumber;
  public static System.Int32 majorVersion = 9;
  public static System.Int32 minorVersion = 916;
  public static System.String date = "9/4/2014 1:16:16 PM";

  public static System.String valueShort
  {
    get
    {
      return "0.9.916";
    }
  }

  public static System.String valueLobby
  {
    get
    {
      return "0.9";
    }
  }
}
