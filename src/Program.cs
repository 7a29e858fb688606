using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Whisper.net;
using Whisper.net.Ggml;
using NAudio.Wave;
namespace Transcribe2Text;

// Provide a simple static entry point for console apps (e.g., NUnit test runner)
public class Program
{
	/// <summary>
	/// Empty on purpose; the platform host starts the app, and this only meets the console
	/// project's need for an entry point.
	/// </summary>
	static void Main(string[] args)
	{
		// No-op placeholder: desktop/mobile apps use platform host, but console projects require an entry point
	}
}
