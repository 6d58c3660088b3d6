/*
 * Lists the serial port names the system reports and gives each one a readable description taken
 * from WMI. Every reported name first gets the placeholder "Name Unknown". A query over working
 * Plug and Play entities then replaces the placeholder for any entry whose caption ends in a
 * matching "(COMn)" suffix. The nested ProcessConnection helper connects the WMI scope on the
 * local machine and returns null if that fails, in which case the placeholders stay. Exceptions
 * during the query are swallowed, so the list of names is still returned.
 */
using System;
using System.Management;
using System.IO.Ports;
using System.Collections.Generic;

namespace CommsLibrary
{
    public class ComPortInfo
    {
        public String Name { get; set; }
        public String Description { get; set; }
        public ComPortInfo()
        { }
        /// <summary>
        /// Returns one entry per port name, in the order GetPortNames yields them.
        /// </summary>
        public static List<ComPortInfo> GetComPortsInfo()
        {
            List<ComPortInfo> comPortInfoList = new List<ComPortInfo>();

            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");
            // ConfigManagerErrorCode = 0 limits the query to devices that the Plug and Play
            // manager reports as working.
            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
            ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);

            // The list is filled before the query runs, so WMI can only relabel ports the serial
            // port API already reported; captions naming other ports are ignored.
            foreach (string s in SerialPort.GetPortNames())
            {
                ComPortInfo c = new ComPortInfo();
                c.Name = s;
                c.Description = "Name Unknown";
                comPortInfoList.Add(c);
            }

            try
            {
                if (connectionScope != null)
                {
                    using (comPortSearcher)
                    using (ManagementObjectCollection comPorts = comPortSearcher.Get())
                    {
                        String caption = null;
                        foreach (ManagementObject obj in comPorts)
                        {
                            if (obj != null)
                            {
                                object captionObj = obj["Caption"];
                                if (captionObj != null)
                                {
                                    caption = captionObj.ToString();
                                    if (caption.Contains("(COM"))
                                    {
                                        String name;
                                        String description;
                                        // Pull out the port
                                        name = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                        // Example: caption "USB Serial Device (COM3)" gives name
                                        // "COM3" once the parentheses are stripped. Removing
                                        // name.Length + 2 characters from the last "(COM" drops
                                        // "(COM3)", and TrimEnd leaves "USB Serial Device".
                                        description = caption.Remove(caption.LastIndexOf("(COM"), name.Length + 2);
                                        description = description.TrimEnd();

                                        // update in list
                                        int index = 0;
                                        // Exact, case-sensitive linear search; only the first
                                        // entry with that name is updated.
                                        while ((index < comPortInfoList.Count) && (comPortInfoList[index].Name != name))
                                        {
                                            ++index;
                                        }
                                        if (index < comPortInfoList.Count)
                                        {
                                            comPortInfoList[index].Description = description;
                                        }
                                    }
                                }
                                obj.Dispose();
                            }
                        }
                    }
                }
            }
            catch
            { }
            finally
            {
                // Runs in finally, so it also applies after a swallowed exception; an entry whose
                // description is empty is labelled "Modem".
                foreach (ComPortInfo c in comPortInfoList)
                {
                    if (c.Description == "")
                        c.Description = "Modem";
                }
            }

            return comPortInfoList;
        }
        class ProcessConnection
        {
            public static ConnectionOptions ProcessConnectionOptions()
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.Authentication = AuthenticationLevel.Default;
                options.EnablePrivileges = true;
                return options;
            }

            /// <summary>
            /// Connects to path under machineName and returns null instead of throwing when Connect
            /// fails; GetComPortsInfo checks for that before querying.
            /// </summary>
            public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
            {
                ManagementScope connectionScope = new ManagementScope();
                connectionScope.Path = new ManagementPath(@"\\" + machineName + path);
                connectionScope.Options = options;
                try
                {
                    connectionScope.Connect();
                }
                catch (Exception)
                {
                    connectionScope = null;
                }
                return connectionScope;
            }
        }
    }
}
