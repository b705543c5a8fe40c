/*
 * Shows a modal about dialog with the assembly version and three links, and opens a clicked link
 * in the default browser through the shell.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace DropToPhone {
    public partial class AboutWindow : Window {
        public AboutWindow() {
            InitializeComponent();
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            var version = v == null ? "0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            VersionText.Text = "Version " + version;
            DownloadLink.NavigateUri = new Uri("https://droptophone.example/CaseysDropToPhone-windows.zip");
            WebsiteLink.NavigateUri = new Uri("https://droptophone.example");
            PrivacyLink.NavigateUri = new Uri("https://droptophone.example/PRIVACY_POLICY.html");
        }

        public static void ShowAbout(Window owner) {
            var about = new AboutWindow();
            if (owner != null) about.Owner = owner;
            about.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            // UseShellExecute hands the URL to the shell's default handler rather than trying to
            // run it as a program; marking the event handled stops the hyperlink from navigating
            // by itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
