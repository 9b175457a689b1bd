/*
 * The result type of one maintenance step (MaintOutcome: a status, a short summary and a longer
 * detail text) and the Windows Installer calls the clean install needs: a property of an .msi
 * package (its UpgradeCode) and the installed products that share that UpgradeCode. msi.dll is
 * Windows-only; without it the calls throw and the clean install falls back to the .exe wizard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ElmeZo
{
    internal enum MaintStatus { Ok, Warn, Fail, Skipped }

    internal class MaintOutcome
    {
        public readonly MaintStatus Status;
        public readonly string Summary;
        public readonly string Detail;

        public MaintOutcome(MaintStatus status, string summary, string detail)
        {
            Status = status;
            Summary = summary;
            Detail = detail;
        }
    }

    internal static class Msi
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiOpenPackageEx(string path, uint options, out IntPtr handle);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiGetProductProperty(IntPtr handle, string property, StringBuilder value, ref uint length);
        [DllImport("msi.dll")]
        static extern uint MsiCloseHandle(IntPtr handle);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

        /// <summary>Reads one row of the package's Property table; a Windows Installer error throws.</summary>
        public static string GetProperty(string msiPath, string name)
        {
            IntPtr h;
            // 1 = MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE: the package is only read, not prepared.
            uint rc = MsiOpenPackageEx(msiPath, 1, out h);
            if (rc != 0) throw new Win32Exception((int)rc);
            try
            {
                var sb = new StringBuilder(256);
                uint len = (uint)sb.Capacity;
                rc = MsiGetProductProperty(h, name, sb, ref len);
                if (rc != 0) throw new Win32Exception((int)rc);
                return sb.ToString();
            }
            finally { MsiCloseHandle(h); }
        }

        /// <summary>Product codes of the installed products with this UpgradeCode; none for an empty code.</summary>
        public static IEnumerable<string> RelatedProducts(string upgradeCode)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(upgradeCode)) return list;
            var sb = new StringBuilder(39);
            for (uint i = 0; MsiEnumRelatedProducts(upgradeCode, 0, i, sb) == 0; i++) list.Add(sb.ToString());
            return list;
        }
    }
}
