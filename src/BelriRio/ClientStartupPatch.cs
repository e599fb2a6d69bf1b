using System.IO;

namespace BelriRio;

// Skips the client's startup screens by overwriting byte patterns in the
// executable in place, one "find|replace" pair of hex strings a line of
// Patches\startup.txt. A pair already applied finds only its replacement.
internal static class ClientStartupPatch
{
    public static void Apply(string exePath)
    {
        if (!File.Exists(exePath))
        {
            return;
        }
        string list = Path.Combine(WadPatcher.PatchesDir, "startup.txt");
        if (!File.Exists(list))
        {
            return;
        }
        byte[] exe = File.ReadAllBytes(exePath);
        bool changed = false;
        foreach (string line in File.ReadAllLines(list))
        {
            string t = line.Trim();
            if (t.Length == 0 || t[0] == '#')
            {
                continue;
            }
            string[] parts = t.Split('|');
            if (parts.Length < 2)
            {
                continue;
            }
            byte[] find = Convert.FromHexString(parts[0].Replace(" ", ""));
            byte[] replace = Convert.FromHexString(parts[1].Replace(" ", ""));
            if (find.Length == 0 || find.Length != replace.Length)
            {
                continue;
            }
            int from = 0;
            int at;
            while ((at = exe.AsSpan(from).IndexOf(find)) >= 0)
            {
                replace.CopyTo(exe, from + at);
                from += at + find.Length;
                changed = true;
            }
        }
        if (changed)
        {
            File.WriteAllBytes(exePath, exe);
        }
    }
}
