using Avalonia;
using Avalonia.Headless;

// The test assembly's one headless Avalonia session (Avalonia starts once per process): tests that
// need Avalonia's platform (bitmaps, assets, the UI thread) run their code through
// HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AvaloniaTestApp).Assembly).Dispatch(...).
[assembly: AvaloniaTestApplication(typeof(AvaloniaTestApp))]

public static class AvaloniaTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AvaloniaTestApp).Assembly);
}
