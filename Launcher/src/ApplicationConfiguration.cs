/// <summary>
/// Applies the Windows Forms visual-style and GDI+ text-rendering defaults before any form exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
