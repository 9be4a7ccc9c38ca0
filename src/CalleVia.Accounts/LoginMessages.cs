using System;

namespace CalleVia.Accounts;

// Textos unicos de login/conta. Puros (sem dependencia de DB/rede): a mesma mensagem, o
// mesmo aviso de bloqueio e a mesma contagem. A mensagem de senha incorreta e identica
// para qualquer e-mail.
public static class LoginMessages
{
    // conta ainda nao confirmada: pede para confirmar o e-mail primeiro
    public const string Unconfirmed =
        "Confirme seu e-mail antes de entrar: abra a mensagem da CalleVia e toque no link. " +
        "Não encontrou? Confira o spam ou use \"Reenviar confirmação de e-mail\".";

    // bloqueio apos varias senhas incorretas, e avisa que a troca de senha libera a conta
    public static string Locked(TimeSpan remaining)
    {
        // Zero or negative time left reads "agora". Minutes come from TotalMinutes cut to a whole
        // number, so 75 s shows "01:15" and 2 h shows "120:00", never hours.
        var countdown = remaining <= TimeSpan.Zero
            ? "agora"
            : $"em {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";

        return "Muitas tentativas com a senha errada. Por segurança, a conta fica bloqueada " +
               "por 15 minutos. Nova tentativa liberada " + countdown + ".\n\n" +
               "Esqueceu a senha? Use \"Esqueci minha senha\": trocar a senha libera a conta na hora.";
    }

    // senha (ou e-mail) incorretos; avisa das tentativas restantes antes do bloqueio
    public static string Wrong(int? attemptsLeft)
    {
        var message = "E-mail ou senha incorretos. A senha diferencia letras maiúsculas e minúsculas.";

        // Null, zero or negative counts give only the base text, with no countdown to the lockout.
        if (attemptsLeft is not > 0)
        {
            return message;
        }

        // One attempt left takes the singular wording; any larger count takes the plural, e.g. 3
        // gives "Restam 3 tentativas".
        var tail = attemptsLeft == 1 ? "Resta 1 tentativa" : $"Restam {attemptsLeft} tentativas";
        return message + $" {tail} antes do bloqueio de 15 minutos.";
    }
}
