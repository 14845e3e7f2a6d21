/*
 * Sets up headless Avalonia for the test assembly, with one shared application, tests run one at a
 * time, and this builder as the entry point.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PrineRio.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace PrineRio.Tests;

public static class TestApp
{
    /// <summary>
    /// Builds the real App on the headless platform with default options, so UI tests run without a
    /// display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
