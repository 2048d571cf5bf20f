using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// Sensitive local account state is stored only as DPAPI ciphertext bound to
/// the current Windows user.
/// </summary>
static class AccountSecure
{
    /// <summary>
    /// One lock serialises reads and writes for every key.
    /// </summary>
    private static readonly object gate = new();

    private static string FileFor(string key)
    {
        var root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        return System.IO.Path.Combine(root, "Peldera", "secure", key + ".bin");
    }

    public static Dictionary<string, JsonElement> Read(string key)
    {
        lock (gate)
            try
            {
                var cipher = File.ReadAllBytes(FileFor(key));
                // Only the same Windows user can decrypt. A missing file, foreign ciphertext or
                // bad JSON all yield an empty dictionary.
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(plain) ?? new();
            }
            catch { return new(); }
    }

    /// <summary>
    /// Returns false on any failure; the old file, if any, is left in place.
    /// </summary>
    public static bool Save(string key, object value)
    {
        lock (gate)
            try
            {
                var path = FileFor(key);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var plain = JsonSerializer.SerializeToUtf8Bytes(value);
                // The data is written beside the target and then moved over it, so the real file
                // never holds partial ciphertext.
                var temp = path + ".tmp";
                File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                File.Move(temp, path, true);
                return true;
            }
            catch { return false; }
    }

    public static void Delete(string key)
    {
        lock (gate)
            try { File.Delete(FileFor(key)); } catch { }
    }
}
