// The host example: it plays Outlook for the add-in and no more. It builds the stand-in Outlook's
// mailbox from a folder of .eml files, opens the explorer on one folder with a selection, calls
// Startup, invokes one command of the add-in, waits for the work to finish and calls Shutdown.
//
// OutlookHost <mailbox folder> <folder, e.g. Inbox or Inbox/Projects> <command> [mails: 1,3 or all] [attachments: 1,2 or all]
// Commands: the public methods of ThisAddIn (ArchiveSelection, ArchiveFolder, ConvertSelectionToPDF, ...), or "-"
// for none: Startup alone finishes the conversions an earlier run left.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using PrepareFilesForProcessing;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: OutlookHost <mailbox folder> <folder> <command> [mails] [attachments]");
            return 2;
        }
        Application outlook = new Application();
        MAPIFolder folder = outlook.LoadMailbox(args[0], Environment.UserName + "@localhost").GetRootFolder();
        foreach (string name in args[1].Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            folder = folder.Folders[name];
        }
        Explorer explorer = outlook.ActiveExplorer();
        explorer.CurrentFolder = folder;
        for (int i = 1; i <= folder.Items.Count; i++)
        {
            MailItem mail = folder.Items[i] as MailItem;
            if (mail == null || !Chosen(args, 3, i))
            {
                continue;
            }
            explorer.AddToSelection(mail);
            for (int j = 1; j <= mail.Attachments.Count; j++)
            {
                if (Chosen(args, 4, j))
                {
                    explorer.AddToAttachmentSelection(mail.Attachments[j]);
                }
            }
        }

        ThisAddIn.StatusChanged += (sender, e) => Console.WriteLine(e.ProcessFinished ? "status: finished"
            : "status: " + e.Label + ": " + e.Status + (string.IsNullOrEmpty(e.MessageError) ? "" : " - " + e.MessageError));
        ThisAddIn addIn = new ThisAddIn();
        addIn.Startup(outlook);
        if (args[2] != "-")
        {
            typeof(ThisAddIn).GetMethod(args[2]).Invoke(addIn, null);
        }
        do
        {
            Thread.Sleep(500);
            System.Windows.Forms.Application.DoEvents();
        }
        while (addIn.Busy);
        addIn.Shutdown();
        Console.WriteLine("done: " + args[2]);
        foreach (MailItem mail in outlook.DisplayedItems)
        {
            Console.WriteLine("new mail with: " + string.Join(", ", mail.Attachments.Cast<Attachment>().Select(a => a.FileName)));
        }
        PrintFolder(folder.Store.GetRootFolder(), "");
        return 0;
    }

    /// <summary>
    /// The mailbox as Outlook would show it now: each folder with its mails and their categories.
    /// </summary>
    static void PrintFolder(MAPIFolder folder, string indent)
    {
        Console.WriteLine(indent + folder.Name + "/");
        foreach (MailItem mail in folder.Items)
        {
            Console.WriteLine(indent + "  " + mail.Subject + (string.IsNullOrEmpty(mail.Categories) ? "" : "  [" + mail.Categories + "]"));
        }
        foreach (MAPIFolder sub in folder.Folders)
        {
            PrintFolder(sub, indent + "  ");
        }
    }

    static bool Chosen(string[] args, int index, int number)
    {
        return args.Length <= index || args[index] == "all" || args[index].Split(',').Contains(number.ToString());
    }
}
