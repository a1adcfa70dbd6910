using System.Globalization;
using System.Text.Json;

namespace GarvaLor.Core.Licensing;

/// <summary>
/// Serialização canónica do payload da ativação de licença — lado do cliente.
/// </summary>
/// <remarks>
/// <para>
/// Fixa os octetos que são assinados e verificados. Forma congelada: JSON UTF-8 sem
/// espaço insignificante, sem BOM, na ordem <c>schemaVersion</c>, <c>licenseId</c>,
/// <c>organizationId</c>, <c>organizationName</c>, <c>deviceId</c>, <c>seats</c>,
/// <c>maxDevices</c>, <c>issuedAt</c>, <c>notBefore</c>, <c>expiresAt</c>.
/// O payload não contém <c>productName</c> nem campo de funcionalidades.
/// </para>
/// <para>
/// Datas ao segundo, em UTC e sem parte fracionária.
/// </para>
/// <para>
/// A serialização falha alto (<see cref="ArgumentException"/> com a lista dos campos
/// incoerentes) e a desserialização devolve uma categoria de resultado: o código que decide o
/// que o utilizador vê nunca lê o interior de uma exceção.
/// </para>
/// </remarks>
public static class LicensePayloadSerializer
{
    /// <summary>
    /// Formato de data do ficheiro: ISO-8601 UTC, <c>yyyy-MM-ddTHH:mm:ssZ</c>, sem fração de segundo.
    /// </summary>
    private const string DateFormat = @"yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Serializa o payload canónico de <paramref name="activation"/> nos octetos a assinar e a
    /// verificar.
    /// </summary>
    /// <param name="activation">Ativação a serializar; obrigatória.</param>
    /// <returns>Octetos UTF-8 do payload canónico, sem BOM.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="activation"/> é incoerente com o contrato (ver
    /// <see cref="LicenseActivation.GetInvalidFields"/>); a mensagem indica os campos incoerentes.
    /// </exception>
    public static byte[] Serialize(LicenseActivation activation)
    {
        ArgumentNullException.ThrowIfNull(activation);

        // Serialize checks the same rules that TryDeserialize applies, so no payload is written
        // that the reading side would refuse as InvalidFields.
        IReadOnlyList<string> invalidFields = activation.GetInvalidFields();
        if (invalidFields.Count > 0)
        {
            throw new ArgumentException(
                $"Ativação inválida: {string.Join(", ", invalidFields)}.", nameof(activation));
        }

        using var stream = new MemoryStream();
        // Escrita manual, sem reflexão: a ordem dos campos é fixa e tem de sair byte a byte igual
        // à do emissor.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", activation.SchemaVersion);
            writer.WriteString("licenseId", activation.LicenseId);
            writer.WriteString("organizationId", activation.OrganizationId);
            writer.WriteString("organizationName", activation.OrganizationName);
            writer.WriteString("deviceId", activation.DeviceId);
            writer.WriteNumber("seats", activation.Seats);
            writer.WriteNumber("maxDevices", activation.MaxDevices);
            // The offset was already checked to be zero, so UtcDateTime shifts nothing; it only
            // drops the offset for formatting.
            writer.WriteString("issuedAt", FormatDate(activation.IssuedAt));
            writer.WriteString("notBefore", FormatDate(activation.NotBefore));
            writer.WriteString("expiresAt", FormatDate(activation.ExpiresAt));
            writer.WriteEndObject();
        }

