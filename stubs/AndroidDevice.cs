// Stand-in for the phone, which can't be had here: answers the Android calls that AndroidPatcher makes through
// AndroidJavaClass and AndroidJavaObject, from settings that the host (the example or a test) sets.
using System;
using System.IO;

namespace UnityEngine {
    public static class AndroidDevice {
        public static string storageState = "mounted";
        public static string storagePath;
        public static string packageName;
        public static int versionCode;
        public static string versionName;
        public static int sdkInt = 19;
        public static string release = "4.4";
        private const int blockSize = 4096;

        // the value of a method or field of className; args are those the object was created with
        internal static object Answer(string className, string member, object[] args) {
            switch(className + "." + member) {
                case "android.os.Environment.getExternalStorageState": return storageState;
                case "android.os.Environment.getExternalStorageDirectory": return new AndroidJavaObject("java.io.File", storagePath);
                case "java.io.File.getPath": return args[0];
                case "com.unity3d.player.UnityPlayer.currentActivity": return new AndroidJavaObject("android.app.Activity");
                case "android.app.Activity.getPackageName": return packageName;
                case "android.app.Activity.getPackageManager": return new AndroidJavaObject("android.content.pm.PackageManager");
                // Any package name gives this app's info here, unlike Android, which throws
                // NameNotFoundException for a package that is not installed.
                case "android.content.pm.PackageManager.getPackageInfo": return new AndroidJavaObject("android.content.pm.PackageInfo");
                case "android.content.pm.PackageInfo.versionCode": return versionCode;
                case "android.content.pm.PackageInfo.versionName": return versionName;
                case "android.os.Build$VERSION.SDK_INT": return sdkInt;
                case "android.os.Build$VERSION.RELEASE": return release;
                case "android.os.StatFs.getAvailableBytes": return new DriveInfo((string)args[0]).AvailableFreeSpace;
                case "android.os.StatFs.getBlockSize": return blockSize;
                case "android.os.StatFs.getAvailableBlocks": return (int)(new DriveInfo((string)args[0]).AvailableFreeSpace / blockSize);
                default: throw new Exception("java.lang.NoSuchMethodError: " + className + "." + member);
            }
        }
    }
}
