using System;
using System.Windows;

namespace TradingGridWizard
{
    // The wizard's application: it opens MainWindow, which saves itself in s_MainWindow when loaded.
    //
    public partial class App : Application
    {
        public static MainWindow s_MainWindow;
    }
}
