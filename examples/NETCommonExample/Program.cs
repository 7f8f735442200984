using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using NETCommon;
using NETCommon.App;
using NETCommon.Logging;
using NETCommon.Mail;
using NETCommon.Shell;

namespace NETCommonExample
{
    /// <summary>
    /// Uses NETCommon as a program does: start-up with its configuration (the first run asks for
    /// the configuration folder), command line, rotating log, a background task writing a report
    /// to a temp file, a unique copy of it, and the report e-mailed through SMTP.
    /// Options: /smtp=host[:port] /to=address [/from=address] [/lines=N] [/logkb=N]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            CommandLine options = new CommandLine(args);
            string[] smtp = options.GetString("smtp", "").Split(':');
            if (smtp.Length > 1)
            {
                // SendSMTP takes a host; SmtpClient reads the port from the configuration file,
                // which Mono reads only once: it is stored before anything reads it.
                ((SmtpSection)NETApplication.Configuration.GetSection("system.net/mailSettings/smtp")).Network.Port = int.Parse(smtp[1]);
                NETApplication.SaveConfiguration();
                ConfigurationManager.RefreshSection("system.net/mailSettings/smtp");
            }

            if (!NETApplication.Init(args, "NETCommon Example", "NETCommonExample"))
            {
                Console.WriteLine("No configuration folder chosen.");
                return 1;
            }
            string folder = NETApplication.GetConfigFolder(true, true);

            LogFile log = new LogFile(folder, "example.log") { MaxLogSizeKB = options.GetInt32("logkb", 1) };
            log.WriteMainSeparator();
            log.WriteLine("{0} started in {1}", NETApplication.GetAppTitleWithVersion(), folder);

            string report = FileName.GetTempFile(".txt");
            SimpleAsyncTask task = SimpleAsyncTask.Start(data =>
            {
                using (StreamWriter writer = new StreamWriter((string)data))
                {
                    for (int i = 1; i <= options.GetInt32("lines", 20); i++)
                    {
                        writer.WriteLine("Item {0}: {1:N0} bytes free in the temp folder", i, new DriveInfo(Path.GetTempPath()).AvailableFreeSpace);
                        log.WriteLine("Report line {0} written", i);
                    }
                }
            }, report);
            task.WaitForEnd(0, true); // pumps messages: the first-run dialog made this a UI thread

            string kept = FileName.GetUniquePath(Path.Combine(folder, "report.txt"));
            if (!FileName.VerySafeCopyFile(report, kept, out string error))
            {
                log.WriteLine("Copy failed: {0}", error);
                return 2;
            }
            FileName.SafeDeleteFile(report);
            log.WriteLine("Report kept as {0}", kept);

            if (smtp[0] != "")
            {
                try
                {
                    SendMail.SendSMTP(smtp[0], options.GetString("from", "netcommon-example@localhost"), options.GetString("to", "postmaster@localhost"),
                        "NETCommon example report", File.ReadAllText(kept));
                    log.WriteLine("Report mailed through {0}", options.GetString("smtp", ""));
                }
                catch (Exception ex)
                {
                    log.WriteLine("Mail failed: {0}", Utils.GetExceptionMessage(ex));
                    Console.WriteLine("Mail failed: " + Utils.GetExceptionMessage(ex));
                    return 3;
                }
            }

            Console.WriteLine("Log: {0} ({1} bytes), report: {2}", log.LogFilePath, log.FileSize, kept);
            return 0;
        }
    }
}
