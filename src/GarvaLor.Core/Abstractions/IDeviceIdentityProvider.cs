namespace GarvaLor.Core.Abstractions;

/// <summary>Provê a identificação estável do dispositivo.</summary>

public interface IDeviceIdentityProvider
{
    /// <summary>Identificação normalizada do dispositivo, ou nula se indisponível.</summary>
    string? TryGetDeviceId();
}
