using System.Security.Cryptography;
using System.Text;

namespace GarvaLor.Core.Licensing;

/// <summary>
/// O <strong>Identificador de Dispositivo (Device ID)</strong> do GarvaLor: a âncora de
/// ativação de licença offline em <c>VB-DVC-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX</c> (120 bits).
/// </summary>
/// <remarks>
/// <para>
/// O Device ID é <strong>derivado</strong>, não armazenado: é HMAC-SHA256 do<c> MachineGuid</c>
/// da máquina, separado por domínio (<c>VaultBridge.DeviceId.v1</c>) e reduzido a 120 bits e a 24
/// caracteres Base32 de um alfabeto sem caracteres ambíguos. Derivado em vez de aleatório, o mesmo
/// MachineGuid dá sempre o mesmo identificador — a configuração ou a cache da aplicação podem ser
/// apagadas sem tornarem o dispositivo outro — e reinstalar o Windows (que gera um MachineGuid
/// novo) produz um identificador novo.
/// </para>
/// <para>
/// O MachineGuid nunca é transmitido nem fica num formulário: o que circula por ativação é este
/// identificador, de onde aquele não se recupera. O separador de domínio impede que o mesmo
/// MachineGuid dê, noutra aplicação que o use cru, um identificador igual a este; e 120 bits
/// tornam colisões entre dispositivos reais inatingíveis.
/// </para>
/// <para>
/// A validade desta licença exige este formulário normalizado e canónico — o Vault compara o
/// texto assinado com o que lhe foi pedido sem re-normalizar.
/// </para>
/// </remarks>
public static class DeviceId
{
    /// <summary>
    /// Prefixo VaultBridge fixo do Device ID: <c>VB-DVC-</c>.
    /// </summary>
    public const string Prefix = "VB-DVC-";

    /// <summary>
    /// Alfabeto Base32 sem caracteres ambíguos (nem <c>I</c>, <c>O</c>, <c>0</c>, <c>1</c>).
    /// </summary>
    /// <remarks>
    /// Conteúdo técnico: tem de ser byte a byte idêntico ao do Vault.
    /// </remarks>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Separador de domínio da derivação, usado como chave do HMAC: <c>VaultBridge.DeviceId.v1</c>.
    /// </summary>
    /// <remarks>
    /// Conteúdo técnico: em ASCII puro. Qualquer alteração deixa silenciosamente de corresponder
    /// ao Vault.
    /// </remarks>
    private static readonly byte[] DomainSeparator = Encoding.ASCII.GetBytes("VaultBridge.DeviceId.v1");

    /// <summary>
    /// Bytes do HMAC truncados para o identificador: 120 bits.
    /// </summary>
    private const int DerivedByteCount = 15;

    /// <summary>
    /// Caracteres agrupados por travessão: o identificador é lido e transcrito à mão.
    /// </summary>
    private const int GroupSize = 4;

    /// <summary>
    /// Carateres do corpo do Device ID: 120 bits em Base32, sem padding nem sobra.
    /// </summary>
    private const int CharCount = 24;

