using System.Security.Cryptography;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// An attachment as a file that can be read. In an encrypted backup each file is encrypted
/// with its own key (AES-256-CBC, zero IV, padded to the block): it's decrypted once into a
/// temporary copy, and the copies are removed when the program exits.
/// </summary>
internal static class AttachmentFiles
{
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "Pelravia", "attachments");

    /// <summary>The path of a readable copy of the attachment.</summary>
    public static string Plain(Attachment a)
    {
        if (a.Key == null) return a.Path;
        var plain = Path.Combine(Dir, Path.GetFileName(a.Path) + Path.GetExtension(a.Name));
        if (File.Exists(plain)) return plain;
        Directory.CreateDirectory(Dir);
        var temp = plain + "." + Guid.NewGuid().ToString("N") + ".tmp";     // two readers may want it at once
        using (var aes = Aes.Create())
        {
            aes.Key = a.Key;
            aes.IV = new byte[16];
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var input = File.OpenRead(a.Path);
            using var decrypt = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var output = File.Create(temp);
            decrypt.CopyTo(output);
            if (a.Size > 0 && a.Size < output.Length) output.SetLength(a.Size);
        }
        File.Move(temp, plain, true);
        return plain;
    }

    /// <summary>Removes the decrypted copies.</summary>
    public static void Cleanup()
    {
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
