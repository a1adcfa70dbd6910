/*
 * Maps connection, disconnection, ssh-agent, SSH configuration and VS Code outcomes to Portuguese
 * user-facing messages. Status enums are turned into text by plain switch expressions. Exceptions
 * from preparing a session and from releasing it are inspected by type and failure reason. Only
 * provider failures get a diagnostic code appended, and only when the code passes a strict format
 * check. Unmatched statuses and exception types fall back to a generic failure message.
 */
using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;
using GarvaLor.Providers.Senhasegura;

namespace GarvaLor.App.Presentation.ViewModels;

// Apresentação apenas.
public static class ConnectionMessages
{
    /// <summary>
    /// Texts for preparing a session. ConnectFailed is also what ForAcquireFailure returns for any
    /// exception it does not recognize, and for a provider exception with an unlisted reason.
    /// </summary>
    public const string Preparing = "Preparando conexão...";
    public const string Prepared = "Sessão preparada.";
    public const string ConnectCancelled = "Conexão cancelada.";
    public const string ConnectFailed = "Não foi possível preparar a conexão. Tente novamente.";

    /// <summary>
    /// Disconnect texts. DisconnectFailed is what ForReleaseFailure returns when it cannot name a
    /// specific cleanup stage.
    /// </summary>
    public const string Disconnecting = "Desconectando...";
    public const string Disconnected = "Sessão encerrada. Pronto para conexão.";
    public const string DisconnectCancelled = "Desconexão cancelada. A sessão continua ativa.";
    public const string DisconnectFailed = "Não foi possível concluir o encerramento da sessão. Tente desconectar novamente.";

    public const string SelectionLocked = "Desconecte antes de trocar a credencial.";
    public const string ReloadLocked = "Desconecte antes de recarregar os acessos.";

    /// <summary>
    /// ForAcquireFailure returns these agent texts without a diagnostic suffix. AgentUnavailable
    /// covers three failures: listing failed, ssh-add unavailable and process failed.
    /// </summary>
    public const string AgentUnavailable =
        "O ssh-agent não está disponível. Verifique se o serviço OpenSSH Authentication Agent está em execução.";
    public const string AgentRejectedIdentity =
        "O ssh-agent recusou a identidade desta credencial.";
    public const string AgentTimedOut =
        "O ssh-agent não respondeu a tempo. Tente novamente.";
    public const string AgentIdentityConflict =
        "Já existe outra chave registrada para esta credencial. Desconecte e tente novamente.";
    public const string AgentFailed = "Não foi possível preparar a identidade no ssh-agent. Tente novamente.";

    /// <summary>
    /// Configuration-file texts chosen by ForAcquireFailure from the SSH client configuration
    /// failure. Any other failure of that kind gets ConfigFailed.
    /// </summary>
    public const string ConfigLocked =
        "A configuração SSH está em uso por outra operação. Tente novamente.";
    public const string ConfigUnexpectedContent =
        "O arquivo de configuração SSH gerenciado tem conteúdo inesperado.";
    public const string ConfigFailed =
        "Não foi possível gravar a configuração SSH gerenciada. Tente novamente.";

    /// <summary>
    /// These are the only texts ForAcquireFailure passes through WithDiagnostic, so they may end
    /// with a bracketed code.
    /// </summary>
    public const string PamConfigurationMissing =
        "Configuração incompleta. Salve a URL, o Client ID e o Client Secret em Configurações.";
    public const string PamAuthenticationRejected = "Credenciais rejeitadas pelo PAM.";
    public const string PamUnreachable =
        "Não foi possível se comunicar com o PAM. Verifique a URL e sua conexão.";
    public const string PamCredentialNotFound =
        "O PAM não encontrou a credencial selecionada. Recarregue os acessos.";
    public const string PamUnexpectedResponse =
        "O PAM respondeu de forma inesperada ao recuperar a chave.";

    public const string PreparedPreexistingKey =
        "Sessão preparada. A chave desta credencial já estava no ssh-agent e não será removida ao desconectar.";

    /// <summary>
    /// Readiness texts returned by ForAgentStatus. AgentNotInstalled is also reused by
    /// ForAgentBlockingConnect.
    /// </summary>
    public const string AgentStopped = "O SSH Agent está parado.";
    public const string AgentDisabled =
        "O SSH Agent está desativado. Para usá-lo, o VaultBridge precisa alterá-lo para \"Manual\" (não Automático) e iniciá-lo. O Windows pedirá permissão de administrador.";
    public const string AgentElevationRequired =
        "Iniciar o SSH Agent exige permissão de administrador. O Windows pedirá sua confirmação.";
    public const string AgentNotInstalled =
        "O cliente OpenSSH do Windows não está instalado. Ative-o em Configurações > Aplicativos > Recursos opcionais.";

