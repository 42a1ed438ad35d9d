/*
 * Drives the real main window, the demo observation and the self-test command under a virtual X
 * display. Each test has its own temporary data folder. The constructor points XDG_DATA_HOME at
 * that folder before any form is made, so settings, logs and screenshots land there and Dispose
 * deletes them. PumpUntil runs the WinForms message loop on the test thread, which lets the form's
 * events and timers advance between assertions. Private fields are read through reflection.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

// Forms are created from several test classes; one at a time keeps Mono's WinForms on one queue.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvaLix.Desktop.Tests;

/// <summary>The program as a user starts it, under Xvfb (DISPLAY must be set).</summary>
public sealed class UiTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zenvalix-ui-" + Guid.NewGuid().ToString("N"));

    public UiTests()
    {
        // Mono takes %LOCALAPPDATA% from XDG_DATA_HOME, so settings and logs stay in this folder.
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static void PumpUntil(Func<bool> done, int milliseconds = 30000)
    {
        var clock = Stopwatch.StartNew();
        // Pumps messages every 20 ms until the condition holds or time runs out. It returns
        // without error on timeout, so callers check the condition again afterwards. Passing () =>
        // false simply pumps for the whole period.
        while (!done() && clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Reads a private instance field of MainForm by name. If the field is renamed, this throws a
    /// NullReferenceException instead of returning a default value.
    /// </summary>
    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    [Fact]
    public void MainWindowNavigatesFitsEverySizeAndHidesToTray()
    {
        var form = new MainForm(checkUpdatesOnStartup: false);
        try
        {
            form.Show();
            PumpUntil(() => false, 500);
            Assert.Equal("ARC Cajón", form.Text);
            Assert.True(form.ExerciseNavigationForTest());
            Assert.True(form.ExerciseCompactLayoutForTest());
            Assert.True(form.ExerciseMaximizedLayoutForTest());
            Assert.Empty(form.LayoutProblemsForTest(_root));
            form.SaveDrawerScreenshots(_root);
            Assert.True(File.Exists(Path.Combine(_root, "ui-aviso.png")));
            form.Close();
            // A user close hides the window to the tray instead of disposing it. Pumping gives the
            // hide time to happen.
            PumpUntil(() => form.HiddenForTest, 2000);
            Assert.True(form.HiddenForTest);
            Assert.True(form.TrayVisibleForTest);
            Assert.False(form.IsDisposed);
            // Windows shutting down or logging off is not held up by the tray.
            var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            // OnFormClosing is protected, so it is invoked by reflection with a shutdown reason.
            // Cancel must stay false.
            typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [shutdown]);
            Assert.False(shutdown.Cancel);
        }
        finally
        {
            // ForceCloseForTest disposes the form even though the tray would otherwise keep it
            // alive. The assertion after the finally block checks this.
            form.ForceCloseForTest();
        }
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void DemoObservationFillsGridCountersAndLog()
    {
        var form = new MainForm(checkUpdatesOnStartup: false);
        try
        {
            form.Show();
            form.StartDemoForTest();
            var grid = Field<DataGridView>(form, "_eventsGrid");
            PumpUntil(() => grid.Rows.Count >= 5);
            Assert.Equal(new[] { "Efectivo", "Tarjeta", "Mixto", "Devolución", "Ambiguo" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value));
            // Five demo events, one of each kind, so the total counter is 5 and every per-kind
            // counter is 1.
            Assert.Equal(new[] { "5", "1", "1", "1", "1", "1" },
                new[] { "_countAll", "_countCash", "_countCard", "_countMixed", "_countRefund", "_countAmbiguous" }
                    .Select(n => Field<Label>(form, n).Text));
            // The log sits in the ZenvaLix folder under XDG_DATA_HOME. It is named by the app's
            // own helper for today's date.
            var log = Path.Combine(_root, "ZenvaLix", Observation.ObservationLabels.LogFileName(false, DateTime.Now));
            Assert.Equal(5, File.ReadAllLines(log).Length);
            Field<Button>(form, "_stopButton").PerformClick();
            PumpUntil(() => false, 1500);
            // After Stop the runner field is cleared, and the log must not grow even after 1.5
            // seconds of pumping.
            Assert.Null(typeof(MainForm).GetField("_runner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
            Assert.Equal(5, File.ReadAllLines(log).Length);
        }
        finally
        {
            form.ForceCloseForTest();
        }
    }

    [Fact]
    public void SelfTestCommandExitsZeroWithAllChecks()
    {
        var report = Path.Combine(_root, "report.json");
        // Runs the built executable under mono as a separate process, so the exit code is real.
        // Standard error is captured to explain any failure.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "ZenvaLix.Desktop.exe")}\" --self-test \"{report}\"") { UseShellExecute = false, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard error is read to its end before waiting, so a full pipe cannot block the child
        // process.
        var errors = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000), errors);
        Assert.True(File.Exists(report), errors);
        var result = JsonSerializer.Deserialize<SelfTestResult>(File.ReadAllText(report))!;
        Assert.Null(result.Error);
        Assert.Equal(0, process.ExitCode);
        Assert.True(result.Ok);
        Assert.Equal(7, result.Checks.Count);
    }
}
