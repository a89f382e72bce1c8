/*
 * With no active session, shows an information box; otherwise opens the modal send dialog for that
 * session, parented to the host window through a small IWin32Window wrapper.
 */
using System;
using System.Windows.Forms;
using AlibreAddOn;
using EvsaVioAlibre.Ui;

namespace EvsaVioAlibre
{
    internal static class SendCommand
    {
        public static IAlibreAddOnCommand Run(CommandContext ctx)
        {
            if (ctx.Session == null)
            {
                MessageBox.Show(new Win32Owner(ctx.ParentWindow), "Open a part or assembly first, then use Send to EvsaVio.",
                                "EvsaVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            // The using block disposes the dialog once the modal ShowDialog call returns.
            using (var dlg = new SendDialog(ctx.Session))
            {
                dlg.ShowDialog(new Win32Owner(ctx.ParentWindow));
            }
            // Both paths return null, so the caller never receives a command object.
            return null;
        }
    }

    internal sealed class Win32Owner : IWin32Window
    {
        public Win32Owner(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
    }
}
