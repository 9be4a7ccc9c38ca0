/*
 * Runs the console updater in one of two modes. With a configure flag, it reads a hidden token and
 * stores it through the updater. Otherwise, it runs an update check and turns the result into an
 * exit code. The updater is disposed on every path.
 */
using CalleVia.Update;

namespace CalleVia.Updater;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            using var updater = new ReleaseUpdater();
            // The flag may appear anywhere in args and in any case. When it is present, no update
            // check runs.
            if (args.Any(argument => string.Equals(argument, "--configure", StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("Cole o token de leitura do repositório de versões e pressione ENTER:");
                var token = ReadSecret();
                updater.ConfigureToken(token);
                Console.WriteLine("Credencial protegida pelo Windows e salva para este usuário.");
                return 0;
            }

            var result = await updater.CheckAsync();
            Console.WriteLine(result.Message);
            // Exit code 2 means up to date and 1 means downloaded. Any other state returns 0.
            return result.State switch
            {
                UpdateState.UpToDate => 2,
                UpdateState.Downloaded => 1,
                _ => 0
            };
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Falha no atualizador: {exception.Message}");
            // Errors also return 0, so callers cannot tell a failure from an unlisted state by
            // exit code alone.
            return 0;
        }
    }

    private static string ReadSecret()
    {
        var characters = new List<char>();
        while (true)
        {
            // Intercepting keeps the token from echoing to the screen.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                break;
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (characters.Count > 0)
                    characters.RemoveAt(characters.Count - 1);
                continue;
            }

            // Other control keys are dropped, so only printable characters reach the token.
            if (!char.IsControl(key.KeyChar))
                characters.Add(key.KeyChar);
        }

        // Trimming removes pasted spaces, so " abc " becomes "abc".
        var token = new string(characters.ToArray()).Trim();
        // An empty or blank token throws, and Main reports it with exit code 0.
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("O token não pode ficar vazio.");

        return token;
    }
}
