using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelbenia.Core.Updates;

/// <summary>
/// Signing for the update feed and the release notes.
///
/// Wire format (format 2): a JSON object holding the format number under "feed" or "releaseNotes",
/// the payload as base64 bytes and the signature over those bytes as base64. The signed bytes are
/// exactly the payload bytes, no re-serialiser between. A leading BOM is stripped on the way in.
///
/// Unsigned input is accepted only when no public key is passed; with a key, anything but a
/// signed envelope whose signature checks out is refused with an InvalidDataException.
/// </summary>
public static class FeedSignature
{
    /// <summary>The format number of the signed envelope - the value under "feed" (or
    /// "releaseNotes") in the wire object.</summary>
    public const int SignedFormat = 2;

    /// <summary>The release-notes envelope's marker - notes are signed, base64 and UTF-8-checked
    /// like the feed.</summary>
    public const string NotesMarker = "releaseNotes";

    /// <summary>The update feed envelope's marker.</summary>
    const string FeedMarker = "feed";

    /// <summary>
    /// Prefixed to the notes payload before signing and verifying, so a notes signature and a feed
    /// signature over the same bytes are computed over different messages.
    /// </summary>
    static readonly byte[] NotesContext = Encoding.ASCII.GetBytes("pelbenia-release-notes\n");

    /// <summary>
    /// Fixed-width r||s (64 bytes for P-256), not DER; signer and verifier must use the same
    /// format, and changing it invalidates every signature already shipped.
    /// </summary>
    const DSASignatureFormat Format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

    /// <summary>A fresh PRIVATE-pem + public-base64 pair, for the maintainer's generator.
    /// P-256 / SHA-256, format 2's contract.</summary>
    public static (string PrivatePem, string PublicBase64) GenerateKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // PKCS#8 PEM is what ImportPrivate reads; the public half is SubjectPublicKeyInfo DER in
        // base64, the form ParsePublicKey accepts.
        return (key.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>The public half (SubjectPublicKeyInfo DER, base64) of a format-2 PRIVATE pem, so a
    /// mismatched pair is caught before it ships.</summary>
    public static string PublicKeyOf(string privatePem)
    {
        using var key = ImportPrivate(privatePem);
        // Compare this with the key a build ships before signing with the pem.
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>The signed feed envelope's exact text, signature over the payload bytes.</summary>
    public static string Sign(byte[] payload, string privatePem)
    {
        using var key = ImportPrivate(privatePem);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, Format);
        return Envelope(payload, signature);
    }

    /// <summary>The signed envelope around a RELEASE NOTES file, marker "releaseNotes", the signature
    /// over NotesContext + notes - so a notes signature can't pass as a feed signature.</summary>
    public static string SignNotes(byte[] payload, string privatePem)
    {
        using var key = ImportPrivate(privatePem);
        var signature = key.SignData(NotesMessage(payload), HashAlgorithmName.SHA256, Format);
        return Envelope(NotesMarker, payload, signature);
    }

    /// <summary>The envelope's exact text for a signed feed.</summary>
    public static string Envelope(byte[] payload, byte[] signature)
    {
        return Envelope(FeedMarker, payload, signature);
    }

    /// <summary>NotesContext + payload - the signed message used for release notes.</summary>
    static byte[] NotesMessage(byte[] payload)
    {
        // An empty payload signs the context bytes alone.
        return [.. NotesContext, .. payload];
    }

    // indented UTF-8, BOM-free, with a trailing "\n"
    static string Envelope(string marker, byte[] payload, byte[] signature)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteNumber(marker, SignedFormat);
            json.WriteString("payload", Convert.ToBase64String(payload));
            json.WriteString("signature", Convert.ToBase64String(signature));
            json.WriteEndObject();
        }
        // Utf8JsonWriter emits no BOM, and GetString adds none.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>Strict SubjectPublicKeyInfo parse; whitespace and newlines in the input are ignored.
    /// Throws InvalidDataException on anything else.</summary>
    public static byte[] ParsePublicKey(string base64)
    {
        byte[] key;
        // All whitespace is stripped first, so a key wrapped over several lines decodes to the
        // same bytes.
        try { key = Convert.FromBase64String(new string(System.Linq.Enumerable.Where(base64, c => !char.IsWhiteSpace(c)).ToArray())); }
        catch (FormatException e) { throw new InvalidDataException("update key: not base64", e); }
        // Imported only to check that it is an SPKI P-256 key; the decoded bytes are returned, not
        // the instance.
        using var probe = ImportPublic(key);
        return key;
    }

