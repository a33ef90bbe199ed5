/*
 * Test base class that drives MainForm on a private copy of the stub worker folder. Finders walk
 * the whole control tree and pick controls by their type, their text, or the title of the card
 * that holds them. Actions go through real button clicks, and waits poll the window while pumping
 * its messages on the test thread. Message boxes are answered from a timer, and small local
 * servers stand in for a reachable or unreachable Dashboard. Further helpers write config.json,
 * read the manager log and check running processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Drives MainForm as a user would: a temporary copy of stubs/worker, the window's own buttons, dialogs answered from a timer.
public abstract class Harness
{
    // A temporary copy of stubs/worker.
    internal static string Worker()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        string source = Path.Combine(folder, "stubs", "worker");
        // Eight hex characters of a new GUID give each test its own folder.
        string root = Path.Combine(Path.GetTempPath(), "worker-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Old logs are left out, so Log returns only what this run writes.
            if (file.StartsWith(Path.Combine(source, "logs"))) continue;
            // Keeps the path relative to the source, so stubs/worker/a/b.json becomes
            // root/a/b.json.
            string target = root + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return root;
    }

    internal static MainForm Open(string root, int launch)
    {
        MainForm form = new MainForm(root, "", launch);
        form.Show();
        // Returns only once the first state read has ended in one of three outcomes: a version, an
        // unreadable state, or tools not found.
        Until(delegate
        {
            string status = Status(form);
            return status.Contains("version") || status.Contains("État illisible") || status.Contains("Outils introuvables");
        }, "the first state read");
        return form;
    }

    // The labels of the status card: its title, then one a line.
    internal static List<Label> StatusLines(Form form)
    {
        List<Label> lines = new List<Label>();
        foreach (Control c in All(form))
            if (c is Label && c.Parent.Controls[0].Text == "ÉTAT DU WORKER") lines.Add((Label)c);
        return lines;
    }

    internal static string Status(Form form)
    {
        StringBuilder text = new StringBuilder();
        foreach (Label line in StatusLines(form)) text.Append(line.Text).Append('\n');
        return text.ToString();
    }

    internal static void Until(Func<bool> done, string what)
    {
        // Polls every 20 ms and calls DoEvents in between, so the form's events keep running on
        // this thread. After 60 seconds it throws a TimeoutException that names what it was
        // waiting for.
        DateTime end = DateTime.Now.AddSeconds(60);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("waited for " + what);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Depth-first: each parent comes before its own children.
    /// </summary>
    internal static List<Control> All(Control root)
    {
        List<Control> found = new List<Control>();
        foreach (Control child in root.Controls)
        {
            found.Add(child);
            found.AddRange(All(child));
        }
        return found;
    }

    // The status line that starts with this word.
    internal static Label Line(Form form, string word)
    {
        foreach (Label line in StatusLines(form))
            if (line.Text.StartsWith(word)) return line;
        return null;
    }

    internal static Pill Button(Control root, string text)
    {
        foreach (Control c in All(root))
            if (c is Pill && c.Text == text) return (Pill)c;
        throw new InvalidOperationException("no button " + text);
    }

    internal static Card Entry(Form form, int number)
    {
        foreach (Control c in All(form))
            if (c is Label && c.Parent is Card && c.Text.StartsWith(number + "   ")) return (Card)c.Parent;
        return null;
    }

    // The texts of a control and all it holds, one a line.
    internal static string Texts(Control root)
    {
        StringBuilder text = new StringBuilder();
        foreach (Control c in All(root)) text.Append(c.Text).Append('\n');
        return text.ToString();
    }

    internal static TextBox Input(Form form)
    {
        foreach (Control c in All(form))
            if (c is TextBox) return (TextBox)c;
        return null;
    }

    internal static RichTextBox Journal(Form form)
    {
        foreach (Control c in All(form))
            if (c is RichTextBox) return (RichTextBox)c;
        return null;
    }

    internal static void Launch(Form form, int number)
    {
        // Clicks the entry's Lancer button and returns at once, without waiting for the run.
        Button(Entry(form, number), "Lancer").PerformClick();
    }

    internal static void Refresh(Form form, string text)
    {
        Button(form, "↻ Actualiser (F5)").PerformClick();
        Until(delegate { return Status(form).Contains(text); }, "« " + text + " » in the status card");
    }

    // The stand-ins notepad.exe and xdg-open note what they open in this file.
    internal static string Notes()
    {
        string file = Path.GetTempFileName();
        // Set in this process, so programs it starts afterwards inherit the path.
        Environment.SetEnvironmentVariable("STUBS_JOURNAL", file);
        return file;
    }

    // The window with « Redémarrer les moteurs » running and asking its question.
    internal static MainForm Asking(string root)
    {
        MainForm form = Open(root, 0);
        // Starts entry 3 and waits until its yes/no prompt shows in the journal.
        Launch(form, 3);
        AwaitJournal(form, "(O/N)");
        return form;
    }

    internal static void AwaitJournal(Form form, string text)
    {
        Until(delegate { return Journal(form).Text.Contains(text); }, "« " + text + " » in the journal");
    }

    // Answers the next message box with this result.
    internal static void Answer(DialogResult result)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        // Every 100 ms it looks at all open forms other than MainForm. The first tick that finds
        // one stops the timer and sets DialogResult, which closes a modal box with that result.
        timer.Tick += delegate
        {
            List<Form> open = new List<Form>();
            foreach (Form each in Application.OpenForms) open.Add(each);
            foreach (Form box in open)
            {
                if (box is MainForm) continue;
                timer.Stop();
                box.DialogResult = result;
            }
        };
        timer.Start();
    }

    internal static string Log(string root)
    {
        string file = Path.Combine(root, "logs", "worker-manager.log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    // Whether a tool of the menu (not a state read) still runs on this Worker.
    internal static bool ToolRunning(string root)
    {
        // pgrep -f matches full command lines containing this root followed by -Choix, which only
        // menu tools carry. Its exit code is 0 when at least one process matches.
        Process pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f \"Racine '" + root + "' -Choix\"") { UseShellExecute = false });
        pgrep.WaitForExit();
        return pgrep.ExitCode == 0;
    }

    // A Dashboard on 127.0.0.1 that answers every request with 200; its address.
    internal static string Dashboard()
    {
        // Port 0 lets the system pick a free port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(delegate()
        {
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // Reads one chunk of the request, sends the fixed reply and closes. The
                    // background thread does not keep the test process alive.
                    client.GetStream().Read(new byte[4096], 0, 4096);
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // An address on 127.0.0.1 where nothing listens.
    internal static string Closed()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The port was free a moment ago and is now released, so a connection to it is refused.
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    internal static void Config(string root, string serveur, string jeton)
    {
        // nom and identifiant are always written. serveur and jeton are added only when not null,
        // so passing null tests a missing key. Values go in unescaped.
        File.WriteAllText(Path.Combine(root, "config.json"), "{ \"nom\": \"Atelier-01\", \"identifiant\": \"7f3c2a91-5d4e\""
            + (serveur != null ? ", \"serveur\": \"" + serveur + "\"" : "") + (jeton != null ? ", \"jeton\": \"" + jeton + "\"" : "") + " }");
    }

    internal static void Close(Form form)
    {
        form.Close();
        form.Dispose();
    }
}
