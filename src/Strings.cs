/*
 * Looks up interface text by key in a static table that holds one (Spanish, English, Portuguese)
 * tuple per key, and picks the column that matches the current Lang. It fills {0}-style
 * placeholders with string.Format when arguments are given. Bytes turns a byte count into a short
 * size label using 1024-based units. Lang is shared static state that every Translate call reads,
 * so changing it affects only text produced afterwards; nothing here refreshes text that is
 * already shown.
 */
using System.Collections.Generic;

namespace BriraZo.Launcher;

/// <summary>
/// All the interface text, in Spanish, English and Portuguese.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Returns the text for key in the current language, formatted with args. Callers pass the same
    /// args whatever the language, so each language's template for a key must use the same
    /// placeholders.
    /// </summary>
    public static string Translate(string key, params object[] args)
    {
        // An unknown key comes back unchanged and unformatted, so a code with no entry is shown as
        // raw text instead of failing; for example "foo" displays as "foo".
        if (!All.TryGetValue(key, out var t))
        {
            return key;
        }

        // Only the exact lowercase values "en" and "pt" switch language. Anything else, including
        // "EN", an empty string or null, falls through to Spanish.
        var s = Lang switch
        {
            "en" => t.en,
            "pt" => t.pt,
            _ => t.es
        };
        // Formatting happens only when arguments are supplied, for example "checking" with (3, 10)
        // in English gives "Checking files... 3/10". If a template references {1} but only one
        // argument is passed, string.Format throws FormatException.
        return args.Length > 0 ? string.Format(s, args) : s;
    }

    /// <summary>
    /// Picks the largest unit whose threshold the value reaches. 5,000,000 bytes is below
    /// 1,073,741,824, so it goes to the MB branch: 5,000,000 / 1,048,576 ≈ 4.77, shown as "4.8 MB".
    /// The interpolation uses the current culture, so the decimal separator may be a comma.
    /// </summary>
    public static string Bytes(long bytes)
    {
        // 3,221,225,472 bytes is exactly 3 × 1024³ and gives "3.0 GB".
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.0} MB";
        }

        // Everything below 1 MiB is shown in whole KB. 500 bytes gives "0 KB" and 0 gives "0 KB".
        // Negative counts also land here, so -2048 gives "-2 KB".
        return $"{bytes / 1024.0:0} KB";
    }

    /// <summary>"es", "en" or "pt".</summary>
    public static string Lang { get; set; } = "es";

    /// <summary>
    /// Each tuple must keep the order es, en, pt to match the fields Translate reads; a swapped
    /// entry shows the wrong language. The initializer assigns through the indexer, so a repeated
    /// key silently replaces the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string es, string en, string pt)> All = new()
    {
        ["title"] = ("Mu Online Prideren", "Mu Online Prideren", "Mu Online Prideren"),
        ["tagline"] = ("Season 6 · Exp x50 · Drop 30%", "Season 6 · Exp x50 · Drop 30%", "Season 6 · Exp x50 · Drop 30%"),
        ["login"] = ("Usuario", "Username", "Usuario"),
        ["password"] = ("Clave", "Password", "Senha"),
        ["remember"] = ("Recordarme en esta PC", "Remember me on this PC", "Lembrar neste PC"),
        ["signin"] = ("Entrar", "Sign in", "Entrar"),
        ["signout"] = ("Salir", "Sign out", "Sair"),
        ["register"] = ("Crear cuenta en la web", "Create an account", "Criar conta no site"),

        ["updatingLauncher"] = ("Actualizando el launcher... {0} de {1}",
            "Updating the launcher... {0} of {1}", "Atualizando o launcher... {0} de {1}"),
        ["launcherUpdateFailed"] = ("No se pudo actualizar el launcher: {0}. Bajalo desde la web.",
            "Couldn't update the launcher: {0}. Download it from the website.",
            "Nao foi possivel atualizar o launcher: {0}. Baixe pelo site."),

        ["video"] = ("Video del juego", "Game video", "Vídeo do jogo"),
        ["fullscreen"] = ("Pantalla completa", "Full screen", "Tela cheia"),
        ["fullscreenTip"] = ("Se aplica la próxima vez que abras el juego. Con Alt+Tab el juego se puede cerrar.",
            "Applies the next time you open the game. Alt+Tab may close the game.",
            "Vale na próxima vez que abrir o jogo. Alt+Tab pode fechar o jogo."),

        ["resolutionTip"] = ("Se aplica la próxima vez que abras el juego.",
            "Applies the next time you open the game.", "Vale na próxima vez que abrir o jogo."),
        ["resolutionName"] = ("Resolución del juego", "Game resolution", "Resolução do jogo"),
        ["recommendedResolution"] = ("1024 x 768 · recomendada", "1024 x 768 · recommended", "1024 x 768 · recomendada"),

        ["languageName"] = ("Idioma del launcher", "Launcher language", "Idioma do launcher"),
        ["languageTip"] = ("Idioma del launcher. El juego va siempre en español.",
            "Launcher language. The game is always in Spanish.",
            "Idioma do launcher. O jogo é sempre em espanhol."),

        ["play"] = ("JUGAR", "PLAY", "JOGAR"),
        ["update"] = ("ACTUALIZAR", "UPDATE", "ATUALIZAR"),
        ["hello"] = ("Hola, {0}", "Hi, {0}", "Ola, {0}"),
        ["news"] = ("Novedades", "News", "Novidades"),
        ["events"] = ("Proximos eventos", "Upcoming events", "Proximos eventos"),
        ["online"] = ("Servidor online · {0} jugando", "Server online · {0} playing", "Servidor online · {0} jogando"),
        ["offline"] = ("Servidor offline", "Server offline", "Servidor offline"),

        ["checking"] = ("Verificando archivos... {0}/{1}", "Checking files... {0}/{1}", "Verificando arquivos... {0}/{1}"),
        ["downloading"] = ("Bajando {0} ({1} de {2})", "Downloading {0} ({1} of {2})", "Baixando {0} ({1} de {2})"),
        ["downloadingGame"] = ("Descargando el juego... {0} de {1}",
            "Downloading the game... {0} of {1}", "Baixando o jogo... {0} de {1}"),
        ["checkingPackage"] = ("Verificando el ZIP...", "Verifying ZIP...", "Verificando o ZIP..."),
        ["extracting"] = ("Descomprimiendo... {0}/{1}", "Extracting... {0}/{1}", "Extraindo... {0}/{1}"),
        ["cancelled"] = ("Instalación cancelada.", "Installation cancelled.", "Instalação cancelada."),
        ["ready"] = ("Todo listo. A darle.", "All set. Have fun.", "Tudo pronto. Bom jogo."),
        ["needsUpdate"] = ("Hay {0} archivos para actualizar ({1}).", "{0} files to update ({1}).", "{0} arquivos para atualizar ({1})."),
        ["launcherOutdated"] = ("Hay un launcher nuevo. Bajalo desde la web para seguir jugando.",
            "A new launcher is out. Download it from the website to keep playing.",
            "Saiu um launcher novo. Baixe pelo site para continuar jogando."),
        ["blocked"] = ("Cerra \"{0}\" para poder jugar. Ese programa no esta permitido.",
            "Close \"{0}\" to play. That program is not allowed.",
            "Feche \"{0}\" para jogar. Esse programa nao e permitido."),
        ["blockedWhilePlaying"] = ("Cerramos el juego: se detecto \"{0}\".",
            "The game was closed: \"{0}\" was detected.", "O jogo foi fechado: \"{0}\" foi detectado."),
        ["noConnection"] = ("No hay conexion con el servidor. Proba en un rato.",
            "Can't reach the server. Try again in a bit.", "Sem conexao com o servidor. Tente daqui a pouco."),

        ["invalid_credentials"] = ("Usuario o clave incorrectos.", "Wrong username or password.", "Usuario ou senha incorretos."),
        ["account_banned"] = ("Esta cuenta esta suspendida.", "This account is suspended.", "Esta conta esta suspensa."),
        ["client_outdated_or_modified"] = ("Los archivos del juego no coinciden. Actualiza primero.",
            "Game files don't match. Update first.", "Os arquivos do jogo nao conferem. Atualize primeiro."),
        ["launcher_outdated"] = ("Hay un launcher nuevo. Bajalo desde la web.",
            "A new launcher is out. Download it from the website.", "Saiu um launcher novo. Baixe pelo site."),

        ["gameMissing"] = ("No se encontro main.exe. Pone el launcher en la carpeta del juego.",
            "main.exe not found. Put the launcher in the game folder.",
            "main.exe nao encontrado. Coloque o launcher na pasta do jogo."),
        ["error"] = ("Algo salio mal: {0}", "Something went wrong: {0}", "Algo deu errado: {0}"),

        ["blood_castle"] = ("Blood Castle", "Blood Castle", "Blood Castle"),
        ["devil_square"] = ("Devil Square", "Devil Square", "Devil Square"),
        ["chaos_castle"] = ("Chaos Castle", "Chaos Castle", "Chaos Castle"),
        ["golden_invasion"] = ("Invasion dorada", "Golden invasion", "Invasao dourada"),
        ["red_dragon_invasion"] = ("Dragon rojo", "Red Dragon", "Dragao vermelho"),
        ["white_wizard_invasion"] = ("Mago blanco", "White Wizard", "Mago branco")
    };
}
