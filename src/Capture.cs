/*
 * Copies the screen area covered by the current process's main window, trimmed by fixed margins on
 * the left, right and bottom, into a bitmap and puts that image on the clipboard.
 */
using System.Windows;
using System.Windows.Forms; 
using System.Drawing; // To use Size.
using System.Diagnostics;

namespace CordovaApp.Windows
{
    public class Capture
    {
      public void takeScreenshot()
        {
            // The main window handle must belong to a WinForms Form, whose Bounds are the screen
            // coordinates that CopyFromScreen expects.
            Rectangle bounds = ((Form)Control.FromHandle(Process.GetCurrentProcess().MainWindowHandle)).Bounds;
            
            int xOffset = (bounds.X + 6);              // To avoid left/right margins.
            int yOffset = (bounds.Y);                  // To avoid top margins.
            int width = (bounds.Width - 12);           // To avoid left/right margins. 
            int height = (bounds.Height - 6);          // To avoid bottom margins.

            using (Bitmap screen = new Bitmap(width, height))
            {
                using (Graphics screenGraph = Graphics.FromImage(screen))
                {
                    // Example: bounds at (100,50) sized 800x600 copy a 788x594 area starting at
                    // screen point (106,50).
                    screenGraph.CopyFromScreen(new System.Drawing.Point(xOffset, yOffset), System.Drawing.Point.Empty, new System.Drawing.Size(width, height));
                }
                System.Windows.Forms.Clipboard.SetImage(screen);
            }
            
        }
  }
}
