// Plays Unity's part for AndroidPatcher on a phone set up from the arguments:
//   dotnet run --project example -- <data folder> <version code> <version name>
// The SD card is <data folder>/sdcard, the app's own files <data folder>/files; the CDN is cdn_url of configs.json.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

if(args.Length != 3) {
    Console.Error.WriteLine("usage: <data folder> <version code> <version name>");
    return 2;
}
AndroidDevice.storagePath = Path.GetFullPath(Path.Combine(args[0], "sdcard"));
Application.persistentDataPath = Path.GetFullPath(Path.Combine(args[0], "files"));
Directory.CreateDirectory(Application.persistentDataPath);
AndroidDevice.packageName = "com.fennofen.dungeonlink";
AndroidDevice.versionCode = int.Parse(args[1]);
AndroidDevice.versionName = args[2];

new GameObject("GAv3").AddComponent<GoogleAnalyticsV3>();
AndroidPatcher patcher = new GameObject("AndroidPatcher").AddComponent<AndroidPatcher>();
// Awake runs inside AddComponent, so a startup error such as err_no_sdcard is already set here and
// the download is never started.
if(patcher.error == null) {
    patcher.StartCoroutine(patcher.Download());
    string shown = null;
    do {
        string state = string.Format("{0} {1:P0}", patcher.message, patcher.progress);
        // A line is printed only when the message or the rounded percent changes, not once per 16
        // ms frame.
        if(state != shown)
            Console.WriteLine(shown = state);
        Thread.Sleep(16);
    } while(MonoBehaviour.StepFrame());
}
Console.WriteLine("isDone: {0}, isObbUpdateNeeded: {1}, error: {2}", patcher.isDone, patcher.isObbUpdateNeeded, patcher.error);
// The exit code is 0 on success and 1 on a patcher error; 2 is kept for bad arguments.
return patcher.error == null ? 0 : 1;
