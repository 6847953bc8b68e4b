package com.fennofen.dungeonlink;

import java.io.BufferedOutputStream;
import java.io.ByteArrayInputStream;
import java.io.DataInputStream;
import java.io.FileNotFoundException;
import java.io.FileOutputStream;
import java.io.IOException;
import java.io.OutputStream;
import java.nio.file.Files;
import java.nio.file.NoSuchFileException;
import java.nio.file.Paths;
import java.security.DigestOutputStream;
import java.security.MessageDigest;

import org.apache.commons.compress.compressors.bzip2.BZip2CompressorInputStream;

public class DungeonLinkUtils {
    public interface OnPatchListener {
        void onProgress(int done, int total);
        void onError(int code);
        void onFinish(String md5hash);
    }

    public static final int ERROR_NO_FILE = 1;
    public static final int ERROR_CORRUPT_PATCH = 2;

    // applies the bsdiff patch to src and writes dst on a thread of its own; the listener gets dst's md5 or an error
    public static void patch(final String src, final String dst, final String patch, final OnPatchListener listener) {
        new Thread(new Runnable() {
            public void run() {
                String md5hash;
                try {
                    md5hash = applyPatch(src, dst, patch, listener);
                } catch (NoSuchFileException | FileNotFoundException e) {
                    listener.onError(ERROR_NO_FILE);
                    return;
                } catch (Exception e) {
                    listener.onError(ERROR_CORRUPT_PATCH);
                    return;
                }
                listener.onFinish(md5hash);
            }
        }).start();
    }

    // BSDIFF40: a header of the magic and three lengths, then the bzip2 blocks of control, diff and extra data
    private static String applyPatch(String src, String dst, String patch, OnPatchListener listener) throws Exception {
        byte[] old = Files.readAllBytes(Paths.get(src));
        byte[] p = Files.readAllBytes(Paths.get(patch));
        if (p.length < 32 || !new String(p, 0, 8, "US-ASCII").equals("BSDIFF40"))
            throw new IOException("not a bsdiff patch");
        long ctrlLength = offtin(p, 8), diffLength = offtin(p, 16), newSize = offtin(p, 24);
        if (ctrlLength < 0 || diffLength < 0 || newSize < 0 || 32 + ctrlLength + diffLength > p.length)
            throw new IOException("corrupt patch header");
        DataInputStream ctrl = bzip2(p, 32, ctrlLength);
        DataInputStream diff = bzip2(p, 32 + ctrlLength, diffLength);
        DataInputStream extra = bzip2(p, 32 + ctrlLength + diffLength, p.length - 32 - ctrlLength - diffLength);

        MessageDigest md5 = MessageDigest.getInstance("MD5");
        byte[] control = new byte[24];
        long newPos = 0, oldPos = 0;
        try (OutputStream out = new DigestOutputStream(new BufferedOutputStream(new FileOutputStream(dst)), md5)) {
            while (newPos < newSize) {
                ctrl.readFully(control);
                long add = offtin(control, 0), copy = offtin(control, 8), seek = offtin(control, 16);
                if (add < 0 || copy < 0 || newPos + add + copy > newSize)
                    throw new IOException("corrupt patch control");
                // add the diff bytes to the old file's, then copy the extra bytes
                byte[] bytes = new byte[(int) add];
                diff.readFully(bytes);
                for (int i = 0; i < add; i++)
                    if (oldPos + i >= 0 && oldPos + i < old.length)
                        bytes[i] += old[(int) (oldPos + i)];
                out.write(bytes);
                bytes = new byte[(int) copy];
                extra.readFully(bytes);
                out.write(bytes);
                newPos += add + copy;
                oldPos += add + seek;
                listener.onProgress((int) newPos, (int) newSize);
            }
        }
        StringBuilder hex = new StringBuilder();
        for (byte b : md5.digest())
            hex.append(String.format("%02x", b));
        return hex.toString();
    }

    private static DataInputStream bzip2(byte[] p, long offset, long length) throws IOException {
        return new DataInputStream(new BZip2CompressorInputStream(new ByteArrayInputStream(p, (int) offset, (int) length)));
    }

    // bsdiff's 64-bit integer: the magnitude little-endian, the sign in the top bit
    private static long offtin(byte[] b, int offset) {
        long y = b[offset + 7] & 0x7F;
        for (int i = 6; i >= 0; i--)
            y = (y << 8) | (b[offset + i] & 0xFF);
        return (b[offset + 7] & 0x80) != 0 ? -y : y;
    }
}
