/*
 * Holds one check's outcome: the constructor sets only status, title and detail, and every other
 * field keeps its default until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Cryptography;

namespace ElmeZo
{
    class CheckResult
    {
        public CheckStatus Status;
        public string Title;
        public string Detail;
        public string ActionText;
        public Func<string> Action;
        public string ConfirmText;
        public bool AutoRun;
        public bool SkipRefresh;
        /// <summary>
        /// Starts at -1 rather than zero.
        /// </summary>
        public double Gauge = -1;
        /// <summary>
        /// Stays null until assigned, since the constructor never creates it.
        /// </summary>
        public List<Tuple<string, string, string, string>> Metrics;
        public CheckResult(CheckStatus status, string title, string detail)
        {
            Status = status;
            Title = title;
            Detail = detail;
        }
    }
}
