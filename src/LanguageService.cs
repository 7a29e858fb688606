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
        ["NoRecordedAudioFound"] = "Nenhum áudio gravado foi encontrado.",
        ["Gravando... Confirme as permissões caso o sistema solicite."] = "Gravando... Confirme as permissões caso o sistema solicite.",
    };

    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    public static string Text(string key, string fallback) => Texts.TryGetValue(key, out var text) ? text : fallback;
}
