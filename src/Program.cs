using System;
using System.Windows;

namespace ZoteroLegend {
    static class Program {
        /// <summary>
        /// Creates the WPF application, starts the strip and runs the dispatcher until
        /// LegendApp.Shutdown ends it.
        /// </summary>
        [STAThread]
        static void Main() {
            Application app = new Application();
            new LegendApp().Start();
            app.Run();
        }
    }
}