        // ToArray runs only after the writer's using block has closed, so the output is complete.
        return stream.ToArray();
    }

    /// <summary>
    /// Interpreta os octetos do payload verificado num <see cref="LicenseActivation"/>.
    /// </summary>
    /// <param name="payload">Octetos tal como vieram de <see cref="LicenseFormat.TryDecode"/>.</param>
    /// <param name="activation">
    /// Saída: a ativação, apenas com sucesso; <see langword="null"/> em qualquer falha.
    /// </param>
    /// <returns>
    /// <see langword="null"/> em sucesso; caso contrário,
    /// <see cref="LicenseFailureReason.InvalidFormat"/> (JSON ilegível ou sem
    /// <c>schemaVersion</c> numérica), <see cref="LicenseFailureReason.UnsupportedSchema"/>
    /// (<c>schemaVersion</c> desconhecida) ou <see cref="LicenseFailureReason.InvalidFields"/>
    /// (campos em falta ou fora do contrato).
    /// </returns>
    public static LicenseFailureReason? TryDeserialize(byte[] payload, out LicenseActivation activation)
    {
        activation = null;

        try
        {
            // The payload is a flat object, so depth 4 is enough. Deeper nesting ends as
            // InvalidFormat.
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
            JsonElement root = document.RootElement;

            // schemaVersion is read before any other field. A payload from an unknown schema then
            // gives UnsupportedSchema instead of InvalidFields for fields it may lay out
            // differently.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schemaVersion", out JsonElement schemaVersionProperty)
                || schemaVersionProperty.ValueKind != JsonValueKind.Number
                || !schemaVersionProperty.TryGetInt32(out int schemaVersion))
            {
                return LicenseFailureReason.InvalidFormat;
            }

            if (schemaVersion != LicenseActivation.CurrentSchemaVersion)
            {
                return LicenseFailureReason.UnsupportedSchema;
            }

            // Missing fields, wrong JSON types and numbers outside Int32 give InvalidFields.
            // Unknown extra properties are ignored.
            if (!TryGetString(root, "licenseId", out string licenseId)
                || !TryGetString(root, "organizationId", out string organizationId)
                || !TryGetString(root, "organizationName", out string organizationName)
                || !TryGetString(root, "deviceId", out string deviceId)
                || !TryGetInt(root, "seats", out int seats)
                || !TryGetInt(root, "maxDevices", out int maxDevices)
                || !TryGetDate(root, "issuedAt", out DateTimeOffset issuedAt)
                || !TryGetDate(root, "notBefore", out DateTimeOffset notBefore)
                || !TryGetDate(root, "expiresAt", out DateTimeOffset expiresAt))
            {
                return LicenseFailureReason.InvalidFields;
            }

            var result = new LicenseActivation(
                schemaVersion,
                licenseId,
                organizationId,
                organizationName,
                deviceId,
                seats,
                maxDevices,
                issuedAt,
                notBefore,
                expiresAt);

            // Parsing only proves the types. Values such as seats 0, a reversed validity window or
            // a non-canonical deviceId are refused here.
            if (result.GetInvalidFields().Count > 0)
            {
                return LicenseFailureReason.InvalidFields;
            }

            activation = result;
            return null;
        }
        catch (JsonException)
        {
            // Only JsonException is mapped; any other exception propagates.
            return LicenseFailureReason.InvalidFormat;
        }
    }

    /// <summary>
    /// Formata a data em UTC no formato do Vault, assumindo que o campo já foi validado como
    /// inteiro ao segundo e em UTC.
    /// </summary>
    private static string FormatDate(DateTimeOffset value)
        => value.UtcDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Lê a propriedade <paramref name="name"/> como cadeia JSON não nula.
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

    /// <summary>
    /// Lê a propriedade <paramref name="name"/> como número JSON inteiro de 32 bits.
    /// </summary>
    private static bool TryGetInt(JsonElement root, string name, out int value)
    {
        value = 0;
        return root.TryGetProperty(name, out JsonElement property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out value);
    }

    /// <summary>
    /// Lê a propriedade <paramref name="name"/> como data no formato exigido pelo contrato.
    /// </summary>
    private static bool TryGetDate(JsonElement root, string name, out DateTimeOffset value)
    {
        // The Z in DateFormat is a literal, so AssumeUniversal is what makes the text UTC.
        // AdjustToUniversal then yields offset zero, which GetInvalidFields requires.
        value = default;
        // Formato exato: o texto tem de coincidir carácter a carácter, sem espaços, frações nem
        // offsets.
        return TryGetString(root, name, out string text)
            && DateTimeOffset.TryParseExact(
                text,
                DateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out value);
    }
}
