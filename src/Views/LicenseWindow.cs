/*
 * Drives the license dialog. It shows the current license state, prices a chosen number of
 * households, opens the order page in the browser, imports a received license file, and sends an
 * activation request online or saves it as a file. Control is shared through flags. _ready is set
 * by probing the activation service on load, every 20 seconds, and on network changes. _busy
 * blocks buttons, probes and closing while a request runs. _probing prevents overlapping probes.
 * _closed stops late callbacks after the window has closed. The price catalog loads once, on
 * Loaded, in parallel with the first probe.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using BelbeZa.Haushaltsplan.Licensing;
using BelbeZa.Haushaltsplan.Services;

namespace BelbeZa.Haushaltsplan.Views
{
    public sealed class LicenseWindow : Window
    {
        // Maximalzahl der Haushalte, die über die Online-„Jetzt kaufen“-Seite bestellt werden kann.
        // Darüber hinaus wird ein Angebot angefordert.
        private const int OnlineMaximum = 250;

        private readonly Button _buy;
        private readonly Button _request;
        private readonly Button _personal;
        private readonly Button _import;
        private readonly Button _offline;
        private readonly TextBlock _headline = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        private readonly TextBlock _price = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _buyInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) };
        private readonly TextBlock _connection = new TextBlock { Text = "Verbindung wird geprüft …", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 10) };
        private readonly TextBlock _customer = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBlock _privacy = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) };
        /// <summary>
        /// Editable, so the user may type any value, not just the listed ones; every consumer reads
        /// the Text and parses it through TryProfileCount.
        /// </summary>
        private readonly ComboBox _profiles = new ComboBox { IsEditable = true, ItemsSource = new object[] { "1", "2", "3", "4", "5", "10", "25", "50", "100", "250" }, Width = 110, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly CustomerStore _store = new CustomerStore();
        /// <summary>
        /// Its token is passed to every server call and is cancelled and disposed in the Closed
        /// handler, so pending calls end with the window.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Kept in a field so that the Closed handler can unsubscribe the exact delegate instance;
        /// an inline anonymous delegate could not be removed again.
        /// </summary>
        private NetworkAvailabilityChangedEventHandler _networkChanged;
        /// <summary>
        /// Stays null if the constructor call below throws; ProbeAsync, RequestAsync and
        /// UpdateButtons each check for null before using it.
        /// </summary>
        private ActivationApiClient _api;
        private CustomerRecord _record;
        /// <summary>
        /// Starts as "plausibility" and is overwritten by each server check; only the value
        /// "google" changes the privacy notice.
        /// </summary>
        private string _addressMode = "plausibility";
        private PriceCatalog _catalog;      // Haushaltsanzahl → Preis/Jahr (vom Server geladen)
        private bool _catalogFailed;        // Katalog nicht ladbar → Hinweis statt Preis
        private bool _busy;
        private bool _probing;
        private bool _ready;
        private bool _closed;

        public LicenseWindow()
        {
            DialogUi.Setup(this, "Lizenz / Freischaltung", 800, 800, "Lizenz");
            MinWidth = 660;
            MinHeight = 600;
            WindowStateService.Attach(this, "Lizenz");
            var root = new DockPanel { Margin = new Thickness(22) };
            Content = root;
            var close = DialogUi.Button("Schließen", Close, false);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);
            var stack = new StackPanel();
            var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(scroll);
            stack.Children.Add(new TextBlock { Text = "Freischaltung des Haushaltsplans", FontSize = 23, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(_headline);
            stack.Children.Add(_status);
            stack.Children.Add(Heading("Jetzt kaufen – Jahresabo mit PayPal oder Kreditkarte"));
            stack.Children.Add(new TextBlock{Text="Anzahl der Haushalte (Profile) – jeder weitere wird günstiger",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,4)});
            var profileRow=new DockPanel{Margin=new Thickness(0,0,0,8)};
            profileRow.Children.Add(_profiles); profileRow.Children.Add(_price); stack.Children.Add(profileRow);
            // Preis live beim Tippen/Wählen aktualisieren.
            _profiles.SelectionChanged += delegate { Dispatcher.BeginInvoke(new Action(UpdatePrice)); };
            // TextChanged from the combo box's inner text box is caught as a routed event, so
            // typed input reprices immediately. The SelectionChanged handler above defers through
            // BeginInvoke because the ComboBox Text is not yet updated when that event fires.
            _profiles.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(delegate { UpdatePrice(); }));
            _buy = DialogUi.Button("Jetzt kaufen – PayPal oder Kreditkarte", delegate { Buy(); }, true);
            _buy.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(_buy);
            _buyInfo.Text = "Die Bestellseite öffnet sich in Ihrem Browser; Ihre Installationskennung ist dort bereits eingetragen. Nach der Zahlung erhalten Sie Ihre Lizenzdatei per E-Mail und importieren sie hier.";
            stack.Children.Add(_buyInfo);
            stack.Children.Add(Heading("Lizenzdatei importieren"));
            stack.Children.Add(new TextBlock{Text="Für die Freischaltung und für jede Verlängerung erhalten Sie eine Lizenzdatei (.rmc-license) per E-Mail. Die neue Datei ersetzt die bisherige.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,6)});
            _import = DialogUi.Button("Lizenzdatei importieren …",Import,true); _import.HorizontalAlignment=HorizontalAlignment.Left; stack.Children.Add(_import);
            stack.Children.Add(Heading("Freischaltung per E-Mail anfordern"));
            stack.Children.Add(new TextBlock{Text="Für mehr als " + OnlineMaximum + " Haushalte, Zahlung auf Rechnung oder eine Erweiterung Ihrer Lizenz. Es wird die oben gewählte Anzahl der Haushalte angefragt.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
            stack.Children.Add(new TextBlock{Text="Persönliche Daten",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,0)});
            stack.Children.Add(_customer);
            _personal=DialogUi.Button("Persönliche Daten …",EditCustomer,false); _personal.HorizontalAlignment=HorizontalAlignment.Left; stack.Children.Add(_personal);
            stack.Children.Add(new TextBlock{Text="Identifikationsnummer dieser Installation",Margin=new Thickness(0,12,0,0)});
            stack.Children.Add(new TextBox{Text=App.License.InstallationId,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,0)});
            stack.Children.Add(_connection); stack.Children.Add(_privacy);
            var actions = new WrapPanel(); stack.Children.Add(actions);
            // Async handler; RequestAsync catches its own exceptions, so nothing escapes into the
            // dispatcher.
            _request=DialogUi.Button("Freischaltung anfordern",async delegate { await RequestAsync(); },false);
            actions.Children.Add(_request);
            _offline=DialogUi.Button("Anforderung als Datei speichern …",SaveOffline,false);
            actions.Children.Add(_offline);
            actions.Children.Add(DialogUi.Button("Hilfe · F1",delegate { HelpService.Show(this,"Lizenz"); },false));
            // If the saved record cannot be read, an empty record is used so the window still
            // opens; the message tells the user to re-enter the data.
            try { _record=_store.Load(); }
            catch (Exception) { _record=new CustomerRecord(); _customer.Text="Gespeicherte Kundendaten nicht lesbar. Bitte unter Persönliche Daten erneut erfassen."; }
            // Prefers the last requested count, then the licensed count, then 1. Example: no saved
            // request (0) and a license with MaxProfiles 5 gives 5; no license at all gives 1.
            int startProfiles = _record.RequestedProfiles > 0 ? _record.RequestedProfiles : (App.License.Current != null && App.License.Current.MaxProfiles > 0 ? App.License.Current.MaxProfiles : 1);
            _profiles.Text=startProfiles.ToString();
            // If the client cannot be built, _api stays null, the exception text replaces the
            // connection line, and the request button stays disabled.
            try { _api=new ActivationApiClient(App.Settings.ActivationUrl); }
            catch (Exception ex) { _connection.Text = ex.Message; }
            // The network event arrives off the UI thread, so the work is marshalled through the
            // Dispatcher. _closed is checked again inside because the window may close before the
            // queued action runs.
            _networkChanged = delegate
            {
                if (_closed || Dispatcher.HasShutdownStarted) return;
                Dispatcher.BeginInvoke(new Action(async delegate
                {
                    if (_closed) return;
                    // Readiness is cleared first so the request button is disabled until the new
                    // probe confirms the service.
                    _ready = false;
                    UpdateButtons();
                    await ProbeAsync();
                }));
            };
            NetworkChange.NetworkAvailabilityChanged += _networkChanged;
            Refresh();
            // Catalog is still null and not failed at this point, so the price line reads as
            // loading until LoadCatalogAsync finishes.
            UpdatePrice();   // Preisangabe jetzt schon (Platzhalter) …
            // The timer starts before the first probe; overlapping timer ticks are dropped by the
            // _probing guard in ProbeAsync.
            Loaded += async delegate { _timer.Start(); await System.Threading.Tasks.Task.WhenAll(ProbeAsync(), LoadCatalogAsync()); };  // … dann vom Server ersetzt
            _timer.Tick += async delegate { await ProbeAsync(); };
            Closing += delegate(object sender, CancelEventArgs e)
            {
                // Closing is refused while a request is in flight, because Closed cancels the
                // lifetime token and disposes the client, which would abort the send.
                if (_busy) { e.Cancel = true; _status.Text = "Die Anforderung läuft. Bitte die Serverantwort abwarten."; }
            };
            Closed += delegate
            {
                // _closed is set before cancelling so continuations that resume after cancellation
                // skip UI updates; the token source is disposed last, after the client.
                _closed = true;
                NetworkChange.NetworkAvailabilityChanged -= _networkChanged;
                _timer.Stop();
                _lifetime.Cancel();
                if (_api != null) _api.Dispose();
                _lifetime.Dispose();
            };
        }

        private static TextBlock Heading(string text)
        {
            return new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 0), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Rebuilds the status, customer summary and privacy notice from App.License and _record,
        /// then re-evaluates the buttons. It is called after editing data, importing, or noticing a
        /// changed address mode.
        /// </summary>
        private void Refresh()
        {
            var license = App.License;
            _headline.Text = license.Status;
            string text;
            switch(license.Mode){case LicenseMode.Trial:text="Während der Testphase nutzen Sie alle Funktionen mit bis zu "+TrialService.Households+" Haushalten. Danach bleiben Ihre Daten lesbar, druckbar und exportierbar; zum Weiterarbeiten genügt die Freischaltung.";break;
                case LicenseMode.TrialExpired:text=license.Trial.ClockRollback?"Bitte prüfen Sie Datum und Uhrzeit von Windows. Ihre Daten sind bis dahin nur lesbar.":"Ihre Daten bleiben vollständig erhalten und lesbar. Zum Weiterarbeiten jetzt kaufen und die Lizenzdatei importieren.";break;
                case LicenseMode.LicenseExpired:text="Ihre Daten bleiben vollständig erhalten und lesbar. Bei laufendem Abo erhalten Sie die verlängerte Lizenzdatei per E-Mail – bitte importieren.";break;
                default:text="";break;}
            // Appends license details on a new line when mode text exists. Optional lines
            // (customer number, order number) are skipped when empty, and a missing ValidUntil is
            // shown as unlimited.
            if(license.Current!=null){var data=license.Current;text+=(text.Length>0?"\n":"")+"Lizenznehmer: "+data.Customer+(string.IsNullOrEmpty(data.CustomerId)?"":"\nKunden-Nr.: "+data.CustomerId)+"\nHaushalte: "+LicenseService.Households(data.MaxProfiles)+"\nGültig bis: "+(data.ValidUntil.HasValue?LicenseService.Date(data.ValidUntil.Value):"unbefristet")+(string.IsNullOrEmpty(data.Reference)?"":"\nBestellnummer: "+data.Reference)+"\nLizenznummer: "+data.LicenseId;}
            if(license.Error!=null)text+="\nGespeicherte Lizenz ungültig: "+license.Error;
            if(!string.IsNullOrEmpty(_record.LastReceipt))text+="\nLetzte angenommene Anforderung: "+_record.LastReceipt;
            _status.Text=text;
            // A summary is shown only when the required fields exist; otherwise the prompt to
            // enter data replaces any earlier text, including the load-error message.
            if(_record.Details!=null&&_record.Details.HasRequiredFields())_customer.Text=_record.Details.FullName+" · "+_record.Details.PostalCode+" "+_record.Details.City+"\n"+_record.Details.Email+" · "+_record.Details.Mobile;
            else _customer.Text="Bitte vollständige Anschrifts- und Kontaktdaten erfassen.";
            _privacy.Text="Mit „Freischaltung anfordern“ werden Anschrift, Kontaktdaten, Identifikationsnummer und gewünschte Anzahl der Haushalte an BelbeZa übertragen. "+(_addressMode=="google"?"Zur Adressprüfung werden Straße, PLZ und Ort an Google übermittelt.":"Die Daten werden auf Plausibilität geprüft; Kontaktinhaberschaft und Wohnsitz sind damit nicht bestätigt.");
            UpdateButtons();
        }

        /// <summary>
        /// Sending needs a successful probe, no running request, a client and a live network. The
        /// other buttons only need no running request. The tooltip depends on _ready alone.
        /// </summary>
        private void UpdateButtons()
        {
            bool offline = !NetworkInterface.GetIsNetworkAvailable();
            bool allow = _ready && !_busy && _api != null && !offline;
            _request.IsEnabled = allow;
            _request.ToolTip = _ready ? "Vollständige Kundendaten prüfen und Anforderung senden." : "Nur mit Internetverbindung und erreichbarem Freischaltdienst verfügbar.";
            _personal.IsEnabled = !_busy;
            _profiles.IsEnabled = !_busy;
            _offline.IsEnabled = !_busy;
            _import.IsEnabled = !_busy;
            _buy.IsEnabled = !_busy;
        }

        // Der aktuelle Mengenpreis kommt vom Server; ist der Katalog nicht ladbar,
        // verweist die Preisangabe auf die Bestellseite.
        private async Task LoadCatalogAsync()
        {
            // Cancellation caused by closing returns silently; any other cancellation or error
            // marks the catalog as failed so the price line points to the order page instead of
            // loading forever.
            try { _catalog = await PriceCatalog.LoadAsync(App.Settings.ShopUrl, null, _lifetime.Token); }
            catch (OperationCanceledException) { if (_closed) return; _catalogFailed = true; }
            catch (Exception) { _catalogFailed = true; }
            if(!_closed)UpdatePrice();
        }

        private int? TryProfileCount()
        {
            int n;
            // NumberStyles.None accepts digits only, after trimming. Examples: " 25 " gives 25;
            // "1.000", "-3", "0" and "10001" all give null; an overflowing number fails TryParse
            // and also gives null.
            if(!int.TryParse((_profiles.Text??"").Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out n)||n<1||n>10000)return null;
            return n;
        }
        private void UpdatePrice()
        {
            int? n=TryProfileCount();
            if(!n.HasValue){_price.Text="Bitte 1 bis 10.000 Haushalte eingeben.";return;}
            // Example: without a catalog, 300 exceeds 250 and yields the offer text; with a
            // catalog whose MaxHouseholds is 500, the same 300 is priced by the catalog.
            int cap = _catalog != null ? _catalog.MaxHouseholds : OnlineMaximum;
            if(n.Value>cap){_price.Text="Mehr als "+cap+" Haushalte: Angebot auf Anfrage (unten per E-Mail anfordern).";return;}
            // Three states: a catalog price, a pointer to the order page after a failed load, or
            // loading while neither has happened.
            _price.Text = _catalog != null ? _catalog.Describe(n.Value) : _catalogFailed ? "Der aktuelle Preis wird auf der Bestellseite angezeigt." : "Preis wird geladen …";
        }
        /// <summary>
        /// Throws InvalidOperationException with a user-facing message; Buy, RequestAsync and
        /// SaveOffline show that message as is.
        /// </summary>
        private int ProfileCount()
        {
            int? n=TryProfileCount();
            if(!n.HasValue)throw new InvalidOperationException("Bitte eine Anzahl von 1 bis 10.000 Haushalten eingeben.");
            return n.Value;
        }

        private void Buy()
        {
            try
            {
                int n = ProfileCount();
                // Same cap rule as UpdatePrice, so the displayed offer text and this refusal
                // agree.
                int cap = _catalog != null ? _catalog.MaxHouseholds : OnlineMaximum;
                if (n > cap)
                {
                    MessageBox.Show(this, "Online sind bis zu " + cap + " Haushalte bestellbar. Für mehr Haushalte erstellen wir Ihnen gern ein Angebot – nutzen Sie dazu „Freischaltung anfordern“ oder schreiben Sie an info@vertrieb.example.", "Jetzt kaufen", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The installation id is placed after '#', in the URL fragment, which the browser
                // keeps locally and does not send in the HTTP request for the page.
                Process.Start(new ProcessStartInfo(App.Settings.ShopUrl + "bestellen.php?haushalte=" + n + "#kennung=" + App.License.InstallationId) { UseShellExecute = true });
                _buyInfo.Text = "Die Bestellseite wurde in Ihrem Browser geöffnet (" + LicenseService.Households(n) + "). Nach der Zahlung erhalten Sie Ihre Lizenzdatei per E-Mail – importieren Sie sie dann hier mit „Lizenzdatei importieren“.";
            }
            catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Jetzt kaufen", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception ex) { Log.Error("Bestellseite öffnen", ex); MessageBox.Show(this, "Der Browser konnte nicht geöffnet werden. Bitte rufen Sie " + App.Settings.ShopUrl + "bestellen.php selbst auf und tragen Sie diese Installationskennung ein:\n\n" + App.License.InstallationId, "Jetzt kaufen", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private async Task ProbeAsync()
        {
            // Skipped while closed, while a request runs (RequestAsync checks the service itself),
            // while another probe is pending, or without a client.
            if(_closed||_busy||_probing||_api==null)return;
            _probing=true;
            // Being offline is raised as an ActivationApiException so the shared catch clears
            // _ready and shows its message.
            try{if(!NetworkInterface.GetIsNetworkAvailable())throw new ActivationApiException("Der PC ist offline.","OFFLINE",null);
                var reply=await _api.CheckAsync(_lifetime.Token);
                // Network availability is checked again after the await, since it may drop during
                // the call.
                _ready=reply.Ready&&NetworkInterface.GetIsNetworkAvailable();
                _addressMode=reply.AddressVerification??"plausibility";
                _connection.Text=_ready?"Online · Freischaltdienst erreichbar":"Freischaltdienst noch nicht eingerichtet.";
                _privacy.Text="Mit „Freischaltung anfordern“ werden Anschrift, Kontaktdaten, Identifikationsnummer und gewünschte Anzahl der Haushalte an BelbeZa übertragen. "+(_addressMode=="google"?"Zur Adressprüfung werden Straße, PLZ und Ort an Google übermittelt.":"Die Prüfungen bestätigen keine Kontaktinhaberschaft und keinen Wohnsitz.");}
            catch(OperationCanceledException){}
            catch(Exception ex){_ready=false;_connection.Text=ex.Message;}
            finally{_probing=false;if(!_closed)UpdateButtons();}
        }

        private void EditCustomer()
        {
            // Refresh runs however the dialog was closed, since the dialog receives the shared
            // store and record.
            try{new PersonalDataWindow(_store,_record){Owner=this}.ShowDialog();Refresh();}
            catch(Exception){MessageBox.Show(this,"Die persönlichen Daten konnten nicht geöffnet werden.","Persönliche Daten",MessageBoxButton.OK,MessageBoxImage.Error);}
        }

        /// <summary>
        /// Validates the stored details and, if invalid, opens the data dialog exactly once and
        /// validates again. It returns the validated data rather than _record.Details, or null
        /// after setting an abort message.
        /// </summary>
        private CustomerData RequireCustomer()
        {
            var validation=CustomerValidator.Validate(_record.Details);
            if(!validation.IsValid)
            {
                new PersonalDataWindow(_store,_record){Owner=this}.ShowDialog();
                validation=CustomerValidator.Validate(_record.Details);
            }
            if(!validation.IsValid)
            {
                _status.Text="Anforderung abgebrochen: Die persönlichen Daten sind noch unvollständig oder ungültig.";
                return null;
            }
            Refresh();
            return validation.Data;
        }

        private async Task RequestAsync()
        {
            if(_busy||!_ready||_api==null)return;
            // _busy is set before the first await so repeated clicks, probes and closing are
            // blocked for the whole request.
            _busy=true;UpdateButtons();
            try{int profiles=ProfileCount();
                // Returning here still passes through finally, which clears _busy.
                var data=RequireCustomer();if(data==null)return;
                // The service is checked again right before sending, because readiness or the
                // address mode may have changed since the last probe.
                var reply=await _api.CheckAsync(_lifetime.Token);if(!reply.Ready)throw new ActivationApiException("Der Freischaltdienst ist derzeit nicht bereit.","NETWORK",null);
                // If the server switched address verification, the user has not yet seen the
                // matching privacy notice. The request stops, Refresh shows the new notice, and
                // the user must start again.
                if((reply.AddressVerification??"plausibility")!=_addressMode)
                {
                    _addressMode=reply.AddressVerification??"plausibility";
                    Refresh();
                    _status.Text="Die Adressprüfung wurde auf dem Server geändert. Bitte den aktualisierten Hinweis lesen und erneut anfordern.";
                    return;
                }
                var request=ActivationRequests.Prepare(_record,App.License.InstallationId,data,profiles);
                // Details and count are saved before sending, so they persist even if the send
                // fails.
                _record.Details=data;_record.RequestedProfiles=profiles;_store.Save(_record);
                _status.Text="Kundendaten werden geprüft und die Anforderung wird übermittelt …";
                var result=await _api.SendAsync(request,_lifetime.Token);
                _record.LastReceipt=result.Receipt;_record.LastAcceptedUtc=DateTime.UtcNow.ToString("O");
                // A failed local save after the server accepted the request only adds a warning;
                // the receipt is still shown for the user to note.
                string saveWarning="";try{_store.Save(_record);}catch(Exception){saveWarning="\nDie lokale Versandbestätigung konnte nicht gespeichert werden. Bitte die Vorgangsnummer notieren.";}
                _status.Text="Anforderung vom Server angenommen. E-Mail zum Versand übergeben.\nVorgangsnummer: "+result.Receipt+"\nBelbeZa meldet sich mit Angebot bzw. Lizenzdatei."+saveWarning;
            }
            catch(ActivationApiException ex)
            {
                _status.Text=ex.Message;
                // Server-side field errors are listed, the data dialog is opened, and the data is
                // validated locally to pick the follow-up message.
                if(ex.Errors.Count>0)
                {
                    MessageBox.Show(this,string.Join("\n",ex.Errors.Values),"Bitte persönliche Daten korrigieren",MessageBoxButton.OK,MessageBoxImage.Warning);
                    new PersonalDataWindow(_store,_record){Owner=this}.ShowDialog();Refresh();
                    _status.Text=CustomerValidator.Validate(_record.Details).IsValid?"Daten erneut geprüft. Bitte die Freischaltung erneut anfordern.":"Die persönlichen Daten sind weiterhin unvollständig oder ungültig.";
                }
                if(_record.PendingRequest!=null)_status.Text+="\nAnforderungsnummer: "+_record.PendingRequest.RequestId;
                // Only these codes mark the service as unready, which disables sending until a
                // later probe succeeds; other errors leave _ready as it was.
                if(ex.Code=="NETWORK"||ex.Code=="TIMEOUT"||ex.Code=="WRONG_SERVICE")_ready=false;
            }
            catch(Exception ex){_status.Text=ex is InvalidOperationException?ex.Message:"Anforderung konnte nicht abgeschlossen werden. Bitte erneut versuchen; dieselbe Anforderungsnummer wird wiederverwendet.";}
            finally{_busy=false;UpdateButtons();}
        }

        private void SaveOffline()
        {
            // Works without network or probe, but uses the same validation and preparation as
            // RequestAsync. The Substring call needs an installation id of at least 12 characters;
            // otherwise the catch shows the exception message.
            if(_busy)return;
            try{var data=RequireCustomer();if(data==null)return;var profiles=ProfileCount();var request=ActivationRequests.Prepare(_record,App.License.InstallationId,data,profiles);
                var dialog=new SaveFileDialog{Title="Freischaltanforderung speichern",Filter="Freischaltanforderung (*.rmc-request)|*.rmc-request",FileName="BelbeZa_"+App.License.InstallationId.Substring(0,12)+".rmc-request"};
                if(!dialog.ShowDialog(this).GetValueOrDefault())return;
                // Only the count is saved to the record here, and only after the file has been
                // written; cancelling the dialog saves nothing.
                LicenseService.WriteAtomic(dialog.FileName,LicenseProtocol.Json(request));_record.RequestedProfiles=profiles;_store.Save(_record);
                _status.Text="Anforderung als Datei gespeichert. Es wurde keine E-Mail versendet.";
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"Freischaltung",MessageBoxButton.OK,MessageBoxImage.Error);}
        }

        private void Import()
        {
            try{var dialog=new OpenFileDialog{Title="Erhaltene Lizenz auswählen",Filter="BelbeZa-Lizenz (*.rmc-license)|*.rmc-license"};
                if(!dialog.ShowDialog(this).GetValueOrDefault())return;
                // Refresh rebuilds the status from the imported license, and the success line is
                // then placed in front of that new text. On failure the message box shows the
                // error and the status is left unchanged.
                App.License.Import(dialog.FileName);Refresh();_status.Text="Freischaltung erfolgreich. Die freigeschalteten Haushalte sind sofort bearbeitbar.\n"+_status.Text;
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"Lizenzimport",MessageBoxButton.OK,MessageBoxImage.Error);}
        }
    }
}
