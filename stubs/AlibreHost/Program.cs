// Stand-in for the Alibre Design host program: the CAD program can't be had here. A small window
// that does Alibre's part for the add-on and no more: it opens a session from the STL files named
// on its command line, loads the add-on with an automation hook whose Root holds that session,
// builds the add-on's menu, invokes its commands with the session identifier and unloads it when
// the window closes.
//
//   AlibreHost.exe [--configs A,B] [file.stl ...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlibreAddOn;
using AlibreX;
using AddOnEntry = AlibreAddOnAssembly.AlibreAddOn;

namespace AlibreHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var files = new List<string>();
            var configs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--configs" && i + 1 < args.Length) configs.AddRange(args[++i].Split(','));
                else files.Add(args[i]);
            }
            Application.Run(new HostWindow(files.Count > 0 ? DesignSession.Open(files, configs) : null));
        }
    }

    public sealed class HostWindow : Form
    {
        public readonly DesignSession Session;

        public HostWindow(DesignSession session)
        {
            Session = session;
            Text = "Alibre Design (stand-in)";
            ClientSize = new Size(800, 640);
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = Describe(session) });
            MainMenuStrip = new MenuStrip();
            Controls.Add(MainMenuStrip);
        }

        private static string Describe(DesignSession s)
        {
            if (s == null) return "No design is open.";
            var asm = s as AssemblySession;
            return (asm != null ? "Assembly: " + s.Name + " (" + string.Join(", ", asm.Root.Children.Items.Select(o => o.Name)) + ")"
                                : "Part: " + s.Name)
                 + "\nConfigurations: " + string.Join(", ", ((ConfigurationList)s.Configurations).Items.Select(c => c.Name));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            AddOnEntry.AddOnLoad(Handle, new AutomationHook(new Root(Session)), IntPtr.Zero);
            var addOn = AddOnEntry.GetAddOnInterface();
            MainMenuStrip.Items.Add(BuildItem(addOn, addOn.RootMenuItem));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            bool cancel = false;
            AddOnEntry.AddOnUnload(Handle, true, ref cancel, 0, 0);
            base.OnFormClosed(e);
        }

        private ToolStripMenuItem BuildItem(IAlibreAddOn addOn, int id)
        {
            string sessionId = Session?.Identifier ?? "";
            var item = new ToolStripMenuItem(addOn.MenuItemText(id)) { ToolTipText = addOn.MenuItemToolTip(id) };
            item.Enabled = addOn.MenuItemState(id, sessionId) == ADDONMenuStates.ADDONMenu_Enabled;
            string icon = addOn.MenuIcon(id);
            if (!string.IsNullOrEmpty(icon))
            {
                // A relative icon path is read beside the add-on assembly.
                string path = Path.Combine(Path.GetDirectoryName(typeof(AddOnEntry).Assembly.Location), icon);
                if (File.Exists(path)) item.Image = new Icon(path).ToBitmap();
            }
            if (addOn.HasSubMenus(id))
                foreach (int child in addOn.SubMenuItems(id)) item.DropDownItems.Add(BuildItem(addOn, child));
            else
                item.Click += (s, e) => addOn.InvokeCommand(id, sessionId);
            return item;
        }
    }

    public sealed class AutomationHook : IAutomationHook
    {
        public AutomationHook(IADRoot root) { Root = root; }
        public object Root { get; }
    }

    public sealed class Root : IADRoot, IADSessions
    {
        private readonly DesignSession _session;
        public Root(DesignSession session) { _session = session; }
        public IADSessions Sessions => this;

        public IADSession Item(object sessionIdentifier) =>
            _session != null && _session.Identifier == (string)sessionIdentifier
                ? _session : throw new ArgumentException("No session " + sessionIdentifier);
    }
}
