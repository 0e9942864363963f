/*
 * Stores the account login token in session.dat under the profile directory, next to a separate
 * login flag kept in app settings. Setting Token writes the token's UTF-8 bytes, which on Windows
 * first pass through Protect, using the Windows data-protection API for the current user. Reading
 * Token reverses this with Unprotect. Clear removes the file but leaves LoginDone as it was.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TelriRel.Services;

/// <summary>
/// Сессия кабинета — в Hiddify она не нужна (кабинет не там), здесь гейтит вход.
/// Токен шифруется DPAPI (CurrentUser) и лежит рядом с профилями.
/// </summary>
internal class HbSession
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string? szDataDescr,
        ref DataBlob pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, string? ppszDataDescr,
        ref DataBlob pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Mirrors the native blob layout, a byte count and then a pointer; the field order matters for
    /// marshalling.
    /// </summary>
    private struct DataBlob { public int cbData; public IntPtr pbData; }

    private static string Dir => ProfileStore.Dir;
    private static string TokenPath => Path.Combine(Dir, "session.dat");

    public string? Token
    {
        get
        {
            try
            {
                if (!File.Exists(TokenPath)) return null;
                var cipher = File.ReadAllBytes(TokenPath);
                if (cipher.Length == 0) return null;
                // A file that cannot be decrypted, for example one written under another Windows
                // account, yields null; any exception also gives null, so both read as signed out.
                var plain = OperatingSystem.IsWindows() ? Unprotect(cipher) : cipher;
                if (plain == null || plain.Length == 0) return null;
                var s = Encoding.UTF8.GetString(plain);
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch
            {
                return null;
            }
        }
        set
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Null, empty or whitespace deletes the stored token instead of writing it; Clear
                // relies on this.
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (File.Exists(TokenPath)) File.Delete(TokenPath);
                    return;
                }
                var plain = Encoding.UTF8.GetBytes(value!);
                File.WriteAllBytes(TokenPath, OperatingSystem.IsWindows() ? Protect(plain) : plain);
            }
            catch
            {
                // не удалось сохранить сессию — пользователь войдёт заново
            }
        }
    }

    public bool LoginDone
    {
        get => HbSettings.GetBool(HbSettings.LoginDone, false);
        set => HbSettings.SetBool(HbSettings.LoginDone, value);
    }

    public void Clear()
    {
        Token = null;
    }

    private static byte[] Protect(byte[] plain)
    {
        // The array is pinned so the garbage collector cannot move it while the native call reads
        // its address; the handle is freed in the outer finally.
        var h = GCHandle.Alloc(plain, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob { cbData = plain.Length, pbData = h.AddrOfPinnedObject() };
            // Empty entropy and flags 0 bind the data to the current user only; Unprotect must
            // pass the same empty entropy to decrypt it.
            var entropy = new DataBlob();
            if (!CryptProtectData(ref inBlob, "TelriRel cabinet token", ref entropy,
                IntPtr.Zero, IntPtr.Zero, 0, out var outBlob) || outBlob.cbData <= 0) return plain;
            try
            {
                var data = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, data, 0, outBlob.cbData);
                return data;
            }
            finally
            {
                // The output buffer is allocated on the native side and must be released with
                // LocalFree once it has been copied into the managed array.
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            h.Free();
        }
    }

    private static byte[]? Unprotect(byte[] cipher)
    {
        var h = GCHandle.Alloc(cipher, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob { cbData = cipher.Length, pbData = h.AddrOfPinnedObject() };
            var entropy = new DataBlob();
            // Passing null for the description means no description is requested back.
            if (!CryptUnprotectData(ref inBlob, null, ref entropy,
                IntPtr.Zero, IntPtr.Zero, 0, out var outBlob) || outBlob.cbData <= 0) return null;
            try
            {
                var data = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, data, 0, outBlob.cbData);
                return data;
            }
            finally
            {
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            h.Free();
        }
    }
}
