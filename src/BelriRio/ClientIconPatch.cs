/*
 * Replaces group icon 101 in a given executable with images read from the first logo.ico found
 * beside the app. Apply returns early if the exe or icon file is missing or no image entries
 * parse. Language then reads the group's current language by loading the exe as a data file.
 * Replace writes each image as an icon resource numbered from 1, plus a rebuilt group directory,
 * in one resource update. Exceptions from the update are swallowed.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BelriRio;

// Swaps the launcher's embedded icon by setting one group icon resource
// with the images packed from an .ico file, in the group's existing language.
internal static class ClientIconPatch
{
    /// <summary>
    /// Name of the replaced group resource; 3 and 14 are the Win32 RT_ICON and RT_GROUP_ICON
    /// resource types.
    /// </summary>
    private const int GroupId = 101;
    private const int RtIcon = 3;
    private const int RtGroupIcon = 14;
    /// <summary>
    /// LOAD_LIBRARY_AS_DATAFILE: maps the file for resource lookup without running its code.
    /// </summary>
    private const int LoadLibraryAsDataFile = 0x00000002;

    public static void Apply(string exePath)
    {
        if (!File.Exists(exePath))
        {
            return;
        }
        string? ico = FindIco();
        if (ico == null)
        {
            return;
        }
        List<(byte Width, byte Height, byte Colors, ushort Planes, ushort Bits, byte[] Data)> images = ParseIco(ico);
        if (images.Count == 0)
        {
            return;
        }
        try
        {
            Replace(exePath, images, Language(exePath));
        }
        catch
        {
            // The original icon stays, which is harmless.
        }
    }

    /// <summary>
    /// Search order is Patches, then Assets, then the base directory itself; the first existing
    /// file wins.
    /// </summary>
    private static string? FindIco()
    {
        string dir = AppContext.BaseDirectory;
        foreach (string candidate in new[]
        {
            Path.Combine(dir, "Patches", "logo.ico"),
            Path.Combine(dir, "Assets", "logo.ico"),
            Path.Combine(dir, "logo.ico"),
        })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    private static List<(byte Width, byte Height, byte Colors, ushort Planes, ushort Bits, byte[] Data)> ParseIco(string path)
    {
        byte[] ico = File.ReadAllBytes(path);
        // An .ico header is 6 bytes, with the image count at offset 4.
        if (ico.Length < 6)
        {
            return [];
        }
        ushort count = BitConverter.ToUInt16(ico, 4);
        var images = new List<(byte, byte, byte, ushort, ushort, byte[])>(count);
        for (int i = 0; i < count; i++)
        {
            // Directory entries are 16 bytes each after the header; for example, entry 2 starts at
            // 6 + 32 = 38.
            int offset = 6 + (i * 16);
            if (offset + 16 > ico.Length)
            {
                // A truncated directory stops the loop but keeps the entries already read.
                break;
            }
            byte width = ico[offset];
            byte height = ico[offset + 1];
            byte colors = ico[offset + 2];
            ushort planes = BitConverter.ToUInt16(ico, offset + 4);
            ushort bits = BitConverter.ToUInt16(ico, offset + 6);
            int size = BitConverter.ToInt32(ico, offset + 8);
            int position = BitConverter.ToInt32(ico, offset + 12);
            // An entry whose data range falls outside the file is skipped on its own, and later
            // entries are still read.
            if (position < 0 || size < 0 || position + size > ico.Length)
            {
                continue;
            }
            var data = new byte[size];
            Buffer.BlockCopy(ico, position, data, 0, size);
            // Zero planes or bit count are written to the group as 1 and 32.
            images.Add((width, height, colors, planes == 0 ? (ushort)1 : planes, bits == 0 ? (ushort)32 : bits, data));
        }
        return images;
    }

    private static ushort Language(string exePath)
    {
        // If the exe cannot be loaded, 1033 (US English) is used as the language.
        nint module = LoadLibraryEx(exePath, IntPtr.Zero, LoadLibraryAsDataFile);
        if (module == IntPtr.Zero)
        {
            return 1033;
        }
        ushort found = 1033;
        try
        {
            // The callback returns false after the first language, which ends enumeration, so the
            // first listed language wins; if none is listed, 1033 stays.
            EnumResourceLanguages(module, RtGroupIcon, GroupId, (_, _, _, language, _) =>
            {
                found = language;
                return false;
            }, IntPtr.Zero);
        }
        finally
        {
            // Released before Replace opens the same file for update.
            FreeLibrary(module);
        }
        return found;
    }

    private static void Replace(
        string exePath,
        List<(byte Width, byte Height, byte Colors, ushort Planes, ushort Bits, byte[] Data)> images,
        ushort language)
    {
        // Passing false keeps the existing resources; only the ids written below are overwritten.
        nint update = BeginUpdateResource(exePath, false);
        if (update == IntPtr.Zero)
        {
            return;
        }
        // The update is thrown away unless every write succeeds, so a partial icon set is never
        // committed.
        bool discard = true;
        try
        {
            // Group layout is a 6-byte header plus 14 bytes per image; for example, 3 images give
            // 48 bytes.
            var group = new byte[6 + (images.Count * 14)];
            // Offset 2 holds type 1 (icon); the reserved field at offset 0 stays zero.
            BitConverter.TryWriteBytes(group.AsSpan(2, 2), (ushort)1);
            BitConverter.TryWriteBytes(group.AsSpan(4, 2), (ushort)images.Count);
            for (int i = 0; i < images.Count; i++)
            {
                (byte width, byte height, byte colors, ushort planes, ushort bits, byte[] data) = images[i];
                // Ids start at 1 and are the same values stored in each group entry, tying the
                // directory to its images.
                ushort id = (ushort)(i + 1);
                if (!UpdateResource(update, RtIcon, id, language, data, data.Length))
                {
                    return;
                }
                // Same fields as the file's directory entry, except the trailing 4-byte file
                // offset becomes a 2-byte resource id; the byte at + 3 stays zero.
                int at = 6 + (i * 14);
                group[at] = width;
                group[at + 1] = height;
                group[at + 2] = colors;
                BitConverter.TryWriteBytes(group.AsSpan(at + 4, 2), planes);
                BitConverter.TryWriteBytes(group.AsSpan(at + 6, 2), bits);
                BitConverter.TryWriteBytes(group.AsSpan(at + 8, 4), data.Length);
                BitConverter.TryWriteBytes(group.AsSpan(at + 12, 2), id);
            }
            if (!UpdateResource(update, RtGroupIcon, GroupId, language, group, group.Length))
            {
                return;
            }
            discard = false;
        }
        finally
        {
            // Commits only when discard was cleared after both kinds of write succeeded.
            EndUpdateResource(update, discard);
        }
    }

    /// <summary>
    /// Enumeration callback; returning false stops further languages from being reported.
    /// </summary>
    private delegate bool EnumResLangProc(nint module, nint type, nint name, ushort language, nint param);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryEx(string fileName, nint file, int flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(nint module);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumResourceLanguages(nint module, int type, int name, EnumResLangProc callback, nint param);

    [DllImport("kernel32.dll", EntryPoint = "BeginUpdateResourceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint BeginUpdateResource(string fileName, bool deleteExisting);

    [DllImport("kernel32.dll", EntryPoint = "UpdateResourceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateResource(nint update, int type, int name, ushort language, byte[] data, int bytes);

    [DllImport("kernel32.dll", EntryPoint = "EndUpdateResourceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EndUpdateResource(nint update, bool discard);
}
