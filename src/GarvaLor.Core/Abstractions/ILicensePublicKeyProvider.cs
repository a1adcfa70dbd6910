using GarvaLor.Core.Licensing;

namespace GarvaLor.Core.Abstractions;

/// <summary>Fornece a chave pública usada na validação de licenças.</summary>
public interface ILicensePublicKeyProvider
{
    /// <summary>
    /// LicenseValidator throws ArgumentNullException if this returns a null key.
    /// </summary>
    LicensePublicKey GetPublicKey();
}
