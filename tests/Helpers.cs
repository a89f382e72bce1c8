using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AlibreHost;
using Xunit;
using AddOnEntry = AlibreAddOnAssembly.AlibreAddOn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaVio.Tests
{
    internal static class Fixtures
    {
        public static string Stl(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".stl");

        /// <summary>Opens the sample STL files as the host does and loads the add-on on it.</summary>
        public static DesignSession Open(string[] names, params string[] configs)
        {
            var session = DesignSession.Open(Array.ConvertAll(names, Stl), configs);
            AddOnEntry.AddOnLoad(IntPtr.Zero, new AutomationHook(new Root(session)), IntPtr.Zero);
            return session;
        }

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>One UI thread with a message loop for every window the tests open (needs an X display).</summary>
    internal static class Ui
    {
        private static Control _marshal;

        static Ui()
        {
            // The thread touches no static of this class, which would wait for this constructor.
            var ready = new ManualResetEvent(false);
            Control marshal = null;
            var t = new Thread(() => { marshal = new Control(); marshal.Handle.ToString(); ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            _marshal = marshal;
        }

        public static T Run<T>(Func<T> f) => (T)_marshal.Invoke(f);

        /// <summary>Reads on the UI thread until the value passes, or fails after the timeout.</summary>
        public static T WaitFor<T>(Func<T> read, Func<T, bool> ok, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            T v;
            while (!ok(v = Run(read)))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Still " + v);
                Thread.Sleep(100);
            }
            return v;
        }
    }
}
