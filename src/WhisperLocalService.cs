using System.Text.Json;
using Whisper.net;
using Whisper.net.Ggml;
using NAudio.Wave;

namespace Transcribe2Text;

public class WhisperLocalService
{
    private WhisperFactory? _factory;
    private readonly Task _initTask;

    public WhisperLocalService()
    {
    }
}
