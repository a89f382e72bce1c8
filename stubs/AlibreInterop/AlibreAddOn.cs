// Stand-in for Alibre Design's add-on interop (namespace AlibreAddOn): the CAD program can't be
// had here, so these are only the types and members that the EvsaVio add-on implements or uses.
using System;

namespace AlibreAddOn
{
    public enum ADDONMenuStates { ADDONMenu_Enabled, ADDONMenu_Disabled }

    /// <summary>What a menu command hands back to the host; the add-on's commands return null.</summary>
    public interface IAlibreAddOnCommand { }

    /// <summary>Persistent per-design data the host offers to an add-on.</summary>
    public interface IStream { }

    public interface IAlibreAddOn
    {
        int RootMenuItem { get; }
        IAlibreAddOnCommand InvokeCommand(int menuId, string sessionIdentifier);
        bool HasSubMenus(int menuId);
        Array SubMenuItems(int menuId);
        string MenuItemText(int menuId);
        ADDONMenuStates MenuItemState(int menuId, string sessionIdentifier);
        string MenuItemToolTip(int menuId);
        string MenuIcon(int menuId);
        bool PopupMenu(int menuId);
        bool HasPersistentDataToSave(string sessionIdentifier);
        void SaveData(IStream pCustomData, string sessionIdentifier);
        void LoadData(IStream pCustomData, string sessionIdentifier);
        bool UseDedicatedRibbonTab();
        void setIsAddOnLicensed(bool isLicensed);
    }
}