    /// <summary>
    /// Deriva o Device ID do MachineGuid.
    /// </summary>
    /// <param name="machineGuid">MachineGuid assim como o Windows o expõe. Obrigatório.</param>
    /// <returns>Identificador canónico <c>VB-DVC-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX</c>.</returns>
    public static string FromMachineGuid(string machineGuid)
    {
        // Null, empty and whitespace-only text are refused here, because every such input would
        // otherwise map to one and the same identifier.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineGuid);

        // Espaços das pontas e maiúsculas não contam, para que vários feitios da mesma cadeia
        // convirjam no mesmo identificador.
        byte[] guidBytes = Encoding.UTF8.GetBytes(machineGuid.Trim().ToLowerInvariant());
        // The domain separator is the HMAC key and the normalized GUID is the message. Swapping
        // the two, or changing the trim and lowercase step above, gives other bytes for the same
        // machine.
        byte[] hmac = HMACSHA256.HashData(DomainSeparator, guidBytes);
        // Only the first 15 of the 32 HMAC bytes are kept. That is 120 bits, which is exactly 24
        // Base32 characters of 5 bits each, so no partial last character is produced.
        string encoded = Base32(hmac.AsSpan(0, DerivedByteCount));

        var sb = new StringBuilder(Prefix);
        // 24 characters in steps of 4 give 6 groups. Append(encoded, i, GroupSize) needs the
        // length to be a multiple of GroupSize, or the last call throws.
        for (int i = 0; i < encoded.Length; i += GroupSize)
        {
            // A hyphen goes only between groups, because Prefix already ends in one.
            if (i > 0)
            {
                sb.Append('-');
            }

            sb.Append(encoded, i, GroupSize);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Normaliza uma entrada do operador para a forma exata validada pela licença, ou <c>null</c>
    /// se não for coerente.
    /// </summary>
    /// <param name="value">Texto tal qual digitado; pode ser <c>null</c> ou vazio.</param>
    /// <returns>
    /// <c>VB-DVC-</c> + 24 caracteres Base32 agrupados a 4 e maiúsculas, ou <c>null</c>.
    /// </returns>
    /// <remarks>
    /// Espaços das pontas e minúsculas à parte, tudo o resto é proibido: toda a tolerância no
    /// Device ID entraria na licença gerada para ele.
    /// </remarks>
    public static string? TryNormalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Uppercasing after trimming lets lowercase input through, since both Prefix and Alphabet
        // are uppercase only.
        string candidate = value.Trim().ToUpperInvariant();

        if (!candidate.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Split keeps empty entries. A doubled, leading or trailing hyphen therefore yields an
        // empty group, which then fails the length check.
        string[] groups = candidate[Prefix.Length..].Split('-');
        if (groups.Length != CharCount / GroupSize)
        {
            return null;
        }

        foreach (string group in groups)
        {
            // Lookalike characters (0, 1, I, O) and any other character outside Alphabet are
            // rejected, never mapped to a near match.
            if (group.Length != GroupSize || group.Any(static c => Alphabet.IndexOf(c) < 0))
            {
                return null;
            }
        }

        // The result differs from the input only in surrounding spaces and case. Output of
        // FromMachineGuid therefore comes back unchanged.
        return candidate;
    }

    /// <summary>
    /// Indica se o texto, depois de normalizado, é um Device ID coerente.
    /// </summary>
    /// <param name="value">Texto a verificar; pode ser <c>null</c>.</param>
    public static bool IsValid(string? value) => TryNormalize(value) is not null;

    /// <summary>
    /// Codifica os bytes em Base32 sem padding: 15 bytes dão 24 caracteres exatos.
    /// </summary>
    /// <remarks>
    /// O alfabeto permite copiar o identificador para um papel e lê-lo de volta sem ambiguidades.
    /// </remarks>
    private static string Base32(ReadOnlySpan<byte> bytes)
    {
        var result = new StringBuilder(CharCount);
        // The buffer holds the bits not yet emitted, at most 4 between bytes. Adding a byte gives
        // at most 12, so an int is ample.
        int buffer = 0;
        int bitsInBuffer = 0;

        foreach (byte current in bytes)
        {
            buffer = (buffer << 8) | current;
            bitsInBuffer += 8;

            while (bitsInBuffer >= 5)
            {
                // This takes the top 5 of the pending bits. Example: the first byte leaves 8 bits,
                // one character is emitted and 3 bits stay. The next byte makes 11 bits, two
                // characters are emitted and 1 bit stays.
                result.Append(Alphabet[(buffer >> (bitsInBuffer - 5)) & 0x1F]);
                bitsInBuffer -= 5;
            }

            // Only the unconsumed low bits are kept. Bits left over after the last byte are never
            // emitted, and with 15 bytes there are none.
            buffer &= (1 << bitsInBuffer) - 1;
        }

        return result.ToString();
    }
}