    /// <summary>
    /// AgentPermissionCancelled answers the ElevationCancelled status. AgentPrepareFailed is the
    /// fallback of both agent switches.
    /// </summary>
    public const string AgentStarting = "Iniciando o SSH Agent...";
    public const string AgentReady = "SSH Agent pronto.";
    public const string AgentReadyConnectAgain = "SSH Agent pronto. Você já pode conectar.";
    public const string AgentPermissionCancelled = "Permissão cancelada. O SSH Agent continua parado.";
    public const string AgentPrepareFailed = "Não foi possível preparar o SSH Agent. Tente novamente.";

    /// <summary>
    /// Connect-time wording of the blocking statuses, which tells the user to run the agent-section
    /// action and then retry. ForAgentBlockingConnect picks these.
    /// </summary>
    public const string ConnectAgentStopped =
        "O SSH Agent não pôde ser iniciado. Use \"Iniciar SSH Agent\" e conecte novamente.";
    public const string ConnectAgentDisabled =
        "O SSH Agent está desativado. Use \"Permitir e iniciar\" na seção SSH Agent e conecte novamente.";
    public const string ConnectAgentElevationRequired =
        "Iniciar o SSH Agent exige permissão de administrador. Use \"Permitir e iniciar\" na seção SSH Agent e conecte novamente.";

    /// <summary>
    /// ForVsCodeLaunch maps Started to VsCodeOpened and any unlisted status to VsCodeFailed.
    /// </summary>
    public const string OpeningVsCode = "Abrindo o VS Code...";
    public const string VsCodeOpened = "VS Code iniciado. A sessão continua ativa.";
    public const string VsCodeNotFound =
        "Não foi possível encontrar o VS Code. Instale o VS Code (instalador oficial) e tente novamente.";
    public const string VsCodePortableUnsupported =
        "O VS Code em modo portátil (Portable Mode) não é suportado. Use uma instalação padrão do VS Code.";
    public const string VsCodeExtensionsMissing =
        "Não foi possível localizar as extensões do VS Code. Abra o VS Code ao menos uma vez e instale a extensão Remote - SSH.";
    public const string VsCodeOpenSshUnavailable =
        "O OpenSSH do Windows (ssh.exe) não está disponível. Ative o cliente OpenSSH do Windows e tente novamente.";
    public const string VsCodeSettingsFailed =
        "Não foi possível preparar as configurações do VS Code do VaultBridge. Tente novamente.";
    public const string VsCodeFailed =
        "Não foi possível iniciar o VS Code. Tente novamente.";

    /// <summary>
    /// Ready yields null instead of a message. ElevationCancelled has its own text here but not in
    /// ForAgentBlockingConnect, and unlisted statuses get AgentPrepareFailed.
    /// </summary>
    public static string ForAgentStatus(SshAgentReadinessStatus status) => status switch
    {
        SshAgentReadinessStatus.Ready => null,
        SshAgentReadinessStatus.Stopped => AgentStopped,
        SshAgentReadinessStatus.Disabled => AgentDisabled,
        SshAgentReadinessStatus.ElevationRequired => AgentElevationRequired,
        SshAgentReadinessStatus.NotInstalled => AgentNotInstalled,
        SshAgentReadinessStatus.ElevationCancelled => AgentPermissionCancelled,
        _ => AgentPrepareFailed,
    };

    /// <summary>
    /// Ready and ElevationCancelled are not listed here, so they fall through to
    /// AgentPrepareFailed.
    /// </summary>
    public static string ForAgentBlockingConnect(SshAgentReadinessStatus status) => status switch
    {
        SshAgentReadinessStatus.Stopped => ConnectAgentStopped,
        SshAgentReadinessStatus.Disabled => ConnectAgentDisabled,
        SshAgentReadinessStatus.ElevationRequired => ConnectAgentElevationRequired,
        SshAgentReadinessStatus.NotInstalled => AgentNotInstalled,
        _ => AgentPrepareFailed,
    };

    public static string ForVsCodeLaunch(VsCodeLaunchStatus status) => status switch
    {
        VsCodeLaunchStatus.Started => VsCodeOpened,
        VsCodeLaunchStatus.VsCodeNotFound => VsCodeNotFound,
        VsCodeLaunchStatus.PortableModeUnsupported => VsCodePortableUnsupported,
        VsCodeLaunchStatus.ExtensionsDirectoryNotFound => VsCodeExtensionsMissing,
        VsCodeLaunchStatus.OpenSshUnavailable => VsCodeOpenSshUnavailable,
        VsCodeLaunchStatus.SettingsUnavailable => VsCodeSettingsFailed,
        _ => VsCodeFailed,
    };

    // Sufixa "[Diagnóstico: {código}]" à mensagem amigável — aditivo: nunca substitui a
    // mensagem que faz sentido para o usuário. Código inválido/ausente é ignorado.
    internal const int MaxDiagnosticCodeLength = 48;

