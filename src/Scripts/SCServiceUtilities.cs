/*
 * Produces random strings of digits and lowercase letters, drawing every character from one shared
 * generator seeded with the process tick count.
 */
using UnityEngine;

using System;
using System.Text;

public class SCServiceUtilities : MonoBehaviour {

	public static System.Random random = new System.Random(Environment.TickCount);
	
	public static String RandomString(int length = 20)
	{
	    const string chars = "0123456789abcdefghijklmnopqrstuvwxyz"; 
	    var builder = new StringBuilder(length);
	    
	    for (var i = 0; i < length; i++)
	        builder.Append(chars[random.Next(chars.Length)]);
	    
	    return builder.ToString();
	}	
}
