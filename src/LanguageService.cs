namespace Transcribe2Text;

/// <summary>
/// The app's interface texts, in Portuguese.
/// </summary>
public static class LanguageService
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["copy"] = "Copiar",
        ["copied"] = "Copiado!",
        ["save"] = "Salvar",
        ["saving"] = "Salvando...",
        ["RecordingStartFailed"] = "Não foi possível gravar ou transcrever o áudio.",
    };

    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// A text given in Portuguese and in English; the interface shows the Portuguese one.
    /// </summary>
    public static string Text(string portuguese, string english) => portuguese;
}
