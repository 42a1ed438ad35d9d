namespace ZenvaLix.Desktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The self-test runs without a window and exits with its own code.
        if (args.Length > 0 && args[0] == "--self-test")
            return SelfTest.Run(args.Length > 1 ? args[1] : null);
        Application.Run(new MainForm(initialSetup: args.Contains("--setup")));
        return 0;
    }
}
