namespace GarvaLor.Providers.Senhasegura;

/// <summary>
/// Failure turns any value missing from its switch into the generic "unexpected" message.
/// </summary>
public enum SenhaseguraProviderErrorReason
{
    IntegrationNotConfigured,
    AuthenticationFailed,
    ConnectionFailed,
    UnexpectedResponse,
    CredentialNotFound
}

/// <summary>
/// Falha sanitizada do provedor senhasegura: a mensagem nunca carrega segredo, token ou URL; o
/// código de diagnóstico é só A-Z, 0-9 e _ (até 48), como HTTP_401.
/// </summary>
public sealed class SenhaseguraProviderException : Exception
{
    public SenhaseguraProviderException(SenhaseguraProviderErrorReason reason, string message, string diagnosticCode)
        : base(message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticCode);
        // Whitespace and null are rejected first. For example, "HTTP_401" passes, while
        // "http_401", "HTTP-401" or 49 characters throw ArgumentException in place of the intended
        // failure.
        if (diagnosticCode.Length > 48 || !diagnosticCode.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_'))
        {
            throw new ArgumentException("Código de diagnóstico inválido.", nameof(diagnosticCode));
        }

        Reason = reason;
        DiagnosticCode = diagnosticCode;
    }

    public SenhaseguraProviderErrorReason Reason { get; }

    public string DiagnosticCode { get; }
}
