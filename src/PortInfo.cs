/*
 * Holds one open-port check result: the port, its listening scope, the owning process, a service
 * label, a note and a status.
 */
using System.Windows.Forms;

namespace ElmeZo {
    internal class PortInfo {
        public int Port;
        public bool AllInterfaces;
        public int Pid;
        public string Process = "?";
        public string Path;
        public string Service = "Bilinmiyor";
        public string Note = "";
        public CheckStatus Status;
    }
}
