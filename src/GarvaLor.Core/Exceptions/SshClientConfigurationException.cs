namespace GarvaLor.Core.Exceptions;

/// <summary>
/// Lets callers branch on the kind of failure without parsing the message.
/// </summary>
public enum SshClientConfigurationFailure
{
    StorageUnavailable,
    InvalidExistingConfiguration,
    WriteFailed,
    LockTimeout
}

/// <summary>Exceção fixa e segura: jamais carrega caminho, conteúdo ou exceção nativa.</summary>

public sealed class SshClientConfigurationException : Exception
{
    /// <summary>
    /// Accepts no inner exception, so native exceptions are never chained onto it.
    /// </summary>
    public SshClientConfigurationException(SshClientConfigurationFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    public SshClientConfigurationFailure Failure { get; }
}
