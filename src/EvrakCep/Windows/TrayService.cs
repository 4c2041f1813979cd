/*
 * Puts an icon in the notification area whose right-click menu and double-click run callbacks
 * supplied by the caller, and shows short info balloons through that icon. The icon is visible
 * from construction until Dispose hides it and releases both the menu and the icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BrinoTra.Windows;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayService(Action showWindow, Action syncNow, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("EvrakCep'i Aç", null, (_, _) => showWindow());
        menu.Items.Add("Şimdi Kontrol Et", null, (_, _) => syncNow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Tamamen Çık", null, (_, _) => exit());

        // The icon image is taken from the running executable. Both null-forgiving operators
        // assume that a process path and an associated icon exist.
        _icon = new NotifyIcon
        {
            Text = "EvrakCep Arka Plan Hizmeti",
            Visible = true,
            ContextMenuStrip = menu,
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!
        };
        _icon.DoubleClick += (_, _) => showWindow();
    }

    public void ShowInfo(string title, string message)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = message;
        _icon.BalloonTipIcon = ToolTipIcon.Info;
        _icon.ShowBalloonTip(3000);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
