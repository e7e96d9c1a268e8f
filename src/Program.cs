/*
 * Runs one command-line action, then prints the startup flag and each feed item with its read
 * state. A first install saves the patch secret before anything else, and help stops before the
 * feed is read.
 */
using System;
using CyvaRo.DataAccess;
using CyvaRo.Models;

namespace CyvaRo
{
    /// <summary>
    /// The start: arguments "read LINK", "show true|false" or "help".
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            IDatabaseHelper db = new DatabaseHelper();
            if (db.IsFirstInstall())
            {
                db.SavePatchSecret();
            }
            // No arguments means an empty command that only prints; read and show need args[1].
            string command = args.Length > 0 ? args[0] : "";
            if (command == "help")
            {
                Console.WriteLine(db.GetHelpCentreURL());
                return;
            }
            var model = new RssModel();
            if (command == "read")
            {
                // Marked before RssUrl is set, so the loaded items already show this link as read.
                model.SetRead(args[1]);
            }
            if (command == "show")
            {
                db.SaveShowWhenStartupValue(bool.Parse(args[1]));
            }
            model.RssUrl = db.GetNewsURL();
            Console.WriteLine("Show when startup: " + db.GetShowWhenStartupValue());
            foreach (RssItem item in model.RssItems)
            {
                Console.WriteLine("{0,-6} {1:yyyy-MM-dd HH:mm} {2} {3}", item.Read ? "read" : "unread", item.PubDate, item.Title, item.Link);
            }
        }
    }
}
