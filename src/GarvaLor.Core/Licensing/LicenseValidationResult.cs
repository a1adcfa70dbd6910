namespace GarvaLor.Core.Licensing;

/// <summary>
/// Desfecho da validação de uma ativação de licença.
/// </summary>
public sealed record LicenseValidationResult
{
    /// <summary>
    /// The constructor is private so results come only from Valid and Invalid. A success therefore
    /// always carries an activation and a null Failure.
    /// </summary>
    private LicenseValidationResult(LicenseActivation? activation, LicenseFailureReason? failure)
    {
        Activation = activation;
        Failure = failure;
    }

    /// <summary><c>true</c> apenas quando <see cref="Failure"/> é <c>null</c>.</summary>
    public bool IsValid => Failure is null;

    /// <summary>Ativação verificada; só preenchida com sucesso.</summary>
    public LicenseActivation? Activation { get; }

    /// <summary>Categoria da recusa; <c>null</c> com sucesso.</summary>
    public LicenseFailureReason? Failure { get; }

    /// <summary>Resultado de sucesso.</summary>
    public static LicenseValidationResult Valid(LicenseActivation activation)
    {
        // A success without an activation is refused. A refusal, by contrast, may still carry the
        // decoded fields.
        ArgumentNullException.ThrowIfNull(activation);
        return new LicenseValidationResult(activation, null);
    }

    /// <summary>
    /// Resultado de recusa.
    /// </summary>
    /// <param name="reason">Categoria da recusa.</param>
    /// <param name="activation">Ativação já decodificada, se houver.</param>
    /// <returns>Recusa.</returns>
    public static LicenseValidationResult Invalid(LicenseFailureReason reason, LicenseActivation? activation = null)
        => new(activation, reason);
}
