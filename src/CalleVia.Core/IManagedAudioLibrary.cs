namespace CalleVia.Core;

public interface IManagedAudioLibrary
{
    /// <summary>Copia o áudio para a biblioteca do programa e devolve o caminho da cópia.</summary>
    Task<string> ImportAsync(string sourceFilePath, string category, Guid phraseId, CancellationToken cancellationToken = default);
}
