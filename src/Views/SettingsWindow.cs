/*
 * Edits an AppSettings object in a modal dialog. The constructor builds a three-column grid of
 * label, input and optional browse button through Add, then fills the inputs from the settings.
 * Save checks every input before writing any of them back. On success it sets DialogResult to
 * true; cancelling sets false and leaves the object unchanged. Folder selection uses the Windows
 * Forms dialog, owned by this WPF window through a small IWin32Window wrapper.
 */
using Forms = System.Windows.Forms;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelbeZa.Haushaltsplan.Services;
namespace BelbeZa.Haushaltsplan.Views;
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The same instance passed to the constructor; Save changes it in place.
    /// </summary>
    public AppSettings Settings { get; } private readonly TextBox _database=new(), _backup=new(), _retention=new(), _export=new(), _url=new();
    private readonly CheckBox _automatic=new(){Content="Beim Programmstart automatisch sichern"};
    private readonly CheckBox _checkUpdates=new(){Content="Beim Programmstart nach Updates suchen"};
    private readonly ComboBox _theme=new(){ItemsSource=new[]{"Light","Dark"}};
    private readonly ComboBox _accent=new(){ItemsSource=new[]{"Blue","Green","Purple"}};
    public SettingsWindow(AppSettings settings)
    {
        Settings=settings;
        DialogUi.Setup(this,"Einstellungen",810,670,"Einstellungen");
        MinWidth=680; MinHeight=530;
        WindowStateService.Attach(this,"Einstellungen");
        var root=new DockPanel{Margin=new Thickness(20)};
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right}; DockPanel.SetDock(actions,Dock.Bottom); root.Children.Add(actions);
        actions.Children.Add(DialogUi.Button("Abbrechen",()=>DialogResult=false,false)); actions.Children.Add(DialogUi.Button("Speichern",Save,true));
        var grid=new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new(180)}); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)}); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // OverwritePrompt is off so an existing database can be picked without a replace warning;
        // the dialog only supplies a path and writes nothing.
        Add(grid,"Datenbank",_database,()=>{var d=new SaveFileDialog{Title="Datenbank wählen oder neu anlegen",Filter="SQLite-Datenbank|*.db",FileName="Haushaltsplan.db",OverwritePrompt=false}; if(d.ShowDialog(this)==true)_database.Text=d.FileName;});
        Add(grid,"",new TextBlock{Text="Ein geänderter Datenpfad gilt nach dem Neustart. Vorhandene Daten werden dabei nicht automatisch verschoben.",TextWrapping=TextWrapping.Wrap});
        Add(grid,"Sicherung",_automatic);
        Add(grid,"Sicherungsordner",_backup,()=>BrowseFolder(_backup));
        Add(grid,"Automatische Stände",_retention);
        Add(grid,"",new TextBlock{Text="1–365 automatische Stände. Manuelle Sicherungen und Sicherungen vor Migration/Wiederherstellung bleiben erhalten. Leerer Ordner = Sicherungen neben der Datenbank.",TextWrapping=TextWrapping.Wrap});
        Add(grid,"Exportordner",_export,()=>BrowseFolder(_export));
        Add(grid,"Darstellung",_theme); Add(grid,"Akzentfarbe",_accent);
        Add(grid,"Update-Versionsdatei (HTTPS)",_url); Add(grid,"",_checkUpdates); Add(grid,"",new TextBlock{Text="Standard: HPlanVersion.txt mit Datum;Version. Leeres Feld verwendet die RM-Collection-Adresse. Details: F1.",TextWrapping=TextWrapping.Wrap});
        Add(grid,"Konfigurationsdatei",new TextBlock{Text=settings.Ini.FilePath,TextWrapping=TextWrapping.Wrap});
        // A theme or accent value not in the lists leaves the combo box without a selection, which
        // Save then turns into "Light" or "Blue".
        _database.Text=settings.DatabasePath; _automatic.IsChecked=settings.AutoBackup; _backup.Text=settings.BackupDirectory; _retention.Text=settings.BackupRetention.ToString(); _export.Text=settings.ExportDirectory; _theme.SelectedItem=settings.Theme; _accent.SelectedItem=settings.Accent; _url.Text=settings.UpdateUrl; _checkUpdates.IsChecked=settings.CheckAtStartup;
        root.Children.Add(new ScrollViewer{Content=grid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}); Content=root;
    }
    /// <summary>
    /// Each call adds one auto-height row: the label goes in column 0 and the field in column 1.
    /// Column 2 gets a "…" button only when a browse action is given; an empty label is used for
    /// hint rows.
    /// </summary>
    private static void Add(Grid grid,string label,FrameworkElement field,Action? browse=null)
    {
        int row=grid.RowDefinitions.Count; grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var text=new TextBlock{Text=label,Margin=new Thickness(0,9,12,9)}; Grid.SetRow(text,row); grid.Children.Add(text);
        // Overwrites any margin the field had, so all fields get the same vertical spacing.
        field.Margin=new Thickness(0,5,0,5); Grid.SetRow(field,row); Grid.SetColumn(field,1); grid.Children.Add(field);
        if(browse!=null){var button=DialogUi.Button("…",browse,false);button.MinWidth=36;Grid.SetRow(button,row);Grid.SetColumn(button,2);grid.Children.Add(button);}
    }
    private void BrowseFolder(TextBox target)
    {
        using var folder=new Forms.FolderBrowserDialog();
        // A path that does not exist opens the dialog with no preselected folder.
        folder.SelectedPath=Directory.Exists(target.Text)?target.Text:"";
        folder.Description="Ordner auswählen";
        if(folder.ShowDialog(new Win32Owner(this))==Forms.DialogResult.OK)target.Text=folder.SelectedPath;
    }
    /// <summary>
    /// Exposes the window's native handle so the Windows Forms dialog opens modal to this WPF
    /// window.
    /// </summary>
    private sealed class Win32Owner:Forms.IWin32Window{public IntPtr Handle{get;} public Win32Owner(Window window){Handle=new System.Windows.Interop.WindowInteropHelper(window).Handle;}}
    /// <summary>
    /// All checks run before any assignment, so a rejected input leaves Settings untouched and the
    /// dialog stays open with a warning.
    /// </summary>
    private void Save()
    {
        try
        {
            // For example, "0", "400" or "abc" are rejected; 1 to 365 are accepted.
            if(!int.TryParse(_retention.Text,out int retention)||retention<1||retention>365)throw new InvalidOperationException("Bitte 1 bis 365 automatische Sicherungsstände wählen.");
            // Expands %VARIABLES% and resolves relative input against the current directory; blank
            // input makes GetFullPath throw, which is shown as a warning.
            string path=Path.GetFullPath(Environment.ExpandEnvironmentVariables(_database.Text.Trim()));
            // Network paths such as \\host\share\file.db are refused.
            if(new Uri(path).IsUnc)throw new InvalidOperationException("Bitte eine lokale Datenbank wählen.");
            if(Directory.Exists(path))throw new InvalidOperationException("Der Datenbankpfad muss eine Datei bezeichnen.");
            // An empty URL skips the HTTPS check and is stored as empty.
            if(!string.IsNullOrWhiteSpace(_url.Text))UpdateService.RequireHttps(_url.Text.Trim());
            string backup=NormalizeFolder(_backup.Text), export=NormalizeFolder(_export.Text);
            Settings.DatabasePath=path; Settings.AutoBackup=_automatic.IsChecked==true; Settings.BackupRetention=retention; Settings.BackupDirectory=backup; Settings.ExportDirectory=export; Settings.Theme=Convert.ToString(_theme.SelectedItem??"Light")!; Settings.Accent=Convert.ToString(_accent.SelectedItem??"Blue")!; Settings.UpdateUrl=_url.Text.Trim(); Settings.CheckAtStartup=_checkUpdates.IsChecked==true; DialogResult=true;
        }catch(Exception ex){MessageBox.Show(this,ex.Message,"Einstellungen prüfen",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
    /// <summary>
    /// Blank input gives an empty string; any other input is expanded and made absolute, but
    /// whether the folder exists is not checked.
    /// </summary>
    private static string NormalizeFolder(string? text)=>string.IsNullOrWhiteSpace(text)?"":Path.GetFullPath(Environment.ExpandEnvironmentVariables(text!.Trim()));
}
