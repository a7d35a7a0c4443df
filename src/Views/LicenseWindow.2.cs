/*
 * Builds the license activation dialog in code and coordinates it through shared flags. A probe of
 * the activation service sets _ready, and UpdateButtons derives each control's enabled state from
 * _ready, _busy, the current license and network availability. Probes run when the window loads,
 * on every 20-second timer tick and after network availability changes. RequestAsync checks the
 * profile count and customer data, asks the service again, saves the prepared request and sends
 * it. SaveOffline writes the same prepared request to a file, Import loads a received license, and
 * the Closed handler unsubscribes, stops the timer and cancels pending calls.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using BelbeZa.Haushaltsplan.Licensing;
using BelbeZa.Haushaltsplan.Services;
namespace BelbeZa.Haushaltsplan.Views;
public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Kept in a field so the same delegate instance can be removed from the static NetworkChange
    /// event on close, since a static event subscription would otherwise keep this window
    /// reachable.
    /// </summary>
    private readonly NetworkAvailabilityChangedEventHandler _networkChanged;
    private readonly Button _request,_personal,_import,_offline;
    private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,12)};
    private readonly TextBlock _connection=new(){Text="Verbindung wird geprüft …",TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,10)};
    private readonly TextBlock _customer=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,8)};
    private readonly TextBlock _privacy=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,12)};
    /// <summary>
    /// Editable, so any text can be typed here; ProfileCount interprets it and maps the unlimited
    /// entry or "0" to 0.
    /// </summary>
    private readonly ComboBox _profiles=new(){IsEditable=true,ItemsSource=new[]{"2","3","5","10","20","50","100","Unbegrenzt"},Width=150,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new(0,5,0,10)};
    /// <summary>
    /// _record is the customer record shared with PersonalDataWindow and persisted through _store;
    /// _api stays null if the client cannot be created.
    /// </summary>
    private ActivationApiClient? _api; private CustomerRecord _record=new(); private readonly CustomerStore _store=new();
    /// <summary>
    /// Cancelled in the Closed handler so pending CheckAsync or SendAsync calls end when the window
    /// goes away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime=new();
    private readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(20)};
    /// <summary>
    /// _busy is set while a send runs and blocks probes, closing and new requests. _ready is true
    /// only after a successful probe. _probing stops the timer, load and network triggers from
    /// overlapping. _closed makes late callbacks return without touching the UI.
    /// </summary>
    private bool _busy,_ready,_closed,_probing;
    /// <summary>
    /// Address verification mode reported by the server; any value other than "google" selects the
    /// plausibility wording of the privacy notice.
    /// </summary>
    private string _addressMode="plausibility";
    public LicenseWindow()
    {
        DialogUi.Setup(this,"Lizenz / Freischaltung",780,740,"Lizenz");
        MinWidth=650; MinHeight=570;
        WindowStateService.Attach(this,"Lizenz");
        var root=new DockPanel{Margin=new Thickness(22)}; Content=root;
        var close=DialogUi.Button("Schließen",Close,false);close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;DockPanel.SetDock(close,Dock.Bottom);root.Children.Add(close);
        var panel=new StackPanel(); root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        panel.Children.Add(new TextBlock{Text="Freischaltung des Haushaltsplans",FontSize=23,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(_status);
        panel.Children.Add(new TextBlock{Text="Persönliche Daten",FontWeight=FontWeights.SemiBold});panel.Children.Add(_customer);
        _personal=DialogUi.Button("Persönliche Daten …",EditCustomer,false);_personal.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;panel.Children.Add(_personal);
        panel.Children.Add(new TextBlock{Text="Gewünschte Gesamtzahl der Profile (einschließlich des kostenlosen Profils)",TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,0)});
        panel.Children.Add(_profiles);
        panel.Children.Add(new TextBlock{Text="Identifikationsnummer dieser Installation"});panel.Children.Add(new TextBox{Text=App.License.InstallationId,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,0)});
        panel.Children.Add(_connection);panel.Children.Add(_privacy);
        var actions=new WrapPanel();panel.Children.Add(actions);
        _request=DialogUi.Button("Freischaltnummer anfordern",async()=>await RequestAsync(),true);actions.Children.Add(_request);
        _import=DialogUi.Button("Lizenzdatei importieren …",Import,false);actions.Children.Add(_import);
        _offline=DialogUi.Button("Anforderung als Datei speichern …",SaveOffline,false);actions.Children.Add(_offline);
        actions.Children.Add(DialogUi.Button("Hilfe · F1",()=>HelpService.Show(this,"Lizenz"),false));
        // An unreadable record is replaced by an empty one so the dialog still opens and the data
        // can be entered again.
        try{_record=_store.Load();}catch(Exception){_record=new();_customer.Text="Gespeicherte Kundendaten nicht lesbar. Bitte unter Persönliche Daten erneut erfassen.";}
        // A stored 0 means unlimited; any other stored value is raised to at least 2, so a stored
        // 1 is shown as 2.
        _profiles.Text=_record.RequestedProfiles==0?"Unbegrenzt":Math.Max(2,_record.RequestedProfiles).ToString();
        // If the client cannot be built, _api stays null, which keeps the request button disabled
        // and makes ProbeAsync return at once.
        try{_api=new ActivationApiClient(App.Settings.ActivationUrl);}catch(Exception ex){_connection.Text=ex.Message;}
        // The work is posted to the dispatcher so it runs on the UI thread. _ready is cleared
        // first, so the request button stays disabled until the new probe finishes.
        _networkChanged=(_,_)=>{if(_closed||Dispatcher.HasShutdownStarted)return;Dispatcher.BeginInvoke(new Action(async()=>{if(_closed)return;_ready=false;UpdateButtons();await ProbeAsync();}));};
        NetworkChange.NetworkAvailabilityChanged+=_networkChanged;
        // Refresh fills the texts immediately; the first probe waits for Loaded, and later ones
        // come from the timer.
        Refresh();Loaded+=async(_,_)=>{_timer.Start();await ProbeAsync();};_timer.Tick+=async(_,_)=>await ProbeAsync();
        // Closing is refused while a send is in flight so the server reply and its receipt can
        // still be recorded.
        Closing+=(_,e)=>{if(_busy){e.Cancel=true;_status.Text="Die Anforderung läuft. Bitte die Serverantwort abwarten.";}};
        // _closed is set before anything else so callbacks that are already queued return early;
        // the token is cancelled before _lifetime and the client are disposed.
        Closed+=(_,_)=>{_closed=true;NetworkChange.NetworkAvailabilityChanged-=_networkChanged;_timer.Stop();_lifetime.Cancel();_api?.Dispose();_lifetime.Dispose();};
    }
    private void Refresh()
    {
        // Appends licensee and license number only when a license is loaded; otherwise only the
        // status line is shown.
        _status.Text=App.License.Status+(App.License.Current==null?"":"\nLizenznehmer: "+App.License.Current.Customer+"\nLizenznummer: "+App.License.Current.LicenseId);
        if(App.License.Error!=null)_status.Text+="\nGespeicherte Lizenz ungültig: "+App.License.Error;
        // The summary is shown only when the details pass HasRequiredFields; otherwise a prompt to
        // complete them is shown.
        if(_record.Details!=null&&_record.Details.HasRequiredFields())_customer.Text=_record.Details.FullName+" · "+_record.Details.PostalCode+" "+_record.Details.City+"\n"+_record.Details.Email+" · "+_record.Details.Mobile;
        else _customer.Text="Bitte vollständige Anschrifts- und Kontaktdaten erfassen.";
        if(!string.IsNullOrEmpty(_record.LastReceipt))_status.Text+="\nLetzte angenommene Anforderung: "+_record.LastReceipt;
        _privacy.Text="Mit „Freischaltnummer anfordern“ werden Anschrift, Kontaktdaten, Identifikationsnummer und gewünschte Profilanzahl an RM-Collection übertragen. "+(_addressMode=="google"?"Zur Adressprüfung werden Straße, PLZ und Ort an Google übermittelt.":"Die Daten werden auf Plausibilität geprüft; Kontaktinhaberschaft und Wohnsitz sind damit nicht bestätigt.");
        UpdateButtons();
    }
    private void UpdateButtons()
    {
        bool licensed=App.License.Current!=null;
        // Requesting needs all of these: no license, a successful probe, no send running, a client
        // and a live network. For example, losing the network disables the button even before the
        // next probe.
        _request.IsEnabled=!licensed&&_ready&&!_busy&&_api!=null&&NetworkInterface.GetIsNetworkAvailable();
        _request.ToolTip=licensed?"Das Programm ist bereits freigeschaltet.":(_ready?"Vollständige Kundendaten prüfen und Anforderung senden.":"Nur mit Internetverbindung und erreichbarem Freischaltdienst verfügbar.");
        // Profile count and offline save are locked once licensed. Personal data and import are
        // blocked only while a send runs.
        _personal.IsEnabled=!_busy;_profiles.IsEnabled=!licensed&&!_busy;_offline.IsEnabled=!licensed&&!_busy;_import.IsEnabled=!_busy;
    }
    private async Task ProbeAsync()
    {
        // A probe is skipped while a send or another probe runs, after close, or without a client.
        if(_closed||_busy||_probing||_api==null)return;
        // Once licensed, the service is not contacted at all and the request button stays
        // disabled.
        if(App.License.Current!=null){_ready=false;_connection.Text="Programm bereits freigeschaltet. Für eine Lizenzerweiterung bitte RM-Collection kontaktieren.";UpdateButtons();return;}
        _probing=true;
        // Going offline is raised as an ActivationApiException so it reaches the same catch and
        // its message shows in the connection line. A cancellation from closing is ignored, any
        // other error clears _ready, and the finally always resets _probing.
        try{if(!NetworkInterface.GetIsNetworkAvailable())throw new ActivationApiException("Der PC ist offline.","OFFLINE",null);
            // Network availability is checked again after the await, because the connection may
            // have dropped while the check ran. A missing mode counts as plausibility.
            var status=await _api.CheckAsync(_lifetime.Token);_ready=status.Ready&&NetworkInterface.GetIsNetworkAvailable();_addressMode=status.AddressVerification??"plausibility";_connection.Text=_ready?"Online · Freischaltdienst erreichbar":"Freischaltdienst noch nicht eingerichtet.";
            _privacy.Text="Mit „Freischaltnummer anfordern“ werden Anschrift, Kontaktdaten, Identifikationsnummer und gewünschte Profilanzahl an RM-Collection übertragen. "+(_addressMode=="google"?"Zur Adressprüfung werden Straße, PLZ und Ort an Google übermittelt.":"Die Prüfungen bestätigen keine Kontaktinhaberschaft und keinen Wohnsitz.");
        }catch(OperationCanceledException){}catch(Exception ex){_ready=false;_connection.Text=ex.Message;}finally{_probing=false;if(!_closed)UpdateButtons();}
    }
    private void EditCustomer()
    {
        // PersonalDataWindow works on _store and _record directly, so Refresh afterwards redraws
        // the summary from the edited record.
        try{new PersonalDataWindow(_store,_record){Owner=this}.ShowDialog();Refresh();}
        catch(Exception){MessageBox.Show(this,"Die persönlichen Daten konnten nicht geöffnet werden.","Persönliche Daten",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    /// <summary>
    /// Returns validated customer data or null. If the stored details are invalid, it opens the
    /// personal data dialog once and validates again. A second failure is reported in the status
    /// line and yields null.
    /// </summary>
    private CustomerData? RequireCustomer()
    {
        var validation=CustomerValidator.Validate(_record.Details);
        if(!validation.IsValid){new PersonalDataWindow(_store,_record){Owner=this}.ShowDialog();validation=CustomerValidator.Validate(_record.Details);}
        if(!validation.IsValid){_status.Text="Anforderung abgebrochen: Die persönlichen Daten sind noch unvollständig oder ungültig.";return null;}
        Refresh();return validation.Data;
    }
    /// <summary>
    /// Examples: " 5 " gives 5, "0" or "unbegrenzt" gives 0, while "1", "abc" or 20000 throw. The
    /// InvalidOperationException message is shown by the callers' catch blocks.
    /// </summary>
    private int ProfileCount()
    {
        string text=_profiles.Text.Trim();
        if(string.Equals(text,"Unbegrenzt",StringComparison.OrdinalIgnoreCase)||text=="0")return 0;
        if(!int.TryParse(text,out int value)||value<2||value>10000)throw new InvalidOperationException("Bitte eine Gesamtzahl von 2 bis 10.000 Profilen oder Unbegrenzt wählen.");
        return value;
    }
    private async Task RequestAsync()
    {
        if(_busy||App.License.Current!=null||!_ready||_api==null)return;
        // _busy is set and the buttons are updated before any await, so repeated clicks and
        // closing are blocked; the finally always releases them, including on the early returns.
        _busy=true;UpdateButtons();
        try{
            // The profile count is checked first, so an invalid count fails before the personal
            // data dialog can open.
            int profiles=ProfileCount();var data=RequireCustomer();if(data==null)return;
            // The service is asked again just before sending because it may have changed since the
            // last probe. Not ready is raised with code NETWORK, which clears _ready in the catch.
            var status=await _api.CheckAsync(_lifetime.Token);if(!status.Ready)throw new ActivationApiException("Der Freischaltdienst ist derzeit nicht bereit.","NETWORK",null);
            // If the server's address mode differs from what the notice showed, the send is
            // abandoned so the user sees the updated privacy text before any data is sent.
            if((status.AddressVerification??"plausibility")!=_addressMode){_addressMode=status.AddressVerification??"plausibility";Refresh();_status.Text="Die Adressprüfung wurde auf dem Server geändert. Bitte den aktualisierten Hinweis lesen und erneut anfordern.";return;}
            var request=ActivationRequests.Prepare(_record,App.License.InstallationId,data,profiles);
            // The details and profile count are saved before the send, so a failed send does not
            // lose them.
            _record.Details=data;_record.RequestedProfiles=profiles;_store.Save(_record);
            _status.Text="Kundendaten werden geprüft und die Anforderung wird übermittelt …";
            var reply=await _api.SendAsync(request,_lifetime.Token);
            // The "O" format stores the acceptance time as a round-trip ISO 8601 UTC string.
            _record.LastReceipt=reply.Receipt;_record.LastAcceptedUtc=DateTime.UtcNow.ToString("O");
            string localNote="";
            // A failed second save does not undo the server's acceptance; the user is only told to
            // note the receipt number.
            try{_store.Save(_record);}catch(Exception){localNote="\nDie lokale Versandbestätigung konnte nicht gespeichert werden. Bitte die Vorgangsnummer notieren.";}
            _status.Text="Anforderung vom Server angenommen. E-Mail zum Versand übergeben.\nVorgangsnummer: "+reply.Receipt+"\nDie Freischaltung erfolgt nach Bearbeitung durch RM-Collection."+localNote;
        }
        catch(ActivationApiException ex){
            _status.Text=ex.Message;
            // Field errors from the server are listed, the personal data dialog is reopened, and
            // the data is validated again locally to choose the follow-up message.
            if(ex.Errors.Count>0){MessageBox.Show(this,String.Join("\n",ex.Errors.Values),"Bitte persönliche Daten korrigieren",MessageBoxButton.OK,MessageBoxImage.Warning);new PersonalDataWindow(_store,_record){Owner=this}.ShowDialog();Refresh();_status.Text=CustomerValidator.Validate(_record.Details).IsValid?"Daten erneut geprüft. Bitte die Freischaltnummer erneut anfordern.":"Die persönlichen Daten sind weiterhin unvollständig oder ungültig.";}
            if(_record.PendingRequest!=null)_status.Text+="\nAnforderungsnummer: "+_record.PendingRequest.RequestId;
            // These codes mean the service cannot be used right now, so the request button stays
            // disabled until a later probe succeeds; other codes leave _ready as it was.
            if(ex.Code=="NETWORK"||ex.Code=="TIMEOUT"||ex.Code=="WRONG_SERVICE")_ready=false;
        }
        catch(Exception ex){_status.Text=ex is InvalidOperationException?ex.Message:"Anforderung konnte nicht abgeschlossen werden. Bitte erneut versuchen; dieselbe Anforderungsnummer wird wiederverwendet.";}
        finally{_busy=false;UpdateButtons();}
    }
    /// <summary>
    /// Needs no network. Customer data is checked before the profile count here, so the personal
    /// data dialog may open before a bad count is reported.
    /// </summary>
    private void SaveOffline()
    {
        if(App.License.Current!=null||_busy)return;
        try{var data=RequireCustomer();if(data==null)return;int profiles=ProfileCount();var request=ActivationRequests.Prepare(_record,App.License.InstallationId,data,profiles);
            var dialog=new SaveFileDialog{Title="Freischaltanforderung speichern",Filter="Freischaltanforderung (*.rmc-request)|*.rmc-request",FileName="BelbeZa_"+App.License.InstallationId.Substring(0,12)+".rmc-request"};
            // Cancelling the file dialog returns without saving the record; the file is written
            // through LicenseService.WriteAtomic.
            if(dialog.ShowDialog(this)!=true)return;LicenseService.WriteAtomic(dialog.FileName,LicenseProtocol.Json(request));
            // Only the profile count is stored in the record here; no receipt exists for an
            // offline request.
            _record.RequestedProfiles=profiles;_store.Save(_record);_status.Text="Anforderung als Datei gespeichert. Es wurde keine E-Mail versendet.";
        }catch(Exception ex){MessageBox.Show(this,ex.Message,"Freischaltung",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    private void Import()
    {
        try{var dialog=new OpenFileDialog{Title="Erhaltene Lizenz auswählen",Filter="RM-Collection-Lizenz (*.rmc-license)|*.rmc-license"};
            // Refresh shows the new license and, through UpdateButtons, disables requesting. Any
            // import error is shown in a message box.
            if(dialog.ShowDialog(this)!=true)return;App.License.Import(dialog.FileName);Refresh();_connection.Text="Freischaltung erfolgreich. Weitere Profile sind sofort verfügbar.";
        }catch(Exception ex){MessageBox.Show(this,ex.Message,"Lizenzimport",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
}
