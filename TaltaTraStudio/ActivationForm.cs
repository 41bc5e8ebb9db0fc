/*
 * Shows a Windows Forms dialog that activates the program on this device from a licence file,
 * without a network connection. It shows the device code, which the user can copy, save as a
 * request file, or pass to the licence order and transfer helpers. Importing reads the file,
 * verifies it against the public key and the device code, checks that it covers version 1.1.17,
 * stores it at the licence path, and closes with DialogResult.OK. When offerDemo is set, a demo
 * button can also close with OK, but ActiveLicense then stays null, so callers must check both
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TaltaTra
{
    internal sealed class ActivationForm : Form
    {
        DesktopStorage storage;
        /// <summary>
        /// Device code shown in the read-only box, copied to the clipboard, written into request
        /// files and passed to licence verification, so a licence only verifies for this code.
        /// </summary>
        string device;
        Label status;
        /// <summary>
        /// Null until ImportFile succeeds; it is set only after the licence file has been written.
        /// </summary>
        internal LicenseInfo ActiveLicense { get; private set; }
        internal ActivationForm(DesktopStorage data, string code, bool offerDemo = false)
        {
            storage = data; device = code;
            Text = "TaltaTra Studio – Aktivierung";
            ClientSize = new Size(640, 675); MinimumSize = Size; StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10); BackColor = Color.White; MaximizeBox = false;
            // If the icon cannot be extracted, the error is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Label title = new Label{ Text = "TaltaTra Studio", Font = new Font("Segoe UI",24,FontStyle.Bold), ForeColor=Color.FromArgb(23,58,89), AutoSize=true, Location=new Point(28,24)};
            Label subtitle = new Label{Text="Mit deiner Dauerlizenz auf diesem Windows-Gerät aktivieren.", AutoSize=true, Location=new Point(30,84)};
            Label steps = new Label{Text="1. Gerätekennung an den Anbieter übermitteln.\n2. Die erhaltene Lizenzdatei importieren.\nDanach funktioniert TaltaTra Studio vollständig offline.", Location=new Point(30,120), Size=new Size(580,78)};
            Label keyLabel = new Label{Text="Gerätekennung", AutoSize=true, Location=new Point(30,211)};
            TextBox deviceBox = new TextBox{Text=code, ReadOnly=true, Location=new Point(30,238), Size=new Size(580,27), Font=new Font("Consolas",11)};
            Button copy = ButtonAt("Kopieren",30,281,106); copy.Click += delegate { Clipboard.SetText(device); };
            Button request = ButtonAt("Geräteanfrage speichern",148,281,223); request.Click += delegate { SaveRequest(); };
            Button import = ButtonAt("Lizenzdatei importieren",384,281,226); import.BackColor=Color.FromArgb(23,58,89); import.ForeColor=Color.White; import.FlatStyle=FlatStyle.Flat; import.Click += delegate { Import(); };
            status = new Label{Text="Noch keine gültige Lizenz auf diesem Gerät.",Location=new Point(30,335),Size=new Size(580,46),ForeColor=Color.FromArgb(100,75,45)};
            Label provider = new Label{Text=Program.Provider,Location=new Point(30,392),Size=new Size(440,89),ForeColor=Color.FromArgb(80,96,110)};
            Button close = ButtonAt("Schliessen",486,440,124); close.Click += delegate { Close(); };
            Controls.AddRange(new Control[]{title,subtitle,steps,keyLabel,deviceBox,copy,request,import,status,provider,close});
            // The controls added below are not yet on the form when this runs, so their texts come
            // already localized from NativeText.S, which takes German, English, French and Italian
            // variants, or from the Caption properties.
            UiText.TranslateForm(this);
            Button order = ButtonAt(LicenseOrder.Caption, 30, 490, 580); order.Name = "orderLicense";
            order.Click += delegate { LicenseOrder.Open(this, device); };
            Controls.Add(order);
            Label mailInfo = new Label{Text=NativeText.S("Öffnet eine E-Mail mit Gerätekennung; Sie senden sie selbst ab.",
                "Opens an email with your device code; you send it yourself.",
                "Ouvre un e-mail avec l’identifiant de l’appareil ; vous l’envoyez.",
                "Apre un’email con il codice dispositivo; l’invio è manuale."), Location=new Point(30,535), Size=new Size(580,30)};
            Controls.Add(mailInfo);
            Button transfer = ButtonAt(LicenseTransfer.Caption, 30, 572, 580); transfer.Name = "transferLicense";
            transfer.Click += delegate { LicenseTransfer.Open(this, device, null); }; Controls.Add(transfer);
            // Sits to the right of the provider label, which ends at x 470, and above the Close
            // button at y 440.
            Button feedback = ButtonAt ("Feedback", 486, 394, 124);
            feedback.Click += delegate { using(FeedbackForm form = new FeedbackForm(storage.Root)) form.ShowDialog(this); };
            Controls.Add(feedback);
            if (offerDemo)
            {
                TrialStore trial = new TrialStore(storage.Root, device);
                // Checked with false when the form opens and with true when the demo button is
                // clicked.
                TrialStatus state = trial.Check(DateTime.UtcNow, false);
                status.Text = NativeText.S("30 Tage ab Demo-Start. Ausdrucke mit Wasserzeichen. Mit Lizenz dauerhaft freischalten.",
                    "30 days from demo start. Watermarked prints. Unlock permanently with a licence.",
                    "30 jours dès le démarrage. Impressions avec filigrane. Activation permanente avec une licence.",
                    "30 giorni dal primo avvio. Stampe con filigrana. Attivazione permanente con licenza.");
                Button demo = ButtonAt(NativeText.S("30-Tage-Demo starten / fortsetzen","Start / continue 30-day demo","Démarrer / continuer la démo de 30 jours","Avvia / continua demo di 30 giorni"),30,625,580);
                Controls.Add(demo);
                // A null state leaves the button enabled with the generic 30-day text. Otherwise
                // the button is enabled only while the trial is active, and the status shows
                // either the days left or the expiry message.
                if (state != null) { demo.Enabled = state.Active(DateTime.UtcNow); status.Text = demo.Enabled ? NativeText.S("Demo: noch ","Demo: ","Démo : ","Demo: ") + state.DaysLeft(DateTime.UtcNow) + NativeText.S(" Tage. Ausdrucke mit Wasserzeichen.", " days left. Watermarked prints.", " jours restants. Impression avec filigrane.", " giorni rimasti. Stampe con filigrana.") : NativeText.S("Demo abgelaufen oder Zeitprüfung fehlgeschlagen. Bitte Lizenz importieren.", "Demo expired or clock validation failed. Please import a licence.", "Démo expirée ou contrôle de l’heure échoué. Importez une licence.", "Demo scaduta o verifica orario non riuscita. Importare una licenza."); }
                // Checks again at click time, so a trial that expired while the dialog was open is
                // refused. On success the dialog returns OK with no licence.
                demo.Click += delegate {TrialStatus latest = trial.Check(DateTime.UtcNow, true); if (!latest.Active(DateTime.UtcNow)) { demo.Enabled=false; status.Text=NativeText.S("Demo nicht verfügbar. Bitte Lizenz importieren.", "Demo unavailable. Please import a licence.", "Démo indisponible. Importez une licence.", "Demo non disponibile. Importare una licenza."); return;} DialogResult = DialogResult.OK; Close(); };
            }
        }
        /// <summary>
        /// Builds a button that is always 38 pixels high. Callers set only the position and width.
        /// </summary>
        Button ButtonAt(string text, int x, int y, int width)
        {
            return new Button{Text=text, Location=new Point(x,y), Size=new Size(width,38), UseVisualStyleBackColor=true};
        }
        void SaveRequest()
        {
            using(SaveFileDialog dlg=new SaveFileDialog{Filter=UiText.T("TaltaTra-Geräteanfrage (*.ttrequest)|*.ttrequest"), FileName="TaltaTra-Geraeteanfrage.ttrequest"}) {
                // Saves a JSON request holding the product id, program version and device code.
                // Any failure is shown in the status label, and the dialog stays open.
                if (dlg.ShowDialog(this)==DialogResult.OK) try {
                    DesktopStorage.AtomicWrite(dlg.FileName, Json.Stringify(new Dictionary<string,object>{{"product",LicenseCore.ProductId},{"version",Program.Version},{"deviceCode",device}}), false);
                    status.Text=UiText.T("activation.requestSaved");
                } catch (Exception ex) { status.Text=UiText.T(ex.Message); }
            }
        }
        /// <summary>
        /// Throws on any failure instead of catching it. The file is read with a limit of 16 *
        /// 1024, then verified and version-checked before anything is written, so a rejected file
        /// never replaces the stored licence.
        /// </summary>
        internal void ImportFile(string path)
        {
            string document=DesktopStorage.ReadText(path,16*1024);
            LicenseInfo info=LicenseCore.VerifyLicense(document,Program.PublicKey(),device);
            if (!LicenseCore.CanUseVersion(info,"1.1.17")) throw new InvalidDataException(UiText.T("license.versionNotCovered"));
            DesktopStorage.AtomicWrite(storage.LicensePath,document,true);
            ActiveLicense=info;
        }
        void Import()
        {
            using(OpenFileDialog dlg=new OpenFileDialog{Filter=UiText.T("TaltaTra-Lizenz (*.ttlicense)|*.ttlicense|Alle Dateien (*.*)|*.*"), CheckFileExists=true}) {
                if (dlg.ShowDialog(this)==DialogResult.OK) {
                    // On success the dialog closes with OK. On an exception its message goes to
                    // the status label, and the user can try another file.
                    try {ImportFile(dlg.FileName);DialogResult=DialogResult.OK;Close();}catch(Exception ex){status.Text=UiText.T(ex.Message);}
                }
            }
        }
    }
}
