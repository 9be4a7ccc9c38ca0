using System;
using System.Collections.Generic;
using System.Linq;

namespace CalleVia.Core;

/// <summary>
/// Sessão de áudio capturada de um aplicativo, mantendo o volume original para restauração.
/// </summary>
/// <param name="EndpointId">Identificador do dispositivo de áudio que contém a sessão.</param>
/// <param name="SessionInstanceId">Identificador real da sessão no Core Audio. O PID sozinho não é único em Windows 11 24H2.</param>
/// <param name="ProcessId">Processo do aplicativo ao qual a sessão pertence, quando a API fornecer essa informação.</param>
/// <param name="ProcessName">Nome do executável responsável, usado para agrupar os dispositivos do mesmo app.</param>
/// <param name="OriginalVolume">Volume original em escala de 0 a 1.</param>
/// <param name="OriginalMute">Estado original do mudo do aplicativo.</param>
public sealed record AudioSessionVolume(
    string EndpointId,
    string SessionInstanceId,
    int ProcessId,
    string ProcessName,
    float OriginalVolume,
    bool OriginalMute);

/// <summary>
/// Dispositivo de saída de áudio disponível no Windows.
/// </summary>
/// <param name="Id">Identificador usado pelas APIs Core Audio.</param>
/// <param name="Name">Nome amigável apresentado ao usuário.</param>
/// <param name="IsDefault">Indica se o dispositivo é o alto-falante padrão do Windows.</param>
public sealed record AudioOutputDevice(string Id, string Name, bool IsDefault);

/// <summary>
/// Estado das sessões de um aplicativo no momento em que a interceptação foi iniciada.
/// </summary>
/// <param name="ProcessName">Nome do aplicativo alvo.</param>
/// <param name="OutputDeviceName">Nome do dispositivo de saída ao qual o aplicativo sera silenciado.</param>
/// <param name="CapturedAt">Momento da captura do estado original.</param>
/// <param name="Sessions">Sessões pertencentes ao aplicativo e conectadas ao dispositivo selecionado.</param>
public sealed record AudioSourceSnapshot(
    string ProcessName,
    string OutputDeviceName,
    DateTimeOffset CapturedAt,
    IReadOnlyList<AudioSessionVolume> Sessions)
{
    /// <summary>
    /// Total de sessões capturadas.
    /// </summary>
    public int SessionCount => Sessions.Count;

    /// <summary>
    /// Volume original representativo do aplicativo em porcentagem.
    /// Usa o volume mais alto encontrado entre as sessões para restaurar o nível audível do aplicativo.
    /// </summary>
    public int RepresentativeVolumePercent => Sessions.Count == 0
        ? 0
        : (int)Math.Round(Sessions.Max(session => session.OriginalVolume) * 100f);
}

/// <summary>
/// Configuração dos fades aplicados pela interceptação.
/// </summary>
/// <param name="DuckVolume">Volume final da fonte durante o aviso, entre 0 e 1.</param>
/// <param name="FadeDown">Tempo para reduzir do volume original até <paramref name="DuckVolume"/>.</param>
/// <param name="FadeUp">Tempo para restaurar o volume original após o aviso.</param>
/// <param name="AnnouncementVolume">Volume master da voz durante o aviso, entre 0 e 1.</param>
public sealed record DuckingOptions(
    float DuckVolume,
    TimeSpan FadeDown,
    TimeSpan FadeUp,
    float AnnouncementVolume = DuckingOptions.DefaultAnnouncementVolume)
{
    /// <summary>
    /// Dimuição padrão: reduz a música para 18%, mantém a voz em 15% e finaliza com um fade total de 2 segundos.
    /// </summary>
    public static DuckingOptions Default { get; } = new(
        DuckVolume: 0.18f,
        FadeDown: TimeSpan.FromMilliseconds(800),
        FadeUp: TimeSpan.FromMilliseconds(1_200));

    /// <summary>
    /// Valor padrão do volume usado pela frase dentro da composição.
    /// </summary>
    public const float DefaultAnnouncementVolume = 0.15f;

    /// <summary>
    /// Valida os limites seguros usados pela interceptação.
    /// </summary>
    public void Validate()
    {
        // The range is inclusive at both ends: 0 silences the app completely during the
        // announcement, and 1 leaves it at full scale. The default of 0.18 falls inside it. The
        // record constructor does not call this method, so values built directly or through a with
        // expression stay unchecked until Validate runs. The checks run in order and stop at the
        // first failure, so only the earliest bad value is reported.
        if (DuckVolume is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(DuckVolume), "O volume deve ficar entre 0 e 1.");

        // This uses the same inclusive 0 to 1 scale as DuckVolume but controls the voice, not the
        // ducked app. When the argument is omitted, the constructor uses DefaultAnnouncementVolume
        // (0.15), which always passes this check.
        if (AnnouncementVolume is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(AnnouncementVolume), "O volume da frase deve ficar entre 0 e 1.");

        // Zero is allowed for either fade and means the volume changes in a single step. Both
        // durations share one check, so the exception always names FadeDown, even when only FadeUp
        // is negative. The defaults add up to the two seconds described on Default: 800 ms down
        // plus 1,200 ms up equals 2,000 ms. No upper limit is enforced, so very long fades pass
        // validation.
        if (FadeDown < TimeSpan.Zero || FadeUp < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(FadeDown), "Os tempos de fade não podem ser negativos.");
    }
}

/// <summary>
/// Resultado observável de uma interceptação.
/// </summary>
/// <param name="SessionCount">Quantidade de sessões interceptadas.</param>
/// <param name="OriginalVolumePercent">Volume original representativo restaurado ao aplicativo.</param>
/// <param name="OutputDeviceName">Dispositivo utilizado na reprodução da frase.</param>
public sealed record DuckingResult(int SessionCount, int OriginalVolumePercent, string OutputDeviceName);

/// <summary>
/// Solicitação completa para interceptar um aplicativo e reproduzir uma frase.
/// </summary>
/// <param name="ProcessName">Nome exato do executável, sem caminho, por exemplo: Spotify.exe.</param>
/// <param name="AudioFilePath">Arquivo .wav gerado previamente.</param>
/// <param name="Options">Configurações de fade e volume.</param>
/// <param name="OutputDeviceId">Dispositivo de saída selecionado. Quando omitido, usa o dispositivo padrão.</param>
public sealed record DuckingRequest(
    string ProcessName,
    string AudioFilePath,
    DuckingOptions Options,
    string? OutputDeviceId = null);

public interface IAudioSessionController
{
    Task<AudioSourceSnapshot> CaptureAsync(string processName, CancellationToken cancellationToken = default);
    Task DuckAsync(AudioSourceSnapshot snapshot, float maximumVolume, TimeSpan duration, CancellationToken cancellationToken = default);
    Task RestoreAsync(AudioSourceSnapshot snapshot, TimeSpan duration, CancellationToken cancellationToken = default);
}

public interface IAnnouncementPlayer
{
    Task PlayAsync(string filePath, string? outputDeviceId = null, float volume = DuckingOptions.DefaultAnnouncementVolume, CancellationToken cancellationToken = default);
}

/// <summary>Guarda o estado original das sessões enquanto uma locução está com o volume abaixado.</summary>
public interface IDuckingRecoveryStore
{
    Task SaveAsync(AudioSourceSnapshot snapshot, CancellationToken cancellationToken = default);
    Task<AudioSourceSnapshot?> LoadAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
