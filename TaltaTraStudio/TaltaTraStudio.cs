/*
 * Tracks a 30-day demo period, prepares licence order emails and turns print requests into
 * WebView2 print settings. TrialStore keeps the demo record in two DPAPI-protected files. On every
 * Check it merges them and rewrites both, so deleting or rolling back one copy does not restart
 * the period. TrialStatus then answers whether the demo is active and how many days remain.
 * LicenseOrder collects six billing fields in a dialog, validates them in OrderBody, and either
 * hands a mailto URI to Launch or copies the text to the clipboard. PrintJob validates a
 * dictionary payload, lets the user pick a capable printer and converts the millimetre page size
 * into borderless, unscaled print settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TaltaTra
{
    /// <summary>
    /// The period lasts 30 days from Started, and Blocked overrides everything else.
    /// </summary>
    sealed class TrialStatus { public DateTime Started, LastSeen; public bool Blocked; public DateTime Expires { get { return Started.AddDays(30); } }
        /// <summary>
        /// Started may lie up to 5 minutes in the future, which tolerates small clock differences;
        /// the period ends exactly at Expires.
        /// </summary>
        public bool Active(DateTime now) { return !Blocked && now>=Started.AddMinutes(-5) && now<Expires; }
        /// <summary>
        /// Remaining days are rounded up and never drop below 1 while active: 0.2 days left gives 1
        /// and a fresh start gives 30. An inactive status always gives 0.
        /// </summary>
        public int DaysLeft(DateTime now) { return Active(now)?Math.Max(1,(int)Math.Ceiling((Expires-now).TotalDays)):0; } }
    sealed class TrialStore {
        /// <summary>
        /// Fixed extra entropy for ProtectedData. Records written with other entropy, or by another
        /// Windows user, fail to unprotect.
        /// </summary>
        static readonly byte[] Entropy=Encoding.UTF8.GetBytes("TaltaTraStudio.Trial.v1");
        readonly string primary,mirror,device;
        /// <summary>
        /// The mirror lives in a sibling folder of root named TaltaTraStudio-Trial, and both copies
        /// are tied to the given device code.
        /// </summary>
        public TrialStore(string root,string code){ primary=Path.Combine(root,"Demo.dat"); mirror=Path.Combine(Path.GetDirectoryName(root),"TaltaTraStudio-Trial","Demo.dat"); device=code; }
        /// <summary>
        /// Files over 8192 bytes are rejected before decrypting. The plain text must hold five
        /// '|'-separated fields: version "1", this store's device code, Started ticks, LastSeen
        /// ticks and a 0/1 blocked flag, with both times read as UTC. Any deviation, or a LastSeen
        /// earlier than Started, throws, and Check turns that into a blocked status.
        /// </summary>
        TrialStatus Read(string path){ if(new FileInfo(path).Length>8192)throw new InvalidDataException("Demo record too large."); var p=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser)).Split('|'); if(p.Length!=5||p[0]!="1"||p[1]!=device||(p[4]!="0"&&p[4]!="1"))throw new InvalidDataException("Invalid demo record."); var s=new TrialStatus{Started=new DateTime(long.Parse(p[2],CultureInfo.InvariantCulture),DateTimeKind.Utc),LastSeen=new DateTime(long.Parse(p[3],CultureInfo.InvariantCulture),DateTimeKind.Utc),Blocked=p[4]=="1"}; if(s.LastSeen<s.Started)throw new InvalidDataException("Invalid demo dates."); return s; }
        /// <summary>
        /// Writes the same five-field layout that Read expects. It writes to a .tmp file first,
        /// which then replaces or becomes the target, so an interrupted write leaves the previous
        /// record in place.
        /// </summary>
        void Write(string path,TrialStatus s){ Directory.CreateDirectory(Path.GetDirectoryName(path)); var data=Encoding.UTF8.GetBytes("1|"+device+"|"+s.Started.Ticks+"|"+s.LastSeen.Ticks+"|"+(s.Blocked?"1":"0")); var protectedData=ProtectedData.Protect(data,Entropy,DataProtectionScope.CurrentUser); var tmp=path+".tmp"; File.WriteAllBytes(tmp,protectedData); if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path); }
        /// <summary>
        /// Merges whichever copies exist, taking the earliest Started, the latest LastSeen, and
        /// Blocked if either copy is blocked. With no copy, start=false returns null without
        /// writing, while start=true begins a new period now. A clock more than 5 minutes behind
        /// LastSeen blocks the trial, e.g. LastSeen 12:00 and now 11:54. LastSeen only moves
        /// forward, and the merged record is written back to both paths. Any exception, whether
        /// from a bad record, a device mismatch or an I/O error, yields an unsaved status that is
        /// blocked and already 30 days old.
        /// </summary>
        public TrialStatus Check(DateTime now,bool start){ now=now.ToUniversalTime(); try{ TrialStatus fastest=null; foreach(var path in new[]{primary,mirror}) if(File.Exists(path)){ var s=Read(path); if(fastest==null){fastest=s;continue;} fastest.Started=fastest.Started<s.Started?fastest.Started:s.Started; fastest.LastSeen=fastest.LastSeen>s.LastSeen?fastest.LastSeen:s.LastSeen; fastest.Blocked|=s.Blocked; } if(fastest==null){ if(!start)return null; fastest=new TrialStatus{Started=now,LastSeen=now}; } if(now<fastest.LastSeen.AddMinutes(-5))fastest.Blocked=true; if(now>fastest.LastSeen)fastest.LastSeen=now; Write(primary,fastest); Write(mirror,fastest); return fastest; }catch{ return new TrialStatus{Started=now.AddDays(-30),LastSeen=now,Blocked=true}; } }
    }
    /// <summary>
    /// Builds the licence order request, either as mailto text or as clipboard text.
    /// </summary>
    static class LicenseOrder {
        public const string Address="bestellungen@orders.example";
        /// <summary>
        /// Each NativeText.S call in this file passes German, English, French and Italian text, in
        /// that order.
        /// </summary>
        public static string Caption{get{return NativeText.S("Lizenz bestellen","Order licence","Commander une licence","Ordina licenza");}}
        public static string Subject{get{return "TaltaTra Studio – "+Caption;}}
        /// <summary>
        /// The body ends with the program version and the raw device code, so an order can be
        /// matched to a machine.
        /// </summary>
        internal static string Body(string device){ return NativeText.S(
            "Guten Tag\r\n\r\nIch möchte eine Lizenz für TaltaTra Studio bestellen. Bitte senden Sie mir die Preis- und Zahlungsinformationen.\r\n\r\n",
            "Hello,\r\n\r\nI would like to order a TaltaTra Studio licence. Please send me pricing and payment information.\r\n\r\n",
            "Bonjour,\r\n\r\nJe souhaite commander une licence TaltaTra Studio. Merci de me transmettre le prix et les informations de paiement.\r\n\r\n",
            "Buongiorno,\r\n\r\nDesidero ordinare una licenza TaltaTra Studio. Vi prego di inviarmi il prezzo e le informazioni di pagamento.\r\n\r\n")
            + "TaltaTra Studio: " + Program.Version + "\r\n" + NativeText.S("Gerätekennung: ","Device code: ","Identifiant de l’appareil : ","Codice dispositivo: ") + device + "\r\n"; }
        /// <summary>
        /// Subject and body are percent-escaped with Uri.EscapeDataString, so line breaks and
        /// umlauts survive in the mailto query.
        /// </summary>
        public static string UriFor(string device){ return "mailto:"+Address+"?subject="+Uri.EscapeDataString(Subject)+"&body="+Uri.EscapeDataString(Body(device)); }
        /// <summary>
        /// Requires exactly six fields, in the order name, street, house number, postal code, town,
        /// country. Each must be non-blank, at most 70 characters long and free of CR, LF and NUL,
        /// which keeps every value on its own "Key: value" line.
        /// </summary>
        public static string OrderBody(string device,string[] fields){ if(fields==null||fields.Length!=6||Array.Exists(fields,x=>string.IsNullOrWhiteSpace(x)||x.Length>70||x.IndexOfAny(new[]{'\r','\n','\0'})>=0))throw new InvalidOperationException(NativeText.S("Bitte alle Rechnungsfelder ausfüllen.","Please complete every billing field.","Veuillez remplir tous les champs de facturation.","Compilare tutti i campi di fatturazione."));
            // The country must already be two uppercase ASCII letters. Open's build step trims and
            // uppercases it first, so "ch " passes as "CH".
            if(!Regex.IsMatch(fields[5],"^[A-Z]{2}$"))throw new InvalidOperationException(NativeText.S("Bitte einen ISO-Ländercode eingeben, z. B. CH.","Enter an ISO country code, e.g. CH.","Saisissez un code pays ISO, p. ex. CH.","Inserire un codice paese ISO, ad es. CH."));
            // After the localized request text comes a language-independent block headed
            // TaltaTra-Order-v1. It uses fixed English keys and includes the normalized device
            // code and the price.
            return NativeText.S("Guten Tag, ich bestelle eine TaltaTra Studio Dauerlizenz für CHF 19.90. Bitte senden Sie mir die Rechnung mit QR-Zahlteil. Die Lizenz erhalte ich nach bestätigtem Zahlungseingang.","Hello, I order a TaltaTra Studio perpetual licence for CHF 19.90. Please send the invoice with a Swiss QR payment slip. I will receive the licence after payment is confirmed.","Bonjour, je commande une licence perpétuelle TaltaTra Studio pour CHF 19.90. Merci de m’envoyer la facture avec section de paiement QR suisse. Je recevrai la licence après confirmation du paiement.","Buongiorno, ordino una licenza perpetua TaltaTra Studio per CHF 19.90. Inviatemi la fattura con sezione di pagamento QR svizzera. Riceverò la licenza dopo la conferma del pagamento.")+"\r\n\r\nTaltaTra-Order-v1\r\nName: "+fields[0]+"\r\nStreet: "+fields[1]+"\r\nHouseNo: "+fields[2]+"\r\nPostalCode: "+fields[3]+"\r\nTown: "+fields[4]+"\r\nCountry: "+fields[5]+"\r\nDevice: "+LicenseCore.NormalizeDeviceCode(device)+"\r\nPrice: CHF 19.90\r\n"; }
        /// <summary>
        /// The dialog is modal: it blocks until closed, and the form is disposed afterwards.
        /// </summary>
        public static void Open(IWin32Window owner,string device){ using(var d=new Form{Text=Caption+" – CHF 19.90",ClientSize=new Size(690,550),StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",10),MaximizeBox=false}){
            // Row 0 holds the info text across both columns, rows 1 to 6 the label/text box pairs,
            // row 7 a status line and row 8 the buttons.
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=2};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            d.Controls.Add(layout);
            var info=new Label{Text=NativeText.S("Dauerlizenz für 1 Windows-Gerät, Version 1.x · CHF 19.90. Bitte Ihre Rechnungsadresse eintragen. Rechnung per E-Mail; Lizenz nach Zahlung. Sie senden die Bestellung im E-Mail-Programm selbst ab.","Perpetual licence for 1 Windows PC, version 1.x · CHF 19.90. Enter your billing address. Invoice by email; licence after payment. Send the order yourself in your email app.","Licence perpétuelle pour 1 PC Windows, version 1.x · CHF 19.90. Saisissez votre adresse de facturation. Facture par e-mail ; licence après paiement. Envoyez la commande dans votre messagerie.","Licenza perpetua per 1 PC Windows, versione 1.x · CHF 19.90. Inserire l’indirizzo di fatturazione. Fattura via email; licenza dopo pagamento. Inviare l’ordine dal programma email."),Dock=DockStyle.Fill};
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,95));
            layout.Controls.Add(info,0,0); layout.SetColumnSpan(info,2);
            var labels=new[]{NativeText.S("Name / Firma","Name / company","Nom / société","Nome / azienda"),NativeText.S("Strasse","Street","Rue","Via"),NativeText.S("Hausnummer","House number","Numéro","Numero civico"),NativeText.S("Postleitzahl","Postal code","Code postal","Codice postale"),NativeText.S("Ort","Town","Localité","Località"),NativeText.S("Land (ISO, z. B. CH)","Country (ISO, e.g. CH)","Pays (ISO, p. ex. CH)","Paese (ISO, ad es. CH)")};
            var fields=new TextBox[6];
            for(int i=0;i<6;i++){ layout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
                layout.Controls.Add(new Label{Text=labels[i],Dock=DockStyle.Fill},0,i+1);
                // MaxLength 70 matches the length limit that OrderBody enforces.
                fields[i]=new TextBox{Dock=DockStyle.Fill,MaxLength=70,Name="billingField"+i};
                layout.Controls.Add(fields[i],1,i+1); }
            var status=new Label{Dock=DockStyle.Fill}; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,60)); layout.Controls.Add(status,0,7); layout.SetColumnSpan(status,2);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true}; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,70)); layout.Controls.Add(actions,0,8); layout.SetColumnSpan(actions,2);
            // Reads the boxes at click time, trimming every value and uppercasing the country
            // before validation.
            Func<string> build=()=>{ var f=Array.ConvertAll(fields,x=>x.Text.Trim()); f[5]=f[5].ToUpperInvariant(); return OrderBody(device,f); };
            var send=new Button{Text=NativeText.S("Bestell-E-Mail vorbereiten","Prepare order email","Préparer la commande","Prepara email ordine"),AutoSize=true};
            // A URI longer than 1800 characters is turned into an exception, so the user is
            // pointed to copying instead. Every failure, including validation, shows the same hint
            // with the address rather than the specific message.
            send.Click+=(s,e)=>{ try{ var body=build(); var uri="mailto:"+Address+"?subject="+Uri.EscapeDataString(Subject)+"&body="+Uri.EscapeDataString(body); if(uri.Length>1800)throw new InvalidOperationException(); LicenseOrder.Launch(uri); }catch{ status.Text=NativeText.S("Bitte Felder prüfen. Falls kein Mailprogramm öffnet: Bestellung kopieren und an ","Check the fields. If no email app opens: copy the order and send it to ","Vérifiez les champs. Si aucune messagerie ne s’ouvre : copiez la commande et envoyez-la à ","Controllare i campi. Se non si apre un programma email: copiare l’ordine e inviarlo a ")+Address; } };
            var copy=new Button{Text=NativeText.S("Bestellung kopieren","Copy order","Copier la commande","Copia ordine"),AutoSize=true};
            // Unlike send, this shows the exception's own message, so validation errors appear
            // here word for word.
            copy.Click+=(s,e)=>{ try{ Clipboard.SetText(Address+"\r\n"+Subject+"\r\n\r\n"+build()); status.Text=NativeText.S("Kopiert.","Copied.","Copié.","Copiato."); }catch(Exception x){ status.Text=x.Message; } };
            actions.Controls.Add(send); actions.Controls.Add(copy); d.ShowDialog(owner);
        } }
        /// <summary>
        /// A replaceable delegate. By default the shell opens the URI with its registered handler.
        /// </summary>
        static internal Action<string> Launch=uri=>Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});
    }
    /// <summary>
    /// Print request from the page: paper size in millimetres, duplex choice and printer name.
    /// </summary>
    sealed class PrintJob {
        public double Width, Height;
        public bool Duplex;
        public string Edge, Printer;
        /// <summary>
        /// The payload must be a Dictionary&lt;string,object&gt;. printMode must be duplex, front,
        /// back or fold, and only duplex turns on two-sided printing. duplexEdge must be long or
        /// short even for the single-sided modes.
        /// </summary>
        public static PrintJob Parse(object payload) { var o=payload as Dictionary<string,object>; if(o==null)throw new ArgumentException("Missing print settings."); var j=new PrintJob{Width=Number(o,"paperWidth"),Height=Number(o,"paperHeight"),Edge=Text(o,"duplexEdge"),Printer=Text(o,"printerName")}; var mode=Text(o,"printMode"); if(mode!="duplex"&&mode!="front"&&mode!="back"&&mode!="fold")throw new ArgumentException("Invalid print mode."); j.Duplex=mode=="duplex"; if(j.Edge!="long"&&j.Edge!="short")throw new ArgumentException("Invalid duplex edge."); return j; }
        /// <summary>
        /// The key must exist and hold a string of at most 256 characters. An empty printer name
        /// passes here, and ChoosePrinter then preselects the system default.
        /// </summary>
        static string Text(Dictionary<string,object> o,string key){ object value; if(!o.TryGetValue(key,out value)||!(value is string)||((string)value).Length>256)throw new ArgumentException("Invalid "+key); return (string)value; }
        /// <summary>
        /// Accepts only int, long, double or decimal values between 30 and 2000 inclusive, and also
        /// rejects NaN and infinities.
        /// </summary>
        static double Number(Dictionary<string,object> o,string key){ object value; if(!o.TryGetValue(key,out value)||!(value is int||value is long||value is double||value is decimal))throw new ArgumentException("Invalid "+key); double n=Convert.ToDouble(value); if(double.IsNaN(n)||double.IsInfinity(n)||n<30||n>2000)throw new ArgumentException("Invalid "+key); return n; }
        /// <summary>
        /// Produces settings with no margins, no scaling and no header or footer, with backgrounds
        /// printed, so the page's own layout reaches paper unchanged.
        /// </summary>
        public CoreWebView2PrintSettings Settings(CoreWebView2Environment env) {
            var s=env.CreatePrintSettings();
            s.PrinterName=Printer;
            s.MediaSize=CoreWebView2PrintMediaSize.Custom;
            // WebView2 takes inches, so 210 mm becomes about 8.27 in.
            s.PageWidth=Width/25.4;
            s.PageHeight=Height/25.4;
            s.Orientation=CoreWebView2PrintOrientation.Portrait;
            s.MarginTop=s.MarginBottom=s.MarginLeft=s.MarginRight=0;
            s.ScaleFactor=1;
            s.Copies=1;
            s.PagesPerSide=1;
            s.ShouldPrintBackgrounds=true;
            s.ShouldPrintHeaderAndFooter=false;
            // Edge selects the binding side only when Duplex is set; otherwise printing is
            // one-sided.
            s.Duplex=Duplex?(Edge=="long"?CoreWebView2PrintDuplex.TwoSidedLongEdge:CoreWebView2PrintDuplex.TwoSidedShortEdge):CoreWebView2PrintDuplex.OneSided;
            return s;
        }
        /// <summary>
        /// Preselects the job's printer, or the system default when none was given. If that name is
        /// not listed, it falls back to the first installed printer.
        /// </summary>
        public bool ChoosePrinter(IWin32Window owner) { using(var dialog=new Form{Text=NativeText.S("Druckauftrag","Print job","Impression","Stampa"),ClientSize=new Size(620,250),StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",10),MinimizeBox=false,MaximizeBox=false}) { var label=new Label{Text=NativeText.S("Drucker auswählen","Select printer","Choisir l’imprimante","Selezionare stampante"),Location=new Point(20,20),AutoSize=true}; var list=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(20,52),Size=new Size(580,30)}; foreach(string p in PrinterSettings.InstalledPrinters) list.Items.Add(p); var selected=string.IsNullOrEmpty(Printer)?new PrinterSettings().PrinterName:Printer; if(list.Items.Contains(selected))list.SelectedItem=selected; else if(list.Items.Count>0)list.SelectedIndex=0;
            // Print stays disabled when no printers are installed. On click, an invalid printer is
            // ignored. A duplex job on a printer without duplex support shows a warning and leaves
            // the dialog open. Only a usable choice is stored in Printer.
            var info=new Label{Location=new Point(20,96),Size=new Size(580,65),Text=Width+" × "+Height+" mm · 100 % · "+(Duplex?NativeText.S("Doppelseitig","Double-sided","Recto verso","Fronte-retro"):NativeText.S("Einseitig","Single-sided","Recto seul","Solo fronte"))+"\n"+NativeText.S("Stückzahl und Personenauswahl sind bereits im Auftrag enthalten.","Quantities and selected people are already included in the job.","Quantités et personnes sont déjà incluses dans le travail.","Quantità e persone sono già incluse nel lavoro.")}; var print=new Button{Text=NativeText.S("Drucken","Print","Imprimer","Stampa"),Location=new Point(320,190),Size=new Size(130,36),Enabled=list.Items.Count>0}; print.Click+=(sender,e)=>{ var candidate=new PrinterSettings{PrinterName=(string)list.SelectedItem}; if(!candidate.IsValid)return; if(Duplex&&!candidate.CanDuplex) { MessageBox.Show(dialog,NativeText.S("Dieser Drucker meldet keine Duplex-Funktion. Bitte Vorder- und Rückseiten getrennt einseitig drucken.","This printer reports no duplex support. Print front and back separately in single-sided mode.","Cette imprimante ne signale pas de recto verso. Imprimez les deux faces séparément.","La stampante non supporta il fronte-retro. Stampare i due lati separatamente.")); return; } Printer=candidate.PrinterName; dialog.DialogResult=DialogResult.OK; dialog.Close(); }; var cancel=new Button{Text=NativeText.S("Abbrechen","Cancel","Annuler","Annulla"),Location=new Point(470,190),Size=new Size(130,36),DialogResult=DialogResult.Cancel};
            // Returns true only when Print accepted a printer; Cancel or closing the window leaves
            // Printer unchanged.
            dialog.Controls.AddRange(new Control[]{label,list,info,print,cancel}); dialog.CancelButton=cancel; dialog.AcceptButton=print; return dialog.ShowDialog(owner)==DialogResult.OK; } }
    }
}
