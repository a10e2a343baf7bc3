using Torvono.Services.Askpass;

namespace Torvono;

/// <summary>
///     Decides whether this process is the askpass helper for ssh, the update applier or the regular
///     Torvono app.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before anything else, so an ssh askpass run never creates the WPF app.
        if (AskpassClient.IsHelperInvocation)
            return AskpassClient.Run(args);

        // The flag must be the first argument; anywhere else it starts the normal app.
        if (args.Length != 0 && args[0] == "--apply-update")
            return Updates.UpdateApplier.Run(args);

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
