using System.Buffers.Text;
using System.Text.Json;

namespace GarvaLor.Core.Licensing;

/// <summary>
/// Identidade comum a todos os ficheiros de licença offline do GarvaLor (<c>.vblic</c>).
/// </summary>
/// <remarks>
/// <para>
/// Um ficheiro de licença é um documento assinado: o texto assinado é
/// <see cref="SigningPrefix"/> seguido diretamente do <c>payload</c>, assinado com ECDSA P-256 e
/// SHA-256 em formato de bytes abertos (r em 32 bytes || s em 32 bytes — nunca DER); payload e
/// assinatura vão no ficheiro codificados em Base64Url (RFC 4648 secção 5), sem preenchimento, e
/// o payload é o conteúdo da ativação emitida pelo VaultBridge.
/// </para>
/// <para>
/// O prefixo de assinatura separa os domínios da mensagem: uma licença não é
/// intercambiável com qualquer outro texto assinado pelo mesmo emissor num protocolo futuro.
/// </para>
/// </remarks>
public static class LicenseFormat
{
    /// <summary>
    /// Extensão canónica dos ficheiros de ativação de licença.
    /// </summary>
    public const string FileExtension = ".vblic";

    /// <summary>
    /// Nome do formato, no cabeçalho de todo o ficheiro.
    /// </summary>
    public const string FormatName = "VBLIC";

    /// <summary>
    /// Única versão de formato conhecida.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Algoritmo de assinatura da versão 1: ECDSA P-256 com SHA-256, no texto assinado.
    /// </summary>
    public const string Algorithm = "ES256";

    /// <summary>
    /// Prefixo do texto assinado, ASCII, terminado por LF único, seguido de
    /// <c>Payload</c> em octetos UTF-8.
    /// </summary>
    private static readonly byte[] SigningPrefix = System.Text.Encoding.ASCII.GetBytes("VaultBridge.License.ES256.v1\n");

    /// <summary>
    /// Teto do tamanho do ficheiro inteiro: 16 KiB.
    /// </summary>
    public const int MaxFileSize = 16 * 1024;

    /// <summary>
    /// Único tamanho de assinatura aceite na versão 1: P1363 aberto, r || s em bytes absolutos.
    /// </summary>
    public const int SignatureLength = 64;

    /// <summary>
    /// Monta o texto assinado canónico: prefixo de assinatura seguido de <paramref name="payload"/>
    /// exatamente como está no ficheiro.
    /// </summary>
    /// <param name="payload">Octetos do payload tal como serão codificados no ficheiro.</param>
    /// <returns>Texto assinado: prefixo de assinatura + <paramref name="payload"/>.</returns>
    /// <remarks>
    /// O texto assinado tem de ser byte a byte idêntico ao do Vault e reproduzível por qualquer
    /// assinador.
    /// </remarks>
    public static byte[] BuildSigningInput(ReadOnlySpan<byte> payload)
    {
        // The payload is copied byte for byte after the prefix. The prefix's trailing LF is the
        // only separator, and the payload is never re-serialized.
        var signingInput = new byte[SigningPrefix.Length + payload.Length];
        SigningPrefix.CopyTo(signingInput, 0);
        payload.CopyTo(signingInput.AsSpan(SigningPrefix.Length));
        return signingInput;
    }

