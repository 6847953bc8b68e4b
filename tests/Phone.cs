/*
 * Builds a throwaway phone for one test in a fresh temporary root holding sdcard, files, Resources
 * and cdn folders. It resets the static settings of AndroidDevice, Application, Resources and
 * AndroidPatcher.cdnAddr to known values, and serves the cdn folder over HTTP on a free loopback
 * port. Start adds an AndroidPatcher, running its Awake; Download drives the coroutine through
 * StepFrame with a 60-second limit; Run does both. Serve records each requested path so tests can
 * tell what was fetched. Dispose closes the listener and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using Xunit;

// The tests share the stand-ins' static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A phone set up in a temporary folder, and a CDN that serves its cdn folder on 127.0.0.1, as the example joins them.
public sealed class Phone : IDisposable {
    public const string package = "com.fennofen.dungeonlink";
    public readonly string root = Directory.CreateTempSubdirectory("phone").FullName;
    public readonly string cdn;
    public readonly string cdnUrl;
    /// <summary>
    /// Filled by the Serve thread under a lock; tests read it only after Download has ended.
    /// </summary>
    public readonly List<string> requested = new List<string>();
    private readonly HttpListener listener = new HttpListener();

    /// <summary>
    /// The GAv3 object is made once per run, since the stub keeps every GameObject in a static list
    /// that is never cleared.
    /// </summary>
    static Phone() {
        new GameObject("GAv3").AddComponent<GoogleAnalyticsV3>();
    }

    public Phone(int versionCode = 1, string versionName = "1.0") {
        cdn = Directory.CreateDirectory(Path.Combine(root, "cdn")).FullName;
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // HttpListener.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        cdnUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        listener.Prefixes.Add(cdnUrl);
        listener.Start();
        // A background thread cannot keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();

        Resources.folder = Directory.CreateDirectory(Path.Combine(root, "Resources")).FullName;
        Configs("{\"use_obb\": true, \"cdn_url\": \"" + cdnUrl + "\"}");
        // cdnAddr is static and would otherwise keep the previous test's address.
        AndroidPatcher.cdnAddr = null;
        AndroidDevice.storageState = "mounted";
        AndroidDevice.storagePath = Path.Combine(root, "sdcard");
        Directory.CreateDirectory(ObbFolder);
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
        AndroidDevice.packageName = package;
        AndroidDevice.versionCode = versionCode;
        AndroidDevice.versionName = versionName;
        // Put back because one test switches the device to SDK 23 "6.0".
        AndroidDevice.sdkInt = 19;
        AndroidDevice.release = "4.4";
    }

    public string VersionFile => Path.Combine(Application.persistentDataPath, "VERSION");
    public string ObbFolder => Path.Combine(AndroidDevice.storagePath, "Android/obb", package);
    public string Obb(int code) => Path.Combine(ObbFolder, "main." + code + "." + package + ".obb");

    public void Configs(string json) {
        File.WriteAllText(Path.Combine(Resources.folder, "configs.json"), json);
    }

    // v<name>.obb and its md5sum line on the CDN
    public void Publish(string name, byte[] obb) {
        File.WriteAllBytes(Path.Combine(cdn, "v" + name + ".obb"), obb);
        // Written in md5sum's layout: 32 lowercase hex digits, two spaces, the file name and a
        // newline.
        File.WriteAllText(Path.Combine(cdn, "v" + name + ".obb.md5"), Convert.ToHexStringLower(MD5.HashData(obb)) + "  v" + name + ".obb\n");
    }

    public static byte[] Bytes(int length, int seed) {
        byte[] bytes = new byte[length];
        // A fixed seed gives the same bytes on every call, so Bytes(100000, 1) twice compare equal
        // while another seed differs.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    // Awake runs
    public AndroidPatcher Start() {
        return new GameObject("AndroidPatcher").AddComponent<AndroidPatcher>();
    }

    // Download() as a coroutine, frame by frame until it has ended
    public void Download(AndroidPatcher patcher) {
        // StartCoroutine already runs the routine up to its first yield.
        patcher.StartCoroutine(patcher.Download());
        Stopwatch clock = Stopwatch.StartNew();
        while(MonoBehaviour.StepFrame()) {
            // Fails the test rather than looping forever when the coroutine never ends.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "Download() did not end");
            Thread.Sleep(1);
        }
    }

    public AndroidPatcher Run() {
        AndroidPatcher patcher = Start();
        Assert.Null(patcher.error);
        Download(patcher);
        return patcher;
    }

    private void Serve() {
        while(true) {
            HttpListenerContext context;
            try {
                // GetContext throws once Dispose closes the listener, which ends this thread.
                context = listener.GetContext();
            }
            catch(Exception) {
                return;
            }
            // For example "/v1.0.obb.md5" becomes "v1.0.obb.md5", looked up directly in the cdn
            // folder.
            string name = context.Request.Url.AbsolutePath.TrimStart('/');
            lock(requested)
                requested.Add(name);
            string path = Path.Combine(cdn, name);
            if(File.Exists(path)) {
                byte[] body = File.ReadAllBytes(path);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() {
        listener.Close();
        // Deletes recursively, taking the sdcard, files, Resources and cdn folders with it.
        Directory.Delete(root, true);
    }
}
