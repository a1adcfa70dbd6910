/*
 * Turns a public key given as one OpenSSH line, an RFC 4716 block or a PEM SubjectPublicKeyInfo
 * into its type and wire blob, then re-encodes it as `type base64`. Normalize runs the cheap text
 * checks and picks the parser. ParsePem builds the blob itself with SshBlobWriter, and both block
 * parsers take the type from inside the blob through ValidateEmbeddedBlob. A key is accepted only
 * after ValidateBlob has walked the blob with the span-based SshBlobReader and found no bytes left
 * over. Failures are returned as an SshPublicKeyFailure value rather than thrown, and the first
 * failure found is the one reported.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;

namespace GarvaLor.Core.Models;

/// <summary>
/// Normalizes an SSH public key to its canonical one-line OpenSSH form <c>type base64</c>,
/// without comment. Accepts an OpenSSH line, an RFC 4716 block or a PEM <c>PUBLIC KEY</c>
/// (SubjectPublicKeyInfo); the blob is parsed and must match the declared type exactly.
/// </summary>
public static class SshPublicKeyFormat
{
    /// <summary>Upper bound of accepted input, in characters.</summary>
    public const int MaxLength = 16 * 1024;

    private const string Ed25519 = "ssh-ed25519";
    private const string Rsa = "ssh-rsa";
    private const string EcdsaPrefix = "ecdsa-sha2-";
    private const string Rfc4716Begin = "---- BEGIN SSH2 PUBLIC KEY ----";
    private const string Rfc4716End = "---- END SSH2 PUBLIC KEY ----";
    private const string RsaOid = "1.2.840.113549.1.1.1";
    private const string EcPublicKeyOid = "1.2.840.10045.2.1";
    private const string Ed25519Oid = "1.3.101.112";

    /// <summary>
    /// Maps each supported ECDSA type to the curve name that must follow it in the blob and to the
    /// length of its uncompressed point: 1 + 2×32 = 65 for nistp256, 1 + 2×48 = 97 for nistp384, 1
    /// + 2×66 = 133 for nistp521. Its keys also decide which ecdsa types IsKnownType accepts.
    /// </summary>
    private static readonly Dictionary<string, (string Curve, int PointLength)> EcdsaCurves = new(StringComparer.Ordinal)
    {
        ["ecdsa-sha2-nistp256"] = ("nistp256", 65),
        ["ecdsa-sha2-nistp384"] = ("nistp384", 97),
        ["ecdsa-sha2-nistp521"] = ("nistp521", 133),
    };

    /// <summary>
    /// Maps named-curve OIDs from the PEM algorithm parameters to the SSH type. Every value must be
    /// a key of EcdsaCurves, because ParsePem indexes that dictionary with it.
    /// </summary>
    private static readonly Dictionary<string, string> EcdsaCurveOids = new(StringComparer.Ordinal)
    {
        ["1.2.840.10045.3.1.7"] = "ecdsa-sha2-nistp256",
        ["1.3.132.0.34"] = "ecdsa-sha2-nistp384",
        ["1.3.132.0.35"] = "ecdsa-sha2-nistp521",
    };

    /// <summary>
    /// Overload for callers that need only the result and not the failure reason.
    /// </summary>
    public static bool TryNormalize(string? value, out string normalized) => TryNormalize(value, out normalized, out _);

    public static bool TryNormalize(string? value, out string normalized, out SshPublicKeyFailure failure)
    {
        normalized = string.Empty;
        failure = Normalize(value, out var type, out var blob);
        if (failure != SshPublicKeyFailure.None)
        {
            return false;
        }

        // The output is re-encoded from the parsed bytes, so a trailing comment and extra
        // whitespace in the input never reach it.
        normalized = type + " " + Convert.ToBase64String(blob);
        return true;
    }

    private static SshPublicKeyFailure Normalize(string? value, out string type, out byte[] blob)
    {
        type = string.Empty;
        blob = [];
        if (string.IsNullOrWhiteSpace(value)) return SshPublicKeyFailure.Empty;
        if (value.Length > MaxLength) return SshPublicKeyFailure.TooLong;
        // Checked on the raw text before any parsing, so a private key pasted in any format is
        // refused with its own reason rather than as a format error.
        if (value.Contains("PRIVATE KEY", StringComparison.Ordinal)) return SshPublicKeyFailure.PrivateKeyMaterial;

        var text = value.Trim();
        // Both block formats are recognized by their first line after trimming; only single-line
        // input reaches the checks below.
        if (text.StartsWith(Rfc4716Begin, StringComparison.Ordinal)) return ParseRfc4716(text, out type, out blob);
        if (text.StartsWith("-----BEGIN ", StringComparison.Ordinal)) return ParsePem(text, out type, out blob);
        // After trimming, any line break left means the single-line form is broken or holds
        // several keys.
        if (text.Contains('\n') || text.Contains('\r')) return SshPublicKeyFailure.MultipleLines;
        // Tabs are let through because they also act as token separators below.
        if (text.Any(c => c != '\t' && char.IsControl(c))) return SshPublicKeyFailure.ControlCharacters;

        var tokens = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // A type and a base64 token are required; a third or later token, such as the comment, is
        // ignored.
        if (tokens.Length < 2) return SshPublicKeyFailure.UnsupportedFormat;
        if (!IsKnownType(tokens[0]))
        {
            // A known type in a later token points to an authorized_keys line with leading
            // options, such as `no-pty ssh-ed25519 ...`, which gets its own failure.
            return tokens.Skip(1).Any(IsKnownType)
                ? SshPublicKeyFailure.AuthorizedKeysOptions
                : SshPublicKeyFailure.InvalidType;
        }

        type = tokens[0];
        if (!TryDecodeBase64(tokens[1], out blob)) return SshPublicKeyFailure.MalformedBase64;
        // The declared token must also match the type inside the blob, so `ssh-rsa` followed by an
        // Ed25519 blob fails with TypeMismatch.
        return ValidateBlob(type, blob);
    }

    private static SshPublicKeyFailure ParseRfc4716(string text, out string type, out byte[] blob)
    {
        type = string.Empty;
        blob = [];
        // Lines are split on LF and trimmed, so the CR of CRLF input is removed here. The first
        // line is the BEGIN marker the caller already matched, and the last line must be the END
        // marker.
        var lines = text.Split('\n').Select(line => line.Trim()).ToArray();
        if (lines.Length < 3 || lines[^1] != Rfc4716End) return SshPublicKeyFailure.MalformedRfc4716;

        var body = new StringBuilder();
        var continuation = false;
        foreach (var line in lines[1..^1])
        {
            // Header lines (`Tag: value`) are taken only before any base64 line. A header ending
            // in a backslash continues onto the next line, which is skipped whatever it holds.
            if (continuation || (body.Length == 0 && line.Contains(':')))
            {
                continuation = line.EndsWith('\\');
                continue;
            }

            // Once the base64 body has started, a blank line, a colon or a control character makes
            // the block malformed.
            if (line.Length == 0 || line.Contains(':') || line.Any(char.IsControl)) return SshPublicKeyFailure.MalformedRfc4716;
            body.Append(line);
        }

        // A continuation still open at the end means the last header never finished.
        if (continuation || body.Length == 0) return SshPublicKeyFailure.MalformedRfc4716;
        if (!TryDecodeBase64(body.ToString(), out blob)) return SshPublicKeyFailure.MalformedBase64;
        // The type comes only from inside the blob, since RFC 4716 has no separate type token.
        return ValidateEmbeddedBlob(blob, out type);
    }

    private static SshPublicKeyFailure ParsePem(string text, out string type, out byte[] blob)
    {
        type = string.Empty;
        blob = [];
        // The PEM block must span the whole trimmed text and carry exactly the PUBLIC KEY label.
        // Text around it, a second block or an RSA PUBLIC KEY label all fail.
        if (!PemEncoding.TryFind(text, out var fields)
            || fields.Location.Start.Value != 0 || fields.Location.End.Value != text.Length
            || text[fields.Label] != "PUBLIC KEY")
        {
            return SshPublicKeyFailure.MalformedPem;
        }

        try
        {
            // Decoded under DER rules, so only the canonical encoding is read; each
            // ThrowIfNotEmpty refuses extra data after a structure.
            var reader = new AsnReader(Convert.FromBase64String(text[fields.Base64Data]), AsnEncodingRules.DER);
            var spki = reader.ReadSequence();
            reader.ThrowIfNotEmpty();
            var algorithm = spki.ReadSequence();
            var key = spki.ReadBitString(out var unusedBits);
            spki.ThrowIfNotEmpty();
            if (unusedBits != 0) return SshPublicKeyFailure.MalformedPem;

            var writer = new SshBlobWriter();
            // The algorithm OID decides how the key bytes become an SSH wire blob; for EC, the
            // curve OID follows in the same AlgorithmIdentifier sequence.
            switch (algorithm.ReadObjectIdentifier())
            {
                case RsaOid:
                    var rsaKey = new AsnReader(key, AsnEncodingRules.DER);
                    var rsa = rsaKey.ReadSequence();
                    rsaKey.ThrowIfNotEmpty();
                    var modulus = rsa.ReadIntegerBytes();
                    var exponent = rsa.ReadIntegerBytes();
                    rsa.ThrowIfNotEmpty();
                    // SSH writes the exponent before the modulus, the reverse of the DER order
                    // read above. The DER integer bytes carry over as mpints, including a leading
                    // zero that keeps the value positive.
                    writer.WriteString(Rsa).WriteString(exponent.Span).WriteString(modulus.Span);
                    break;
                case EcPublicKeyOid:
                    if (!EcdsaCurveOids.TryGetValue(algorithm.ReadObjectIdentifier(), out var ecdsaType))
                        return SshPublicKeyFailure.UnsupportedPemAlgorithm;
                    // The BIT STRING is the EC point, copied as is; ValidateBlob later checks its
                    // length and its 0x04 prefix.
                    writer.WriteString(ecdsaType).WriteString(EcdsaCurves[ecdsaType].Curve).WriteString(key);
                    break;
                case Ed25519Oid:
                    // The raw key bytes are copied as is; ValidateBlob later requires exactly 32
                    // of them.
                    writer.WriteString(Ed25519).WriteString(key);
                    break;
                default:
                    return SshPublicKeyFailure.UnsupportedPemAlgorithm;
            }

            blob = writer.ToArray();
        }
        catch (Exception exception) when (exception is AsnContentException or CryptographicException or FormatException)
        {
            // Truncated or invalid DER and bad base64 end here; other exception types propagate.
            return SshPublicKeyFailure.MalformedPem;
        }

        return ValidateEmbeddedBlob(blob, out type);
    }

    /// <summary>Validates a blob whose type is only declared inside the blob itself.</summary>
    private static SshPublicKeyFailure ValidateEmbeddedBlob(byte[] blob, out string type)
    {
        type = string.Empty;
        var reader = new SshBlobReader(blob);
        var failure = reader.ReadString(out var typeBytes);
        if (failure != SshPublicKeyFailure.None) return failure;
        // ASCII decoding turns non-ASCII bytes into '?', which never forms a known type, so such
        // blobs end as InvalidType.
        type = Encoding.ASCII.GetString(typeBytes);
        // ValidateBlob reads the type again from the start of the blob before checking the fields
        // that follow it.
        return IsKnownType(type) ? ValidateBlob(type, blob) : SshPublicKeyFailure.InvalidType;
    }

    private static SshPublicKeyFailure ValidateBlob(string declaredType, byte[] blob)
    {
        var reader = new SshBlobReader(blob);
        var failure = reader.ReadString(out var typeBytes);
        if (failure != SshPublicKeyFailure.None) return failure;
        if (!typeBytes.SequenceEqual(Encoding.ASCII.GetBytes(declaredType))) return SshPublicKeyFailure.TypeMismatch;

        if (declaredType == Rsa)
        {
            // The exponent reports RsaExponentTruncated whether its length prefix or its value is
            // cut short; the modulus tells these two cases apart.
            failure = ReadRsaInteger(ref reader, SshPublicKeyFailure.RsaExponentTruncated, SshPublicKeyFailure.RsaExponentTruncated,
                SshPublicKeyFailure.RsaExponentEmpty, SshPublicKeyFailure.RsaExponentNegativeEncoding);
            if (failure == SshPublicKeyFailure.None)
            {
                failure = ReadRsaInteger(ref reader, SshPublicKeyFailure.RsaModulusTruncated,
                    SshPublicKeyFailure.RsaModulusTruncatedAfterSeparator, SshPublicKeyFailure.RsaModulusEmpty,
                    SshPublicKeyFailure.RsaModulusNegativeEncoding);
            }
        }
        else if (declaredType == Ed25519)
        {
            failure = reader.ReadString(out var key);
            if (failure == SshPublicKeyFailure.None && key.Length != 32) failure = SshPublicKeyFailure.MalformedBlob;
        }
        else
        {
            // Any type other than RSA or Ed25519 got here through IsKnownType, so it is a key of
            // EcdsaCurves.
            var (curve, pointLength) = EcdsaCurves[declaredType];
            ReadOnlySpan<byte> point = default;
            failure = reader.ReadString(out var curveBytes);
            if (failure == SshPublicKeyFailure.None && !curveBytes.SequenceEqual(Encoding.ASCII.GetBytes(curve)))
                failure = SshPublicKeyFailure.MalformedBlob;
            if (failure == SshPublicKeyFailure.None) failure = reader.ReadString(out point);
            // For example, a nistp256 point must be 65 bytes beginning with 0x04, the uncompressed
            // form; a compressed point fails.
            if (failure == SshPublicKeyFailure.None && (point.Length != pointLength || point[0] != 0x04))
                failure = SshPublicKeyFailure.MalformedBlob;
        }

        if (failure != SshPublicKeyFailure.None) return failure;
        // Any byte after the last field fails with TrailingBytes, for example a second key
        // appended to the blob.
        return reader.Remaining == 0 ? SshPublicKeyFailure.None : SshPublicKeyFailure.TrailingBytes;
    }

    /// <summary>Reads an SSH mpint that must be positive and minimally encoded.</summary>
    private static SshPublicKeyFailure ReadRsaInteger(
        ref SshBlobReader reader,
        SshPublicKeyFailure lengthTruncated,
        SshPublicKeyFailure valueTruncated,
        SshPublicKeyFailure empty,
        SshPublicKeyFailure negative)
    {
        var failure = reader.ReadString(out var value);
        // Maps ReadString's two failures to the caller's codes: MalformedBlob means fewer than
        // four bytes were left for the length, and any other failure means the value was cut
        // short.
        if (failure == SshPublicKeyFailure.MalformedBlob) return lengthTruncated;
        if (failure != SshPublicKeyFailure.None) return valueTruncated;
        if (value.Length == 0) return empty;
        if ((value[0] & 0x80) != 0) return negative;
        // A leading zero is allowed only when the next byte has its top bit set. For example, 00
        // 80 passes, while 00 7F or a lone 00 is not minimal and fails.
        return value[0] == 0 && (value.Length == 1 || (value[1] & 0x80) == 0)
            ? SshPublicKeyFailure.RsaKeyFieldInvalid
            : SshPublicKeyFailure.None;
    }

    private static bool IsKnownType(string type) => type == Ed25519 || type == Rsa || EcdsaCurves.ContainsKey(type);

    private static bool TryDecodeBase64(string value, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(value);
            // An empty decode counts as a failure, so an empty token is rejected.
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }

    /// <summary>
    /// Walks the blob without copying it: each read slices the span and moves past the field it
    /// returns.
    /// </summary>
    private ref struct SshBlobReader(ReadOnlySpan<byte> blob)
    {
        private ReadOnlySpan<byte> _rest = blob;

        public readonly int Remaining => _rest.Length;

        /// <summary>Reads a length-prefixed string: MalformedBlob without a whole length, BlobTruncated without its bytes.</summary>
        public SshPublicKeyFailure ReadString(out ReadOnlySpan<byte> value)
        {
            value = default;
            if (_rest.Length < 4) return SshPublicKeyFailure.MalformedBlob;
            var length = BinaryPrimitives.ReadUInt32BigEndian(_rest);
            // The length is compared as unsigned, so a prefix of 0x80000000 or more cannot turn
            // negative when cast and is reported as truncated.
            if (length > (uint)(_rest.Length - 4)) return SshPublicKeyFailure.BlobTruncated;
            value = _rest.Slice(4, (int)length);
            _rest = _rest[(4 + (int)length)..];
            return SshPublicKeyFailure.None;
        }
    }

    /// <summary>
    /// Builds wire blobs as a big-endian uint32 length followed by the bytes; each write returns
    /// the writer, so calls chain.
    /// </summary>
    private sealed class SshBlobWriter
    {
        private readonly MemoryStream _stream = new();

        public SshBlobWriter WriteString(string value) => WriteString(Encoding.ASCII.GetBytes(value));

        public SshBlobWriter WriteString(ReadOnlySpan<byte> value)
        {
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)value.Length);
            _stream.Write(length);
            _stream.Write(value);
            return this;
        }

        public byte[] ToArray() => _stream.ToArray();
    }
}
