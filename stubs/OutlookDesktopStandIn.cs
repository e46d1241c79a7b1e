// Stand-in for Outlook Desktop (not the real program): this machine has no Outlook. The program
// reaches Outlook late-bound by ProgID "Outlook.Application" (Interaction.CreateObject, then
// CallByName); under Mono CreateObject finds a class with that ProgId in a loaded assembly. Only the
// tests compile this file; the product does not reference it. It has exactly the members the
// program calls, and each sent item is written as a text file to OutboxDir (set by the test).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OutlookStandIn
{
    [ProgId("Outlook.Application")]
    public sealed class Application
    {
        /// <summary>Folder that receives one file per sent mail item.</summary>
        public static string OutboxDir { get; set; }

        /// <summary>0 = olMailItem, the only kind the program creates.</summary>
        public object CreateItem(int itemType)
        {
            return new MailItem();
        }
    }

    public sealed class MailItem
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }

        public void Send()
        {
            Directory.CreateDirectory(Application.OutboxDir);
            string path = Path.Combine(Application.OutboxDir, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "To: " + To + "\r\nSubject: " + Subject + "\r\n\r\n" + HTMLBody);
        }
    }
}