    /// <summary>
    /// Example: PamUnreachable with code "HTTP_TIMEOUT" gains the suffix " [Diagnóstico:
    /// HTTP_TIMEOUT]". With "http-timeout", null, empty or any code over 48 characters, the message
    /// is returned unchanged.
    /// </summary>
    internal static string WithDiagnostic(string message, string? diagnosticCode)
        => !string.IsNullOrEmpty(diagnosticCode)
            && IsValidDiagnosticCode(diagnosticCode)
                ? $"{message} [Diagnóstico: {diagnosticCode}]"
                : message;

    /// <summary>
    /// Accepts only uppercase ASCII letters, digits and underscores, up to 48 characters. An empty
    /// string would pass the All check, so WithDiagnostic's null-or-empty test is what keeps empty
    /// codes out.
    /// </summary>
    private static bool IsValidDiagnosticCode(string diagnosticCode)
        => diagnosticCode.Length <= MaxDiagnosticCodeLength
            && diagnosticCode.All(character =>
                character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// Arms are tried top to bottom, and reason-specific arms sit above the bare provider, agent
    /// and configuration arms; the compiler rejects an arm that earlier arms already cover.
    /// Provider messages carry the diagnostic code, while agent and configuration messages do not.
    /// </summary>
    public static string ForAcquireFailure(Exception exception) => exception switch
    {
        SenhaseguraProviderException { Reason: SenhaseguraProviderErrorReason.IntegrationNotConfigured, } providerFailure =>
            WithDiagnostic(PamConfigurationMissing, providerFailure.DiagnosticCode),
        SenhaseguraProviderException { Reason: SenhaseguraProviderErrorReason.AuthenticationFailed, } providerFailure =>
            WithDiagnostic(PamAuthenticationRejected, providerFailure.DiagnosticCode),
        SenhaseguraProviderException { Reason: SenhaseguraProviderErrorReason.ConnectionFailed, } providerFailure =>
            WithDiagnostic(PamUnreachable, providerFailure.DiagnosticCode),
        SenhaseguraProviderException { Reason: SenhaseguraProviderErrorReason.CredentialNotFound, } providerFailure =>
            WithDiagnostic(PamCredentialNotFound, providerFailure.DiagnosticCode),
        SenhaseguraProviderException { Reason: SenhaseguraProviderErrorReason.UnexpectedResponse, } providerFailure =>
            WithDiagnostic(PamUnexpectedResponse, providerFailure.DiagnosticCode),
        SenhaseguraProviderException providerFailure =>
            WithDiagnostic(ConnectFailed, providerFailure.DiagnosticCode),
        SshAgentOperationException { Failure: SshAgentOperationFailure.AgentListingFailed
            or SshAgentOperationFailure.SshAddUnavailable
            or SshAgentOperationFailure.ProcessFailed, } =>
            AgentUnavailable,
        SshAgentOperationException { Failure: SshAgentOperationFailure.IdentityRejected, } =>
            AgentRejectedIdentity,
        SshAgentOperationException { Failure: SshAgentOperationFailure.TimedOut, } =>
            AgentTimedOut,
        SshAgentOperationException { Failure: SshAgentOperationFailure.IdentityConflict, } =>
            AgentIdentityConflict,
        SshAgentOperationException => AgentFailed,
        SshClientConfigurationException { Failure: SshClientConfigurationFailure.InvalidExistingConfiguration, } =>
            ConfigUnexpectedContent,
        SshClientConfigurationException { Failure: SshClientConfigurationFailure.LockTimeout, } =>
            ConfigLocked,
        SshClientConfigurationException => ConfigFailed,
        _ => ConnectFailed,
    };

    public static string ForReleaseFailure(Exception exception)
    {
        // Any exception other than a cleanup exception gets the generic text.
        if (exception is not SshConnectionCleanupException cleanup)
        {
            return DisconnectFailed;
        }

        // At most one phrase is added per stage, in a fixed order, however many failures share
        // that stage.
        var stages = new List<string>();
        if (cleanup.Failures.Any(failure => failure.Stage == SshConnectionCleanupStage.AgentIdentity))
        {
            stages.Add("a identidade do ssh-agent");
        }

        if (cleanup.Failures.Any(failure => failure.Stage == SshConnectionCleanupStage.ConfigEntry))
        {
            stages.Add("a entrada de configuração SSH");
        }

        // With both stages failing the result is "Não foi possível remover a identidade do
        // ssh-agent e a entrada de configuração SSH. Tente desconectar novamente.". Failures only
        // in other stages leave the list empty and give DisconnectFailed.
        return stages.Count == 0
            ? DisconnectFailed
            : "Não foi possível remover " + string.Join(" e ", stages) + ". Tente desconectar novamente.";
    }
}
