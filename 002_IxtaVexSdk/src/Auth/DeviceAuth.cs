/*
 * Holds a device's credentials and settings as strings, and converts them to and from camel-case
 * JSON or an AES-encrypted byte array. Encrypt serialises the record, then encrypts the JSON with
 * AES-CBC and PKCS7 padding under a SHA-256 hash of the key string. It returns the 16-byte IV
 * followed by the ciphertext. Decrypt reverses these steps, and it must be given the same key
 * string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace IxtaVex.Sdk.Auth;

public record DeviceAuth(string ClientId, string ClientSecret, string Iccid, string Model, string Serial,
    string Key, string ContactThreshold, string DecisionControl, string ThermoHygrometer, string RssiDisplay,
    string FilePayloadSend, string Schedule) {
    /// <summary>
    /// Serialize and Deserialize share these options, so property names such as ClientId map to
    /// "clientId" both ways; the encoder leaves non-ASCII characters unescaped.
    /// </summary>
    private static JsonSerializerOptions _options = new() {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string Serialize() { return JsonSerializer.Serialize(this, _options); }

    public byte[] Encrypt(string key) {
        // Hashing always gives 32 bytes, so any key string yields an AES-256 key.
        var keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var src      = this.Serialize();
        var srcBytes = Encoding.UTF8.GetBytes(src);

        byte[] iv = new byte[16];
        using var ms = new MemoryStream();
        using var aes = Aes.Create();
        aes.Mode    = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key     = keyBytes;

        // Aes.Create supplies a random IV, which is copied so it can be prepended to the output.
        Buffer.BlockCopy(aes.IV, 0, iv, 0, aes.IV.Length);
        {
            using var encryptor = aes.CreateEncryptor();
            using var cs        = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            cs.Write(srcBytes, 0, srcBytes.Length);
            // Writes the final padded block; a 20-byte JSON becomes 32 bytes of ciphertext.
            cs.FlushFinalBlock();
        }

        var bytes      = ms.ToArray();
        // The layout is [16-byte IV][ciphertext], e.g. 16 + 32 = 48 bytes.
        var result     = new byte[iv.Length + bytes.Length];
        Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
        Buffer.BlockCopy(bytes, 0, result, iv.Length, bytes.Length);

        return result;
    }

    public static DeviceAuth Deserialize(string json) {
        return JsonSerializer.Deserialize<DeviceAuth>(json, _options)!;
    }

    public static DeviceAuth Decrypt(byte[] bytes, string key) {
        var keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));

        byte[] iv  = new byte[16];
        // Everything after the leading 16-byte IV is ciphertext; for a 48-byte input, len is 32.
        var    len = bytes.Length - (iv.Length);
        byte[] src = new byte[len];

        Buffer.BlockCopy(bytes, 0, iv, 0, iv.Length);
        Buffer.BlockCopy(bytes, iv.Length, src, 0, len);
        byte[] srcBytes;
        using var ms  = new MemoryStream();
        using var aes = Aes.Create();
        {
            aes.Mode    = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV      = iv;
            aes.Key     = keyBytes;
            using var dec    = aes.CreateDecryptor();
            using var strs   = new MemoryStream(src);
            using var crs    = new CryptoStream(strs, dec, CryptoStreamMode.Read);
            var       buffer = new byte[1024];
            // Reads in 1024-byte chunks until the padded final block has been decrypted, gathering
            // the plaintext in ms.
            while (!crs.HasFlushedFinalBlock) {
                int read = crs.Read(buffer, 0, buffer.Length);
                ms.Write(buffer, 0, read);
            }

            srcBytes = ms.ToArray();
        }

        // The decrypted bytes are parsed as UTF-8 JSON with the shared options.
        return Deserialize(Encoding.UTF8.GetString(srcBytes));
    }
}
