/*
 * Static entry points for the Alibre host. AddOnLoad stores the automation root and parent window,
 * initialises the shared client with the Alibre profile, and then builds the ribbon. GetRoot and
 * GetAddOnInterface return those stored objects until AddOnUnload clears them.
 */
using System;
using System.Windows.Forms;
using AlibreX;
using AlibreAddOn;
using EvsaVio.Integrations.Core;
using EvsaVioAlibre.Export;

namespace AlibreAddOnAssembly
{
    /// <summary>
    /// Entry points Alibre Design calls to load, invoke and unload the add-on.
    /// </summary>
    public static class AlibreAddOn
    {
        private static AlibreX.IADRoot _root;
        private static IntPtr _parentWindow;
        private static EvsaVioAlibre.AddOnRibbon _addOn;

        public static void AddOnLoad(IntPtr hwnd, IAutomationHook pAutomationHook, IntPtr unused)
        {
            _root = (IADRoot)pAutomationHook.Root;
            _parentWindow = hwnd;

            // The client is initialised before the ribbon object is constructed.
            EvsaVioClient.Init(EvsaVioAlibre.AlibreProfile.Create());
            _addOn = new EvsaVioAlibre.AddOnRibbon(_root, _parentWindow);
        }

        public static void AddOnUnload(IntPtr hwnd, bool forceUnload, ref bool cancel, int reserved1, int reserved2)
        {
            _addOn = null;
            _root = null;
        }

        /// <summary>The automation root passed in at load time.</summary>
        public static AlibreX.IADRoot GetRoot()
        {
            return _root;
        }

        public static void AddOnInvoke(IntPtr hwnd, IntPtr pAutomationHook, string sessionName, bool isLicensed, int reserved1, int reserved2)
        {
        }

        /// <summary>
        /// Returns null before AddOnLoad and after AddOnUnload, because _addOn is set only between
        /// those two calls.
        /// </summary>
        public static global::AlibreAddOn.IAlibreAddOn GetAddOnInterface()
        {
            return _addOn;
        }
    }
}
