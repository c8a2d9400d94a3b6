/*
 * Shuts the application down on key presses, except when App.isPreview is set without
 * App.isWallpaper, where keys pass to MainWindow's handling.
 */
using System.Windows;

namespace MessageRoll;

public class SaverWindow : MainWindow
{
    public SaverWindow()
    {
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (App.isPreview && !App.isWallpaper)
        {
            base.OnKeyDown(e);
            return;
        }

        // With App.isSaver any key exits; otherwise only E or Escape does, and other keys reach
        // the base handler.
        if (App.isSaver || System.Windows.Input.Key.E == e.Key || System.Windows.Input.Key.Escape == e.Key)
        {
            System.Windows.Application.Current?.Shutdown();
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }
}
