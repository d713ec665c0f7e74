/*
 * The notification-area icon that keeps the program reachable while its window is hidden. Closing
 * the window only hides it; the icon opens it again, and its menu's Exit is the one way to end the
 * program, since the application shuts down only when told to. Exit closes the window for real and
 * shuts the application down once it has closed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows;
using Forms = System.Windows.Forms;

internal sealed class TrayWindow : IDisposable
{
    private readonly Window window;
    private readonly Forms.NotifyIcon icon;
    /// <summary>
    /// Set by Exit; until then the Closing handler turns every close into a hide.
    /// </summary>
    private bool exiting;

    internal TrayWindow(Window window)
    {
        this.window = window;
        // Attached before UpdateWindow's Closing handler, which leaves a cancelled close alone.
        window.Closing += HideInstead;
        window.Closed += delegate { Application.Current.Shutdown(); };
        Forms.ContextMenuStrip menu = new Forms.ContextMenuStrip { RightToLeft = Forms.RightToLeft.Yes };
        menu.Items.Add("فتح سكانوكس", null, delegate { Show(); });
        menu.Items.Add("خروج", null, delegate { Exit(); });
        icon = new Forms.NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ?? SystemIcons.Application,
            Text = "سكانوكس",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.MouseClick += delegate(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left) Show();
        };
    }

    internal void Show()
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    internal void Exit()
    {
        if (exiting) return;
        exiting = true;
        window.Close();
    }

    private void HideInstead(object sender, CancelEventArgs e)
    {
        if (exiting) return;
        e.Cancel = true;
        window.Hide();
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
    }
}
