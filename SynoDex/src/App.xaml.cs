using System.Windows;

namespace SynoDex;

public partial class App : Application
{
    /// <summary>
    /// WordPdfConverter starts AlveFen.exe again with a worker switch and a job folder, and waits for
    /// the exit code; any other start runs the app.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] is "--word-to-pdf-worker" or "--pdf-to-word-worker")
            return WordPdfWorker.Run(args[1], args[0] == "--pdf-to-word-worker");
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
