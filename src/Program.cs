/*
 * Starts the program. No arguments: the main window. "--browseragent [test]": the browser-lock
 * agent alone, in test mode when "test" follows. "--browserguard": the browser-lock service.
 * "--preview KIND [ARG]": the main window with one of its preview hooks (authed MODE, login, kvkk,
 * update, register [first]).
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ElmeZo
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && args[0] == "--browseragent")
            {
                // The agent's field initialiser loads the config, so the mode is set first.
                BrowserLockConfig.TestMode = args.Length > 1 && args[1] == "test";
                Application.Run(new BrowserLockAgent());
                return;
            }
            // Run by the service control manager: the guard service that starts the agent.
            if (args.Length > 0 && args[0] == "--browserguard") { System.ServiceProcess.ServiceBase.Run(new BrowserGuardService()); return; }
            var form = new MainForm();
            if (args.Length > 1 && args[0] == "--preview")
            {
                string arg = args.Length > 2 ? args[2] : "";
                switch (args[1])
                {
                    case "authed": form.PreviewAuthed(arg); break;
                    case "login": form.Shown += delegate { form.PreviewLoginRequired(); }; break;
                    case "kvkk": form.Shown += delegate { form.PreviewKvkk(); }; break;
                    case "update": form.Shown += delegate { form.PreviewForcedUpdate(); }; break;
                    case "register": form.Shown += delegate { form.PreviewRegister(arg == "first"); }; break;
                }
            }
            Application.Run(form);
        }

        /// <summary>Appends the exception to error.log beside the settings file; never throws.</summary>
        internal static void WriteErrorLog(Exception ex)
        {
            try
            {
                string dir = Path.GetDirectoryName(Settings.UserIniPath);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
            }
            catch { }
        }
    }
}
