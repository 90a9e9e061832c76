internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before any control is created; GDI+ text rendering stays off for all controls.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // System-aware scaling keeps the fixed pixel layout scaled as a whole.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
