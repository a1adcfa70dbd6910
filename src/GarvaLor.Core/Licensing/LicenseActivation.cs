using System.Text.RegularExpressions;

namespace GarvaLor.Core.Licensing;

/// <summary>
/// Conteúdo da ativação de licença offline do GarvaLor (<c>.vblic</c>), lado do cliente.
/// </summary>
/// <param name="SchemaVersion">Versão do esquema do ficheiro; <see cref="CurrentSchemaVersion"/> aqui.</param>
/// <param name="LicenseId">Identificador da licença.</param>
/// <param name="OrganizationId">Organização titular, tal como definida no Vault.</param>
/// <param name="OrganizationName">Nome legível da organização titular.</param>
/// <param name="DeviceId">Device ID ao qual a ativação está presa (forma canónica).</param>
/// <param name="Seats">Número de seats concedidos.</param>
/// <param name="MaxDevices">Número máximo de dispositivos permitido pela ativação.</param>
/// <param name="IssuedAt">Data de emissão, ao segundo e em UTC.</param>
/// <param name="NotBefore">Início da validade, ao segundo e em UTC.</param>
/// <param name="ExpiresAt">Fim da validade, ao segundo e em UTC; estritamente posterior a <see cref="NotBefore"/>.</param>
/// <remarks>
/// Conteúdo assinado da autorização emitida pelo VaultBridge; a assinatura é verificada
/// localmente com <see cref="LicensePublicKey"/>.
/// </remarks>
public sealed record LicenseActivation(
    int SchemaVersion,
    string LicenseId,
    string OrganizationId,
    string OrganizationName,
    string DeviceId,
    int Seats,
    int MaxDevices,
    DateTimeOffset IssuedAt,
    DateTimeOffset NotBefore,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Única versão de esquema conhecida, estampada pelo Vault em toda a ativação emitida.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Teto comum: nem seats nem dispositivos aceitam número acima disto.
    /// </summary>
    public const int MaxCount = 1_000_000;

    /// <summary>
    /// Teto do identificador da licença e da organização.
    /// </summary>
    private const int MaxIdentifierLength = 128;

    /// <summary>
    /// Teto da designação da organização.
    /// </summary>
    private const int MaxOrganizationNameLength = 200;

    /// <summary>
    /// Padrão do identificador e da organização: letra ou algarismo, e o resto só de letras,
    /// algarismos, ponto, sublinhado, dois pontos e hífen.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._:-]*$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Campos incoerentes com o contrato de emissão, em nomes textuais estáveis.
    /// </summary>
    /// <returns>
    /// Vazia para uma ativação coerente; caso contrário, os campos incoerentes, em ordem fixa.
    /// </returns>
    /// <remarks>
    /// A comparação do Device ID é textual sobre a forma canónica — a mesma que segue assinada e
    /// que o Vault emite.
    /// </remarks>
    public IReadOnlyList<string> GetInvalidFields()
    {
        // Every check runs with no early return, so all incoherent fields are reported together,
        // in this fixed order.
        List<string> invalidFields = [];

        if (SchemaVersion != CurrentSchemaVersion)
        {
            invalidFields.Add("schemaVersion");
        }

        if (!IsIdentifier(LicenseId))
        {
            invalidFields.Add("licenseId");
        }

        if (!IsIdentifier(OrganizationId))
        {
            invalidFields.Add("organizationId");
        }

        if (!IsOrganizationName(OrganizationName))
        {
            invalidFields.Add("organizationName");
        }

        // The class name is fully qualified because the DeviceId property hides it. An ID that
        // would need any trimming or case change counts as invalid, because the normalized form is
        // compared with the text exactly as given.
        if (GarvaLor.Core.Licensing.DeviceId.TryNormalize(DeviceId) != DeviceId)
        {
            invalidFields.Add("deviceId");
        }

        // The range is 1 to 1,000,000 inclusive; zero and negative values are refused.
        if (Seats is < 1 or > MaxCount)
        {
            invalidFields.Add("seats");
        }

        if (MaxDevices is < 1 or > MaxCount)
        {
            invalidFields.Add("maxDevices");
        }

        // IssuedAt is only checked for form here; it is not compared with NotBefore or ExpiresAt.
        if (!IsWholeSecondUtc(IssuedAt))
        {
            invalidFields.Add("issuedAt");
        }

        if (!IsWholeSecondUtc(NotBefore))
        {
            invalidFields.Add("notBefore");
        }

        // ExpiresAt equal to NotBefore is refused too. With whole-second dates, the validity
        // window is therefore at least one second.
        if (!IsWholeSecondUtc(ExpiresAt) || ExpiresAt <= NotBefore)
        {
            invalidFields.Add("expiresAt");
        }

        return invalidFields;
    }

    /// <summary>
    /// Cadeia com ao menos um carater e até 128, conforme o padrão do identificador.
    /// </summary>
    private static bool IsIdentifier(string? value)
        => value is { Length: > 0 and <= MaxIdentifierLength } && IdentifierPattern.IsMatch(value);

    /// <summary>
    /// Nome legível: sem espaços nas pontas, ao menos um carater e até 200, e sem qualquer
    /// carater de controlo.
    /// </summary>
    private static bool IsOrganizationName(string? value)
        => value is { Length: > 0 and <= MaxOrganizationNameLength }
            && value == value.Trim()
            && !value.Any(char.IsControl);

    /// <summary>
    /// Estado canónico de uma data: em UTC, com offset zero e sem nenhuma fração de segundo.
    /// </summary>
    private static bool IsWholeSecondUtc(DateTimeOffset value)
        => value.Offset == TimeSpan.Zero && value.Ticks % TimeSpan.TicksPerSecond == 0;
}
