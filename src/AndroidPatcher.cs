/*
 * Keeps the Android main expansion (OBB) file in step with the installed app version, either by
 * downloading the whole file from a CDN or by applying a binary patch to an older copy. Awake
 * reads the bundled JSON configs and then queries Android for storage state, package name, version
 * and free space, filling the fields that Download and its helpers build paths and URLs from.
 * Download is a coroutine that reads a VERSION file in persistentDataPath and chooses load,
 * download or patch. Network transfers, MD5 hashing and native patching run off the main thread
 * and report through the shared doneBytes/totalBytes counters, which the coroutines poll once per
 * frame into progress. Callers watch isDone, error, message and isObbUpdateNeeded.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;

public class AndroidPatcher:MonoBehaviour {
    /// <summary>
    /// Progress counters written by worker threads and the patch listener through Interlocked and
    /// read by the polling loops. totalBytes starts at 1, so a ratio read before any transfer has
    /// begun comes out as 0 instead of dividing by zero.
    /// </summary>
    private int doneBytes = 0;
    private int totalBytes = 1;

    private string packageName;
    private int versionCode;
    private string versionName;
    private string expansionFilePath;
    private GoogleAnalyticsV3 ga;

    /// <summary>
    /// Base URL that every download name is appended to. It is static, so a value loaded by one
    /// instance is visible to all instances.
    /// </summary>
    public static string cdnAddr = null; 
    public bool isDone { get; private set; }
    public string error { get; private set; }
    public string message { get; private set; }
    public float progress { get; private set; }
    /// <summary>
    /// When false, Awake stops right after loading configs and Download finishes at once with
    /// isDone set.
    /// </summary>
    private bool useObb = true;
    public bool isObbUpdateNeeded { get; private set; }
    /// <summary>
    /// These defaults stay in effect if Awake returns early. free stays at long.MaxValue if the
    /// StatFs query fails, which makes every "free &gt; size * 2" check pass.
    /// </summary>
    private int apiLevel = 14;
    private string android_version = "4.0";
    private long free = long.MaxValue;
    /// <summary>
    /// Applies config keys in layers: the given dictionary first, then a nested
    /// "server_&lt;name&gt;" dictionary, then a nested "country_&lt;code&gt;" dictionary. Each
    /// recursive call can overwrite use_obb and cdn_url set by the earlier layer, so country values
    /// win over server values, and server values win over top-level values.
    /// </summary>
    private void LoadConfigs(Dictionary<string, object> configs) {
        // use obb
        if(configs.ContainsKey("use_obb"))
            useObb = (bool)configs["use_obb"];

        // cdn url
        if(configs.ContainsKey("cdn_url")) {
            cdnAddr = configs["cdn_url"] as string;
            if(!cdnAddr.EndsWith("/"))
                cdnAddr += "/";
        }

        // server configs
        string server = Language.ServerName;
        if(configs.ContainsKey("server_" + server))
            LoadConfigs(configs["server_" + server] as Dictionary<string, object>);

        // country configs
        string country = Language.Country;
        // The country layer is skipped when the country string equals the server string.
        if(server != country && configs.ContainsKey("country_" + country))
            LoadConfigs(configs["country_" + country] as Dictionary<string, object>);
    }
    /// <summary>
    /// Gathers what Download needs: configs first, then, only when OBB use is on and a CDN address
    /// exists, SD card state, package name and version, the expansion directory, API level and free
    /// space. An early return sets error and leaves the later fields at their defaults.
    /// </summary>
    void Awake() {
        // find GAv3
        GameObject gago = GameObject.Find("GAv3");
        if(gago != null)    ga = gago.GetComponent<GoogleAnalyticsV3>();
        if(ga == null)      this.LogE("cannot found Google Analytics");

        // load cdn url
        TextAsset configAsset = Resources.Load<TextAsset>("configs");
        // The "configs" TextAsset comes from a Resources folder and is parsed by JsonFx into
        // nested string-keyed dictionaries, which is the shape LoadConfigs expects.
        Dictionary<string, object> configs = JsonFx.Json.JsonReader.Deserialize(configAsset.text) as Dictionary<string, object>;
        LoadConfigs(configs);
        LogD("use obb: " + useObb);
        if(!useObb)
            return;
        // This check comes after LoadConfigs because the address may only be set by a server or
        // country override.
        if(cdnAddr == null) {
            this.LogE("No CDN Address!");
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("No CDN Address"));
            error = "err_no_cdn_addr";
            return;
        }
        else LogD("cdn url: " + cdnAddr);

        // check sdcard
        using(AndroidJavaClass ejc = new AndroidJavaClass("android.os.Environment")) {
            // Android reports a usable external storage volume with the state string "mounted".
            // Any other state stops the setup.
            if(ejc.CallStatic<string>("getExternalStorageState") != "mounted") {
                this.LogE("No SD card!");
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("No SD Card"));
                error = "err_no_sdcard";
                return; // No SD-card!
            }

            string sdcardPath;
            using(AndroidJavaObject edejo = ejc.CallStatic<AndroidJavaObject>("getExternalStorageDirectory")) {
                sdcardPath = edejo.Call<string>("getPath");
            }

            // get package name / version code / version name
            using(AndroidJavaClass upjc = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) {
                AndroidJavaObject upjo = upjc.GetStatic<AndroidJavaObject>("currentActivity");
                packageName = upjo.Call<string>("getPackageName");
                // Flags 0 asks for basic package info. Its versionCode and versionName identify
                // which OBB and which VERSION contents count as current.
                AndroidJavaObject jpackageinfo = upjo.Call<AndroidJavaObject>("getPackageManager").Call<AndroidJavaObject>("getPackageInfo", packageName, 0);
                versionCode = jpackageinfo.Get<int>("versionCode");
                versionName = jpackageinfo.Get<string>("versionName");

                // check obb path
                expansionFilePath = string.Format("{0}/{1}/{2}", sdcardPath, "Android/obb", packageName);
                Directory.CreateDirectory(expansionFilePath);
                string obbFilePath = expansionFilePath + "/" + GetObbFileName();
                LogD(string.Format("obb file path: {0} ({1})", obbFilePath, File.Exists(obbFilePath) ? "is exists" : "is not exists"));
            }
        }
        // get api level
        using(AndroidJavaClass vjc = new AndroidJavaClass("android.os.Build$VERSION")) {
            apiLevel = vjc.GetStatic<int>("SDK_INT");
            android_version = vjc.GetStatic<string>("RELEASE");
            LogD(string.Format("apiLevel : {0}", apiLevel));
        }

        // check free space
        try {
            // Free space is measured on persistentDataPath, the location that receives the
            // duplicate OBB copies and the VERSION file.
            using(AndroidJavaObject statFs = new AndroidJavaObject("android.os.StatFs", Application.persistentDataPath)) {
                if(apiLevel >= 18) {    // JELLY_BEAN_MR2
                    free = statFs.Call<long>("getAvailableBytes");
                }
                else {
                    // getAvailableBytes does not exist below API 18, so free space is block size
                    // times available blocks. Both values are widened to long before multiplying,
                    // so 4096 × 600,000 gives 2,457,600,000 bytes instead of overflowing int.
                    long blockSize = statFs.Call<int>("getBlockSize");
                    long availableBlocks = statFs.Call<int>("getAvailableBlocks");
                    free = blockSize * availableBlocks;
                }
                LogD(string.Format("Free Space : {0:0.##}M", free / 1024.0f / 1024.0f));
            }
        }
        catch(System.Exception e) { this.LogE(e); }

        // move VERSION
        if(File.Exists(expansionFilePath + "/VERSION"))
            File.Move(expansionFilePath + "/VERSION", Application.persistentDataPath + "/VERSION");
    }
    /// <summary>
    /// With VERSION gone, the next Download no longer trusts the local file: it verifies an
    /// existing current OBB against the server MD5, or downloads the file when none exists.
    /// </summary>
    public void InvalidateVersion() {
        string versionFilePath = Application.persistentDataPath + "/VERSION";
        File.Delete(versionFilePath);
    }
    /// <summary>
    /// Resets the public status, then in stage 1 picks a next state from the VERSION file, whose
    /// first line is the version code and second line the version name. A match on both means load.
    /// A mismatch means patch if an OBB for the old code exists in either location, and download
    /// otherwise. A missing VERSION triggers an MD5 check of the current OBB. Stage 2 runs the
    /// chosen coroutine, which sets isDone on success or error on failure.
    /// </summary>
    public IEnumerator Download() {
        isDone = false;
        error = null;
        progress = 0;
        message = string.Empty;
        isObbUpdateNeeded = false;
        if(!useObb) {
            LogD("use obb == false");
            isDone = true;
            yield break;
        }

        // Every stage-1 branch that does not yield break sets this to "load", "download" or
        // "patch". Stage 2 dispatches on it.
        string nextState = null;

        /*****************
         *    STAGE 1    *
         *****************/
        string versionFilePath = Application.persistentDataPath + "/VERSION";
        int curVersionCode = 0;
        string curVersionName = null;
        if(File.Exists(versionFilePath)) {
            try {
                string versionContent = File.ReadAllText(versionFilePath);
                // Both lines are parsed inside the try, so a missing second line or a non-numeric
                // code lands in the corrupted-version branch. For example, content "42\n1.3.0"
                // yields code 42 and name "1.3.0".
                curVersionCode = int.Parse(versionContent.Split('\n')[0]);
                curVersionName = versionContent.Split('\n')[1].Trim();
                if(versionCode == curVersionCode && versionName == curVersionName) {
                    LogD("version matched -> load");
                    nextState = "load";
                }
                else {
                    // The old OBB may survive either as the copy in persistentDataPath or in the
                    // expansion directory. Either one is enough to attempt a patch.
                    string oldObbFileTempPath = Application.persistentDataPath + "/" + GetObbFileName(curVersionCode);
                    string oldObbFilePath = expansionFilePath + "/" + GetObbFileName(curVersionCode);
                    // API 23 or higher with release "6.0" skips patching: older OBBs and VERSION
                    // are cleared and the full file is downloaded.
                    if(apiLevel >= 23 && (android_version == "6.0" || android_version == "6.0.0")) {
                        LogD("Android M can't patch");
                        File.Delete(versionFilePath);
                        DeletePrevObbFiles();
                        nextState = "download";
                    }
                    else if(File.Exists(oldObbFileTempPath) || File.Exists(oldObbFilePath)) {
                        LogD("old obb file found -> patch");
                        nextState = "patch";
                    }
                    else {
                        LogD("no old obb file -> remove version file & download");
                        File.Delete(versionFilePath);
                        DeletePrevObbFiles();
                        nextState = "download";
                    }
                }
            }
            catch(System.Exception e) {
                this.LogE(e);
                LogD("corrupted version file -> remove version file & download");
                File.Delete(versionFilePath);   // corrupted version -> remove version file
                DeletePrevObbFiles();
                nextState = "download";
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Corrupted VERSION").SetEventLabel(curVersionName).SetEventValue(curVersionCode));
            }
        }
        else {
            // Without VERSION, only the OBB named for the installed version code is considered.
            string obbFilePath = expansionFilePath + "/" + GetObbFileName();
            if(File.Exists(obbFilePath)) {
                LogD("no version file BUT obb file exists -> compute checksum");
                message = "computing_checksum";
                string serverChecksum = null;
                // DownloadChecksum fetches v<versionName>.obb.md5. serverChecksum stays null if
                // that fails.
                yield return StartCoroutine(DownloadChecksum(versionName, c => serverChecksum = c));
                if(serverChecksum == null) {    // download checksum failed
                    this.LogE("download server checksum failed: v" + versionName);
                    if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download Checksum Failed").SetEventLabel(curVersionName));
                    error = "err_download";
                    yield break;
                }
                string checksum = null;
                yield return StartCoroutine(ComputeChecksum(obbFilePath, c => checksum = c));
                if(checksum == null) {     // compute checksum failed
                    this.LogE("compute local checksum failed: " + obbFilePath);
                    if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Compute Checksum Failed").SetEventLabel(curVersionName));
                    error = "err_checksum";
                    yield break;
                }
                // Only the first checksum.Length characters of the server text are compared, which
                // is 32 hex digits for MD5. Anything after the hash in the .md5 file, such as a
                // newline, is ignored.
                if(string.Compare(serverChecksum, 0, checksum, 0, checksum.Length) == 0) {
                    LogD("local obb is up to date -> recover version file & load");
                    // Rewriting VERSION means the next run takes the fast "load" path without
                    // hashing the file again.
                    File.WriteAllText(Application.persistentDataPath + "/VERSION", versionCode + "\n" + versionName);
                    nextState = "load";
                }
                else {
                    LogD(string.Format("local({0}: v{1}) != server(v{1}) -> remove obb file & download", obbFilePath, versionName));
                    DeletePrevObbFiles();
                    nextState = "download";
                    if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Corrupted OBB").SetEventLabel(curVersionName).SetEventValue(curVersionCode));
                }
                // This event is logged for both outcomes above, in addition to the specific event.
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Missing VERSION").SetEventLabel(curVersionName).SetEventValue(curVersionCode));
            }
            else {
                LogD("no version file, no obb file -> download");
                // Clears OBBs for codes below the installed one. No current-version file exists
                // here to keep.
                DeletePrevObbFiles();
                nextState = "download";
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Missing OBB").SetEventLabel(curVersionName).SetEventValue(curVersionCode));
            }
        }


        /*****************
         *    STAGE 2    *
         *****************/
        if(nextState == "load") {
            LogD("done -> end of coroutine");
            isDone = true;
        }
        else if(nextState == "download") {
            isObbUpdateNeeded = true;
            yield return StartCoroutine(DownloadObb(versionCode, versionName));
        }
        else if(nextState == "patch") {
            isObbUpdateNeeded = true;
            yield return StartCoroutine(PatchObb(curVersionCode, curVersionName));
        }
        else {
            this.LogE("nextState = ???");
            error = "err_unknown_state";
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Unknown State Error").SetEventLabel(curVersionName).SetEventValue(curVersionCode));
        }
    }
    /// <summary>
    /// Fetches v&lt;name&gt;.obb on a worker thread into the expansion directory as the main OBB
    /// for the given code, and also into persistentDataPath when free space exceeds twice the size.
    /// The worker returns "" on success or an error key, never null, so ret == null means still
    /// running and the loop refreshes progress each frame. On success VERSION is written from the
    /// installed versionCode/versionName fields.
    /// </summary>
    private IEnumerator DownloadObb(int code, string name) {
        message = "downloading";
        string obbFileName = GetObbFileName(code);
        string obbFilePath = expansionFilePath + "/" + obbFileName;
        string obbFileTempPath = Application.persistentDataPath + "/" + obbFileName;
        string url = cdnAddr + "v" + name + ".obb";
        string ret = null;
        // Real elapsed time is used so the throughput and timing events reflect wall-clock
        // duration.
        var t0 = Time.realtimeSinceStartup;
        new Thread(() => { ret = DownloadThread(url, obbFilePath, obbFileTempPath); }).Start();
        while(ret == null) {
            if(totalBytes != 0)
                progress = (float)doneBytes / totalBytes;
            yield return null;
        }
        if(ret == string.Empty) {
            // recover version file
            File.WriteAllText(Application.persistentDataPath + "/VERSION", versionCode + "\n" + versionName);
            LogD("download done -> loading");
            isDone = true;
            if(ga != null) {
                var t1 = Time.realtimeSinceStartup;
                // Throughput in bytes per second is totalBytes divided by elapsed seconds, e.g.
                // 50,000,000 bytes in 25 s gives 2,000,000.
                ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download").SetEventLabel(versionName)
                    .SetEventValue((long)(totalBytes / (t1 - t0))));
                // The timing event takes whole milliseconds, so seconds are multiplied by 1000.
                ga.LogTiming("Android Update", (long)((t1 - t0) * 1000), "Download OBB File", url);
            }
        }
        else {
            LogD("download error -> reset");
            error = "err_download";
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download Failed").SetEventLabel(versionName));
        }
    }
    /// <summary>
    /// Applies the patch list from TracePatches to the old OBB. Each failure before the final move
    /// falls back to a full DownloadObb of the installed version. It first verifies the old file's
    /// MD5 against the server. Then, for each patch, it downloads the patch, runs the native
    /// patcher to produce the next version's file, deletes the inputs, and compares the output's
    /// MD5 with the server's. The result is moved into place and VERSION is rewritten.
    /// </summary>
    private IEnumerator PatchObb(int oldVersionCode, string oldVersionName) {
        // download patch index
        string[] patchFileNames = null;
        // A null list means no usable patch path. TracePatches has already deleted the old OBB
        // copies in most of those cases.
        yield return StartCoroutine(TracePatches(oldVersionCode, oldVersionName, p => patchFileNames = p));
        if(patchFileNames == null) {  // no patch file
            yield return StartCoroutine(DownloadObb(versionCode, versionName));
            yield break;
        }

        // get src checksum
        message = "computing_checksum";
        string serverChecksum = null;
        yield return StartCoroutine(DownloadChecksum(oldVersionName, c => serverChecksum = c));
        if(serverChecksum == null) {    // download checksum failed
            this.LogE("download server checksum failed: v" + oldVersionName + " -> download(newest)");
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download Checksum Failed").SetEventLabel(oldVersionName));
            yield return StartCoroutine(DownloadObb(versionCode, versionName));
            yield break;
        }
        string oldObbFileTempPath = Application.persistentDataPath + "/" + GetObbFileName(oldVersionCode);
        string oldObbFileRealPath = expansionFilePath + "/" + GetObbFileName(oldVersionCode);
        string oldObbFilePath;
        string patchPath;
        string patchTempPath;
        // Patching works next to whichever copy of the old OBB exists, preferring the expansion
        // directory. patchTempPath is the other location, where a duplicate of the source may
        // remain and is deleted after the step.
        if(File.Exists(oldObbFileRealPath)) {
            oldObbFilePath = oldObbFileRealPath;
            patchPath = expansionFilePath;
            patchTempPath = Application.persistentDataPath;
        }
        else {
            oldObbFilePath = oldObbFileTempPath;
            patchPath = Application.persistentDataPath;
            patchTempPath = expansionFilePath;
        }
        string checksum = null;
        yield return StartCoroutine(ComputeChecksum(oldObbFilePath, c => checksum = c));
        if(checksum == null) {     // compute checksum failed
            this.LogE("compute local checksum failed: " + oldObbFilePath + " -> download(newest)");
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Compute Checksum Failed").SetEventLabel(oldVersionName));
            yield return StartCoroutine(DownloadObb(versionCode, versionName));
            yield break;
        }

        // On mismatch, VERSION and both copies of the old OBB are removed, so a later run does not
        // try to patch from the same file again.
        if(string.Compare(serverChecksum, 0, checksum, 0, checksum.Length) != 0) {
            this.LogE(string.Format("local({0}: v{1}) != server(v{1}) -> remove version file & obb file & download(newest)", oldObbFilePath, oldVersionName));
            File.Delete(Application.persistentDataPath + "/VERSION");
            if(File.Exists(oldObbFileTempPath))
                File.Delete(oldObbFileTempPath);
            if(File.Exists(oldObbFileRealPath))
                File.Delete(oldObbFileRealPath);
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Corrupted OBB").SetEventLabel(oldVersionName));
            yield return StartCoroutine(DownloadObb(versionCode, versionName));
            yield break;
        }
        LogD(" src checksum is ok");

        // patch
        string srcFileName = GetObbFileName(oldVersionCode);
        // srcFileName starts as the old main OBB name and becomes "v<version>.obb" after each
        // step, so each step reads the previous step's output.
        for(int pi = 0; pi < patchFileNames.Length; pi++) {
            // download patch file
            message = "downloading_patches";
            string downloadPath = patchPath + "/" + patchFileNames[pi];
            string url = cdnAddr + patchFileNames[pi];
            string ret = null;
            var t0 = Time.realtimeSinceStartup;
            new Thread(() => { ret = DownloadThread(url, downloadPath); }).Start();
            while(ret == null) {
                if(totalBytes != 0)
                    progress = (float)doneBytes / totalBytes;
                yield return null;
            }
            if(ret != string.Empty) {
                this.LogE("download patch file failed: " + patchFileNames[pi] + " -> download(newest)");
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download Patch Failed").SetEventLabel(patchFileNames[pi]));
                yield return StartCoroutine(DownloadObb(versionCode, versionName));
                yield break;
            }
            if(ga != null) {
                var t1 = Time.realtimeSinceStartup;
                ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download Patch").SetEventLabel(patchFileNames[pi])
                    .SetEventValue((long)(totalBytes / (t1 - t0))));
                ga.LogTiming("Android Update", (long)((t1 - t0) * 1000), "Download Patch File", url);
            }

            // get dst version
            string dstv = patchFileNames[pi].Substring(0, patchFileNames[pi].Length - 6).Split('_')[1];

            // patch
            message = "patching";
            string dstChecksum = null;
            string srcPath = patchPath + "/" + srcFileName;
            string srcTempPath = patchTempPath + "/" + srcFileName;
            string dstPath = patchPath + "/" + dstv + ".obb";
            LogD(string.Format("patch start: {0} -> {1} ({2})", srcPath, dstPath, downloadPath));
            using(AndroidJavaClass jc = new AndroidJavaClass("com.fennofen.dungeonlink.DungeonLinkUtils")) {
                // The native patcher reports through OnPatchListener. Its callbacks update
                // doneBytes/totalBytes and finally set dstChecksum to the output's MD5 or to an
                // error text. The loop yields until the value is non-null.
                jc.CallStatic("patch", srcPath, dstPath, downloadPath, new OnPatchListener(this, c => { dstChecksum = c; }));
                while(dstChecksum == null) {
                    if(totalBytes != 0)
                        progress = (float)doneBytes / totalBytes;
                    yield return null;
                }
            }

            // remove patch file
            File.Delete(srcPath);
            File.Delete(downloadPath);

            // remove temporary src file
            if(File.Exists(srcTempPath)) {
                File.Delete(srcTempPath);
            }

            // check checksum
            string dstServerChecksum = null;
            // The leading "v" is stripped because DownloadChecksum adds it back to the file name.
            yield return StartCoroutine(DownloadChecksum(dstv.Substring(1), c => dstServerChecksum = c));
            if(string.Compare(dstServerChecksum, 0, dstChecksum, 0, dstChecksum.Length) != 0) {
                this.LogE(string.Format("corrupted patch result {0}: {1}(local) != {2} -> remove patched obb file & download", dstv, dstChecksum, dstServerChecksum));
                File.Delete(dstPath);
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Patch Failed").SetEventLabel(patchFileNames[pi]));
                yield return StartCoroutine(DownloadObb(versionCode, versionName));
                yield break;
            }

            srcFileName = dstv + ".obb";
        }
        // The duplicate copy in persistentDataPath is made only when free space exceeds twice
        // totalBytes, which here holds the last total reported by the patch listener.
        if(free > totalBytes * 2) File.Copy(patchPath + "/" + srcFileName, Application.persistentDataPath + "/" + GetObbFileName());
        // Renames the final "v<version>.obb" to the main OBB name for the installed code inside
        // the expansion directory.
        File.Move(patchPath + "/" + srcFileName, expansionFilePath + "/" + GetObbFileName());
        File.WriteAllText(Application.persistentDataPath + "/VERSION", versionCode + "\n" + versionName);
        isDone = true;
        if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Patch").SetEventLabel(versionName));
    }
    /// <summary>
    /// Downloads patch.idx, a list of tab-separated file name and size lines, and builds a graph in
    /// which each "vA_vB.patch" sets patches[vA][vB] = size. Starting from the old version, it
    /// follows the highest target version until a node links to the installed version or the chain
    /// breaks. The callback gets the patch file names, or null if the index download fails, the old
    /// version is not listed, no path is found, or more than one patch would be needed. In the last
    /// three cases the old OBB copies are deleted first.
    /// </summary>
    private IEnumerator TracePatches(int oldVersionCode, string oldVersionName, System.Action<string[]> cb) {
        // download index
        string downloadPath = expansionFilePath + "/patch.idx";
        string url = cdnAddr + "patch.idx";
        string ret = null;
        // updateProgress is false so the small index download leaves the shared progress counters
        // alone.
        new Thread(() => { ret = DownloadThread(url, downloadPath, null, false); }).Start();
        while(ret == null)
            yield return null;
        if(ret != string.Empty) {
            this.LogE("download patch index failed");
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Download Patch Index Failed"));
            cb(null);
            yield break;
        }

        // parse index
        string content = File.ReadAllText(downloadPath);
        string[] lines = content.Split('\n');
        Dictionary<string, Dictionary<string, int>> patches = new Dictionary<string, Dictionary<string, int>>();
        int latestVersionSize = 0;
        string oldv = "v" + oldVersionName;
        string newv = "v" + versionName;
        foreach(var line in lines) {
            // Lines with fewer than two tab-separated fields, such as a trailing empty line, are
            // skipped.
            var ts = line.Split('\t');
            if(ts.Length < 2)
                continue;
            var filename = ts[0].Trim();
            int size = int.Parse(ts[1]);
            if(filename.EndsWith(".patch")) {
                // "v1.2_v1.3.patch" splits into "v1.2" and "v1.3". Names with any other number of
                // underscores are rejected.
                var us = filename.Substring(0, filename.Length - 6).Split('_');
                if(us.Length != 2) {
                    this.LogE("corrupted patch file name: " + filename);
                    continue;
                }
                if(!patches.ContainsKey(us[0])) patches[us[0]] = new Dictionary<string, int>();
                patches[us[0]][us[1]] = size;
            }
            else if(filename.EndsWith(".obb")) {
                // The size of the current full OBB is only used for the logged patch-to-full
                // percentage.
                if(filename.StartsWith(newv)) {
                    latestVersionSize = size;
                }
            }
        }

        string oldObbFileTempPath = Application.persistentDataPath + "/" + GetObbFileName(oldVersionCode);
        string oldObbFileRealPath = expansionFilePath + "/" + GetObbFileName(oldVersionCode);
        if(patches.ContainsKey(oldv)) {
            var p = patches[oldv];
            List<string> path = new List<string>();
            path.Add(oldv);
            // Greedy walk: from the current node, step to the highest version it has a patch to.
            // The walk stops when the installed version is directly reachable, a node has no
            // outgoing patches, or the chosen version has no patches of its own.
            while(!p.ContainsKey(newv)) {
                List<string> versions = new List<string>(p.Keys);
                versions.Sort(new VersionComp());
                if(versions.Count == 0)
                    break;
                string nextv = versions[versions.Count - 1];
                if(!patches.ContainsKey(nextv))
                    break;
                p = patches[nextv];
                path.Add(nextv);
            }
            if(p.ContainsKey(newv)) {
                path.Add(newv);
                // The path holds one more node than there are patches, e.g. [v1.2, v1.3] gives one
                // file, "v1.2_v1.3.patch".
                string[] patchFileNames = new string[path.Count - 1];
                int totalSize = 0;
                for(int i = 0; i < path.Count - 1; i++) {
                    int size = patches[path[i]][path[i + 1]];
                    totalSize += size;
                    patchFileNames[i] = path[i] + "_" + path[i + 1] + ".patch";
                    LogD(string.Format("patch path[{0}]: {1} ({2} bytes)", i, patchFileNames[i], size));
                }
                // The percentage is logged as -1 when the index lists no full OBB for the
                // installed version.
                LogD(string.Format("total patch size: {0} \t lastest version size: {1} \t {2:0.##}%", totalSize, latestVersionSize, latestVersionSize > 0 ? (float)totalSize / latestVersionSize * 100 : -1));

                // A path of only old and new versions has a count of 2, so anything longer than a
                // single patch is refused and the caller downloads instead.
                if(path.Count > 2) {    // too many patch files -> should be downloaded
                    LogD("too many steps to patch -> download");
                    if(File.Exists(oldObbFileTempPath)) File.Delete(oldObbFileTempPath);
                    if(File.Exists(oldObbFileRealPath)) File.Delete(oldObbFileRealPath);
                    cb(null);
                    if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Max Patch Steps Exceeded")
                        .SetEventLabel(oldv + "_" + newv).SetEventValue(path.Count));
                    yield break;
                }
                cb(patchFileNames);
            }
            else {
                LogD("no patch path found: " + oldv + " -> " + newv);
                if(File.Exists(oldObbFileTempPath)) File.Delete(oldObbFileTempPath);
                if(File.Exists(oldObbFileRealPath)) File.Delete(oldObbFileRealPath);
                cb(null);
                if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("No Patch Path Found").SetEventLabel(versionName));
                yield break;
            }
        }
        else {
            LogD("cannot found old version(" + oldv + ") in patch index");
            if(File.Exists(oldObbFileTempPath)) File.Delete(oldObbFileTempPath);
            if(File.Exists(oldObbFileRealPath)) File.Delete(oldObbFileRealPath);
            cb(null);
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Cannot Found In Index").SetEventLabel(oldVersionName));
            yield break;
        }
    }
    /// <summary>
    /// Orders version strings numerically part by part after dropping a leading "v". "v1.10" sorts
    /// above "v1.9" because 10 &gt; 9, although a plain string sort would put it below. When the
    /// shared parts are equal, the string with more parts is larger, so "1.2.1" &gt; "1.2".
    /// </summary>
    public class VersionComp:IComparer<string> {
        public int Compare(string a, string b) {
            if(a.StartsWith("v")) a = a.Substring(1);
            if(b.StartsWith("v")) b = b.Substring(1);
            string[] aa = a.Split('.');
            string[] bb = b.Split('.');
            for(int i = 0; i < Mathf.Min(aa.Length, bb.Length); i++) {
                int an = int.Parse(aa[i]);
                int bn = int.Parse(bb[i]);
                if(an < bn) return -1;
                if(an > bn) return 1;
            }
            return aa.Length.CompareTo(bb.Length);
        }
    }
    /// <summary>
    /// -1 stands for the installed versionCode. Code 42 with package com.example.app gives
    /// "main.42.com.example.app.obb".
    /// </summary>
    private string GetObbFileName(int version = -1) {
        if(version == -1)
            version = versionCode;
        return string.Format("main.{0}.{1}.obb", version, packageName);
    }
    /// <summary>
    /// Removes main OBBs for each code from 0 to versionCode - 1 in both persistentDataPath and the
    /// expansion directory, keeping the current version's file. The work grows with versionCode:
    /// two existence checks per code.
    /// </summary>
    private void DeletePrevObbFiles() {
        for(int i = 0; i < versionCode; i++) {
            string obbFileTempPath = Application.persistentDataPath + "/" + GetObbFileName(i);
            string obbFilePath = expansionFilePath + "/" + GetObbFileName(i);
            if(File.Exists(obbFileTempPath)) File.Delete(obbFileTempPath);
            if(File.Exists(obbFilePath)) File.Delete(obbFilePath);
        }
    }

    /// <summary>
    /// Hashes the file on a worker thread. An empty string marks failure inside the coroutine
    /// because null already means still running. The callback receives null for failure.
    /// </summary>
    private IEnumerator ComputeChecksum(string path, System.Action<string> cb) {
        string checksum = null;
        new Thread(() => {
            try { checksum = ComputeChecksum(path); }
            catch(System.Exception e) { this.LogE(e); checksum = string.Empty; }
        }).Start();
        while(checksum == null) {
            if(totalBytes != 0)
                progress = (float)doneBytes / totalBytes;
            yield return null;
        }
        cb(checksum != string.Empty ? checksum : null);
    }
    /// <summary>
    /// Returns "" for a missing file. Otherwise it resets the shared counters to the file length
    /// and feeds the MD5 in 8192-byte chunks, advancing doneBytes so the polling loop can show
    /// progress.
    /// </summary>
    private string ComputeChecksum(string path) {
        if(!File.Exists(path))
            return string.Empty;
        using(MD5 md5 = MD5.Create()) {
            using(FileStream fs = File.OpenRead(path)) {
                System.DateTime time = System.DateTime.Now;
                Interlocked.Exchange(ref doneBytes, 0);
                Interlocked.Exchange(ref totalBytes, (int)fs.Length);
                byte[] buffer = new byte[8192];
                int r;
                while((r = fs.Read(buffer, 0, buffer.Length)) > 0) {
                    md5.TransformBlock(buffer, 0, r, buffer, 0);
                    Interlocked.Add(ref doneBytes, r);
                }
                md5.TransformFinalBlock(buffer, 0, 0);
                byte[] hash = md5.Hash;
                string local = string.Empty;
                for(int j = 0; j < hash.Length; j++)
                    local += string.Format("{0:x2}", hash[j]);
                LogD("compute hash: " + local + "\ncompute time: " + (System.DateTime.Now - time));
                return local;
            }
        }
    }

    /// <summary>
    /// Saves v&lt;name&gt;.obb.md5 into the expansion directory and passes its whole text to the
    /// callback, or null if the download failed.
    /// </summary>
    private IEnumerator DownloadChecksum(string name, System.Action<string> cb) {
        string checksumFileName = "v" + name + ".obb.md5";
        string checksumFilePath = expansionFilePath + "/" + checksumFileName;
        string checksumUrl = cdnAddr + checksumFileName;
        string ret = null;
        new Thread(() => { ret = DownloadThread(checksumUrl, checksumFilePath, null, false); }).Start();
        while(ret == null)
            yield return null;
        cb(ret == string.Empty ? File.ReadAllText(checksumFilePath) : null);
    }

    /// <summary>
    /// Reads the HTTP status line one character at a time up to CR and takes the second
    /// space-separated field as the code: "HTTP/1.1 200 OK" gives 200. It then consumes the LF so
    /// ReadHeaders starts at the first header.
    /// </summary>
    private int ReadStatusCode(Stream stream) {
        int code = 0;
        BinaryReader br = new BinaryReader(stream, Encoding.UTF8);
        StringBuilder sb = new StringBuilder();
        while(true) {
            char ch = br.ReadChar();
            if(ch == '\r') {
                string[] ts = sb.ToString().Split(' ');
                code = int.Parse(ts[1]);
                br.ReadChar();
                break;
            }
            else
                sb.Append(ch);
        }
        return code;
    }
    /// <summary>
    /// Collects "Name: value" lines until the empty line that ends the headers, splitting at the
    /// first colon. Keys keep their exact case, so DownloadThread's lookup of "Content-Length"
    /// needs that spelling. A repeated header name makes Add throw, which DownloadThread treats as
    /// a failed download.
    /// </summary>
    private Dictionary<string, string> ReadHeaders(Stream stream) {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        BinaryReader br = new BinaryReader(stream, Encoding.UTF8);
        StringBuilder sb = new StringBuilder();
        while(true) {
            char ch = br.ReadChar();
            if(ch == '\r') {
                br.ReadChar();
                if(sb.Length == 0)
                    break;
                var header = sb.ToString().Trim();
                int index = header.IndexOf(':');
                var key = header.Substring(0, index).Trim();
                var value = header.Substring(index + 1, header.Length - index - 1).Trim();
                headers.Add(key, value);
                sb.Remove(0, sb.Length);
            }
            else
                sb.Append(ch);
        }
        return headers;
    }
    /// <summary>
    /// Accepts the server certificate only when the TLS stack reports no policy errors.
    /// </summary>
    private static System.Net.Security.RemoteCertificateValidationCallback certificateValidation = (sender, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;
    /// <summary>
    /// Sends a minimal HTTP/1.1 GET over a TcpClient, wrapped in TLS for https, and writes exactly
    /// Content-Length bytes to dst. It also writes them to dst2 when one is given and free space
    /// exceeds twice the length. Returns "" on success and "err_download" on any exception,
    /// including a non-200 status, no Content-Length, or an early close. When updateProgress is
    /// true it resets and advances the shared counters.
    /// </summary>
    private string DownloadThread(string url, string dst, string dst2 = null, bool updateProgress = true) {
        TcpClient tc = new TcpClient();
        try {
            var u = new System.Uri(url);
            tc.Connect(u.Host, u.Port);
            Stream stream = tc.GetStream();
            if(u.Scheme == "https") {
                stream = new System.Net.Security.SslStream(stream, false, certificateValidation);
                (stream as System.Net.Security.SslStream).AuthenticateAsClient(u.Host);
            }
            string req =
                "GET " + u.AbsolutePath + " HTTP/1.1\r\n" +
                "Host: " + u.Host + ":" + u.Port + "\r\n" +
                "User-Agent: DungeonLink\r\n" +
                "Connection: keep-alive\r\n" +
                "\r\n";
            byte[] bytes = Encoding.UTF8.GetBytes(req);
            stream.Write(bytes, 0, bytes.Length);
            int statusCode = ReadStatusCode(stream);
            var headers = ReadHeaders(stream);
            if(statusCode != 200)
                throw new System.Exception("Status Code: " + statusCode);
            // Without Content-Length, length stays -1 and the else branch throws, so chunked
            // responses always fail.
            int length = -1;
            string cl;
            if(headers.TryGetValue("Content-Length", out cl)) {
                length = int.Parse(cl);
            }
            LogD(string.Format("url: {0}\tlength: {1:0.##}M", url, length / 1024.0f / 1024.0f));
            if(updateProgress) {
                Interlocked.Exchange(ref doneBytes, 0);
                Interlocked.Exchange(ref totalBytes, length);
            }
            if(length != -1) {
                BufferedStream bs = new BufferedStream(stream, 16384);
                BufferedStream file = new BufferedStream(new FileStream(dst, FileMode.Create), 16384);
                BufferedStream file2 = null;
                if(dst2 != null && free > length * 2)
                    file2 = new BufferedStream(new FileStream(dst2, FileMode.Create), 16384);
                byte[] buffer = new byte[16384];
                int remain = length;
                // Each read asks for at most min(remain, 16384) bytes. A 40,000-byte body takes at
                // least three reads: 16,384, 16,384 and 7,232.
                while(remain > 0) {
                    int read = bs.Read(buffer, 0, Mathf.Min(remain, buffer.Length));
                    if(read <= 0)
                        throw new System.Exception("Connection closed");
                    remain -= read;
                    file.Write(buffer, 0, read);
                    if(file2 != null)
                        file2.Write(buffer, 0, read);
                    if(updateProgress)
                        Interlocked.Add(ref doneBytes, read);
                }
                file.Close();
                if(file2 != null)
                    file2.Close();
            }
            else {
                throw new System.Exception("Cannot support: Transfer-Encoding: chunked");
            }
        }
        catch(ThreadInterruptedException) {
            return "err_download";
        }
        catch(System.Exception e) {
            this.LogE(e);
            if(ga != null)      ga.LogEvent(new EventHitBuilder().SetEventCategory("Android Update").SetEventAction("Exception: " + url).SetEventLabel(e.ToString()));
            return "err_download";
        }
        finally {
            tc.Close();
            tc = null;
        }
        return string.Empty;
    }
    private void LogD(string log) {
        Debug.Log(log);
    }
    /// <summary>
    /// Generic, so both strings and exceptions can be passed straight to Debug.LogError.
    /// </summary>
    private void LogE<T>(T log) {
        Debug.LogError(log);
    }
    /// <summary>
    /// Unity proxy for the Java listener interface given to the native patch call. Java invokes
    /// onProgress, onError and onFinish by name, so these method names and parameter types must
    /// match that interface. The constructor resets doneBytes so each patch step's progress starts
    /// at 0.
    /// </summary>
    public class OnPatchListener:AndroidJavaProxy {
        private AndroidPatcher parent;
        private System.Action<string> cb;
        public OnPatchListener(AndroidPatcher parent, System.Action<string> cb) : base("com.fennofen.dungeonlink.DungeonLinkUtils$OnPatchListener") {
            this.parent = parent;
            this.cb = cb;
            Interlocked.Exchange(ref parent.doneBytes, 0);
        }
        private void onProgress(int done, int total) {
            Interlocked.Exchange(ref parent.doneBytes, done);
            Interlocked.Exchange(ref parent.totalBytes, total);
        }
        /// <summary>
        /// Passes a non-null text so PatchObb's waiting loop ends. That text cannot match a hex
        /// MD5, so the checksum comparison falls back to a full download.
        /// </summary>
        private void onError(int code) {
            Debug.LogError("patch error: " + code);
            cb("error!");
        }
        /// <summary>
        /// The MD5 of the patched output becomes dstChecksum in PatchObb.
        /// </summary>
        private void onFinish(string md5hash) {
            Debug.Log("patch finish: " + md5hash);
            cb(md5hash);
        }
    }
}
