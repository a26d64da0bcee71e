/*
 * Static wrappers over Unity's Debug. Plain Log output is silenced when bDebugEnable is false, the
 * overload with a context object still logs in the editor, and warnings, errors and exceptions
 * always pass through.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class DBG
{
    /// <summary>
    /// Gates only the Log overloads; every other method ignores it.
    /// </summary>
    public static bool bDebugEnable = true;

    public static void Log(object log)
    {
        if (bDebugEnable)
        {
            Debug.Log(log);
        }
    }

    public static void Log(object log, Object context)
    {
        if (bDebugEnable || Application.isEditor)
        {
            Debug.Log(log, context);
        }
    }

    public static void LogError(object log)
    {
        Debug.LogError(log);
    }

    public static void LogError(object log, Object context)
    {
        Debug.LogError(log, context);
    }

    public static void LogWarning(object log)
    {
        Debug.LogWarning(log);
    }

    public static void LogWarning(object log, Object context)
    {
        Debug.LogWarning(log, context);
    }

    public static void LogException(Exception e)
    {
        Debug.LogException(e);
    }
}
