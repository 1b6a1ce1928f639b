/*
 * Opens Electron browser windows on pages served by the local web server at
 * BridgeSettings.WebPort. Base options make the window always on top, not closable, minimizable or
 * maximizable, with an OS-specific icon. Each create method then fixes position or size. When
 * fromShortcutPreview is set, it finally applies preview options that turn closing, moving,
 * resizing, the frame, the menu bar and dev tools back on.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TimeTracking.Helpers
{
    public class MessageWindowFactory
    {
        /// <summary>
        /// Applied after the caller's own settings, so it overrides them; for example Movable, set
        /// false just before, becomes true.
        /// </summary>
        static void ApplyShortcutPreviewWindowOptions(BrowserWindowOptions op)
        {
            op.WebPreferences = new WebPreferences
            {
                DevTools = true,
                WebSecurity = false
            };
            op.Closable = true;
            op.TitleBarStyle = TitleBarStyle.defaultStyle;
            op.Frame = true;
            op.Movable = true;
            op.SkipTaskbar = false;
            op.Resizable = true;
            op.AutoHideMenuBar = false;
        }

        BrowserWindowOptions GetWindowOptions()
        {
            return new BrowserWindowOptions
            {
                AlwaysOnTop =true,
                Closable = false,
                Fullscreenable = false,
                Maximizable = false,
                SkipTaskbar = false,
                Minimizable = false,
                AutoHideMenuBar = true,
                Icon = Path.Combine(
                     Directory.GetCurrentDirectory(),
                     "wwwroot",
                     RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "favicon.ico" : "icon.png"
                     )
            };
        }
        

        public async Task<BrowserWindow> CreateUpdateWindowAsync(string messagePageFileName, bool fromShortcutPreview = false)
        {
            // Centered, with no explicit size.
            BrowserWindowOptions op = GetWindowOptions();

            op.Movable = false;
            op.Center = true;
            if (fromShortcutPreview) ApplyShortcutPreviewWindowOptions(op);
            var window = await Electron.WindowManager.CreateWindowAsync(op, "http://localhost:" + BridgeSettings.WebPort + "/" + messagePageFileName);

            // Focused right after creation so the message window takes input.
            window.Focus();
            return window;
        }
        public async Task<BrowserWindow> CreateWindowAsync(string messagePageFileName, bool fromShortcutPreview = false)
        {
            BrowserWindowOptions op = GetWindowOptions();

            op.Movable = false;
            // Minimum size equals the initial size, so the window can never be made smaller than
            // 820 by 700.
            op.Width = 820;
            op.Height = 700;
            op.MinWidth = 820;
            op.MinHeight = 700;
            if (fromShortcutPreview) ApplyShortcutPreviewWindowOptions(op);
            var window = await Electron.WindowManager.CreateWindowAsync(op, "http://localhost:" + BridgeSettings.WebPort + "/" + messagePageFileName);

            window.Focus();
            return window;
        }
    }
}
