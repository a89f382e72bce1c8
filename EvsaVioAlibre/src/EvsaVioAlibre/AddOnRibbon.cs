using System;
using System.Linq;
using System.Windows.Forms;
using AlibreAddOn;
using AlibreX;

namespace EvsaVioAlibre
{
    /// <summary>
    /// Bundle of host objects passed to a menu command; Session is null when no design window
    /// matched the session identifier.
    /// </summary>
    internal sealed class CommandContext
    {
        public IADRoot Root;
        public IADSession Session;
        public IntPtr ParentWindow;
    }

    public class AddOnRibbon : IAlibreAddOn
    {
        // This is a reference to the Alibre Design Root API object. 
        // You will use this to communicate to Alibre Design.
        private readonly IADRoot _root;

        // Parent window handle associated with Alibre Design.
        private readonly IntPtr _parentWindow;

        private readonly MenuManager _menu;

        public AddOnRibbon(IADRoot root, IntPtr parentWindow)
        {
            _root = root;
            _parentWindow = parentWindow;
            _menu = new MenuManager();
        }

        /// <summary>
        /// The id of the EvsaVio menu's root, from which the host reads the whole tree.
        /// </summary>
        public int RootMenuItem => _menu.Root.Id;

        // Called when the user interacts with any of the menus or tab buttons.
        // The first Parameter is the ID associated with the menu item that the user interacted with
        // The second parameter is the Session identifier of the session whose window the user interacted with
        public IAlibreAddOnCommand InvokeCommand(int menuId, string sessionIdentifier)
        {
            // An id the menu does not know, or a menu item with no command, still runs the send
            // command rather than doing nothing.
            var handler = _menu.ById(menuId)?.Command ?? SendCommand.Run;

            IADSession session = null;
            // A session lookup that throws leaves session null, so the command shows the "open a
            // part first" message instead of failing.
            try { session = _root.Sessions.Item(sessionIdentifier); }
            catch { /* ignore */ }

            var ctx = new CommandContext { Root = _root, Session = session, ParentWindow = _parentWindow };
            // Any exception from the command is swallowed and reported to the host as no command
            // object, so a failing handler never escapes into Alibre Design.
            try
            {
                return handler(ctx);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool HasSubMenus(int menuId)
        {
            var mi = _menu.ById(menuId);
            // Only items with children count as submenus; unknown ids answer false.
            return mi != null && mi.SubItems.Count > 0;
        }

        public Array SubMenuItems(int menuId)
        {
            var mi = _menu.ById(menuId);
            if (mi == null) return null;
            // Null for an unknown id; otherwise only the ids of direct children, in the order they
            // were added.
            return mi.SubItems.Select(s => s.Id).ToArray();
        }

        public string MenuItemText(int menuId)
        {
            return _menu.ById(menuId)?.Text;
        }


        public ADDONMenuStates MenuItemState(int menuId, string sessionIdentifier)
        {
            // Every item is enabled in every session; a missing design is handled when the command
            // runs, not by greying the entry.
            return ADDONMenuStates.ADDONMenu_Enabled;
        }

        public string MenuItemToolTip(int menuId)
        {
            return _menu.ById(menuId)?.ToolTip;
        }

        // Return the path to the icon if defined
        public string MenuIcon(int menuId)
        {
            return _menu.ById(menuId)?.Icon;
        }

        // return true if you intend to popup your own menus instead of using the built in Alibre Design menu system
        public bool PopupMenu(int menuId)
        {
            return false;
        }

        // This will allow you to save persistent data to assist if you need access to per session or per design data.
        public bool HasPersistentDataToSave(string sessionIdentifier)
        {
            return false;
        }

        public void SaveData(IStream pCustomData, string sessionIdentifier)
        {

        }

        public void LoadData(IStream pCustomData, string sessionIdentifier)
        {

        }

        public bool UseDedicatedRibbonTab()
        {
            return false;
        }

        void IAlibreAddOn.setIsAddOnLicensed(bool isLicensed) { }
    }
}
