namespace CalleVia.Core;

public interface IDatabaseBackup
{
    /// <summary>Grava uma cópia verificada do banco e devolve o caminho dela.</summary>
    Task<string> BackupAsync(string reason, CancellationToken cancellationToken = default);
}
