// Stand-in for the AvalonWizard control library, which no package registry serves: a plain WPF wizard
// with only what TradingGridWizard's MainWindow uses. It shows one page at a time under its header,
// with Back, Next and Cancel below.
//
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonWizard
{
    public enum WizardStyle
    {
        Wizard97
    }

    public class WizardPageConfirmEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class WizardPage : ContentControl
    {
        public String Header { get; set; }

        // The page that Next shows after this one, where it isn't the following page
        //
        public WizardPage NextPage { get; set; }

        public event EventHandler<WizardPageConfirmEventArgs> Commit;

        // Raise Commit; false where a handler cancelled it
        //
        internal bool RaiseCommit()
        {
            WizardPageConfirmEventArgs args = new WizardPageConfirmEventArgs();
            if (Commit != null)
            {
                Commit(this, args);
            }
            return !args.Cancel;
        }
    }

    [ContentProperty("Pages")]
    public class Wizard : ContentControl
    {
        List<WizardPage> m_listPages = new List<WizardPage>();
        Stack<WizardPage> m_stackShown = new Stack<WizardPage>();
        WizardPage m_wpCurrent;
        TextBlock m_tbHeader = new TextBlock();
        Border m_borderPage = new Border();

        public List<WizardPage> Pages
        {
            get { return m_listPages; }
        }

        public WizardStyle WizardStyle { get; set; }

        public event RoutedEventHandler Finished;
        public event RoutedEventHandler Cancelled;

        public Wizard()
        {
            m_tbHeader.FontWeight = FontWeights.Bold;
            m_tbHeader.Margin = new Thickness(10);
            DockPanel.SetDock(m_tbHeader, Dock.Top);

            StackPanel spButtons = new StackPanel();
            spButtons.Orientation = Orientation.Horizontal;
            spButtons.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(spButtons, Dock.Bottom);
            AddButton(spButtons, "< Back", delegate { PreviousPage(); });
            AddButton(spButtons, "Next >", delegate { Next(); });
            AddButton(spButtons, "Cancel", delegate { Raise(Cancelled); });

            DockPanel dpWizard = new DockPanel();
            dpWizard.Children.Add(m_tbHeader);
            dpWizard.Children.Add(spButtons);
            dpWizard.Children.Add(m_borderPage);
            Content = dpWizard;
        }

        // The first page shows before the Initialized handlers run
        //
        protected override void OnInitialized(EventArgs e)
        {
            Display(m_listPages[0]);
            base.OnInitialized(e);
        }

        public void NextPage(WizardPage page)
        {
            if (m_wpCurrent.RaiseCommit())
            {
                m_stackShown.Push(m_wpCurrent);
                Display(page);
            }
        }

        public void NextPageByName(String name)
        {
            NextPage(m_listPages.First(wp => wp.Name == name));
        }

        public void PreviousPage()
        {
            if (m_stackShown.Count > 0)
            {
                Display(m_stackShown.Pop());
            }
        }

        public void Finish()
        {
            Raise(Finished);
        }

        // The page's NextPage, else the page after it; the last page shows nothing more
        //
        private void Next()
        {
            WizardPage wpShown = m_wpCurrent;
            int iFollowing = m_listPages.IndexOf(wpShown) + 1;
            WizardPage wpNext = wpShown.NextPage ?? m_listPages.ElementAtOrDefault(iFollowing);

            if (wpNext != null)
            {
                NextPage(wpNext);
            }
            else
            {
                wpShown.RaiseCommit();
            }
        }

        private void Display(WizardPage wpPage)
        {
            m_wpCurrent = wpPage;
            m_tbHeader.Text = wpPage.Header;
            m_borderPage.Child = wpPage;
        }

        private void Raise(RoutedEventHandler handler)
        {
            if (handler != null)
            {
                handler(this, new RoutedEventArgs());
            }
        }

        private static void AddButton(Panel panel, String strText, RoutedEventHandler click)
        {
            Button button = new Button();
            button.Content = strText;
            button.Width = 80;
            button.Margin = new Thickness(0, 10, 10, 10);
            button.Click += click;
            panel.Children.Add(button);
        }
    }
}