    /// <summary>The feed's payload (marker "feed"), else InvalidDataException. With a publicKey the
    /// payload comes back only when its signature checks out; with a null publicKey an unsigned body
    /// is returned whole.</summary>
    public static string Open(string json, byte[]? publicKey) => Open(json, publicKey, FeedMarker, NotesMarker, "update feed", "a release notes file, not an update feed", false);

    /// <summary>The release notes envelope's payload, signature checked against publicKey
    /// (null: unsigned notes accepted, same as Open).</summary>
    public static string OpenNotes(string json, byte[]? publicKey) => Open(json, publicKey, NotesMarker, FeedMarker, "release notes", "an update feed, not release notes", true);

    static string Open(string json, byte[]? publicKey, string marker, string otherMarker, string what, string otherKind, bool notes)
    {
        JsonDocument document;
        // The BOM is trimmed only for parsing; the unsigned path returns the original text, BOM
        // included.
        try { document = JsonDocument.Parse(json.TrimStart('\uFEFF')); }
        catch (JsonException e) { throw new InvalidDataException(what + ": not JSON (" + e.Message + ")", e); }
        using (document)
        {
            // the OTHER marker present at all is the swapped-file case, and reads as its own error
            var root = document.RootElement;
            // Checked before the own marker, so a file carrying both markers is reported as
            // swapped. Only a numeric marker counts.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(otherMarker, out var wrong) && wrong.ValueKind == JsonValueKind.Number)
                throw new InvalidDataException(what + ": " + otherKind);
            // The marker must be an integer equal to 2. Any other value, or a non-number, takes
            // the unsigned path.
            var signed = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(marker, out var format) && format.TryGetInt32(out var number)
                && number == SignedFormat;
            if (!signed)
            {
                // every UNSIGNED shape
                if (publicKey != null) throw new InvalidDataException(what + ": not signed (this build accepts only signed " + (notes ? "notes" : "feeds") + ", format 2)");
                return json;
            }
            // Both fields are decoded even without a key, so a malformed signed envelope is
            // refused either way.
            var payload = Base64(root, "payload", what);
            var signature = Base64(root, "signature", what);
            // With no key, a signed envelope's payload is returned without any check.
            if (publicKey != null)
            {
                using var key = ImportPublic(publicKey);
                // notes travel under NotesContext too (SignNotes)
                if (!key.VerifyData(notes ? NotesMessage(payload) : payload, signature, HashAlgorithmName.SHA256, Format))
                    throw new InvalidDataException(what + ": the signature doesn't match this build's key");
            }
            // valid UTF-8 only: a lenient decoder would silently replace invalid bytes
            try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(payload); }
            catch (DecoderFallbackException e) { throw new InvalidDataException(what + ": the payload isn't UTF-8", e); }
        }
    }

    static byte[] Base64(JsonElement root, string name, string what)
    {
        // An empty string counts as missing.
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String || element.GetString() is not { Length: > 0 } text)
            throw new InvalidDataException(what + ": missing '" + name + "'");
        try { return Convert.FromBase64String(text); }
        catch (FormatException e) { throw new InvalidDataException(what + ": '" + name + "' isn't base64", e); }
    }

    static ECDsa ImportPublic(byte[] key)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            // Thrown inside the try; it isn't a CryptographicException, so the bare catch disposes
            // the instance and rethrows it unchanged.
            if (ecdsa.KeySize != 256) throw new InvalidDataException("update key: not a P-256 key");
            return ecdsa;
        }
        catch (CryptographicException e) { ecdsa.Dispose(); throw new InvalidDataException("update key: not an ECDSA public key (" + e.Message + ")", e); }
        catch { ecdsa.Dispose(); throw; }  // any other failure must not leak the instance
    }

    // PKCS#8 PEM - what the generator writes
    static ECDsa ImportPrivate(string pem)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(pem);
            if (ecdsa.KeySize != 256) throw new InvalidDataException("signing key: not a P-256 key");
            return ecdsa;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { ecdsa.Dispose(); throw new InvalidDataException("signing key: not an ECDSA private key in PEM (" + e.Message + ")", e); }
        catch { ecdsa.Dispose(); throw; }  // any other failure must not leak the instance
    }
}
