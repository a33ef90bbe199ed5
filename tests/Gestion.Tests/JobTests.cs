using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job of the Gestionnaire (../shared/SCOPE.md), then the rules those jobs rest on.
public class JobTests : Harness
{
    /// <summary>
    /// The tests run one at a time: they share the clipboard, the STUBS_JOURNAL variable and
    /// Application.OpenForms.
    /// </summary>
    [Fact]
    public void Start_OpensTheGivenWorkerAndLaunchesChoix()
    {
        string root = Worker();
        // The built program runs as its own process with a relative -Racine and the parent folder
        // as working directory, which exercises the resolution in Main.
        Process gestion = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" -Racine " + Path.GetFileName(root) + " -Choix 1")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(root)
        });
        try { Until(delegate { return Log(root).Contains("FIN 1 — Rapport de diagnostic code=0"); }, "the FIN line"); }
        finally { gestion.Kill(); }
        Assert.Contains("DEBUT 1 — Rapport de diagnostic", Log(root));
        Assert.Contains("Rapport écrit : " + Path.Combine(root, "logs"), Log(root));
    }

    [Fact]
    public void State_IsShownInTheStatusCardAndReadAgainOnRefresh()
    {
        string root = Worker();
        MainForm form = Open(root, 0);
        string status = Status(form);
        // These lines follow the stub's files; the identifier "7f3c2a91-5d4e" is cut to its first
        // eight characters and an ellipsis.
        Assert.Contains("Worker        Atelier-01   ·   identifiant 7f3c2a91…   ·   version 2.4.1", status);
        Assert.Contains("Agent           ● Agent en ligne   —   dernier contact il y a 12 s", status);
        Assert.Contains("Lancement    service Windows SummitWorker démarré   ·   démarrage automatique", status);
        Assert.Contains("Moteurs        ● Ollama    ○ ComfyUI       ·   NVIDIA GeForce RTX 4070 : 3.2 / 12 Gio", status);
        Assert.Contains("⚠ Espace disque faible sur C: (8 Gio libres)", status);
        // VERSION is read again on each refresh, not only at start.
        File.WriteAllText(Path.Combine(root, "VERSION"), "2.5.0");
        Refresh(form, "version 2.5.0");
        Close(form);
    }

    [Fact]
    public void Groups_ShowOneCardPerEntryWithItsBadges()
    {
        MainForm form = Open(Worker(), 0);
        for (int number = 1; number <= 7; number++) Assert.NotNull(Entry(form, number));
        Button(form, "Moteurs et Worker").PerformClick();
        // Choosing a group hides the entries of the others.
        Assert.Null(Entry(form, 1));
        Assert.Contains("ADMINISTRATEUR   ARRÊTE DES MOTEURS", Texts(Entry(form, 4)));
        Button(form, "Entretien").PerformClick();
        Assert.Null(Entry(form, 4));
        Assert.Contains("INDISPONIBLE", Texts(Entry(form, 6)));
        // An unavailable entry shows "Absent" instead of "Lancer", disabled.
        Assert.False(Button(Entry(form, 6), "Absent").Enabled);
        Assert.True(Button(Entry(form, 5), "Lancer").Enabled);
        Close(form);
    }

    [Fact]
    public void Launch_StreamsTheToolIntoTheJournalAndTheLogFile()
    {
        string root = Worker();
        MainForm form = Open(root, 0);
        Launch(form, 1);
        AwaitJournal(form, "■ 1 — Rapport de diagnostic : terminé (code 0");
        // RichTextBox.Text separates lines with "\n".
        Assert.Contains("▶ 1 — Rapport de diagnostic\nRapport écrit : " + Path.Combine(root, "logs", "diagnostic-"), Journal(form).Text);
        // Hints appear only after a failure.
        Assert.DoesNotContain("Pistes", Journal(form).Text);
        Assert.Matches("(?s)DEBUT 1 — Rapport de diagnostic\n.*  Rapport écrit : .*FIN 1 — Rapport de diagnostic code=0", Log(root));
        // One run writes exactly one report.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "logs"), "diagnostic-*"));
        Close(form);
    }

    [Fact]
    public void Answers_ReachTheToolOnlyWhileItRuns()
    {
        MainForm form = Open(Worker(), 0);
        // The answer bar stays disabled while no tool runs.
        Assert.False(Input(form).Enabled);
        Assert.False(Button(form, "Oui").Enabled);
        Launch(form, 3);
        AwaitJournal(form, "Continuer ? (O/N)");
        Button(form, "Oui").PerformClick();
        AwaitJournal(form, "■ 3 — Redémarrer les moteurs : terminé (code 0");
        Assert.Contains("Arrêt puis relance de Ollama… fait.", Journal(form).Text);
        Assert.False(Button(form, "Envoyer").Enabled);
        Launch(form, 3);
        // Splitting on "(O/N)" gives three pieces once the question has appeared twice, so the
        // second run is asking.
        Until(delegate { return Journal(form).Text.Split(new string[] { "(O/N)" }, StringSplitOptions.None).Length == 3; }, "the second question");
        Input(form).Text = "n";
        // Forms has no PerformClick for keys, so OnKeyDown is invoked directly; Return in the
        // input sends the answer as "Envoyer" does.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Input(form), new object[] { new KeyEventArgs(Keys.Return) });
        AwaitJournal(form, "Rien n'a été fait.");
        // A refusal ends with exit code 2, not as an error.
        AwaitJournal(form, "annulé ou refusé (code 2");
        Close(form);
    }

    [Fact]
    public void RedZone_IsConfirmedBeforeItRuns()
    {
        string root = Worker();
        MainForm form = Open(root, 0);
        Button(form, "Zone rouge").PerformClick();
        // The answer is armed before Launch, because the confirmation box is modal and Launch
        // returns only once it closes.
        Answer(DialogResult.No);
        Launch(form, 7);
        AwaitJournal(form, "Annulé : « Réinitialiser le Worker » n'a pas été lancé.");
        // A refused confirmation starts nothing, so nothing reaches the log.
        Assert.Equal("", Log(root));
        Answer(DialogResult.Yes);
        Launch(form, 7);
        AwaitJournal(form, "Tape REINITIALISER pour confirmer");
        // The red zone asks for a typed word, never O/N.
        Assert.DoesNotContain("(O/N)", Journal(form).Text);
        Input(form).Text = "REINITIALISER";
        Button(form, "Envoyer").PerformClick();
        AwaitJournal(form, "■ 7 — Réinitialiser le Worker : terminé (code 0");
        Assert.False(File.Exists(Path.Combine(root, "config.json")));
        // A state read follows the end of a run.
        Until(delegate { return Status(form).Contains("aucune configuration"); }, "the state read after the run");
        Close(form);
    }

    [Fact]
    public void Interrupt_EndsTheRunningTool()
    {
        string root = Worker();
        MainForm form = Asking(root);
        // Interrompre asks for confirmation first; Yes lets it stop the tool.
        Answer(DialogResult.Yes);
        Button(form, "Interrompre").PerformClick();
        AwaitJournal(form, "Interruption demandée.");
        AwaitJournal(form, "■ 3 — Redémarrer les moteurs : terminé en erreur");
        Assert.False(ToolRunning(root));
        Close(form);
    }

    [Fact]
    public void ChoixAtStart_LaunchesTheEntryAfterTheFirstRead()
    {
        MainForm form = Open(Worker(), 1);
        AwaitJournal(form, "■ 1 — Rapport de diagnostic : terminé (code 0");
        Close(form);
    }

    [Fact]
    public void JournalTools_CopyClearAndOpenTheLogFile()
    {
        string root = Worker();
        string notes = Notes();
        string log = Path.Combine(root, "logs", "worker-manager.log");
        MainForm form = Open(root, 0);
        Button(form, "Fichier journal").PerformClick();
        // Before any run there is no log file, and the journal says so instead of opening one.
        Assert.Contains("Aucun fichier journal pour l'instant : " + log, Journal(form).Text);
        Button(form, "Copier").PerformClick();
        Assert.Equal(Journal(form).Text, Clipboard.GetText());
        // Copier takes the selection when there is one, here the first 11 characters of the
        // greeting.
        Journal(form).Select(0, 11);
        Button(form, "Copier").PerformClick();
        Assert.Equal("Gestionnair", Clipboard.GetText());
        Button(form, "Effacer").PerformClick();
        Assert.Equal("", Journal(form).Text);
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.WriteAllText(log, "DEBUT\n");
        Button(form, "Fichier journal").PerformClick();
        Until(delegate { return File.ReadAllText(notes).Contains("notepad.exe " + log); }, "the log in notepad");
        Close(form);
    }

    [Fact]
    public void SideLinks_OpenWhatTheWorkerHasAndSayWhatItLacks()
    {
        string root = Worker();
        string notes = Notes();
        MainForm form = Open(root, 0);
        string[] links = new string[] { "Ouvrir le dossier du Worker", "Ouvrir le Dashboard", "Mode d'emploi", "Menu console (secours)" };
        foreach (string link in links) Button(form, link).PerformClick();
        // Openings do not wait, so the test waits for one noted line per link.
        Until(delegate { return File.ReadAllLines(notes).Length == 4; }, "four openings");
        string opened = File.ReadAllText(notes);
        Assert.Contains("xdg-open " + root + "\n", opened);
        // The stub's config points the Dashboard at this address.
        Assert.Contains("xdg-open http://127.0.0.1:8765/\n", opened);
        Assert.Contains("notepad.exe " + Path.Combine(root, "README.md") + "\n", opened);
        Assert.Contains("xdg-open " + Path.Combine(root, "MENU-WORKER.bat") + "\n", opened);
        File.Delete(Path.Combine(root, "README.md"));
        File.Delete(Path.Combine(root, "MENU-WORKER.bat"));
        // A config without serveur means the Worker is not associated.
        Config(root, null, "jeton");
        Refresh(form, "adresse absente");
        foreach (string link in links) Button(form, link).PerformClick();
        string journal = Journal(form).Text;
        Assert.Contains("Adresse du Dashboard inconnue : ce Worker n'est pas encore associé.", journal);
        Assert.Contains("README.md est absent de ce Worker", journal);
        Assert.Contains("MENU-WORKER.bat est absent de ce dossier.", journal);
        Close(form);
    }

    [Fact]
    public void Close_DuringARunAsksFirstThenEndsTheTool()
    {
        string root = Worker();
        MainForm form = Asking(root);
        // No keeps the window open and the tool running.
        Answer(DialogResult.No);
        form.Close();
        Assert.True(form.Visible);
        Answer(DialogResult.Yes);
        form.Close();
        Until(delegate { return !ToolRunning(root); }, "the tool to end");
        // The log line is written without the accent.
        Assert.Contains("INTERROMPU a la fermeture : 3 — Redémarrer les moteurs", Log(root));
        form.Dispose();
    }

    [Fact]
    public void StatusLines_FollowTheConfigTheDashboardAndTheLaunchMode()
    {
        string root = Worker();
        string hote = Path.Combine(root, "hote.json");
        string measured = File.ReadAllText(hote);
        Config(root, Dashboard(), "jeton");
        // Each step edits the measured text again, so only the field named changes from the stub's
        // hote.json.
        File.WriteAllText(hote, measured.Replace("\"mode\": \"service\"", "\"mode\": \"tache\""));
        MainForm form = Open(root, 0);
        Assert.Contains("Dashboard    ● accessible   ·   http://127.0.0.1:", Status(form));
        Assert.Contains("   ·   Worker associé", Status(form));
        Assert.Equal(Theme.Green, Line(form, "Dashboard").ForeColor);
        Assert.Contains("Lancement    tâche planifiée à l'ouverture de session", Status(form));

        Config(root, Dashboard(), null);
        // Without a jeton the Dashboard line turns orange; "alerte" in hote.json turns the agent
        // line orange.
        File.WriteAllText(hote, measured.Replace("\"mode\": \"service\"", "\"mode\": \"aucun\"").Replace("\"ok\"", "\"alerte\""));
        Refresh(form, "Worker NON associé");
        Assert.Equal(Theme.Orange, Line(form, "Dashboard").ForeColor);
        Assert.Equal(Theme.Orange, Line(form, "Agent").ForeColor);
        Assert.Contains("Lancement    aucun démarrage automatique ne vise ce dossier", Status(form));

        Config(root, Closed(), "jeton");
        // A stopped service set to manual start is shown in red.
        File.WriteAllText(hote, measured.Replace("\"Running\", \"demarrage\": \"Auto\"", "\"Stopped\", \"demarrage\": \"Manual\""));
        Refresh(form, "Dashboard    ● inaccessible depuis ce PC");
        Assert.Contains("service Windows SummitWorker arrêté   ·   démarrage manuel (pas de relance)", Status(form));
        Assert.Equal(Theme.Red, Line(form, "Lancement").ForeColor);

        // Each step removes more: the config, then hote.json, then the tools; the status card
        // reports each one in turn.
        File.Delete(Path.Combine(root, "config.json"));
        Refresh(form, "Dashboard    aucune configuration");
        File.Delete(hote);
        Refresh(form, "État illisible : hote.json absent");
        Directory.Delete(Path.Combine(root, "outils"), true);
        Refresh(form, "Outils introuvables : " + Path.Combine(root, "outils", "menu_worker.ps1"));
        Close(form);
    }

    [Fact]
    public void Outcome_FollowsTheExitCode()
    {
        string root = Worker();
        // An address where nothing listens makes entry 2 end with code 1.
        Config(root, Closed(), "jeton");
        MainForm form = Asking(root);
        Button(form, "Non").PerformClick();
        AwaitJournal(form, "■ 3 — Redémarrer les moteurs : annulé ou refusé (code 2");
        Assert.DoesNotContain("Pistes", Journal(form).Text);
        Launch(form, 2);
        AwaitJournal(form, "■ 2 — Tester la connexion au Dashboard : terminé en erreur (code 1");
        AwaitJournal(form, "Pistes : relance l'action, ou lance « Rapport de diagnostic »");
        RichTextBox journal = Journal(form);
        // The 9 characters "Dashboard" of the error line are checked for red.
        journal.Select(journal.Text.IndexOf("Dashboard injoignable"), 9);
        Assert.Equal(Theme.Red, journal.SelectionColor);
        Close(form);
    }

    [Fact]
    public void Log_IsMovedAsidePastTwoMegabytes()
    {
        string root = Worker();
        string log = Path.Combine(root, "logs", "worker-manager.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        // One byte past 2 MiB: 2 × 1024 × 1024 + 1 = 2,097,153 bytes.
        File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));
        MainForm form = Open(root, 1);
        AwaitJournal(form, "■ 1 — Rapport de diagnostic : terminé (code 0");
        // The old log moves to ".1" unchanged, and the new one starts with today's date.
        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(log + ".1").Length);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(log));
        Assert.Contains("DEBUT 1 — Rapport de diagnostic", File.ReadAllText(log));
        Close(form);
    }

    [Fact]
    public void ChoixAtStart_RefusesAnUnknownOrUnavailableEntry()
    {
        string root = Worker();
        // 99 is no entry at all; 6 is an entry the stub Worker marks unavailable. Neither may
        // write to the log.
        foreach (int number in new int[] { 99, 6 })
        {
            MainForm form = Open(root, number);
            AwaitJournal(form, "Entrée " + number + " inconnue ou indisponible sur ce Worker.");
            Close(form);
        }
        Assert.Equal("", Log(root));
    }
}
