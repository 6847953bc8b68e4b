/*
 * Checks the update from version 1 "1.0" to 2 "1.1". Prepare leaves the phone on the old OBB and
 * VERSION, and publishes both OBBs, a bsdiff patch between them and patch.idx. AssertUpdated
 * checks the shared outcome: the new OBB under code 2, the old one gone and VERSION "2\n1.1". The
 * requested list then tells whether the patch or the full v1.1.obb was used, including when the
 * patch cannot apply or on SDK 23. The last test checks VersionComp's ordering.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

public class PatchTests {
    // the phone has VERSION "1\n1.0" and its OBB, the package is now 2 "1.1"; the CDN holds both OBBs with their
    // md5s, the bsdiff patch between them and patch.idx
    private static byte[] Prepare(Phone phone) {
        byte[] oldObb = Phone.Bytes(200000, 1);
        // The new OBB is the old one with 3000 other bytes inserted at offset 100000, so it is
        // 203000 bytes long.
        byte[] newObb = [.. oldObb[..100000], .. Phone.Bytes(3000, 2), .. oldObb[100000..]];
        phone.Publish("1.0", oldObb);
        phone.Publish("1.1", newObb);
        string patch = Path.Combine(phone.cdn, "v1.0_v1.1.patch");
        // Needs the bsdiff tool on the path; WaitForExit makes sure the patch exists before its
        // length is read.
        Process.Start("bsdiff", [Path.Combine(phone.cdn, "v1.0.obb"), Path.Combine(phone.cdn, "v1.1.obb"), patch]).WaitForExit();
        // Each patch.idx line is the patch's name, a tab, its size in bytes and a newline.
        File.WriteAllText(Path.Combine(phone.cdn, "patch.idx"), "v1.0_v1.1.patch\t" + new FileInfo(patch).Length + "\n");
        File.WriteAllBytes(phone.Obb(1), oldObb);
        File.WriteAllText(phone.VersionFile, "1\n1.0");
        return newObb;
    }

    private static void AssertUpdated(Phone phone, AndroidPatcher patcher, byte[] newObb) {
        Assert.True(patcher.isDone);
        Assert.True(patcher.isObbUpdateNeeded);
        Assert.Equal(newObb, File.ReadAllBytes(phone.Obb(2)));
        Assert.False(File.Exists(phone.Obb(1)));
        Assert.Equal("2\n1.1", File.ReadAllText(phone.VersionFile));
    }

    [Fact]
    public void OlderVersionIsPatched() {
        using Phone phone = new Phone(2, "1.1");
        byte[] newObb = Prepare(phone);
        AssertUpdated(phone, phone.Run(), newObb);
        Assert.Contains("v1.0_v1.1.patch", phone.requested);
        Assert.DoesNotContain("v1.1.obb", phone.requested);
    }

    [Theory]
    [InlineData("corrupt patch")]
    [InlineData("no path in patch.idx")]
    [InlineData("old obb differs")]
    public void FallsBackToFullDownload(string fault) {
        using Phone phone = new Phone(2, "1.1");
        byte[] newObb = Prepare(phone);
        if(fault == "corrupt patch") {
            string patch = Path.Combine(phone.cdn, "v1.0_v1.1.patch");
            // Keeps the 32-byte bsdiff header and replaces everything after it with 1000 random
            // bytes, so the patch parses but cannot rebuild the new OBB.
            File.WriteAllBytes(patch, [.. File.ReadAllBytes(patch)[..32], .. Phone.Bytes(1000, 3)]);
        }
        else if(fault == "no path in patch.idx")
            File.WriteAllText(Path.Combine(phone.cdn, "patch.idx"), "v0.9_v1.1.patch\t100\n");
        else
            File.WriteAllBytes(phone.Obb(1), Phone.Bytes(200000, 4));
        // Every fault is expected to end the same as a patch, but through the full download.
        AssertUpdated(phone, phone.Run(), newObb);
        Assert.Contains("v1.1.obb", phone.requested);
    }

    [Fact]
    public void AndroidMarshmallowDownloadsInsteadOfPatching() {
        using Phone phone = new Phone(2, "1.1");
        byte[] newObb = Prepare(phone);
        // With SDK 23 the test expects a single request, v1.1.obb: no patch.idx and no md5.
        AndroidDevice.sdkInt = 23;
        AndroidDevice.release = "6.0";
        AssertUpdated(phone, phone.Run(), newObb);
        Assert.Equal(new[] { "v1.1.obb" }, phone.requested);
    }

    [Fact]
    public void VersionCompOrdersPartByPartNumerically() {
        List<string> versions = new List<string> { "v1.10", "1.2.1", "v1.9", "1.2" };
        versions.Sort(new AndroidPatcher.VersionComp());
        // Parts compare as numbers and a leading "v" is skipped, so "v1.9" comes before "v1.10",
        // unlike plain string order, and "1.2" comes before its extension "1.2.1".
        Assert.Equal(new[] { "1.2", "1.2.1", "v1.9", "v1.10" }, versions);
    }
}
