/*
 * Builds the add-on's menu tree once and indexes every item by id, so the host's per-id queries
 * become dictionary lookups. MenuItem holds text, tooltip, icon and an optional handler;
 * MenuManager creates root 400 with submenu 410 holding the send command 411, then registers the
 * tree recursively.
 */
using System;
using System.Collections.Generic;
using AlibreAddOn;

namespace EvsaVioAlibre
{
    internal sealed class MenuItem
    {
        public int Id { get; }
        public string Text { get; }
        public string ToolTip { get; }
        public string Icon { get; }
        public Func<CommandContext, IAlibreAddOnCommand> Command { get; }

        public List<MenuItem> SubItems { get; } = new List<MenuItem>();

        public MenuItem(int id, string text, string toolTip = "", string icon = "", Func<CommandContext, IAlibreAddOnCommand> command = null)
        {
            Id = id; Text = text; ToolTip = toolTip; Icon = icon; Command = command;
        }

        /// <summary>
        /// Returns the child, not the parent, so calls chain one level deeper, as the constructor
        /// does to nest 411 under 410.
        /// </summary>
        public MenuItem Add(MenuItem child) { SubItems.Add(child); return child; }
    }

    internal sealed class MenuManager
    {
        public MenuItem Root { get; }
        private readonly Dictionary<int, MenuItem> _byId = new Dictionary<int, MenuItem>();

        public MenuManager()
        {
            Root = new MenuItem(400, "EvsaVio");
            Root.Add(new MenuItem(410, "Export", "Send this model to EvsaVio")).Add(
              new MenuItem(411, "Send to EvsaVio", "Export the active part/assembly and open it in EvsaVio",
                            "EvsaVio.ico", SendCommand.Run));
            // Registration runs after the tree is built; items added later are not found by ById.
            Register(Root);
        }

        private void Register(MenuItem item)
        {
            // Assigning through the indexer lets a duplicate id replace the earlier item instead
            // of throwing.
            _byId[item.Id] = item;
            foreach (var child in item.SubItems) Register(child);
        }

        /// <summary>
        /// Unknown ids give null rather than an exception.
        /// </summary>
        public MenuItem ById(int id) => _byId.TryGetValue(id, out var item) ? item : null;
    }
}
