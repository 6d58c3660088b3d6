/*
 * Runs as an installer custom action that extends the base install with a driver step. When the
 * registry product name does not begin with "Windows 10", it copies a driver INF from the install
 * folder into the system's driver store through setupapi. If that copy fails, it shows the Win32
 * error text in a message box and lets the install carry on.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Windows;

namespace FidelityHPGUI
{
    [RunInstaller(true)]
    public class Custom_Action : Installer
    {
        /// <summary>
        /// Values for the OEMSourceMediaType argument of SetupCopyOEMInf; SPOST_NONE records no
        /// source location.
        /// </summary>
        public enum OemSourceMediaType
        {
            SPOST_NONE = 0,
            SPOST_PATH = 0x00000001,
            SPOST_URL = 0x00000002,
            SPOST_MAX = 0x00000003
        }

        public enum OemCopyStyle
        {
            SP_COPY_OEMINF_CATALOG_ONLY = 0x0040000,    /* don't copy INF--just catalog and (if needed) signature file */
            SP_COPY_NEWER = 0x0000004,          // copy only if source newer than or same as target
            SP_COPY_NEWER_ONLY = 0x0010000,    // copy only if source file newer than target
        }

        private IContainer components;

        public Custom_Action()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            if (!IsWindows10())
            {
                // The folder comes from the installer context's targetFolder parameter, and the
                // INF is expected directly inside it.
                string infPath = this.Context.Parameters["targetFolder"];

                int requiredSize = new int();

                // The null destination buffer with size 0 means the name the system gives the
                // copied INF is not returned.
                bool ok = SetupCopyOEMInf(
                        infPath + @"\fidelityhp-vcom.inf",
                        "",
                        OemSourceMediaType.SPOST_NONE,
                        OemCopyStyle.SP_COPY_NEWER,
                        null,
                        0,
                        ref requiredSize,
                        null);

                if (!ok)
                {
                    // This works only because the import sets SetLastError, which keeps the
                    // failing call's error code for GetLastWin32Error.
                    int errorCode = Marshal.GetLastWin32Error();

                    string errorMessage = new Win32Exception(errorCode).Message;
                    // The failure is only reported, not thrown, so the rest of the installation
                    // still completes.
                    MessageBox.Show("The installation of the FidelityHP USB Driver failed with the following message:\r\n\r\n" + errorMessage);
                }
            }
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupCopyOEMInf(
                string SourceInfFileName,
                string OEMSourceMediaLocation,
                OemSourceMediaType OEMSourceMediaType,
                OemCopyStyle CopyStyle,
                string DestinationInfFileName,
                int DestinationInfFileNameSize,
                ref int RequiredSize,
                string DestinationInfFileNameComponent);




        //method to detect if it is installed on windows 10
        private static bool IsWindows10()
        {
            RegistryKey reg;
            // Reads ProductName under the machine's CurrentVersion key, and the method returns
            // true only when that name starts with "Windows 10".
            reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            string productName = (string)reg.GetValue("ProductName");
            reg.Close();

            return productName.StartsWith("Windows 10");
        }
    }
}
