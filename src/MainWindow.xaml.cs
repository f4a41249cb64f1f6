/*
 * Drives the main window: the user picks two folders, a scan runs SyncPlanner.Scan on a worker
 * thread and fills the two bound lists, and a confirmed sync hands the selected candidates to
 * SyncPlanner.ExecuteAsync while a busy overlay shows progress. The _hasFreshScan flag ties these
 * steps together. Only a successful scan sets it, and any folder edit, failed scan or finished
 * sync clears it, so the sync button is enabled only while the lists match the current folders and
 * at least one item is checked. Selection changes on any candidate flow back through
 * PropertyChanged into the shared selected count. Theme state is read and saved through
 * ThemeManager and UserSettingsStore.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace MusikdateienSyncer;

public partial class MainWindow:Window
{
    /// <summary>
    /// Both DataGrids bind to these lists through DataContext, and each scan refills them in place
    /// rather than replacing them, so the bindings keep pointing at the same collections.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SyncCandidate> Replacements{get;}=new();
    public System.Collections.ObjectModel.ObservableCollection<SyncCandidate> Missing{get;}=new();
    /// <summary>
    /// True only between a successful scan and the next folder edit, failed scan or sync, and it
    /// gates the sync button.
    /// </summary>
    private bool _hasFreshScan;

    public MainWindow()
    {
        // The saved theme is applied before InitializeComponent so that the window's elements are
        // created under it.
        ThemeManager.Apply(UserSettingsStore.Load().DarkMode);
        InitializeComponent();
        // Lets the XAML bindings to Replacements and Missing resolve against this window.
        DataContext=this;
        UpdateThemeButton();
    }
    private void Window_SourceInitialized(object sender,EventArgs e){ThemeManager.ApplyTitleBar(this);}
    /// <summary>
    /// Toggles the theme, saves the new choice, then refreshes the button's icon, label and tooltip
    /// to offer the opposite mode.
    /// </summary>
    private void ThemeButton_Click(object sender,RoutedEventArgs e){ThemeManager.Apply(!ThemeManager.IsDark);UserSettingsStore.Save(new UserSettings(ThemeManager.IsDark));UpdateThemeButton();}
    private void UpdateThemeButton(){ThemeIcon.Text=ThemeManager.IsDark?"☀":"☾";ThemeLabel.Text=ThemeManager.IsDark?"Hell":"Dunkel";ThemeButton.ToolTip=ThemeManager.IsDark?"Helle Darstellung verwenden":"Dunkle Darstellung verwenden";}

    private void ChooseLeftFolder_Click(object sender,RoutedEventArgs e)=>ChooseFolder(LeftFolderBox);
    private void ChooseRightFolder_Click(object sender,RoutedEventArgs e)=>ChooseFolder(RightFolderBox);

    private void ChooseFolder(TextBox target)
    {
        var dialog=new OpenFolderDialog
        {
            Title=target==LeftFolderBox?"Ordner A auswählen":"Ordner B auswählen",
            Multiselect=false
        };
        if(Directory.Exists(target.Text))dialog.InitialDirectory=target.Text;
        if(dialog.ShowDialog(this)==true)target.Text=dialog.FolderName;
    }

    private void FolderBox_TextChanged(object sender,TextChangedEventArgs e)
    {
        // Text changes that arrive before the window is loaded do not invalidate anything.
        if(!IsLoaded)return;
        _hasFreshScan=false;
        SyncButton.IsEnabled=false;
        StatusText.Text="Ordnerauswahl geändert – bitte Vorschau neu einlesen.";
    }

    private async void ScanButton_Click(object sender,RoutedEventArgs e)
    {
        SetBusy(true,"Ordner werden eingelesen","MP3-, MP4- und WAV-Dateien einschließlich Unterordnern werden geprüft …",true);
        try
        {
            // Both paths are read on the UI thread before Task.Run, because the worker must not
            // touch the text boxes.
            string left=LeftFolderBox.Text;
            string right=RightFolderBox.Text;
            var result=await Task.Run(()=>SyncPlanner.Scan(left,right));
            // The lists are cleared only after the scan has returned, so a failing scan leaves the
            // old lists on screen while the catch block disables syncing.
            Replacements.Clear();Missing.Clear();
            foreach(var candidate in result.Replacements){Subscribe(candidate);Replacements.Add(candidate);}
            foreach(var candidate in result.Missing){Subscribe(candidate);Missing.Add(candidate);}
            ReplacementSubtitle.Text=$"{Replacements.Count:N0} größere Datei(en) ersetzen die kleinere Gegenseite";
            MissingSubtitle.Text=$"{Missing.Count:N0} Datei(en) sind nur auf einer Seite vorhanden";
            _hasFreshScan=true;
            UpdateSelectedCount();
            string warnings=result.Warnings.Count>0?$" · {result.Warnings.Count:N0} Hinweis(e)":string.Empty;
            StatusText.Text=$"Vorschau bereit: {result.LeftCount:N0} Dateien in A, {result.RightCount:N0} Dateien in B{warnings}.";
            // At most 12 warnings are listed. With 15 warnings, the dialog shows the first 12
            // followed by a line holding an ellipsis.
            if(result.Warnings.Count>0)
                ThemedDialog.ShowInfo(this,"Einlesen mit Hinweisen",
                    "Einige Dateien oder Bereiche konnten nicht vollständig gelesen werden:\n\n"+string.Join("\n",result.Warnings.Take(12))+(result.Warnings.Count>12?"\n…":string.Empty),"!");
        }
        catch(Exception ex)
        {
            _hasFreshScan=false;
            SyncButton.IsEnabled=false;
            StatusText.Text="Die Vorschau konnte nicht erstellt werden.";
            ThemedDialog.ShowInfo(this,"Ordner nicht einlesbar",ex.Message,"!");
        }
        finally{SetBusy(false);}
    }

    private async void SyncButton_Click(object sender,RoutedEventArgs e)
    {
        // Takes a snapshot of the checked items from both lists before the confirmation, so what
        // runs is exactly what the dialog counted.
        var selected=Replacements.Concat(Missing).Where(x=>x.IsSelected).ToList();
        if(!_hasFreshScan||selected.Count==0)return;
        int replaceCount=selected.Count(x=>x.Kind==SyncActionKind.Replace);
        // Every selected item that is not a Replace is counted as a copy of a missing file.
        int copyCount=selected.Count-replaceCount;
        bool confirmed=ThemedDialog.Confirm(this,"Synchronisierung bestätigen",
            $"Jetzt {selected.Count:N0} ausgewählte Aktion(en) ausführen?\n\n"+
            $"• {replaceCount:N0} kleinere Datei(en) ersetzen\n"+
            $"• {copyCount:N0} fehlende Datei(en) kopieren\n\n"+
            "Die Vorschau wurde geprüft; der Vorgang kann nicht automatisch rückgängig gemacht werden.");
        if(!confirmed)return;
        SetBusy(true,"Dateien werden synchronisiert","Die ausgewählten Dateien werden sicher über temporäre Dateien übertragen …",false);
        BusyProgress.Minimum=0;BusyProgress.Maximum=selected.Count;BusyProgress.Value=0;
        try
        {
            // The Progress object is created here on the UI thread and posts its callbacks back to
            // it, so the overlay controls can be updated directly.
            var progress=new Progress<(int processed,int total,string relativePath)>(p=>
            {BusyProgress.Value=p.processed;BusyText.Text=$"{p.processed:N0} von {p.total:N0}: {p.relativePath}";});
            var result=await SyncPlanner.ExecuteAsync(selected,progress);
            // The files on disk have changed, so the preview is stale even if some items failed,
            // and a new scan is required before syncing again.
            _hasFreshScan=false;SyncButton.IsEnabled=false;
            if(result.Failures.Count==0)
            {
                StatusText.Text=$"Synchronisierung abgeschlossen: {result.Completed:N0} Datei(en) verarbeitet. Bitte für eine neue Vorschau erneut einlesen.";
                ThemedDialog.ShowInfo(this,"Synchronisierung abgeschlossen",$"{result.Completed:N0} Datei(en) wurden erfolgreich synchronisiert.","✓");
            }
            else
            {
                StatusText.Text=$"Abgeschlossen: {result.Completed:N0} erfolgreich, {result.Failures.Count:N0} fehlgeschlagen. Bitte neu einlesen.";
                ThemedDialog.ShowInfo(this,"Synchronisierung mit Fehlern",
                    $"{result.Completed:N0} Datei(en) wurden verarbeitet.\n\nFehler:\n"+string.Join("\n",result.Failures.Take(12).Select(x=>x.RelativePath+": "+x.Message))+(result.Failures.Count>12?"\n…":string.Empty),"!");
            }
        }
        catch(OperationCanceledException){StatusText.Text="Synchronisierung abgebrochen. Bitte neu einlesen.";}
        catch(Exception ex)
        {
            _hasFreshScan=false;SyncButton.IsEnabled=false;
            StatusText.Text="Synchronisierung fehlgeschlagen. Bitte neu einlesen.";
            ThemedDialog.ShowInfo(this,"Fehler beim Synchronisieren",ex.Message,"×");
        }
        finally{SetBusy(false);}
    }

    private void SelectAll_Click(object sender,RoutedEventArgs e)=>SetSelection((sender as Button)?.Tag as string,true);
    private void SelectNone_Click(object sender,RoutedEventArgs e)=>SetSelection((sender as Button)?.Tag as string,false);

    private void SetSelection(string group,bool selected)
    {
        // Any tag other than "missing", including no tag at all, selects the replacement list.
        foreach(var candidate in group=="missing"?Missing:Replacements)
            candidate.IsSelected=selected;
        // Recomputed once after the loop, so the count and the sync button reflect the final
        // state.
        UpdateSelectedCount();
    }

    private void Subscribe(SyncCandidate candidate){candidate.PropertyChanged+=Candidate_PropertyChanged;}
    private void Candidate_PropertyChanged(object sender,PropertyChangedEventArgs e){if(e.PropertyName==nameof(SyncCandidate.IsSelected))UpdateSelectedCount();}
    private void UpdateSelectedCount()
    {
        int selected=Replacements.Count(x=>x.IsSelected)+Missing.Count(x=>x.IsSelected);
        SelectedCountText.Text=$"{selected:N0} Aktion(en) ausgewählt";
        // Enabled only when a current scan exists and at least one item in either list is checked.
        SyncButton.IsEnabled=_hasFreshScan&&selected>0;
    }

    private void SetBusy(bool busy,string title="",string text="",bool indeterminate=true)
    {
        BusyOverlay.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
        ScanButton.IsEnabled=!busy;
        // Recomputed rather than restored, so after an operation the button follows the current
        // scan state and selection.
        SyncButton.IsEnabled=!busy&&_hasFreshScan&&Replacements.Concat(Missing).Any(x=>x.IsSelected);
        // When the overlay is hidden, its title and text are left as they were.
        if(!busy)return;
        BusyTitle.Text=title;BusyText.Text=text;BusyProgress.IsIndeterminate=indeterminate;
    }

    private void DataGrid_Sorting(object sender,DataGridSortingEventArgs e)
    {
        // Cycles the direction: ascending becomes descending, and any other state, including
        // unsorted, becomes ascending.
        var direction=e.Column.SortDirection==ListSortDirection.Ascending?ListSortDirection.Descending:ListSortDirection.Ascending;
        e.Column.SortDirection=direction;
        var property=e.Column.SortMemberPath;
        // A column without a sort path returns without marking the event handled, which leaves the
        // DataGrid's own sorting in effect.
        if(string.IsNullOrWhiteSpace(property))return;
        var view=CollectionViewSource.GetDefaultView(((DataGrid)sender).ItemsSource);
        view.SortDescriptions.Clear();
        // Clearing the old descriptions and the other columns' arrows first keeps a single active
        // sort column.
        foreach(var column in ((DataGrid)sender).Columns)if(column!=e.Column)column.SortDirection=null;
        view.SortDescriptions.Add(new SortDescription(property,direction));
        e.Handled=true;
    }
}
