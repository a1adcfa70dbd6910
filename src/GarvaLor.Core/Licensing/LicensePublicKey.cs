using System.Security.Cryptography;

namespace GarvaLor.Core.Licensing;

/// <summary>
/// Chave pública de licenças do GarvaLor, guardada como <c>SubjectPublicKeyInfo</c> DER binário
/// — verificação de ficheiros ES256 (ECDSA secp256r1 com SHA-256, formato IEEE P1363,
/// assinatura fixa de 64 octetos).
/// </summary>
/// <remarks>
/// <para>
/// A verificação é autossuficiente: o GarvaLor não consulta servidor para verificar uma
/// licença.
/// </para>
/// <para>
/// O formato interno da chave é único (<c>SubjectPublicKeyInfo</c> DER binário);
/// <see cref="TryParsePem"/> aceita também a mesma chave em texto PEM. A partir daí a
/// verificação não se importa de onde os bytes vieram.
/// </para>
/// </remarks>
public sealed class LicensePublicKey
{
    private const string PublicKeyPemLabel = "PUBLIC KEY";

    /// <summary>
    /// OID da curva NIST P-256 (secp256r1).
    /// </summary>
    private const string NistP256Oid = "1.2.840.10045.3.1.7";

    private readonly byte[] _subjectPublicKeyInfo;

    private LicensePublicKey(byte[] subjectPublicKeyInfo) => _subjectPublicKeyInfo = subjectPublicKeyInfo;

    /// <summary>
    /// Lê uma chave pública de texto PEM <c>SubjectPublicKeyInfo</c>.
    /// </summary>
    /// <param name="pem">Texto PEM <c>SubjectPublicKeyInfo</c>; pode ser <c>null</c>.</param>
    /// <returns>Chave pública, ou <c>null</c>.</returns>
    public static LicensePublicKey TryParsePem(string? pem)
    {
        // TryFind uses the first PEM block in the text.
        if (string.IsNullOrWhiteSpace(pem) || !PemEncoding.TryFind(pem, out PemFields fields))
        {
            return null;
        }

        // The label must be exactly "PUBLIC KEY". Other PEM types, even ones holding a key, are
        // refused.
        if (!pem.AsSpan(fields.Label).SequenceEqual(PublicKeyPemLabel.AsSpan()))
        {
            return null;
        }

        try
        {
            // FromBase64String ignores the line breaks inside PEM data. All further checks are
            // left to FromSubjectPublicKeyInfo.
            return FromSubjectPublicKeyInfo(Convert.FromBase64String(pem[fields.Base64Data]));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException
            or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lê uma chave pública de bytes <c>SubjectPublicKeyInfo</c> DER.
    /// </summary>
    /// <param name="subjectPublicKeyInfo">Bytes DER da chave.</param>
    /// <returns>Chave pública, ou <c>null</c>.</returns>
    public static LicensePublicKey FromSubjectPublicKeyInfo(byte[] subjectPublicKeyInfo)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out int bytesRead);

            // A DER structure followed by extra bytes is refused, not silently cut off.
            if (bytesRead != subjectPublicKeyInfo.Length)
            {
                return null;
            }

            // Só a curva P-256 é aceite.
            ECParameters parameters = key.ExportParameters(false);
            if (parameters.Curve.Oid.Value != NistP256Oid)
            {
                return null;
            }

            // The key stores its own re-exported encoding, never the caller's array, so later
            // changes to that array do not affect it.
            return new LicensePublicKey(key.ExportSubjectPublicKeyInfo());
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cópia dos bytes <c>SubjectPublicKeyInfo</c> desta chave.
    /// </summary>
    public byte[] ExportSubjectPublicKeyInfo() => (byte[])_subjectPublicKeyInfo.Clone();

    /// <summary>
    /// Verifica uma assinatura sobre o texto assinado: ECDSA sobre SHA-256, IEEE P1363,
    /// 64 octetos.
    /// </summary>
    /// <param name="signingInput">Texto assinado.</param>
    /// <param name="signature">Assinatura a verificar.</param>
    /// <returns><c>true</c> apenas para assinatura íntegra de 64 octetos.</returns>
    /// <remarks>
    /// Formato em bytes abertos P1363 é o único formato de assinatura aceite na versão 1: DER é
    /// excluído por contrato. Uma assinatura que não mede os 64 octetos é rejeitada.
    /// </remarks>
    public bool Verify(byte[] signingInput, byte[] signature)
    {
        // Any other length, including a DER-encoded signature, is refused before the key is
        // touched.
        if (signature.Length != LicenseFormat.SignatureLength)
        {
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            // The key is kept only as bytes and re-imported on each call, so this class owns no
            // ECDsa instance to dispose.
            key.ImportSubjectPublicKeyInfo(_subjectPublicKeyInfo, out _);
            // VerifyData hashes signingInput with SHA-256 itself, so the raw signing input is
            // passed, not a digest.
            return key.VerifyData(
                signingInput,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
