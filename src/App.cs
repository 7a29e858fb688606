namespace Transcribe2Text;

/// <summary>
/// The app has one window, and it holds MainPage.
/// </summary>
public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage());
}
