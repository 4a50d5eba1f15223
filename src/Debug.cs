/*
 * Same-named wrapper around UnityEngine.Debug that forwards Log, LogError, LogWarning and
 * LogException, with or without a context object, to Unity only while EnableDebug is true.
 * Messages are turned into strings with ToString before forwarding.
 */
using UnityEngine;
using System;
/*
 * Utility class to work around debug issues, mainly for WP8. Not optimized.
 */
class Debug
{
    /// <summary>
    /// Public static switch; setting it to false silences every method here, errors and exceptions
    /// included.
    /// </summary>
    public static bool EnableDebug = true;
 
    public static void Log(object message)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.Log(message.ToString());
        }
    }
    
    public static void Log(object message, UnityEngine.Object context)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.Log(message.ToString(), context);
        }
    }
    
    public static void LogError(object message)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.LogError(message.ToString());
        }
    }
    
    public static void LogError(object message, UnityEngine.Object context)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.LogError(message.ToString(), context);
        }
    }
    
    public static void LogWarning(object message)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.LogWarning(message.ToString());
        }
    }
    
    public static void LogWarning(object message, UnityEngine.Object context)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.LogWarning(message.ToString(), context);
        }
    }
    
    public static void LogException(Exception e)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.LogException(e);
        }
    }
    
    public static void LogException(Exception e, UnityEngine.Object context)
    {
        if(EnableDebug)
        {
            UnityEngine.Debug.LogException(e, context);
        }
    }
}
