/*
 * Shows a serial-port chooser for a port object passed in by the caller, and opens or closes that
 * port from a single toggle button. The constructor either locks the controls to show a port that
 * is already open, or fills the port list and applies default line settings. The button handler
 * copies the chosen settings onto the port and tries to open it. The link counts as up only if the
 * port reports itself connected and its prompt reads FIDELITY>, in any letter case. Subscribers
 * are told the result as true or false, and the settings of a working link are saved to the
 * registry when an AutoConnect value already exists there.
 */
using CommsLibrary;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace FidelityHPGUI
{
    public partial class ConnectionWindow : Window
    {
        /// <summary>
        /// Carries the connection state to subscribers: true when the link is up, false when it is
        /// closed or failed to open.
        /// </summary>
        public class ConnectionWindowEventArgs : EventArgs
        { public bool State;
          public ConnectionWindowEventArgs(bool state)
          {
            State = state;
          }
        }
        public delegate void ConnectionWindowEventSignature(Object sender, ConnectionWindowEventArgs args);
        public event ConnectionWindowEventSignature ConnectionWindowEvent;

        /// <summary>
        /// Shared with the caller, so settings and open state changed here are seen by the rest of
        /// the program.
        /// </summary>
        private FidelityPort laser;
        /// <summary>
        /// Stays false while the constructor fills the combo boxes, so selection changes raised
        /// then do not overwrite the port name.
        /// </summary>
        bool ComponentsInitialized = false;
        /// <summary>
        /// Set only when the AutoConnect value exists under the application key; it gates writing
        /// the port settings back after a successful connection.
        /// </summary>
        bool registryValid = false;



        public ConnectionWindow(FidelityPort port)
        {
            InitializeComponent();
            laser = port;
            // GetValue returns null when the key or the value is absent, which leaves
            // registryValid false.
            object AutoConnTemp = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Solrovio\\FidelityHPGui", "AutoConnect", null);
            if (AutoConnTemp != null)
            {
                registryValid = true;
            }

            //Configure Connection Box
            if (laser.Connected)
            {
                // For an open port the list holds only the current port, and every settings box is
                // disabled so the live link's settings cannot be changed.
                ComboBoxItem portItem = new ComboBoxItem();
                portItem.Content = laser.PortName;
                portItem.Tag = laser.PortName;
                PortComboBox.Items.Add(portItem);
                PortComboBox.SelectedIndex = 0;
                PortComboBox.IsEnabled = false;
                LaserBaudComboBox.IsEnabled = false;
                LaserBaudComboBox.Text = laser.BaudRate.ToString();
                LaserParityComboBox.IsEnabled = false;
                LaserParityComboBox.Text = laser.Parity.ToString();
                LaserDataBitsComboBox.IsEnabled = false;
                LaserDataBitsComboBox.Text = laser.DataBits.ToString();
                Connectbutton.Content = "Disconnect";
                if (ConnectionWindowEvent != null)
                {
                    ConnectionWindowEvent(this, new ConnectionWindowEventArgs(true));
                }
            }
            else
            {
                // A closed port gets the system's port list and defaults of 19200 baud, no parity,
                // one stop bit and 8 data bits.
                PopulateLaserPortNames();
                laser.BaudRate = 19200;
                laser.Parity = Parity.None;
                laser.StopBits = StopBits.One;
                laser.DataBits = 8;
                if (ConnectionWindowEvent != null)
                {
                    ConnectionWindowEvent(this, new ConnectionWindowEventArgs(false));
                }
            }

            ComponentsInitialized = true;
        }

        private void PortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the list can raise this handler with nothing selected, so the count check
            // comes first.
            if (PortComboBox.Items.Count > 0)
            {
                ComboBoxItem portItem = (ComboBoxItem)PortComboBox.SelectedItem;
                string portName = portItem.Tag.ToString();
                if (ComponentsInitialized)
                {
                    laser.PortName = portName;
                }
            }
        }

        private void Connectbutton_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem selectedPortItem = PortComboBox.SelectedItem as ComboBoxItem;
            // Kept so that after a disconnect the rebuilt list can reselect the same port.
            string oldPort = selectedPortItem != null ? selectedPortItem.Tag.ToString() : null;

            // The button caption doubles as the state flag: "Connect" means the port is closed.
            if ((string)Connectbutton.Content == "Connect")
            {
                // Both boxes must hold numeric text for these conversions to succeed.
                laser.BaudRate = Convert.ToInt32(LaserBaudComboBox.Text);
                laser.DataBits = Convert.ToInt32(LaserDataBitsComboBox.Text);

                // The text is upper-cased first, and anything other than NONE, ODD or EVEN falls
                // back to no parity.
                switch (LaserParityComboBox.Text.ToUpper())
                {
                    case "NONE": laser.Parity = Parity.None; break;
                    case "ODD": laser.Parity = Parity.Odd; break;
                    case "EVEN": laser.Parity = Parity.Even; break;
                    default: laser.Parity = Parity.None; break;
                }

                // Errors from Open are swallowed; the finally block decides success by checking
                // the port's state instead.
                try
                {
                    laser.Open();
                }
                catch { }
                finally
                {
                    // Both conditions must hold; an open port that answers with a different prompt
                    // is closed again and reported as failed.
                    if (laser.Connected && laser.PromptText.ToUpper() == "FIDELITY>")
                    {
                        Connectbutton.Content = "Disconnect";
                        PortComboBox.IsEnabled = false;
                        LaserBaudComboBox.IsEnabled = false;
                        LaserParityComboBox.IsEnabled = false;
                        LaserDataBitsComboBox.IsEnabled = false;

                        // Write laser port paramenters to the registry.

                        if (registryValid)
                        {
                            // Stores the port name, baud rate, parity as an upper-case name such
                            // as NONE, and data bits.
                            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Solrovio\\FidelityHPGui", "LaserPort", laser.PortName);
                            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Solrovio\\FidelityHPGui", "LaserRate", laser.BaudRate);
                            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Solrovio\\FidelityHPGui", "LaserParity", laser.Parity.ToString().ToUpper());
                            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Solrovio\\FidelityHPGui", "LaserDataBits", laser.DataBits);
                        }

                        if (ConnectionWindowEvent != null)
                        {
                            ConnectionWindowEvent(this, new ConnectionWindowEventArgs(true));
                        }
                    }
                    else
                    {
                        // On failure the handler reports false, closes the port and unlocks the
                        // controls so the user can pick other settings.
                        if (ConnectionWindowEvent != null)
                        {
                            ConnectionWindowEvent(this, new ConnectionWindowEventArgs(false));
                        }
                        laser.Close();
                        Connectbutton.Content = "Connect";
                        PortComboBox.IsEnabled = true;
                        LaserBaudComboBox.IsEnabled = true;
                        LaserParityComboBox.IsEnabled = true;
                        LaserDataBitsComboBox.IsEnabled = true;
                    }
                }
            }
            else
            {
                // On disconnect, subscribers get false before the port is closed. The port list is
                // then rebuilt, because ports may have appeared or vanished while connected.
                if (ConnectionWindowEvent != null)
                {
                    ConnectionWindowEvent(this, new ConnectionWindowEventArgs(false));
                }
                laser.Close();
                Connectbutton.Content = "Connect";
                PortComboBox.IsEnabled = true;
                LaserParityComboBox.IsEnabled = true;
                LaserDataBitsComboBox.IsEnabled = true;
                LaserBaudComboBox.IsEnabled = true;
                PopulateLaserPortNames(oldPort);

            }
        }

        List<ComPortInfo> portNames;
        /// <summary>
        /// Rebuilds the list from the system's ports. Each entry shows name and description but is
        /// tagged with the bare name, which is what gets assigned to the port. The first entry is
        /// selected, or the port name is set to "No Ports" when the list is empty.
        /// </summary>
        private void PopulateLaserPortNames()
        {
            PortComboBox.Items.Clear();
            portNames = ComPortInfo.GetComPortsInfo();
            ComboBoxItem item;

            foreach (ComPortInfo portInfo in portNames)
            {
                item = new ComboBoxItem();
                item.Content = portInfo.Name + " - " + portInfo.Description;
                item.Tag = portInfo.Name;
                PortComboBox.Items.Add(item);
            }

            if (PortComboBox.Items.Count > 0)
            {
                PortComboBox.SelectedIndex = 0;
                laser.PortName = (string)((ComboBoxItem)PortComboBox.SelectedItem).Tag;
            }
            else
            {
                laser.PortName = "No Ports";
            }
        }

        /// <summary>
        /// Works like the overload above, but reselects oldPort when it is still listed. For ports
        /// COM1, COM3 and COM5 with oldPort COM3, the stored index is 1; if oldPort is null or no
        /// longer listed, index 0 is used.
        /// </summary>
        private void PopulateLaserPortNames(string oldPort)
        {
            int oldPortIndex = 0;

            PortComboBox.Items.Clear();
            portNames = ComPortInfo.GetComPortsInfo();
            ComboBoxItem item;

            foreach (ComPortInfo portInfo in portNames )
            {
                item = new ComboBoxItem();
                item.Content = portInfo.Name + " - " + portInfo.Description;
                item.Tag = portInfo.Name;
                // The count before Add equals the index the new item will take.
                if (item.Tag.ToString() == oldPort) oldPortIndex = PortComboBox.Items.Count;
                PortComboBox.Items.Add(item);
            }

            if (PortComboBox.Items.Count > 0)
            {
                PortComboBox.SelectedIndex = oldPortIndex;
                laser.PortName = (string)((ComboBoxItem)PortComboBox.SelectedItem).Tag;
            }
            else
            {
                laser.PortName = "No Ports";
            }
        }
    }
}
