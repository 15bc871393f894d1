using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ZalleRo.Tests
{
    /// <summary>
    /// Runs ZalleRo's entry point in this process, as ZalleRo.exe does, and shows its tray menu:
    /// one line on stdout each time it changes, the items joined by '|' and '*' after a checked
    /// one. A line on stdin clicks the item of that text; the end of stdin exits the process.
    /// </summary>
    public static class Driver
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new Thread(Watch) { IsBackground = true }.Start();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var item = Items().Cast<MenuItem>().First(i => i.Text == line);
                    Eldelin.App.Instance.InvokeOnMainThread(() => item.PerformClick());
                }
                // Ends the process as the program's own exit does, but leaves the helpers to the reaper.
                Eldelin.App.Instance.InvokeOnMainThread(() => { Eldelin.App.Instance.GuiQuit(); Environment.Exit(1); });
            }) { IsBackground = true }.Start();
            typeof(MeldaZa.Application).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        static Menu.MenuItemCollection Items()
        {
            var field = typeof(Eldelin.App).GetField("_systraymenu", BindingFlags.NonPublic | BindingFlags.Instance);
            var menu = Eldelin.App.Instance == null ? null : (ContextMenu)field.GetValue(Eldelin.App.Instance);
            return menu == null ? null : menu.MenuItems;
        }

        static void Watch()
        {
            string shown = null;
            for (;; Thread.Sleep(20))
            {
                var items = Items();
                if (items == null || items.Count < 5)
                    continue;
                var now = string.Join("|", items.Cast<MenuItem>().Select(i => i.Text + (i.Checked ? "*" : "")));
                if (now != shown)
                    Console.WriteLine(shown = now);
            }
        }
    }
}
