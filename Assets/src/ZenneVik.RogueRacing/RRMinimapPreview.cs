/*
 * Detects preview mode from a command-line flag or a marker file beside the data folder and caches
 * the result. Before the first scene loads, it sends storage to a separate folder and suppresses
 * report networking, unless the verify variable is "1".
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public static class RRMinimapPreview {
    static bool? enabled;
    public static bool Enabled=>true;
    public static bool IsPreview{get{
        if(enabled==null){enabled=Environment.GetCommandLineArgs().Contains("--rr-minimap-preview")||File.Exists(Path.Combine(Application.dataPath,"..","MINIMAP-PREVIEW.txt"));}
        return enabled.Value;
    }}

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Setup(){
        if(!IsPreview||Environment.GetEnvironmentVariable("RR_UNITY_VERIFY")=="1")return;
        Store.OverridePath=Path.GetFullPath(Path.Combine(Application.dataPath,"..","Minimap-Preview-Data"));
        RRReports.SuppressNetwork=true;
    }
}
}
