/*
 * Checks how AndroidPatcher decides whether to fetch the OBB, using a Phone that fakes the SD
 * card, the app's files and a local CDN. Each test builds a fresh Phone, then either starts the
 * patcher through Awake (Start) or also runs Download frame by frame (Run). It then checks isDone,
 * isObbUpdateNeeded and error, the VERSION file's "code\nname" text, and which CDN names were
 * requested. The cases cover per-language and per-country config blocks, startup errors, an
 * up-to-date, missing, corrupted or invalidated VERSION, and a first install.
 */
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

public class DownloadTests {
    [Fact]
    public void ServerAndCountryBlocksOverrideTheConfigs() {
        // The culture is saved because the test switches it to ko-KR, and the finally puts it back
        // so later tests on this thread see the old one.
        CultureInfo culture = CultureInfo.CurrentCulture;
        try {
            using Phone phone = new Phone();
            CultureInfo.CurrentCulture = new CultureInfo("ko-KR");
            phone.Configs("{\"cdn_url\": \"http://a\", \"server_ko\": {\"use_obb\": false, \"cdn_url\": \"http://b\"}, "
                + "\"server_en\": {\"cdn_url\": \"http://e\"}, \"country_kr\": {\"cdn_url\": \"http://c\"}}");
            AndroidPatcher patcher = phone.Start();
            Assert.Equal("http://c/", AndroidPatcher.cdnAddr);
            // Download is enumerated directly rather than as a coroutine; MoveNext returning false
            // means it ended without a single yield.
            Assert.False(patcher.Download().MoveNext());    // use_obb false: ends at once, done
            Assert.True(patcher.isDone);
            Assert.Null(patcher.error);
        }
        finally {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void StartupErrors() {
        using Phone phone = new Phone();
        phone.Configs("{\"use_obb\": true}");
        // A config with no cdn_url makes Awake itself report the error.
        Assert.Equal("err_no_cdn_addr", phone.Start().error);

        phone.Configs("{\"cdn_url\": \"" + phone.cdnUrl + "\"}");
        // A state other than "mounted" gives err_no_sdcard; the next Phone resets it to "mounted".
        AndroidDevice.storageState = "removed";
        Assert.Equal("err_no_sdcard", phone.Start().error);
    }

    [Fact]
    public void UpToDateVersionLoadsWithoutFetching() {
        using Phone phone = new Phone();
        File.WriteAllText(Path.Combine(phone.ObbFolder, "VERSION"), "1\n1.0");    // left in the OBB folder
        // The VERSION matches the phone's defaults (code 1, name "1.0"), so the test expects it
        // moved to the files folder and nothing fetched.
        AndroidPatcher patcher = phone.Run();
        Assert.False(File.Exists(Path.Combine(phone.ObbFolder, "VERSION")));
        Assert.Equal("1\n1.0", File.ReadAllText(phone.VersionFile));
        Assert.True(patcher.isDone);
        Assert.False(patcher.isObbUpdateNeeded);
        Assert.Empty(phone.requested);
    }

    [Fact]
    public void FirstInstallDownloadsTheObb() {
        using Phone phone = new Phone();
        // The CDN folder is still empty here, so every request gets a 404.
        Assert.Equal("err_download", phone.Run().error);    // not on the CDN

        byte[] obb = Phone.Bytes(100000, 1);
        phone.Publish("1.0", obb);
        AndroidPatcher patcher = phone.Run();
        Assert.Null(patcher.error);
        Assert.True(patcher.isDone);
        Assert.True(patcher.isObbUpdateNeeded);
        Assert.Equal(obb, File.ReadAllBytes(phone.Obb(1)));
        Assert.Equal(obb, File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "main.1." + Phone.package + ".obb")));
        Assert.Equal("1\n1.0", File.ReadAllText(phone.VersionFile));
    }

    [Fact]
    public void MissingVersionChecksTheObbByChecksum() {
        using Phone phone = new Phone();
        byte[] obb = Phone.Bytes(100000, 1);
        File.WriteAllBytes(phone.Obb(1), obb);
        // With no VERSION beside an existing OBB, the patcher needs the CDN's md5 to check it, and
        // fails without one.
        Assert.Equal("err_download", phone.Run().error);    // no md5 on the CDN

        phone.Publish("1.0", obb);
        AndroidPatcher patcher = phone.Run();
        Assert.True(patcher.isDone);
        Assert.False(patcher.isObbUpdateNeeded);
        Assert.Equal("1\n1.0", File.ReadAllText(phone.VersionFile));
        // The checksum matched, so only the md5, not the OBB, should have been fetched.
        Assert.DoesNotContain("v1.0.obb", phone.requested);

        File.Delete(phone.VersionFile);
        // FileShare.None holds the OBB open exclusively, so the patcher cannot hash it and reports
        // err_checksum.
        using(File.Open(phone.Obb(1), FileMode.Open, FileAccess.Read, FileShare.None))    // the obb can't be read
            Assert.Equal("err_checksum", phone.Run().error);
        // A different seed gives different bytes and so a different md5, which should trigger a
        // fresh download.
        File.WriteAllBytes(phone.Obb(1), Phone.Bytes(100000, 2));    // differs from the CDN's
        patcher = phone.Run();
        Assert.True(patcher.isDone);
        Assert.True(patcher.isObbUpdateNeeded);
        Assert.Equal(obb, File.ReadAllBytes(phone.Obb(1)));
        Assert.Contains("v1.0.obb", phone.requested);
    }

    [Fact]
    public void CorruptedVersionIsRemovedAndTheObbDownloaded() {
        using Phone phone = new Phone();
        byte[] obb = Phone.Bytes(100000, 1);
        phone.Publish("1.0", obb);
        // "garbage" is not in the "code\nname" form the patcher writes.
        File.WriteAllText(phone.VersionFile, "garbage");
        AndroidPatcher patcher = phone.Run();
        Assert.True(patcher.isDone);
        Assert.Equal(obb, File.ReadAllBytes(phone.Obb(1)));
        Assert.Equal("1\n1.0", File.ReadAllText(phone.VersionFile));
    }

    [Fact]
    public void InvalidateVersionMakesTheNextDownloadCheckTheObb() {
        using Phone phone = new Phone();
        phone.Publish("1.0", Phone.Bytes(100000, 1));
        File.Copy(Path.Combine(phone.cdn, "v1.0.obb"), phone.Obb(1));
        File.WriteAllText(phone.VersionFile, "1\n1.0");
        AndroidPatcher patcher = phone.Start();
        patcher.InvalidateVersion();
        Assert.False(File.Exists(phone.VersionFile));
        phone.Download(patcher);
        Assert.True(patcher.isDone);
        // The OBB copied from the CDN still matches, so the md5 should be the only request.
        Assert.Equal(new[] { "v1.0.obb.md5" }, phone.requested);
    }
}
