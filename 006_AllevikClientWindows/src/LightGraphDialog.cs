/*
 * Runs a non-modal window that shows one view's data as a chart or a table, and lets the user save
 * presets, copy, export and print it. The DataContext is built by CreateLightBindableGraph as one
 * of five ILightBindableGraph<T> types, and nearly every handler repeats the same type switch over
 * those five, throwing NotSupportedException for anything else. Window_Loaded subscribes to the
 * graph's PropertyChanged, builds the table columns and copies the saved configuration into the
 * controls; Window_Closed undoes the subscription and disposes the graph. While the configuration
 * is being copied into the controls, IsConfigurationBeingApplied stops the control handlers from
 * pushing those values back to the graph. The static RegisterClientProxy and UnregisterClientProxy
 * hook the client's view collection, so dialogs close when their view goes away or when the hook
 * is removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Allevik.Client.Reports;

namespace Allevik.Client.Windows {
    public partial class LightGraphDialog : Window {
        /// <summary>
        /// DataContext is only assigned after construction (see Produce), so nothing here touches
        /// the graph; all graph-dependent setup waits for Window_Loaded.
        /// </summary>
        public LightGraphDialog() {
            InitializeComponent();
        }

        /// <summary>
        /// Has no default value, so it stays null until Window_Loaded fills it with the fixed set
        /// of chart palettes.
        /// </summary>
        public static readonly DependencyProperty PalettesProperty = DependencyProperty.Register("Palettes", typeof(List<ChartPalette>), typeof(LightGraphDialog), new PropertyMetadata());
        /// <summary>
        /// The chosen palette; Window_Loaded restores it by name from
        /// App.Configuration.ReportingPalette, and Palette_SelectionChanged writes the name back.
        /// </summary>
        public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register("Palette", typeof(ChartPalette), typeof(LightGraphDialog), new PropertyMetadata());

        public List<ChartPalette> Palettes {
            get => (List<ChartPalette>)GetValue(PalettesProperty);
            set => SetValue(PalettesProperty, value);
        }

        public ChartPalette Palette {
            get => (ChartPalette)GetValue(PaletteProperty);
            set => SetValue(PaletteProperty, value);
        }

        /// <summary>
        /// The prompt starts with the name of the selected preset. The callback returns false only
        /// when a preset with the entered name already exists and the user doesn't confirm with OK.
        /// The name match ignores case, so entering "sales" when "Sales" exists counts as an update
        /// of that preset, not a new one.
        /// </summary>
        private void AddPreset_Click(object sender, RoutedEventArgs e) {
            var presetName = InputBoxDialog.Present(this, "Add/Update Preset", "Enter the name of a new preset to add or the name of an existing preset to update.", (configurations.SelectedItem as IBindableGraphConfiguration)?.Name,
                dlg => {
                    if(configurations.Items.Cast<IBindableGraphConfiguration>().Any(c => c?.Name?.Equals(dlg.ResultText, StringComparison.OrdinalIgnoreCase) ?? false) && MessageDialog.Present(dlg, "There is already a preset with that name. If you continue, its settings will be will be discarded and replaced with the current settings.",
                         "Update Preset Confirmation", MessageBoxImage.Exclamation, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                        return false;
                    return true;
                });
            // A null, empty or whitespace-only result saves nothing.
            if(string.IsNullOrWhiteSpace(presetName))
                return;
            // The chart type passed on is the string Tag of the selected combo item, or null when
            // there is no such Tag; an indeterminate stacked check box counts as unstacked.
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    graph.AddConfiguration(presetName, (chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    graph.AddConfiguration(presetName, (chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    graph.AddConfiguration(presetName, (chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    graph.AddConfiguration(presetName, (chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    graph.AddConfiguration(presetName, (chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Static, so the subscription holds no reference to any one dialog. It acts only on
        /// notifications that carry OldItems (removals and replacements). Every open
        /// LightGraphDialog whose graph's View is among the removed views is closed, so several
        /// dialogs on one view all close together.
        /// </summary>
        private static void AllViews_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            if(e.OldItems != null) {
                // Lazy Cast, so the removed items are enumerated again for each window checked.
                var removedViews = e.OldItems.Cast<IViewBase>();
                foreach(var window in Application.Current.Windows.OfType<LightGraphDialog>()) {
                    switch(window.DataContext) {
                        case ILightBindableGraph<IViewEnumerationValue> graph:
                            if(removedViews.Contains(graph.View))
                                window.Close();
                            break;
                        case ILightBindableGraph<IViewInterest> graph:
                            if(removedViews.Contains(graph.View))
                                window.Close();
                            break;
                        case ILightBindableGraph<IViewItem> graph:
                            if(removedViews.Contains(graph.View))
                                window.Close();
                            break;
                        case ILightBindableGraph<IViewPeriod> graph:
                            if(removedViews.Contains(graph.View))
                                window.Close();
                            break;
                        case ILightBindableGraph<IViewPerson> graph:
                            if(removedViews.Contains(graph.View))
                                window.Close();
                            break;
                        default:
                            // Any open dialog whose DataContext is not one of the five graph types
                            // makes this handler throw.
                            throw new NotSupportedException();
                    }
                }
            }
        }

        /// <summary>
        /// Changes before load, or while a stored configuration is being copied into the controls,
        /// are not pushed back to the graph.
        /// </summary>
        private void ChartStacked_Checked(object sender, RoutedEventArgs e) {
            if(IsLoaded && !IsConfigurationBeingApplied)
                RefreshViewConfiguration();
        }

        /// <summary>
        /// Same guard as the Checked handler, so both check box states reach the graph.
        /// </summary>
        private void ChartStacked_Unchecked(object sender, RoutedEventArgs e) {
            if(IsLoaded && !IsConfigurationBeingApplied)
                RefreshViewConfiguration();
        }

        /// <summary>
        /// Unlike the refresh below, the delineation reset also happens while a configuration is
        /// being applied.
        /// </summary>
        private void ChartType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if(IsLoaded) {
                // Choosing doughnut or pie turns delineateSeries off when it is on.
                if(delineateSeries.IsChecked.GetValueOrDefault() && (new[] { chartTypeDoughnut, chartTypePie }).Contains(chartType.SelectedItem))
                    delineateSeries.IsChecked = false;
                if(!IsConfigurationBeingApplied)
                    RefreshViewConfiguration();
            }
        }

        /// <summary>
        /// The formats are generated for every copy, but only the table path uses them; the chart
        /// path copies an image instead.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e) {
            Dictionary<string, string> allFormats;
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    allFormats = graph.GenerateAllFormats();
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    allFormats = graph.GenerateAllFormats();
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    allFormats = graph.GenerateAllFormats();
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    allFormats = graph.GenerateAllFormats();
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    allFormats = graph.GenerateAllFormats();
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
            var dataObject = new DataObject();
            if(chartType.SelectedItem != chartTypeTable) {
                // The title is shown only for the capture; DoEvents lets the layout update before
                // the visual is rendered, and the title is collapsed again straight after.
                title.Visibility = Visibility.Visible;
                App.DoEvents();
                // The background follows the Windows theme when InterfaceUseWindows is set,
                // otherwise the app's own dark setting: black when dark, white when light.
                dataObject.SetImage(App.GetRenderedVisual(visualCapture, (App.Configuration.InterfaceUseWindows ? App.WindowsTheme.IsDark : App.Configuration.InterfaceDark) ? Brushes.Black : Brushes.White));
                title.Visibility = Visibility.Collapsed;
            }
            else {
                // Both texts go on one clipboard object. Targets that read comma-separated data
                // get the CSV, and plain-text targets get the tab-separated form. The dictionary
                // must contain the "Csv" and "Tsv" keys, or the indexer throws.
                dataObject.SetText(allFormats["Csv"], TextDataFormat.CommaSeparatedValue);
                dataObject.SetText(allFormats["Tsv"], TextDataFormat.Text);
            }
            Clipboard.SetDataObject(dataObject);
        }

        /// <summary>
        /// The preset to delete is named by the combo's Text, not by its SelectedItem, so it is
        /// whatever name the box shows.
        /// </summary>
        private void DeletePreset_Click(object sender, RoutedEventArgs e) {
            if(MessageDialog.Present(this, "If you continue, the currently selected preset will be permanently deleted.",
                "Delete Preset Confirmation", MessageBoxImage.Exclamation, MessageBoxResult.Cancel) == MessageBoxResult.OK) {
                switch(DataContext) {
                    case ILightBindableGraph<IViewEnumerationValue> graph:
                        graph.DeleteConfiguration(configurations.Text);
                        break;
                    case ILightBindableGraph<IViewInterest> graph:
                        graph.DeleteConfiguration(configurations.Text);
                        break;
                    case ILightBindableGraph<IViewItem> graph:
                        graph.DeleteConfiguration(configurations.Text);
                        break;
                    case ILightBindableGraph<IViewPeriod> graph:
                        graph.DeleteConfiguration(configurations.Text);
                        break;
                    case ILightBindableGraph<IViewPerson> graph:
                        graph.DeleteConfiguration(configurations.Text);
                        break;
                    default:
                        throw new NotSupportedException("Unknown entity type");
                }
            }
        }

        /// <summary>
        /// async void, so an exception thrown after the first await cannot be caught by the caller.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e) {
            if(chartType.SelectedItem != chartTypeTable) {
                // The chart branch saves an image of visualCapture. The file name starts as the
                // window Title.
                var dlg = new SaveFileDialog {
                    Title = "Save Chart as...",
                    FileName = Title,
                    // Png, Jpg, Bmp, Gif, Tiff
                    Filter = "BMP (Device-Independent Bitmap)" + "|*.bmp" +
                                "|GIF (Graphics Interchange Format)" + "|*.gif" +
                                "|JPEG (Joint Photographic Experts Group)" + "|*.jpg;*.jpe;*.jpeg" +
                                "|PNG (Portable Network Graphics)" + "|*.png" +
                                "|TIFF (Tagged Image File Format)" + "|*.tiff" +
                                "|All Supported Formats" + "|*.bmp;*.gif;*.jpg;*.jpe;*.jpeg;*.png;*.tiff" +
                                 "|All Files" + "|*.*",
                    FilterIndex = 3
                };
                // SaveFileDialog filter indexes start at 1. Index 3 (JPEG) is the default, unless
                // the last used image pattern selects another entry.
                dlg.SetSaveFileDialogFilterIndexByFilteringPattern(App.Configuration.LastSaveGraphImageFilteringPattern);
                if(dlg.ShowDialog().GetValueOrDefault()) {
                    // The chosen pattern is stored before anything is written, so it is kept even
                    // if the save below fails.
                    App.Configuration.LastSaveGraphImageFilteringPattern = dlg.GetSaveFileDialogFilteringPattern();
                    BitmapEncoder encoder;
                    // Entries 1 to 5 fix the encoder whatever the file extension is. Entries 6
                    // (All Supported Formats) and 7 (All Files) fall through to the extension
                    // check below.
                    switch(dlg.FilterIndex) {
                        case 1:
                            encoder = new BmpBitmapEncoder();
                            break;
                        case 2:
                            encoder = new GifBitmapEncoder();
                            break;
                        case 3:
                            // QualityLevel 100 is the highest JPEG quality setting.
                            encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                            break;
                        case 4:
                            encoder = new PngBitmapEncoder();
                            break;
                        case 5:
                            encoder = new TiffBitmapEncoder();
                            break;
                        default:
                            // Extensions not listed fall back to PNG. For example, "chart.tif"
                            // saved under All Files gets PNG data, because only ".tiff" is
                            // matched.
                            switch(Path.GetExtension(dlg.FileName).ToLowerInvariant()) {
                                case ".bmp":
                                    encoder = new BmpBitmapEncoder();
                                    break;
                                case ".gif":
                                    encoder = new GifBitmapEncoder();
                                    break;
                                case ".jpg" or ".jpe" or ".jpeg":
                                    encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                                    break;
                                case ".tiff":
                                    encoder = new TiffBitmapEncoder();
                                    break;
                                default:
                                    encoder = new PngBitmapEncoder();
                                    break;
                            }
                            break;
                    }
                    // Same show, render and collapse sequence as Copy_Click, with the same
                    // theme-based background.
                    title.Visibility = Visibility.Visible;
                    App.DoEvents();
                    encoder.Frames.Add(BitmapFrame.Create(App.GetRenderedVisual(visualCapture, (App.Configuration.InterfaceUseWindows ? App.WindowsTheme.IsDark : App.Configuration.InterfaceDark) ? Brushes.Black : Brushes.White)));
                    title.Visibility = Visibility.Collapsed;
                    // FileMode.Create overwrites an existing file. FileShare.Read lets other
                    // processes read the file while it is being written.
                    using(var outputFileStream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                        encoder.Save(outputFileStream);
                }
            }
            else {
                // The table branch takes its title from the graph, not from the window. The title
                // is stripped of reserved characters for the default file name and HTML-encoded
                // for the page title.
                string title;
                switch(DataContext) {
                    case ILightBindableGraph<IViewEnumerationValue> graph:
                        title = graph.Title;
                        break;
                    case ILightBindableGraph<IViewInterest> graph:
                        title = graph.Title;
                        break;
                    case ILightBindableGraph<IViewItem> graph:
                        title = graph.Title;
                        break;
                    case ILightBindableGraph<IViewPeriod> graph:
                        title = graph.Title;
                        break;
                    case ILightBindableGraph<IViewPerson> graph:
                        title = graph.Title;
                        break;
                    default:
                        throw new NotSupportedException();
                }
                // Index 1 (CSV) is the default, unless the last used table pattern selects another
                // entry.
                var dlg = new SaveFileDialog {
                    Title = "Save Table as...",
                    FileName = App.RemoveReservedFileSystemChars(title),
                    // CSV, TSV, HTML, RTF
                    Filter = "CSV (Comma-Separated Format)" + "|*.csv" +
                                "|HTML (Hypertext Markup Language)" + "|*.html;*.htm" +
                                "|RTF (Rich Text Format)" + "|*.rtf" +
                                "|TSV (Tab-Separated Format)" + "|*.tsv" +
                                "|All Supported Formats" + "|*.csv;*.tsv;*.html;*.rtf" +
                                "|All Files" + "|*.*",
                    FilterIndex = 1
                };
                dlg.SetSaveFileDialogFilterIndexByFilteringPattern(App.Configuration.LastSaveGraphTableFilteringPattern);
                if(dlg.ShowDialog().GetValueOrDefault()) {
                    App.Configuration.LastSaveGraphTableFilteringPattern = dlg.GetSaveFileDialogFilteringPattern();
                    // Entries 5 (All Supported Formats) and 6 (All Files) are mapped to entries 1
                    // to 4 by extension, so the switch below sees a single format. For example,
                    // "report.htm" saved under All Files becomes 2 (HTML), and "report.txt"
                    // becomes 1 (CSV).
                    if(dlg.FilterIndex > 4)
                        switch(Path.GetExtension(dlg.FileName).ToLowerInvariant()) {
                            case ".html" or ".htm":
                                dlg.FilterIndex = 2;
                                break;
                            case ".rtf":
                                dlg.FilterIndex = 3;
                                break;
                            case ".tsv":
                                dlg.FilterIndex = 4;
                                break;
                            default:
                                dlg.FilterIndex = 1;
                                break;
                        }
                    string encodedText;
                    // Entry 1 and any other value reach the default case and produce CSV.
                    switch(dlg.FilterIndex) {
                        case 2:
                            string htmlBody;
                            switch(DataContext) {
                                case ILightBindableGraph<IViewEnumerationValue> graph:
                                    htmlBody = graph.GenerateHtml();
                                    break;
                                case ILightBindableGraph<IViewInterest> graph:
                                    htmlBody = graph.GenerateHtml();
                                    break;
                                case ILightBindableGraph<IViewItem> graph:
                                    htmlBody = graph.GenerateHtml();
                                    break;
                                case ILightBindableGraph<IViewPeriod> graph:
                                    htmlBody = graph.GenerateHtml();
                                    break;
                                case ILightBindableGraph<IViewPerson> graph:
                                    htmlBody = graph.GenerateHtml();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            // The graph's HTML fragment goes into a minimal page with CRLF line
                            // breaks; only the title is encoded here, and the body is inserted as
                            // it is.
                            encodedText = String.Concat("<!DOCTYPE html>\r\n<html>\r\n<head>\r\n    <title>", WebUtility.HtmlEncode(title), "</title>\r\n</head>\r\n<body>\r\n", htmlBody, "\r\n</body>\r\n</html>");
                            break;
                        case 3:
                            switch(DataContext) {
                                case ILightBindableGraph<IViewEnumerationValue> graph:
                                    encodedText = graph.GenerateRtf();
                                    break;
                                case ILightBindableGraph<IViewInterest> graph:
                                    encodedText = graph.GenerateRtf();
                                    break;
                                case ILightBindableGraph<IViewItem> graph:
                                    encodedText = graph.GenerateRtf();
                                    break;
                                case ILightBindableGraph<IViewPeriod> graph:
                                    encodedText = graph.GenerateRtf();
                                    break;
                                case ILightBindableGraph<IViewPerson> graph:
                                    encodedText = graph.GenerateRtf();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            break;
                        case 4:
                            switch(DataContext) {
                                case ILightBindableGraph<IViewEnumerationValue> graph:
                                    encodedText = graph.GenerateTsv();
                                    break;
                                case ILightBindableGraph<IViewInterest> graph:
                                    encodedText = graph.GenerateTsv();
                                    break;
                                case ILightBindableGraph<IViewItem> graph:
                                    encodedText = graph.GenerateTsv();
                                    break;
                                case ILightBindableGraph<IViewPeriod> graph:
                                    encodedText = graph.GenerateTsv();
                                    break;
                                case ILightBindableGraph<IViewPerson> graph:
                                    encodedText = graph.GenerateTsv();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            break;
                        default:
                            switch(DataContext) {
                                case ILightBindableGraph<IViewEnumerationValue> graph:
                                    encodedText = graph.GenerateCsv();
                                    break;
                                case ILightBindableGraph<IViewInterest> graph:
                                    encodedText = graph.GenerateCsv();
                                    break;
                                case ILightBindableGraph<IViewItem> graph:
                                    encodedText = graph.GenerateCsv();
                                    break;
                                case ILightBindableGraph<IViewPeriod> graph:
                                    encodedText = graph.GenerateCsv();
                                    break;
                                case ILightBindableGraph<IViewPerson> graph:
                                    encodedText = graph.GenerateCsv();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            break;
                    }
                    // Up to 10 attempts with 250 ms pauses. A failure on attempt 10 shows the
                    // error, and only 9 pauses (2.25 s) happen in total. Any exception counts as a
                    // failed attempt, including one raised when the writer flushes on dispose.
                    int saveAttempts = 0;
                    while(saveAttempts < 10)
                        try {
                            // Encoding.UTF8 makes the StreamWriter write a byte order mark at the
                            // start of the file.
                            using(var outputFileStream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                                using(var writer = new StreamWriter(outputFileStream, Encoding.UTF8)) {
                                    writer.Write(encodedText);
                                    // This break leaves the while loop, and the writer and stream
                                    // are disposed on the way out, so it is reached only after a
                                    // successful Write.
                                    break;
                                }
                        }
                        catch {
                            if(++saveAttempts < 10)
                                await Task.Delay(250);
                            else
                                MessageBox.Show(this, "Failed to acquire write lock.", "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                }
            }
        }

        /// <summary>
        /// Callers handle a null result by leaving the controls as they are.
        /// </summary>
        private IBindableGraphConfiguration GetCurrentConfiguration() {
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    return graph.Configuration;
                case ILightBindableGraph<IViewInterest> graph:
                    return graph.Configuration;
                case ILightBindableGraph<IViewItem> graph:
                    return graph.Configuration;
                case ILightBindableGraph<IViewPeriod> graph:
                    return graph.Configuration;
                case ILightBindableGraph<IViewPerson> graph:
                    return graph.Configuration;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Set true around the assignments that copy a configuration into chartType and
        /// chartStacked, so their change handlers don't call RefreshViewConfiguration once for each
        /// control.
        /// </summary>
        private bool IsConfigurationBeingApplied { get; set; }

        /// <summary>
        /// The graph can raise PropertyChanged off the UI thread, so the work goes to SmartInvoke
        /// on the window's Dispatcher at Send priority. Property names not matched below are
        /// ignored.
        /// </summary>
        private void LightBindableGraph_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            Dispatcher?.SmartInvoke(() => {
                switch(e.PropertyName) {
                    case "CategoryHeaders":
                        switch(DataContext) {
                            // These cases only check that DataContext is one of the five graph
                            // types; the columns are rebuilt from the graph either way.
                            case ILightBindableGraph<IViewEnumerationValue>:
                            case ILightBindableGraph<IViewInterest>:
                            case ILightBindableGraph<IViewItem>:
                            case ILightBindableGraph<IViewPeriod>:
                            case ILightBindableGraph<IViewPerson>:
                                RefreshTableColumns();
                                break;
                            default:
                                throw new NotSupportedException("Unknown entity type");
                        }
                        break;
                    case "Configuration":
                        var configuration = GetCurrentConfiguration();
                        if(configuration != null) {
                            IsConfigurationBeingApplied = true;
                            // The chart type is matched by exact string equality on each item's
                            // Tag. If no Tag matches, the current chart type stays selected.
                            var newChartType = chartType.Items.Cast<RadComboBoxItem>().FirstOrDefault((i) => (string)i.Tag == configuration.ChartType);
                            if(newChartType != null)
                                chartType.SelectedItem = newChartType;
                            chartStacked.IsChecked = configuration.StackSeries;
                            // The flag is cleared before the single refresh, so the graph gets
                            // exactly one RefreshViewConfiguration, carrying the final values of
                            // both controls.
                            IsConfigurationBeingApplied = false;
                            RefreshViewConfiguration();
                        }
                        break;
                }
            }, System.Windows.Threading.DispatcherPriority.Send);
        }

        private void Palette_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // Saves the chosen palette's name so that the next dialog's Window_Loaded can restore
            // it.
            App.Configuration.ReportingPalette = Palette.Name;
        }

        private void Print_Click(object sender, RoutedEventArgs e) {
            // Makes this dialog the application's main window before the print dialog is shown.
            Application.Current.MainWindow = this;
            var dlg = new System.Windows.Controls.PrintDialog();
            if(dlg.ShowDialog().GetValueOrDefault()) {
                title.Visibility = Visibility.Visible;
                App.DoEvents();
                // The window Title is passed as the print job's description. The title element is
                // shown on the printed visual the same way as for copy and export.
                dlg.PrintVisual(visualCapture, Title);
                title.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each call creates a new graph and a new window, so the same view can be open in several
        /// dialogs at once. Show returns immediately and does not wait for the window to close.
        /// </summary>
        public static void Produce(IViewBase view) {
            var dlg = new LightGraphDialog {
                DataContext = CreateLightBindableGraph(view),
            };
            dlg.Show();
        }

        /// <summary>
        /// Returns object because the five graph types share no base type visible here. A view of
        /// any other entity type throws before any window is created.
        /// </summary>
        private static object CreateLightBindableGraph(IViewBase view) {
            switch(view) {
                case IView<IViewEnumerationValue> enumerationValueView: 
                    return LightBindableGraph<IViewEnumerationValue>.Create(enumerationValueView);
                case IView<IViewInterest> interestView: 
                    return LightBindableGraph<IViewInterest>.Create(interestView);
                case IView<IViewItem> itemView: 
                    return LightBindableGraph<IViewItem>.Create(itemView);
                case IView<IViewPeriod> periodView: 
                    return LightBindableGraph<IViewPeriod>.Create(periodView);
                case IView<IViewPerson> personView: 
                    return LightBindableGraph<IViewPerson>.Create(personView);
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Rebuilds the grid columns from the graph's current headers. With delineation on and
        /// headers ["Q1", "Q2"], the columns are: series name, Q1 bound to
        /// DataPoints[0].TypedValue, Q2 bound to DataPoints[1].TypedValue, then Total. Only the
        /// name column is frozen.
        /// </summary>
        private void RefreshTableColumns() {
            string delineatedSeriesHeader = null;
            List<string> categoryHeaders = null;
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    delineatedSeriesHeader = graph.SeriesDelineationChoice.Name;
                    // The headers are copied into a new list, so building the columns works on a
                    // fixed snapshot.
                    categoryHeaders = new List<string>(graph.CategoryHeaders);
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    delineatedSeriesHeader = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = new List<string>(graph.CategoryHeaders);
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    delineatedSeriesHeader = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = new List<string>(graph.CategoryHeaders);
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    delineatedSeriesHeader = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = new List<string>(graph.CategoryHeaders);
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    delineatedSeriesHeader = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = new List<string>(graph.CategoryHeaders);
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
            var newColumns = new List<GridViewDataColumn>();
            // The series-name column comes first and exists only while delineateSeries is checked;
            // its header is the name of the chosen delineation.
            if(delineateSeries.IsChecked.GetValueOrDefault())
                newColumns.Add(new GridViewDataColumn {
                    Header = delineatedSeriesHeader,
                    DataMemberBinding = new(nameof(ILightBindableGraphDataPoint.Name)) {
                        Mode = System.Windows.Data.BindingMode.OneWay,
                    },
                    IsSortable = false,
                });
            if(categoryHeaders != null) {
                // Column i binds by position to the i-th data point of each series row. Every
                // series must have at least as many data points as there are headers for these
                // cells to show values. The converter resource must be resolvable from this
                // window, or FindResource throws.
                for(int i = 0; i < categoryHeaders.Count; i++)
                    newColumns.Add(new GridViewDataColumn {
                        Header = categoryHeaders[i],
                        HeaderTextAlignment = TextAlignment.Right,
                        DataMemberBinding = new(nameof(ILightBindableGraphSeries.DataPoints) + $"[{i}]." + nameof(ILightBindableGraphDataPoint.TypedValue)) {
                            Mode = System.Windows.Data.BindingMode.OneWay,
                            Converter = (System.Windows.Data.IValueConverter)FindResource("EducatedGuessChartValueConverter"),
                        },
                        TextAlignment = TextAlignment.Right,
                        IsSortable = false,
                    });
            }
            // The Total column is always added, even when there are no category headers.
            newColumns.Add(new GridViewDataColumn {
                Header = "Total",
                HeaderTextAlignment = TextAlignment.Right,
                DataMemberBinding = new(nameof(ILightBindableGraphSeries.TypedTotalValue)) {
                    Mode = System.Windows.Data.BindingMode.OneWay,
                    Converter = (System.Windows.Data.IValueConverter)FindResource("EducatedGuessChartValueConverter"),
                },
                TextAlignment = TextAlignment.Right,
                IsSortable = false,
            });
            // The frozen count is set to 0 before the columns are cleared and goes back to 1 only
            // after the new columns exist, so it never points past the current columns.
            chartTable.FrozenColumnCount = 0;
            chartTable.Columns.Clear();
            foreach(var newColumn in newColumns)
                chartTable.Columns.Add(newColumn);
            if(delineateSeries.IsChecked.GetValueOrDefault())
                chartTable.FrozenColumnCount = 1;
        }

        /// <summary>
        /// Sends the selected chart type's Tag and the stacked flag to the graph. This is the only
        /// way control changes reach the graph's configuration.
        /// </summary>
        private void RefreshViewConfiguration() {
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    graph.RefreshViewConfiguration((chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    graph.RefreshViewConfiguration((chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    graph.RefreshViewConfiguration((chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    graph.RefreshViewConfiguration((chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    graph.RefreshViewConfiguration((chartType.SelectedItem as FrameworkElement)?.Tag as string, chartStacked.IsChecked.GetValueOrDefault());
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Each call adds one more subscription, so this is expected to be paired with a single
        /// UnregisterClientProxy.
        /// </summary>
        public static void RegisterClientProxy() {
            ((System.Collections.Specialized.INotifyCollectionChanged)App.ClientProxy.AllViews).CollectionChanged += AllViews_CollectionChanged;
        }

        /// <summary>
        /// async void. The wait cursor is reset in finally whether RenderAsync completes or throws,
        /// and the exception then leaves the handler.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e) {
            Cursor = Cursors.Wait;
            try {
                switch(DataContext) {
                    case ILightBindableGraph<IViewEnumerationValue> graph:
                        await graph.RenderAsync();
                        break;
                    case ILightBindableGraph<IViewInterest> graph:
                        await graph.RenderAsync();
                        break;
                    case ILightBindableGraph<IViewItem> graph:
                        await graph.RenderAsync();
                        break;
                    case ILightBindableGraph<IViewPeriod> graph:
                        await graph.RenderAsync();
                        break;
                    case ILightBindableGraph<IViewPerson> graph:
                        await graph.RenderAsync();
                        break;
                    default:
                        throw new NotSupportedException("Unknown entity type");
                }
            }
            finally {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// The graph swaps its delineations itself. The table columns follow only through a later
        /// CategoryHeaders notification.
        /// </summary>
        private void SwapDelineations_Click(object sender, RoutedEventArgs e) {
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    graph.SwapDelineations();
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    graph.SwapDelineations();
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    graph.SwapDelineations();
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    graph.SwapDelineations();
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    graph.SwapDelineations();
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Does nothing when there is no current Application. Otherwise it removes the static
        /// subscription and closes every open graph dialog, in one delegate handed to SmartInvoke
        /// at Send priority.
        /// </summary>
        public static void UnregisterClientProxy() {
            var application = Application.Current;
            if(application == null)
                return;
            application.Dispatcher?.SmartInvoke(() => {
                ((System.Collections.Specialized.INotifyCollectionChanged)App.ClientProxy.AllViews).CollectionChanged -= AllViews_CollectionChanged;
                foreach(var graphDialog in Application.Current.Windows.OfType<LightGraphDialog>())
                    graphDialog.Close();
            }, System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// The handler is removed before the graph is disposed, so a notification raised during
        /// Dispose no longer reaches this closed window. A DataContext that is not one of the five
        /// types throws before Dispose is reached.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    graph.PropertyChanged -= LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    graph.PropertyChanged -= LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    graph.PropertyChanged -= LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    graph.PropertyChanged -= LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    graph.PropertyChanged -= LightBindableGraph_PropertyChanged;
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
            var disposableDataContext = DataContext as IDisposable;
            if(disposableDataContext != null) {
                disposableDataContext.Dispose();
                // DataContext is cleared only when the graph was disposable.
                DataContext = null;
            }
        }

        /// <summary>
        /// IsLoaded is already true while Loaded is raised, so the control handlers only skip these
        /// setup assignments because of IsConfigurationBeingApplied.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Palettes = new List<ChartPalette>(Utilities.CreateEnumerable(new ChartPalette[] {
                ChartPalettes.Arctic,
                ChartPalettes.Autumn,
                ChartPalettes.Cold,
                ChartPalettes.Flower,
                ChartPalettes.Forest,
                ChartPalettes.Grayscale,
                ChartPalettes.Green,
                ChartPalettes.Ground,
                ChartPalettes.Lilac,
                ChartPalettes.Natural,
                ChartPalettes.Pastel,
                ChartPalettes.Rainbow,
                ChartPalettes.Spring,
                ChartPalettes.Summer,
                ChartPalettes.Warm,
            }));
            // A saved name is matched ignoring case; a missing or null setting makes Equals return
            // false, so Rainbow is used.
            var savedPalette = Palettes.FirstOrDefault(p => p.Name.Equals(App.Configuration.ReportingPalette, StringComparison.OrdinalIgnoreCase));
            if(savedPalette == null)
                Palette = ChartPalettes.Rainbow;
            else
                Palette = savedPalette;
            // Subscribing here, rather than in Produce, ties the subscription to the window's
            // lifetime. Window_Closed removes it.
            switch(DataContext) {
                case ILightBindableGraph<IViewEnumerationValue> graph:
                    graph.PropertyChanged += LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewInterest> graph:
                    graph.PropertyChanged += LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewItem> graph:
                    graph.PropertyChanged += LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewPeriod> graph:
                    graph.PropertyChanged += LightBindableGraph_PropertyChanged;
                    break;
                case ILightBindableGraph<IViewPerson> graph:
                    graph.PropertyChanged += LightBindableGraph_PropertyChanged;
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
            // The columns are built once from the current headers; later header changes arrive
            // through PropertyChanged.
            RefreshTableColumns();
            var configuration = GetCurrentConfiguration();
            if(configuration != null) {
                // Unlike the Configuration notification path, the stored values are only copied
                // into the controls here. RefreshViewConfiguration is not called, so nothing is
                // sent back to the graph on load.
                IsConfigurationBeingApplied = true;
                var newChartType = chartType.Items.Cast<RadComboBoxItem>().FirstOrDefault((i) => (string)i.Tag == configuration.ChartType);
                if(newChartType != null)
                    chartType.SelectedItem = newChartType;
                chartStacked.IsChecked = configuration.StackSeries;
                IsConfigurationBeingApplied = false;
            }
        }
    }
}
