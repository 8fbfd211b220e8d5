/*
 * Shows the Terms text, records the user's acceptance in a small key=value file, and reports
 * whether the user agreed and ticked the start-at-sign-in box. EnsureAccepted is the entry point:
 * it checks the record through HasAccepted and opens this window as a modal dialog only when that
 * check fails. Once the window has loaded, LoadTerms builds the text from Sections and, for
 * first-time users outside recovery mode, starts a background check before it reveals the
 * start-at-sign-in box. Accept_Click writes the record and sets Accepted before the dialog closes,
 * and OnClosing treats any other way of closing as a decline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// Legal Terms & Conditions shown to a user. Shown once at first run and again
/// whenever a material Terms change is published — then the user must accept the
/// new version before continuing. These Terms & Conditions are legally binding.
/// </summary>
public partial class TermsWindow : Window
{
    // Bump this whenever the Terms below materially change — every existing user
    // is then shown the new Terms again at first launch and must accept them.
    private const int TERMS_VERSION = 4;

    /// <summary>
    /// Set to true only in Accept_Click and to false in Decline_Click. EnsureAccepted reads it
    /// after ShowDialog returns. If the window is closed any other way, it stays at its default of
    /// false.
    /// </summary>
    public bool Accepted { get; private set; }

    // True when the user accepted with the start-at-sign-in box ticked
    // (only ever true on the first-run acceptance that offers it).
    public bool StartAtSignIn { get; private set; }

    /// <summary>
    /// Set on the UI thread, and only after the background check reports that the startup entry can
    /// be offered. Accept_Click reads it to build the record's START_AT_SIGNIN line and to gate
    /// StartAtSignIn, so a box that was never shown can never count as ticked.
    /// </summary>
    private bool _offersStartup;

    /// <summary>
    /// Per-user local application data folder. It may not exist yet, so Accept_Click creates it
    /// before writing the record.
    /// </summary>
    private static readonly string _appDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");
    /// <summary>
    /// Holds the acceptance record. Accept_Click writes it as one key=value pair per line, and
    /// HasAccepted matches against those lines.
    /// </summary>
    private static readonly string _acceptedFile = Path.Combine(_appDataDir, "terms_accepted.txt");

    /// <summary>Whether an acceptance record of any Terms version is present on
    /// this machine. The start-at-sign-in box is offered only where none is.</summary>
    internal static bool AcceptanceOnRecord() => AcceptanceOnRecord(_acceptedFile);

    // Only a definite "not found" means "nobody has ever accepted" — a record
    // that is present but unreadable still counts as present.
    internal static bool AcceptanceOnRecord(string path)
    {
        // File.Exists returns false on any error, so it cannot tell a missing file from one that
        // cannot be read. Probing with GetAttributes and sorting the exceptions keeps those two
        // cases apart.
        try
        {
            // The attributes are read only for the side effect of throwing when nothing exists at
            // the path. The returned value is discarded.
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch { return true; }   // present, just not readable: conservative
    }

    /// <summary>The start-at-sign-in line an acceptance record carries:
    /// whether the box was offered at all, and the user's choice.</summary>
    internal static string StartupChoiceLine(bool offered, bool ticked)
        => "START_AT_SIGNIN=" + (!offered ? "not-offered" : ticked ? "on" : "off");

    /// <summary>
    /// Collects what LoadTerms and the click handlers need: the edition, the version string, and
    /// whether the startup choice can be offered.
    /// </summary>
    public TermsWindow()
    {
        // Must run first, because Height and MinHeight come from the XAML and are read on the next
        // line.
        InitializeComponent();
        // The intrinsic height overflows short screens; cap it to the available
        // area and let the policy text scroll instead.
        Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height - 24));
        // The text and the startup check are deferred to Loaded, so IsLoaded is already true when
        // the dispatcher callback tests it.
        Loaded += (_, _) => LoadTerms();
    }

    /// <summary>
    /// Checks whether the user has already accepted these Terms & Conditions.
    /// </summary>
    public static bool HasAccepted()
    {
        // Any failure while reading the record returns false, so the Terms are shown again rather
        // than assumed accepted.
        try
        {
            if (!File.Exists(_acceptedFile)) return false;
            // The record is split on '\n' alone. Trim then strips a trailing '\r', so a record
            // saved with CRLF endings still matches. The match is exact after trimming: with
            // TERMS_VERSION 4, a line reading TERMS_VERSION=3 or TERMS_VERSION=40 fails, and the
            // window opens again.
            var lines = File.ReadAllText(_acceptedFile).Split('\n');
            // Accepted=true AND it must be for the CURRENT Terms version — a bump forces re-acceptance
            return lines.Any(l => l.Trim().Equals("ACCEPTED=true", StringComparison.OrdinalIgnoreCase))
                && lines.Any(l => l.Trim().Equals($"TERMS_VERSION={TERMS_VERSION}", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    // The start-at-sign-in box is offered only when no acceptance is on record
    // and the app is not in recovery mode.
    internal static bool OffersStartupChoice(bool anyAcceptanceOnRecord, bool recoveryMode) =>
        !anyAcceptanceOnRecord && !recoveryMode;

    /// <summary>
    /// Ensures Terms have been accepted, showing the window if not. Returns true
    /// if accepted. startAtSignIn reports whether the user ticked
    /// "Start BRUTAL when I sign in" on this first-run acceptance.
    /// </summary>
    public static bool EnsureAccepted(out bool startAtSignIn)
    {
        // Out parameters must be assigned on every path. The early return for an accepted user
        // therefore leaves this false, because the start-at-sign-in choice is only made inside the
        // window.
        startAtSignIn = false;
        if (HasAccepted()) return true;

        var window = new TermsWindow();
        // Blocks until the window closes. Accepted and StartAtSignIn are read only after that, and
        // both are false unless the user pressed Accept.
        window.ShowDialog();
        // The AND with Accepted ensures a decline never passes a ticked box back to the caller.
        startAtSignIn = window.Accepted && window.StartAtSignIn;
        return window.Accepted;
    }

    private void LoadTerms()
    {
        // AcceptanceOnRecord is true even for a record of an older Terms version. A user asked to
        // re-accept after a version bump is therefore never offered the box, and neither is anyone
        // in recovery mode.
        if (OffersStartupChoice(AcceptanceOnRecord(), RecoveryMode.Active))
        {
            // Show the start-at-sign-in box only where the startup entry can be
            // offered at first run.
            System.Threading.Tasks.Task.Run(() => StartupTaskService.CanOfferAtFirstRun())
                .ContinueWith(t => {
                    // A faulted, canceled or false check leaves the box hidden. Checking Status
                    // first means t.Result is read only after a successful run, so it does not
                    // rethrow.
                    if (t.Status != TaskStatus.RanToCompletion || !t.Result) return;
                    // The continuation runs on TaskScheduler.Default, off the UI thread, so
                    // touching controls and _offersStartup has to be marshalled through the
                    // dispatcher.
                    Dispatcher.BeginInvoke(new Action(() => {
                        // The window may have closed, or the user already
                        // accepted, by the time the check returns.
                        if (!IsLoaded || Accepted) return;
                        // Set together with showing the box, on the same thread, so Accept_Click
                        // never sees a visible box without the flag, or the reverse.
                        _offersStartup = true;
                        StartupCheck.Visibility = Visibility.Visible;
                    }));
                }, TaskScheduler.Default);
        }

        FooterVersion.Text = "v" + MainWindow.VERSION + " · vendor-site.example";

        // Cleared first so the sections are not appended after any text already in the block.
        TermsText.Inlines.Clear();

        // The Terms text differs by app edition — much of it describes the Full
        // build's Smart Route (relay) routing, which the Store build does not contain.
        #pragma warning disable CS0618
        bool store = AppEdition.IsStore;
        #pragma warning restore CS0618

        // Sections is an iterator, so each tuple is built only as this loop asks for it. The
        // sections appear in the order they are yielded.
        var sections = Sections(store, MainWindow.VERSION);
        foreach (var (heading, body) in sections) AddSection(heading, body);
    }

    // The exact section headings and bodies the window displays, per edition.
    internal static IEnumerable<(string Heading, string Body)> Sections(bool store, string version)
    {
        // Section numbers are part of the heading strings. Inserting or removing a section means
        // renumbering the later headings by hand, along with any in-text cross-references such as
        // the one to Section 4.
        yield return ("1. ACCEPTANCE OF TERMS",
            "These Terms are a legal agreement between you and BELMELIX INDIA (OPC) PRIVATE LIMITED (CIN: U00000XX0000OPC000000), a One Person Company incorporated under the Companies Act, 2013, with its registered office at Hyderabad, Telangana, India (\"the Company\", \"we\"). Contact: legal@vendor-site.example.\n\n" +
            "By using BRUTAL Optimizer (\"the Software\"), you acknowledge that you have read, understood, and agree to be bound by these Terms & Conditions and by the full Terms of Service at vendor-site.example/terms, which these Terms incorporate by reference. If the two conflict, the web Terms of Service control. If you do not agree, you must immediately close the application and delete it from your system.\n\n" +
            "The Software is licensed to you, not sold.");

        // The body changes with the edition; see NatureOfSoftware.
        yield return ("2. NATURE OF THE SOFTWARE", NatureOfSoftware(store));

        yield return ("3. DISCLAIMER OF WARRANTIES",
            "THE SOFTWARE IS PROVIDED \"AS IS\" AND \"AS AVAILABLE\" WITHOUT WARRANTIES OF ANY KIND, EITHER EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE IMPLIED WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, AND NON-INFRINGEMENT. THE COMPANY DOES NOT WARRANT THAT THE SOFTWARE WILL MEET YOUR REQUIREMENTS, OPERATE WITHOUT INTERRUPTION, OR BE ERROR-FREE.\n\n" +
            "Nothing in these Terms excludes rights you have under Indian law that cannot be excluded by agreement, including your rights under the Consumer Protection Act, 2019.");

        yield return ("4. LIMITATION OF LIABILITY",
            "EXCLUSION OF INDIRECT LOSSES: TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, IN NO EVENT SHALL THE COMPANY, ITS DIRECTOR, CONTRIBUTORS, OR DISTRIBUTORS BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, OR PUNITIVE DAMAGES, INCLUDING LOSS OF REVENUE, BUSINESS, PROFITS, OR ANTICIPATED SAVINGS, OR ANY OTHER INDIRECT LOSSES ARISING FROM THE USE OR INABILITY TO USE THE SOFTWARE.\n\n" +
            "LIABILITY CAP FOR OTHER LOSSES: liability for other losses is limited, not excluded. " +
            "TO THE MAXIMUM EXTENT PERMITTED BY LAW, THE COMPANY'S TOTAL AGGREGATE LIABILITY FOR ALL OTHER CLAIMS ARISING OUT OF OR RELATING TO THE SOFTWARE — including direct losses in categories such as:\n\n" +
            "   a) Physical damage to hardware components (CPU, GPU, RAM, storage, motherboard, peripherals, or any other hardware)\n" +
            "   b) Data loss, data corruption, or inability to access data (including files permanently deleted by cleaning features you run)\n" +
            "   c) Operating system instability, crashes, boot failures, or blue screens (BSOD)\n" +
            "   d) Loss of system settings, user preferences, or application configurations\n" +
            "   e) Reduced hardware lifespan due to changed power management or performance settings\n" +
            "   f) Network connectivity issues or degraded network performance\n" +
            "   g) Software incompatibility or application malfunction caused by system changes\n" +
            "   h) Suspension or banning of game accounts by game publishers or anti-cheat systems\n\n" +
            "— IS LIMITED TO THE GREATER OF (i) THE AMOUNTS YOU PAID THE COMPANY FOR THE SOFTWARE IN THE 12 MONTHS BEFORE THE EVENT GIVING RISE TO THE CLAIM AND (ii) INR 500. This floor applies to everyone — free users, lifetime key holders, and subscribers alike — so no user's cap is ever zero.\n\n" +
            "THESE LIMITATIONS APPLY REGARDLESS OF THE THEORY OF LIABILITY, WHETHER BASED ON CONTRACT, TORT, NEGLIGENCE, STRICT LIABILITY, OR ANY OTHER LEGAL THEORY, EVEN IF THE COMPANY HAS BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGES.\n\n" +
            "What we do NOT limit: nothing in these Terms excludes or limits liability for fraud, gross negligence, willful misconduct, death or personal injury caused by our negligence, or any liability that cannot be excluded under applicable law. Where a limitation is not permitted, it does not apply — the rest still does.");

        // RoutingRiskLine returns either an empty string or a bullet that ends in '\n', and a '\n'
        // follows it in both cases. After the last list bullet there is then exactly one blank
        // line before the security paragraph, in either edition.
        yield return ("5. ASSUMPTION OF RISK",
            "You expressly understand and agree that your use of the Software is at your sole risk. " +
            "The Software modifies critical system components including but not limited to:\n\n" +
            "   - Windows Registry (HKLM and HKCU hives)\n" +
            "   - Power management and CPU performance settings\n" +
            "   - GPU driver configurations and display settings\n" +
            "   - GPU fan and power-limit settings (Hardware Monitor tuning)\n" +
            "   - Network stack parameters and DNS settings\n" +
            "   - Memory management and virtual memory settings\n" +
            "   - Windows security features (VBS, HVCI, Spectre mitigations)\n" +
            "   - Timer resolution and hardware clock settings\n" +
            "   - USB controller and input device configurations\n" +
            "   - Windows services and background processes\n" +
            "   - Boot configuration data (BCD)\n" +
            RoutingRiskLine(store) + "\n" +
            "SECURITY MITIGATIONS — READ THIS: One optional Pro module (Module 11, \"VBS/HVCI + Spectre Disable\") TURNS OFF Windows security protections — Virtualization-Based Security, Hypervisor-Enforced Code Integrity, and Spectre/Meltdown CPU mitigations — in exchange for performance. " +
            "With these off, your PC is measurably LESS protected against certain classes of malware and CPU side-channel attacks until you undo the module. It runs only when you select it or choose a run mode that expressly includes it, and the app shows you a security warning before it is applied. The per-module Undo restores the protections.\n\n" +
            GameBans(store) + "\n\n" +
            "Subject to Section 4 (including what we do NOT limit), you acknowledge that these modifications carry inherent risks and that you are responsible for the consequences of applying these optimizations, except where these Terms or applicable law provide otherwise.");

        yield return ("6. ADMINISTRATOR PRIVILEGES",
            "The Software requires Administrator (elevated) privileges to function. By granting these privileges, you authorize the Software to make system-level changes on your behalf. You are responsible for understanding the implications of running software with elevated permissions.");

        yield return ("7. UNDO FUNCTIONALITY",
            "While the Software provides an undo feature for most optimization modules, " +
            "this feature is provided on a best-effort basis. The Company does not guarantee that all changes can be perfectly reversed in every scenario. " +
            "Some system states may not be fully restorable, particularly after system updates, driver changes, or other software modifications made between applying and undoing optimizations. " +
            "Some actions are inherently one-way and have no undo: ended processes, cleared caches, and files removed by the Disk Cleaner are PERMANENTLY deleted (they do not go to the Recycle Bin unless the feature says so). " +
            "Before larger runs the Software attempts to create a system restore point first, but Windows may decline or rate-limit this — do not rely on it as your only backup. " +
            "It is strongly recommended to create your own system restore point or backup before applying any optimizations.");

        yield return ("8. BACKUP RECOMMENDATION",
            "YOU ARE STRONGLY ADVISED TO CREATE A FULL SYSTEM BACKUP AND/OR SYSTEM RESTORE POINT BEFORE USING THIS SOFTWARE. The Company is not responsible for any failure to back up your system prior to use.");

        yield return ("9. NO PROFESSIONAL ADVICE",
            "The Software and any recommendations it provides do not constitute professional IT, hardware, or networking advice. The optimization suggestions are general-purpose and may not be suitable for all hardware configurations, software environments, or use cases.");

        yield return ("10. THIRD-PARTY SERVICES",
            "The Software may interact with third-party services (DNS providers, game servers, Windows Update, NVIDIA driver services, payment providers). Driver updates offered by the Software come from Microsoft or the hardware vendor, not from the Company; a driver install can fail or misbehave, which is why the Software attempts to create a system restore point first (creation can be throttled or fail on some systems — keep your own backups). The Company is not responsible for the availability, performance, or policies of any third-party services.");

        // PlansClause ends with "; " and the next string starts with a lowercase "payments". Both
        // variants must keep that trailing separator so the two pieces read as one sentence.
        yield return ("11. LICENSE AND SUBSCRIPTION",
            PlansClause(store) +
            "payments are processed by our payment provider (Razorpay). To cancel, email support@vendor-site.example from your account email or reply to any renewal reminder — you keep your plan to the end of the period you already paid for. " +
            "\"Lifetime\" keys mean the lifetime OF THE PRODUCT — for as long as the Company offers and supports BRUTAL Optimizer — not the lifetime of the purchaser. " +
            "Licenses are bound to one machine per key at a time; you can release the binding from your account page to move to a new machine.\n\n" +
            "The Company may modify, suspend, or discontinue features (including for safety reasons) as described in the web Terms of Service. Refunds and cancellation are governed by the Refund & Cancellation Policy at vendor-site.example/refund.");

        yield return ("12. INTELLECTUAL PROPERTY, REVERSE ENGINEERING & ANTI-CIRCUMVENTION",
            "BRUTAL Optimizer — including its code, design, user interface, algorithms, optimization modules, and assets — is the exclusive intellectual property of BELMELIX INDIA (OPC) PRIVATE LIMITED " +
            "and is protected by copyright and other laws. You are granted a limited, non-exclusive, non-transferable license to use the Software for its intended purpose only.\n\n" +
            "Except to the extent such restriction is expressly prohibited by mandatory applicable law, you may NOT:\n" +
            "   a) reverse-engineer, decompile, disassemble, or otherwise attempt to derive the source code, structure, or algorithms of the Software;\n" +
            "   b) modify, patch, tamper with, or create derivative works of the Software or its binaries;\n" +
            "   c) circumvent, disable, or defeat the licensing, activation, entitlement, machine-binding, or update-verification mechanisms, including any technological protection measures within the meaning of applicable anti-circumvention law;\n" +
            "   d) remove or alter any copyright, trademark, or proprietary notices; or\n" +
            "   e) redistribute, resell, rent, sublicense, publish, or share license keys, or any cracked, repackaged, re-signed, or otherwise modified copies of the Software.\n\n" +
            "Defeating or circumventing the Software's license or entitlement system constitutes circumvention of a technological protection measure and a material breach of this agreement. " +
            "The Company reserves all rights and remedies available at law and in equity, including injunctive relief and the issuance of takedown notices against infringing or circumventing copies.");

        yield return ("13. YOUR RESPONSIBILITIES & INDEMNITY",
            "Use the Software only on machines you own or are authorized to administer, and only in compliance with applicable law and the acceptable-use rules in the web Terms of Service.\n\n" +
            "You agree to indemnify and hold harmless the Company from third-party claims, losses, and reasonable costs (including legal fees) arising from: (a) your breach of these Terms or the acceptable-use rules; (b) your violation of applicable law or of a third party's rights in connection with your use of the Software; or (c) content or systems you direct the Software at without authorization. This indemnity does not apply to the extent a claim results from the Company's own breach, negligence, or willful misconduct.");

        yield return ("14. MODIFICATIONS TO TERMS",
            "The Company may modify these Terms & Conditions. When the Terms materially change, the updated Terms are presented in-app on the next launch and you will be asked to accept them again before continuing; continued use after acceptance constitutes agreement to the modified terms. If you have a paid subscription and do not accept a material change, you may stop using the Software and contact us at legal@vendor-site.example for a pro-rata refund of the unused term.\n\n" +
            "The web Terms of Service, which these Terms incorporate, are always available at vendor-site.example/terms; the current in-app Terms are the ones shown in this window and can be requested any time at legal@vendor-site.example.");

        yield return ("15. GOVERNING LAW & DISPUTES",
            "These Terms are governed by the laws of India. Subject to the arbitration and consumer-rights provisions in the web Terms of Service at vendor-site.example/terms (disputes are resolved by arbitration under the Arbitration and Conciliation Act, 1996, seated at Hyderabad), the courts at Hyderabad have exclusive jurisdiction. Nothing in this section prevents you from bringing a consumer dispute before the consumer fora under the Consumer Protection Act, 2019.");

        yield return ("16. SEVERABILITY",
            "If any provision of these Terms & Conditions is found to be unenforceable or invalid, that provision shall be limited or eliminated to the minimum extent necessary so that the remaining provisions shall remain in full force and effect.");

        // The footer embeds TERMS_VERSION and the version argument, so the displayed Terms version
        // always matches the one HasAccepted requires and Accept_Click writes.
        yield return ("17. ENTIRE AGREEMENT & SURVIVAL",
            "These Terms & Conditions, together with the web Terms of Service and Privacy Policy at vendor-site.example, constitute the entire agreement between you and BELMELIX INDIA (OPC) PRIVATE LIMITED regarding the use of BRUTAL Optimizer and supersede all prior agreements, representations, and understandings. Sections that by their nature should survive (including liability limits, indemnity, IP, and governing law) survive termination. The Company may assign this agreement to a successor of the business; you may not assign it. Neither party is liable for delay or failure caused by events beyond its reasonable control.\n\n" +
            "Last updated: September 2026 — Terms version " + TERMS_VERSION + "\n" +
            "BRUTAL Optimizer v" + version + " — vendor-site.example");
    }

    /// <summary>
    /// Only the middle sentence depends on the edition. The opening description and the closing
    /// Recycle Bin sentence are shared.
    /// </summary>
    internal static string NatureOfSoftware(bool isStore)
    {
        // The two variants share their start word for word. The non-store text adds only the
        // clause about relay routing.
        string acts = isStore
            ? "It can also install device drivers, permanently delete files you select for cleaning, defragment hard disk drives, and apply per-game process and network settings. "
            : "It can also install device drivers, permanently delete files you select for cleaning, defragment hard disk drives, apply per-game process and network settings, and can route a selected game's network traffic through the Company's relay servers (Smart Route). ";
        // Each piece ends with a sentence and a trailing space, so plain concatenation yields
        // correctly spaced prose.
        return "BRUTAL Optimizer is a system optimization tool that modifies Windows registry settings, system configurations, power plans, network parameters, and other operating system components to improve gaming performance. The Software operates at a deep system level and makes changes that can significantly alter how your operating system behaves. "
            + acts
            + "It can also list files that your Recycle Bin still holds intact and copy them to a location you choose on a different physical drive — in this version it works only from intact files, it shows nothing it has not read, and it deletes nothing.";
    }

    internal static string PlansClause(bool isStore) => isStore
        ? "Paid features require a valid license obtained through authorized channels. Pro is a yearly subscription that renews automatically every year until you cancel; "
        : "Pro and Ultra features require a valid license obtained through authorized channels. Pro and Ultra are yearly subscriptions that renew automatically every year until you cancel; ";

    internal static string RoutingRiskLine(bool isStore) => isStore
        ? ""
        : "   - Which network path a selected game's traffic takes (Smart Route relay routing)\n";

    internal static string GameBans(bool isStore) => isStore
        ? "GAME BANS: The Software never injects code into games and does not use any proprietary kernel driver for optimization. Driver updates you choose to install through it are standard signed drivers from Microsoft or the hardware vendor. Even so, game publishers and anti-cheat systems set and change their own rules, and we cannot guarantee that any change will never be flagged — including process priority, IFEO, or network QoS settings. Any account action taken by a game publisher is between you and that publisher."
        : "GAME BANS: The Software never injects code into games and does not use any proprietary kernel driver for optimization. Driver updates you choose to install through it are standard signed drivers from Microsoft or the hardware vendor, and Smart Route uses the standard WireGuard tunnel driver. Even so, game publishers and anti-cheat systems set and change their own rules, and we cannot guarantee that any change will never be flagged — including process priority, IFEO, or network QoS settings, and in particular routing your game's traffic through a relay server (Smart Route): tunneled or relayed traffic is something game publishers can and do detect and may flag. Any account action taken by a game publisher is between you and that publisher.";

    /// <summary>
    /// Writes two runs: a semi-bold heading followed by a single newline, then the body followed by
    /// a blank line, which separates the sections.
    /// </summary>
    private void AddSection(string heading, string body)
    {
        var h = new Run(heading + "\n") { FontWeight = FontWeights.SemiBold, FontSize = 13 };
        // SetResourceReference is a dynamic resource lookup, so the colour follows the brush if
        // the resource is replaced at runtime. A fixed brush would not.
        h.SetResourceReference(TextElement.ForegroundProperty, "TextBrightBrush");
        TermsText.Inlines.Add(h);
        var b = new Run(body + "\n\n") { FontSize = 13 };
        b.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        TermsText.Inlines.Add(b);
    }

    /// <summary>
    /// Keeps the Accept button's enabled state in step with the agreement box.
    /// </summary>
    private void AgreeCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Checked/Unchecked can fire during InitializeComponent, before every
        // control exists.
        if (!IsLoaded)
        {
            return;
        }
        // IsChecked is a nullable bool. Comparing with true treats the indeterminate (null) state
        // as not agreed.
        BtnAccept.IsEnabled = AgreeCheck.IsChecked == true;
    }

    /// <summary>
    /// Writes the acceptance record, then reports acceptance and closes the dialog.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }
        // Repeats the agreement check here rather than relying on the button being disabled.
        if (AgreeCheck.IsChecked != true)
        {
            return;
        }
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(_appDataDir);
            // Writes the keys HasAccepted looks for (ACCEPTED and TERMS_VERSION), plus app
            // version, UTC time, machine name and the startup choice. If the write fails, the
            // exception is swallowed: the user still counts as accepted for this run, but
            // HasAccepted finds no record next launch and shows the window again.
            File.WriteAllText(_acceptedFile,
                $"ACCEPTED=true\n" +
                $"TERMS_VERSION={TERMS_VERSION}\n" +
                $"VERSION={MainWindow.VERSION}\n" +
                $"DATE={DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC\n" +
                $"MACHINE={Environment.MachineName}\n" +
                StartupChoiceLine(_offersStartup, StartupCheck.IsChecked == true) + "\n");
        }
        catch { }

        // Requires _offersStartup, so a box the background check never revealed cannot turn on
        // start at sign-in.
        StartAtSignIn = _offersStartup && StartupCheck.IsChecked == true;
        // Must be set before DialogResult. Assigning DialogResult on a modal window starts closing
        // it, and OnClosing reads Accepted during that close.
        Accepted = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Records a decline and closes. EnsureAccepted then returns false.
    /// </summary>
    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        Accepted = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Covers closes that no button started, such as the title-bar close button. Any close without
    /// acceptance ends with DialogResult false.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The base implementation raises Closing for any handlers before the result is adjusted.
        base.OnClosing(e);
        if (!Accepted)
            DialogResult = false;
    }
}