    /// <summary>
    /// Serializa ficheiro de licença a partir do payload e da assinatura já calculada.
    /// </summary>
    /// <param name="payload">Octetos do payload canónico (<see cref="LicensePayloadSerializer"/>).</param>
    /// <param name="signature">Assinatura do texto assinado (<see cref="BuildSigningInput"/>).</param>
    /// <returns>Octetos do ficheiro JSON indentado, prontos a gravar.</returns>
    public static byte[] Encode(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before ToArray below. Otherwise the array
        // would miss buffered output.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", FormatName);
            writer.WriteNumber("formatVersion", CurrentFormatVersion);
            writer.WriteString("algorithm", Algorithm);
            // Base64Url encoding here writes no '=' padding, as the file format requires.
            writer.WriteString("payload", Base64Url.EncodeToString(payload));
            writer.WriteString("signature", Base64Url.EncodeToString(signature));
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Decodifica a envelope: extrai o payload e a assinatura do JSON. Não verifica a assinatura.
    /// </summary>
    /// <param name="content">Octetos do ficheiro tal como estão.</param>
    /// <param name="payload">Saída: os bytes do payload, ou vazio.</param>
    /// <param name="signature">Saída: os bytes da assinatura, ou vazio.</param>
    /// <returns><c>null</c> se a envelope é válida; caso contrário, o motivo em
    /// <see cref="LicenseFailureReason.InvalidFormat"/> (formato ou JSON inválidos) ou
    /// <see cref="LicenseFailureReason.UnsupportedSchema"/> (algoritmo ou versão desconhecida).</returns>
    /// <remarks>
    /// Lê apenas o necessário para decidir que algoritmo verificar e devolver os bytes do payload
    /// e da assinatura. Sem recursos ao sistema de ficheiros, ao registo, à rede nem à API
    /// Crypto.
    /// </remarks>
    public static LicenseFailureReason? TryDecode(byte[] content, out byte[] payload, out byte[] signature)
    {
        // The out parameters are assigned before any return. On later failures they may still hold
        // bytes that were already decoded.
        payload = [];
        signature = [];

        // Size is checked before parsing, so an empty or oversized file never reaches the JSON
        // parser.
        if (content.Length == 0 || content.Length > MaxFileSize)
        {
            return LicenseFailureReason.InvalidFormat;
        }

        try
        {
            // The envelope is a flat object. Nesting beyond depth 4 throws JsonException, which
            // the catch below maps to InvalidFormat.
            using var document = JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 4 });
            JsonElement root = document.RootElement;

            // A missing property, a wrong JSON type, or a formatVersion that is not an Int32 makes
            // the file unreadable as a VBLIC envelope. That gives InvalidFormat, not
            // UnsupportedSchema.
            if (root.ValueKind != JsonValueKind.Object
                || !TryGetString(root, "format", out string format) || format != FormatName
                || !root.TryGetProperty("formatVersion", out JsonElement formatVersion)
                || formatVersion.ValueKind != JsonValueKind.Number
                || !formatVersion.TryGetInt32(out int formatVersionValue)
                || !TryGetString(root, "algorithm", out string algorithm)
                || !TryGetString(root, "payload", out string payloadValue)
                || !TryGetString(root, "signature", out string signatureValue))
            {
                return LicenseFailureReason.InvalidFormat;
            }

            // These are exact, case-sensitive comparisons: "es256" or version 2 gives
            // UnsupportedSchema.
            if (formatVersionValue != CurrentFormatVersion || algorithm != Algorithm)
            {
                return LicenseFailureReason.UnsupportedSchema;
            }

            // Invalid Base64Url text throws FormatException, which is caught below.
            payload = Base64Url.DecodeFromChars(payloadValue);
            signature = Base64Url.DecodeFromChars(signatureValue);

            // Only an empty payload is refused here. Signature length is left to
            // LicensePublicKey.Verify, which accepts nothing but 64 bytes.
            return payload.Length == 0 ? LicenseFailureReason.InvalidFormat : null;
        }
        catch (Exception exception) when (exception
            is JsonException or FormatException or InvalidOperationException)
        {
            // Exceptions of any other type propagate to the caller.
            return LicenseFailureReason.InvalidFormat;
        }
    }

    /// <summary>
    /// Lê a propriedade <paramref name="name"/> como cadeia JSON; <c>false</c> se faltar ou não
    /// for cadeia.
    /// </summary>
    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = string.Empty;

        if (!root.TryGetProperty(name, out JsonElement property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // GetString returns null only for JSON null, which the ValueKind check has already
        // excluded.
        value = property.GetString() ?? string.Empty;
        return true;
    }
}
