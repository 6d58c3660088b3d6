/*
 * One FidelityPort, made for COM1, is shared with a modal ConnectionWindow that opens when the
 * window loads and when the connection button is pressed. The state that window reports is written
 * to a label, and the port is closed with the main window if it is still open.
 */
using CommsLibrary;
using System;
using System.Windows;

namespace FidelityHPGUI
{
    /// <summary>
    /// Owns the laser, lets the ConnectionWindow connect it and shows the connection state.
    /// </summary>
    public partial class MainWindow : Window
    {
        private FidelityPort laser = new FidelityPort("COM1");

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowConnectionWindow();
        }

        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            ShowConnectionWindow();
        }

        private void ShowConnectionWindow()
        {
            // A new ConnectionWindow and a new subscription are made on every call, so handlers
            // never pile up on a single window. ShowDialog blocks until it closes.
            ConnectionWindow connectionWindow = new ConnectionWindow(laser);
            connectionWindow.Owner = this;
            connectionWindow.ConnectionWindowEvent += ConnectionWindow_ConnectionWindowEvent;
            connectionWindow.ShowDialog();
        }

        private void ConnectionWindow_ConnectionWindowEvent(object sender, ConnectionWindow.ConnectionWindowEventArgs args)
        {
            // PortName is read when the event arrives, so the label names whatever port the laser
            // holds at that moment.
            ConnectionStateLabel.Content = args.State ? "Connected: " + laser.PortName : "Disconnected";
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (laser.IsOpen)
            {
                laser.Close();
            }
        }
    }
}
