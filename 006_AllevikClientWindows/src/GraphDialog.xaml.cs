/*
 * Shows a chart or table for a view in a modeless WPF window, backed by a bindable graph object
 * stored as the DataContext. Produce wraps one of five supported view kinds with
 * CreateBindableGraph and shows the window. Window_Loaded then restores the saved palette,
 * subscribes to the graph's PropertyChanged and category-header notifications, and applies the
 * graph's stored configuration to the chart-type and stacking controls. Every handler finds the
 * typed graph with the same five-way pattern switch and throws NotSupportedException for anything
 * else, including a null DataContext. IsConfigurationBeingApplied stops control handlers from
 * writing back to the graph while controls are set from a configuration. The static
 * RegisterClientProxy and UnregisterClientProxy methods watch the client's view list so that
 * dialogs are closed when their view is removed or monitoring stops.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Allevik;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// Interaction logic for GraphDialog.xaml
    /// </summary>
    public partial class GraphDialog : Window
    {
        #region Dependency Properties

        /// <summary>
        /// Identifies the <see cref="Palettes" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty PalettesProperty = DependencyProperty.Register(
            "Palettes",
            typeof(List<ChartPalette>),
            typeof(GraphDialog),
            new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="Palette" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register(
            "Palette",
            typeof(ChartPalette),
            typeof(GraphDialog),
            new PropertyMetadata(null));

        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the list of available chart palettes.
        /// </summary>
        public List<ChartPalette> Palettes
        {
            // Stays null, the metadata default, until Window_Loaded assigns the fixed list of
            // fifteen palettes.
            get { return (List<ChartPalette>)GetValue(PalettesProperty); }
            set { SetValue(PalettesProperty, value); }
        }

        /// <summary>
        /// Gets or sets the selected chart palette.
        /// </summary>
        public ChartPalette Palette
        {
            // Window_Loaded always assigns a non-null value, falling back to Rainbow, and
            // Palette_SelectionChanged reads its Name without a null check.
            get { return (ChartPalette)GetValue(PaletteProperty); }
            set { SetValue(PaletteProperty, value); }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphDialog" /> class.
        /// </summary>
        /// <returns>N/A</returns>
        public GraphDialog()
        {
            // Allow the designer to instantiate us
            InitializeComponent();
        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Handles the <see cref="FrameworkElement.Loaded" /> event of the <see cref="Window"/> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Populate the palette list
            Palettes = new List<ChartPalette>(Utilities.CreateEnumerable(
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
                ChartPalettes.Warm));

            // Select the previously saved palette
            var palette = Palettes.FirstOrDefault(p => p.Name.Equals(App.Configuration.ReportingPalette, StringComparison.OrdinalIgnoreCase));
            // The saved name is matched case-insensitively against the palette names, so "rainbow"
            // finds Rainbow; an unknown or unmatched name falls back to Rainbow rather than
            // leaving no palette selected.
            if (palette == null)
                this.Palette = ChartPalettes.Rainbow;
            else
                this.Palette = palette;

            // Hook up DataContext events and bind the category headers
            switch (this.DataContext)
            {
                // The first matching case wins, so an object implementing several of these
                // interfaces is handled as the earliest one listed. A null or unsupported
                // DataContext matches no type pattern and reaches the default case, so loading
                // fails unless the window was given a graph such as the one CreateBindableGraph
                // returns.
                case IBindableGraph<IViewEnumerationValue> graph:
                    graph.PropertyChanged += BindableGraph_PropertyChanged;
                    BindCategoryValues(graph.CategoryHeaders);
                    break;
                case IBindableGraph<IViewInterest> graph:
                    graph.PropertyChanged += BindableGraph_PropertyChanged;
                    BindCategoryValues(graph.CategoryHeaders);
                    break;
                case IBindableGraph<IViewItem> graph:
                    graph.PropertyChanged += BindableGraph_PropertyChanged;
                    BindCategoryValues(graph.CategoryHeaders);
                    break;
                case IBindableGraph<IViewPeriod> graph:
                    graph.PropertyChanged += BindableGraph_PropertyChanged;
                    BindCategoryValues(graph.CategoryHeaders);
                    break;
                case IBindableGraph<IViewPerson> graph:
                    graph.PropertyChanged += BindableGraph_PropertyChanged;
                    BindCategoryValues(graph.CategoryHeaders);
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }

            // Load the view configuration
            var configuration = GetCurrentConfiguration();
            // A null configuration leaves the chart-type and stacking controls in their XAML
            // state.
            if (configuration != null)
            {
                // While this flag is set, ChartType_SelectionChanged and the stacking
                // Checked/Unchecked handlers skip RefreshViewConfiguration, so restoring the
                // controls does not push each intermediate value back to the graph.
                this.IsConfigurationBeingApplied = true;
                // Combo items are matched by their string Tag against the stored ChartType with
                // ordinal equality; if no item matches, the current selection is kept.
                var selectedType = this.chartType.Items.Cast<RadComboBoxItem>().FirstOrDefault(i => (string)i.Tag == configuration.ChartType);
                if (selectedType != null)
                    this.chartType.SelectedItem = selectedType;
                // The stored boolean becomes the toggle's nullable IsChecked, so it is never left
                // indeterminate here.
                this.chartStacked.IsChecked = configuration.StackSeries;
                // Cleared only after both controls are set, so neither control change triggers a
                // refresh on its own.
                this.IsConfigurationBeingApplied = false;
            }
        }

        /// <summary>
        /// Handles the <see cref="INotifyPropertyChanged.PropertyChanged" /> event of the bindable graph object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="PropertyChangedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void BindableGraph_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both branches run through SmartInvoke on the window's Dispatcher at Send priority;
            // the null-conditional skips all handling when Dispatcher is null.
            this.Dispatcher?.SmartInvoke(() =>
            {
                // Rebind the category headers if they changed
                if (e.PropertyName == "CategoryHeaders")
                {
                    switch (this.DataContext)
                    {
                        case IBindableGraph<IViewEnumerationValue> graph:
                            BindCategoryValues(graph.CategoryHeaders);
                            break;
                        case IBindableGraph<IViewInterest> graph:
                            BindCategoryValues(graph.CategoryHeaders);
                            break;
                        case IBindableGraph<IViewItem> graph:
                            BindCategoryValues(graph.CategoryHeaders);
                            break;
                        case IBindableGraph<IViewPeriod> graph:
                            BindCategoryValues(graph.CategoryHeaders);
                            break;
                        case IBindableGraph<IViewPerson> graph:
                            BindCategoryValues(graph.CategoryHeaders);
                            break;
                        default:
                            throw new NotSupportedException("Unknown entity type");
                    }
                }

                // Update the view configuration if the configuration changed
                else if (e.PropertyName == "Configuration")
                {
                    var configuration = GetCurrentConfiguration();
                    if (configuration != null)
                    {
                        this.IsConfigurationBeingApplied = true;
                        var selectedType = this.chartType.Items.Cast<RadComboBoxItem>().FirstOrDefault(i => (string)i.Tag == configuration.ChartType);
                        if (selectedType != null)
                            this.chartType.SelectedItem = selectedType;
                        this.chartStacked.IsChecked = configuration.StackSeries;
                        this.IsConfigurationBeingApplied = false;
                        // One call pushes the restored chart type and stacking together, in place
                        // of the one call per control change that the suppressed handlers would
                        // have made.
                        RefreshViewConfiguration();
                    }
                }
            }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Gets the configuration for the current view.
        /// </summary>
        /// <returns>An <see cref="IBindableGraphConfiguration" /> object representing the current view if present in the configuration set; otherwise, <c>null</c>.</returns>
        private IBindableGraphConfiguration GetCurrentConfiguration()
        {
            // Returns the graph's Configuration unchanged, which may be null; Window_Loaded and
            // the Configuration branch above both test for that.
            switch (this.DataContext)
            {
                case IBindableGraph<IViewEnumerationValue> graph:
                    return graph.Configuration;
                case IBindableGraph<IViewInterest> graph:
                    return graph.Configuration;
                case IBindableGraph<IViewItem> graph:
                    return graph.Configuration;
                case IBindableGraph<IViewPeriod> graph:
                    return graph.Configuration;
                case IBindableGraph<IViewPerson> graph:
                    return graph.Configuration;
            }

            // Reached only when no case matched, which includes a null DataContext.
            throw new NotSupportedException("Unknown entity type");
        }

        /// <summary>
        /// Binds the category headers to the table columns.
        /// </summary>
        /// <param name="categoryHeaders">The category headers to bind.</param>
        /// <returns>N/A</returns>
        private void BindCategoryValues(LiveEnumerable<string> categoryHeaders)
        {
            // With null headers there is nothing to subscribe to, but the columns are still
            // rebuilt, giving just the optional delineation column and Total.
            if (categoryHeaders != null)
                ((INotifyCollectionChanged)categoryHeaders).CollectionChanged += CategoryHeaders_CollectionChanged;
            RefreshTableColumns();
        }

        /// <summary>
        /// Handles the <see cref="INotifyCollectionChanged.CollectionChanged" /> event of the category headers.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="NotifyCollectionChangedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void CategoryHeaders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to the header collection rebuilds the whole column set rather than
            // patching single columns, so column i always binds to data point i.
            this.Dispatcher?.SmartInvoke(() =>
            {
                RefreshTableColumns();
            }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Refreshes the columns of the <see cref="RadGridView" /> against the data in the bindable graph.
        /// </summary>
        /// <returns>N/A</returns>
        private void RefreshTableColumns()
        {
            // SeriesDelineationChoice is dereferenced in every case below, so the graph must
            // supply a non-null choice even when the delineation column is not shown.
            string delineationName = null;
            IList<string> categoryHeaders = null;
            switch (this.DataContext)
            {
                case IBindableGraph<IViewEnumerationValue> graph:
                    delineationName = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = graph.CategoryHeaders;
                    break;
                case IBindableGraph<IViewInterest> graph:
                    delineationName = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = graph.CategoryHeaders;
                    break;
                case IBindableGraph<IViewItem> graph:
                    delineationName = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = graph.CategoryHeaders;
                    break;
                case IBindableGraph<IViewPeriod> graph:
                    delineationName = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = graph.CategoryHeaders;
                    break;
                case IBindableGraph<IViewPerson> graph:
                    delineationName = graph.SeriesDelineationChoice.Name;
                    categoryHeaders = graph.CategoryHeaders;
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }

            // Add the delineation column
            var columns = new List<GridViewDataColumn>();
            // The leading column shows each row's Name under a header taken from the delineation
            // choice.
            if (this.delineateSeries.IsChecked.GetValueOrDefault())
            {
                columns.Add(new GridViewDataColumn
                {
                    Header = delineationName,
                    DataMemberBinding = new Binding("Name") { Mode = BindingMode.OneWay },
                    IsSortable = false
                });
            }

            // Add the categories (X values) as columns
            if (categoryHeaders != null)
            {
                // Header i binds to DataPoints[i] of each row, so a row's points must follow
                // header order. For example, headers Jan, Feb, Mar with delineation on give five
                // columns: the name column, Jan from DataPoints[0], Feb from DataPoints[1], Mar
                // from DataPoints[2], then Total.
                for (var i = 0; i < categoryHeaders.Count; i++)
                {
                    // FindResource throws if the converter resource cannot be found, so every
                    // numeric column, Total included, depends on that resource being defined for
                    // the window.
                    columns.Add(new GridViewDataColumn
                    {
                        Header = categoryHeaders[i],
                        HeaderTextAlignment = TextAlignment.Right,
                        DataMemberBinding = new Binding($"DataPoints[{i}].TypedValue") { Mode = BindingMode.OneWay, Converter = (IValueConverter)this.FindResource("EducatedGuessChartValueConverter") },
                        TextAlignment = TextAlignment.Right,
                        IsSortable = false
                    });
                }
            }

            // Add the column totals
            columns.Add(new GridViewDataColumn
            {
                Header = "Total",
                HeaderTextAlignment = TextAlignment.Right,
                DataMemberBinding = new Binding("TypedTotalValue") { Mode = BindingMode.OneWay, Converter = (IValueConverter)this.FindResource("EducatedGuessChartValueConverter") },
                TextAlignment = TextAlignment.Right,
                IsSortable = false
            });

            // Populate the grid
            this.chartTable.FrozenColumnCount = 0;
            // The frozen count is set to zero before the columns are cleared and raised to 1 only
            // after the new columns are in place, so the frozen column is always the leading name
            // column of the current set.
            this.chartTable.Columns.Clear();
            foreach (var column in columns)
                this.chartTable.Columns.Add(column);
            // Freezing keeps the series name column visible when the category columns scroll
            // horizontally; without delineation nothing is frozen.
            if (this.delineateSeries.IsChecked.GetValueOrDefault())
                this.chartTable.FrozenColumnCount = 1;
        }

        /// <summary>
        /// Handles the <see cref="Window.Closed" /> event of the <see cref="Window"/> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="EventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Clear and dispose of the data context
            if (this.DataContext is IDisposable disposable)
            {
                // The graph is disposed only if it implements IDisposable, and DataContext is
                // cleared after disposal so bindings no longer point at the disposed object.
                disposable.Dispose();
                this.DataContext = null;
            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click" /> event of the <see cref="Button" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void SwapDelineations_Click(object sender, RoutedEventArgs e)
        {
            // The swap itself happens in the graph; the window only updates its columns through
            // the graph's PropertyChanged and collection notifications handled above.
            switch (this.DataContext)
            {
                case IBindableGraph<IViewEnumerationValue> graph:
                    graph.SwapDelineations();
                    break;
                case IBindableGraph<IViewInterest> graph:
                    graph.SwapDelineations();
                    break;
                case IBindableGraph<IViewItem> graph:
                    graph.SwapDelineations();
                    break;
                case IBindableGraph<IViewPeriod> graph:
                    graph.SwapDelineations();
                    break;
                case IBindableGraph<IViewPerson> graph:
                    graph.SwapDelineations();
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        #endregion
        #region Static Methods

        /// <summary>
        /// Presents this window modelessly with the specified DataContext.
        /// </summary>
        /// <param name="view">The view to render.</param>
        /// <returns>N/A</returns>
        public static void Produce(IViewBase view)
        {
            // DataContext is set before Show so that Window_Loaded sees the graph. An unsupported
            // view throws inside CreateBindableGraph before any window is created.
            var dlg = new GraphDialog
            {
                DataContext = CreateBindableGraph(view)
            };
            // Show is modeless, so Produce returns immediately and the window lives on until it is
            // closed by the user or by the static handlers below.
            dlg.Show();
        }

        /// <summary>
        /// Creates an appropriate bindable graph for the view specified.
        /// </summary>
        /// <param name="view">The view for which to create a bindable graph.</param>
        /// <returns>An <see cref="IBindableGraph{TEntity}" /> representing the specified view.</returns>
        private static object CreateBindableGraph(IViewBase view)
        {
            // The return type is object, so every consumer recovers the typed graph with the same
            // five-way pattern switch used throughout this class.
            switch (view)
            {
                case IView<IViewEnumerationValue> enumerationView:
                    return BindableGraph<IViewEnumerationValue>.Create(enumerationView);
                case IView<IViewInterest> interestView:
                    return BindableGraph<IViewInterest>.Create(interestView);
                case IView<IViewItem> itemView:
                    return BindableGraph<IViewItem>.Create(itemView);
                case IView<IViewPeriod> periodView:
                    return BindableGraph<IViewPeriod>.Create(periodView);
                case IView<IViewPerson> personView:
                    return BindableGraph<IViewPerson>.Create(personView);
            }

            // Reached when the view matches none of the five entity kinds, including a null view.
            throw new NotSupportedException("Unknown entity type");
        }

        /// <summary>
        /// Registers the client proxy with the static instance of this type for view and availability monitoring.
        /// </summary>
        /// <returns>N/A</returns>
        public static void RegisterClientProxy()
        {
            ((INotifyCollectionChanged)App.ClientProxy.AllViews).CollectionChanged += AllViews_CollectionChanged;
        }

        /// <summary>
        /// Unregisters the client proxy with the static instance of this type to cease view and availability monitoring.
        /// </summary>
        /// <returns>N/A</returns>
        public static void UnregisterClientProxy()
        {
            // During shutdown Application.Current or its Dispatcher may be null, and then the
            // method returns without unsubscribing or closing anything.
            var app = System.Windows.Application.Current;
            if (app == null)
                return;

            var dispatcher = app.Dispatcher;
            if (dispatcher == null)
                return;

            // Runs on the application dispatcher at Send priority: it stops watching AllViews,
            // then closes every open GraphDialog, and each Close runs Window_Closed, which
            // disposes that dialog's graph.
            dispatcher.SmartInvoke(() =>
            {
                ((INotifyCollectionChanged)App.ClientProxy.AllViews).CollectionChanged -= AllViews_CollectionChanged;
                foreach (var window in System.Windows.Application.Current.Windows.OfType<GraphDialog>())
                    window.Close();
            }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Handles the view removed event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private static void AllViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only changes that carry OldItems, such as a removal or replacement, can close
            // dialogs; a Reset notification has no OldItems, so it closes nothing.
            if (e.OldItems != null)
            {
                // Removed items are cast to IViewBase, and each open dialog is closed when its
                // graph's View is among them by default equality.
                var removedViews = e.OldItems.Cast<IViewBase>();
                foreach (GraphDialog dlg in System.Windows.Application.Current.Windows.OfType<GraphDialog>())
                {
                    switch (dlg.DataContext)
                    {
                        case IBindableGraph<IViewEnumerationValue> graph:
                            if (removedViews.Contains(graph.View))
                                dlg.Close();
                            break;
                        case IBindableGraph<IViewInterest> graph:
                            if (removedViews.Contains(graph.View))
                                dlg.Close();
                            break;
                        case IBindableGraph<IViewItem> graph:
                            if (removedViews.Contains(graph.View))
                                dlg.Close();
                            break;
                        case IBindableGraph<IViewPeriod> graph:
                            if (removedViews.Contains(graph.View))
                                dlg.Close();
                            break;
                        case IBindableGraph<IViewPerson> graph:
                            if (removedViews.Contains(graph.View))
                                dlg.Close();
                            break;
                        default:
                            // Any open GraphDialog whose DataContext is not one of the five graph
                            // types makes this handler throw.
                            throw new NotSupportedException();
                    }
                }
            }
        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Handles the <see cref="RadComboBox.SelectionChanged" /> event of the chart type <see cref="RadComboBox" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="SelectionChangedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void ChartType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent applies the XAML selection,
            // before a DataContext exists; the IsLoaded check ignores those early events.
            if (this.IsLoaded)
            {
                // Turn off the delineate series option if switching to a doughnut or pie, because both chart types are self-delineating
                if (this.delineateSeries.IsChecked.GetValueOrDefault() && new[] { this.chartTypeDoughnut, this.chartTypePie }.Contains(this.chartType.SelectedItem))
                {
                    // Delineation is turned off whenever the new selection is the doughnut or pie
                    // item, even while a configuration is being applied.
                    this.delineateSeries.IsChecked = false;
                }

                // Suppressed during configuration application because the Configuration branch of
                // BindableGraph_PropertyChanged refreshes once after all controls are set.
                if (!IsConfigurationBeingApplied)
                    RefreshViewConfiguration();
            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click" /> event of the <see cref="Button" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Get all of the formats
            Dictionary<string, string> formats;
            // All formats are generated even when only an image is copied; the table path expects
            // the dictionary to contain "Csv" and "Tsv" keys, and a missing key throws
            // KeyNotFoundException.
            switch (this.DataContext)
            {
                case IBindableGraph<IViewEnumerationValue> graph:
                    formats = graph.GenerateAllFormats();
                    break;
                case IBindableGraph<IViewInterest> graph:
                    formats = graph.GenerateAllFormats();
                    break;
                case IBindableGraph<IViewItem> graph:
                    formats = graph.GenerateAllFormats();
                    break;
                case IBindableGraph<IViewPeriod> graph:
                    formats = graph.GenerateAllFormats();
                    break;
                case IBindableGraph<IViewPerson> graph:
                    formats = graph.GenerateAllFormats();
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }

            var data = new DataObject();
            // Chart modes copy a bitmap; table mode copies text only.
            if (this.chartType.SelectedItem != this.chartTypeTable)
            {
                // Get a copy of the visual's display as a bitmap
                this.title.Visibility = Visibility.Visible;
                // The title is made visible for the capture and collapsed again afterwards;
                // App.DoEvents runs between the visibility change and the rendering, so the render
                // is taken after that change has had a chance to be processed.
                App.DoEvents();
                data.SetImage(App.GetRenderedVisual(this.visualCapture));
                this.title.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Add CSV and TSV strings representing the data to the clipboard
                data.SetText(formats["Csv"], TextDataFormat.CommaSeparatedValue);
                // TSV goes in as plain text and CSV under the comma-separated format, so a paste
                // target can pick whichever form it understands.
                data.SetText(formats["Tsv"], TextDataFormat.Text);
            }

            // Put the data on the clipboard
            Clipboard.SetDataObject(data);
        }

        /// <summary>
        /// Handles the <see cref="Button.Click" /> event of the <see cref="Button" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow = this;
            var dlg = new System.Windows.Controls.PrintDialog();
            // Printing happens only when the dialog returns true; the window Title is passed to
            // PrintVisual as the print job description.
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                this.title.Visibility = Visibility.Visible;
                App.DoEvents();
                dlg.PrintVisual(this.visualCapture, this.Title);
                this.title.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click" /> event of the <see cref="Button" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Chart modes export a rendered image; table mode exports the data as text.
            if (this.chartType.SelectedItem != this.chartTypeTable)
            {
                // Display the save dialog for writing the export
                var dlg = new SaveFileDialog
                {
                    Title = "Save Chart as...",
                    FileName = this.Title,
                    Filter = "BMP (Device-Independent Bitmap)|*.bmp|GIF (Graphics Interchange Format)|*.gif|JPEG (Joint Photographic Experts Group)|*.jpg;*.jpe;*.jpeg|PNG (Portable Network Graphics)|*.png|TIFF (Tagged Image File Format)|*.tiff|All Supported Formats|*.bmp;*.gif;*.jpg;*.jpe;*.jpeg;*.png;*.tiff|All Files|*.*",
                    FilterIndex = 3
                };
                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    // Determine the bitmap format to use
                    BitmapEncoder encoder;
                    // FilterIndex is 1-based and follows the filter string: 1 BMP, 2 GIF, 3 JPEG
                    // (preselected), 4 PNG, 5 TIFF. Index 6 (All Supported) and 7 (All Files) fall
                    // to the default case, which picks the encoder from the extension, so
                    // "chart.gif" gives GIF and "chart.txt" gives PNG.
                    switch (dlg.FilterIndex)
                    {
                        case 1:
                            encoder = new BmpBitmapEncoder();
                            break;
                        case 2:
                            encoder = new GifBitmapEncoder();
                            break;
                        case 3:
                            // 100 is the top of the encoder's 1–100 quality range; the JPEG chosen
                            // by extension in the default case keeps the encoder's default
                            // quality.
                            encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                            break;
                        case 4:
                            encoder = new PngBitmapEncoder();
                            break;
                        case 5:
                            encoder = new TiffBitmapEncoder();
                            break;
                        default:
                            string extension = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                            if (extension == ".bmp")
                                encoder = new BmpBitmapEncoder();
                            else if (extension == ".gif")
                                encoder = new GifBitmapEncoder();
                            else if (new[] { ".jpg", ".jpe", ".jpeg" }.Contains(extension))
                                encoder = new JpegBitmapEncoder();
                            else if (extension == ".tiff")
                                encoder = new TiffBitmapEncoder();
                            else
                                encoder = new PngBitmapEncoder();
                            break;
                    }

                    // Save the visual's display as a bitmap
                    this.title.Visibility = Visibility.Visible;
                    App.DoEvents();
                    // A single frame is rendered while the title is visible, then the title is
                    // collapsed again before the file is written.
                    encoder.Frames.Add(BitmapFrame.Create(App.GetRenderedVisual(this.visualCapture)));
                    this.title.Visibility = Visibility.Collapsed;
                    // FileMode.Create replaces an existing file, and FileShare.Read lets other
                    // readers open it while it is being written.
                    using (var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        encoder.Save(fs);
                    }
                }
            }
            else
            {
                // Determine the name to use
                string name;
                // The graph's Title becomes the suggested file name, after reserved file-system
                // characters are removed, and the HTML page title.
                switch (this.DataContext)
                {
                    case IBindableGraph<IViewEnumerationValue> graph:
                        name = graph.Title;
                        break;
                    case IBindableGraph<IViewInterest> graph:
                        name = graph.Title;
                        break;
                    case IBindableGraph<IViewItem> graph:
                        name = graph.Title;
                        break;
                    case IBindableGraph<IViewPeriod> graph:
                        name = graph.Title;
                        break;
                    case IBindableGraph<IViewPerson> graph:
                        name = graph.Title;
                        break;
                    default:
                        throw new NotSupportedException();
                }

                // Display the save dialog for writing the export
                var dlg = new SaveFileDialog
                {
                    Title = "Save Table as...",
                    FileName = App.RemoveReservedFileSystemChars(name),
                    Filter = "CSV (Comma-Separated Format)|*.csv|HTML (Hypertext Markup Language)|*.html;*.htm|RTF (Rich Text Format)|*.rtf|TSV (Tab-Separated Format)|*.tsv|All Supported Formats|*.csv;*.tsv;*.html;*.rtf|All Files|*.*",
                    FilterIndex = 1
                };
                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    // Determine the format of the file to export
                    int format = dlg.FilterIndex;
                    // Table filter indices are 1 CSV, 2 HTML, 3 RTF, 4 TSV, 5 All Supported, 6 All
                    // Files. Above 4 the format comes from the extension, so "table.htm" maps to 2
                    // and "table.txt" maps to 1, CSV.
                    if (format > 4)
                    {
                        string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                        if (new[] { ".html", ".htm" }.Contains(ext))
                            format = 2;
                        else if (ext == ".rtf")
                            format = 3;
                        else if (ext == ".tsv")
                            format = 4;
                        else
                            format = 1;
                    }

                    // Generate the text file
                    string data;
                    // Any format value other than 2, 3 or 4 produces CSV.
                    switch (format)
                    {
                        case 2:
                            string html;
                            switch (this.DataContext)
                            {
                                case IBindableGraph<IViewEnumerationValue> graph:
                                    html = graph.GenerateHtml();
                                    break;
                                case IBindableGraph<IViewInterest> graph:
                                    html = graph.GenerateHtml();
                                    break;
                                case IBindableGraph<IViewItem> graph:
                                    html = graph.GenerateHtml();
                                    break;
                                case IBindableGraph<IViewPeriod> graph:
                                    html = graph.GenerateHtml();
                                    break;
                                case IBindableGraph<IViewPerson> graph:
                                    html = graph.GenerateHtml();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }

                            // Only the title is HTML-encoded, so characters like < or & in the
                            // name cannot break the head; the graph's HTML is placed in the body
                            // as returned.
                            data = "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n    <title>" + System.Net.WebUtility.HtmlEncode(name) + "</title>\r\n</head>\r\n<body>\r\n" + html + "\r\n</body>\r\n</html>";
                            break;
                        case 3:
                            switch (this.DataContext)
                            {
                                case IBindableGraph<IViewEnumerationValue> graph:
                                    data = graph.GenerateRtf();
                                    break;
                                case IBindableGraph<IViewInterest> graph:
                                    data = graph.GenerateRtf();
                                    break;
                                case IBindableGraph<IViewItem> graph:
                                    data = graph.GenerateRtf();
                                    break;
                                case IBindableGraph<IViewPeriod> graph:
                                    data = graph.GenerateRtf();
                                    break;
                                case IBindableGraph<IViewPerson> graph:
                                    data = graph.GenerateRtf();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            break;
                        case 4:
                            switch (this.DataContext)
                            {
                                case IBindableGraph<IViewEnumerationValue> graph:
                                    data = graph.GenerateTsv();
                                    break;
                                case IBindableGraph<IViewInterest> graph:
                                    data = graph.GenerateTsv();
                                    break;
                                case IBindableGraph<IViewItem> graph:
                                    data = graph.GenerateTsv();
                                    break;
                                case IBindableGraph<IViewPeriod> graph:
                                    data = graph.GenerateTsv();
                                    break;
                                case IBindableGraph<IViewPerson> graph:
                                    data = graph.GenerateTsv();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            break;
                        default:
                            switch (this.DataContext)
                            {
                                case IBindableGraph<IViewEnumerationValue> graph:
                                    data = graph.GenerateCsv();
                                    break;
                                case IBindableGraph<IViewInterest> graph:
                                    data = graph.GenerateCsv();
                                    break;
                                case IBindableGraph<IViewItem> graph:
                                    data = graph.GenerateCsv();
                                    break;
                                case IBindableGraph<IViewPeriod> graph:
                                    data = graph.GenerateCsv();
                                    break;
                                case IBindableGraph<IViewPerson> graph:
                                    data = graph.GenerateCsv();
                                    break;
                                default:
                                    throw new NotSupportedException("Unknown entity type");
                            }
                            break;
                    }

                    // Write the file
                    using (var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        // StreamWriter created this way writes UTF-8 without a byte-order mark,
                        // and disposing it also closes the underlying file stream.
                        using (var writer = new StreamWriter(fs))
                        {
                            writer.Write(data);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="RadComboBox.SelectionChanged" /> event of the palette <see cref="RadComboBox" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="SelectionChangedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void Palette_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The name is persisted as soon as the palette changes, so the next GraphDialog
            // selects it in Window_Loaded.
            App.Configuration.ReportingPalette = this.Palette.Name;
        }

        #endregion
        #region Utility Methods

        /// <summary>
        /// Indicates if the view configuration is being applied.
        /// </summary>
        private bool IsConfigurationBeingApplied { get; set; }

        /// <summary>
        /// Refreshes the view configuration.
        /// </summary>
        /// <returns>N/A</returns>
        private void RefreshViewConfiguration()
        {
            // The chart type is the selected item's Tag, or null when nothing is selected or the
            // item is not a FrameworkElement; an unchecked or indeterminate stacking toggle counts
            // as false.
            switch (this.DataContext)
            {
                case IBindableGraph<IViewEnumerationValue> graph:
                    graph.RefreshViewConfiguration((this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewInterest> graph:
                    graph.RefreshViewConfiguration((this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewItem> graph:
                    graph.RefreshViewConfiguration((this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewPeriod> graph:
                    graph.RefreshViewConfiguration((this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewPerson> graph:
                    graph.RefreshViewConfiguration((this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click" /> event of the <see cref="Button"/> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void AddPreset_Click(object sender, RoutedEventArgs e)
        {
            // The input box is prefilled with the selected preset's name. The validator accepts a
            // name that matches no existing preset case-insensitively, with null entries and names
            // skipped, and otherwise accepts only when the user confirms the overwrite with OK.
            // For example, typing "monthly" while "Monthly" exists triggers the warning.
            string name = InputBoxDialog.Present(
                this,
                "Add/Update Preset",
                "Enter the name of a new preset to add or the name of an existing preset to update.",
                ((IBindableGraphConfiguration)this.configurations.SelectedItem)?.Name,
                dlg => !this.configurations.Items.Cast<IBindableGraphConfiguration>().Any(c => c?.Name?.Equals(dlg.ResultText, StringComparison.OrdinalIgnoreCase) ?? false) || MessageDialog.Present(dlg, "There is already a preset with that name. If you continue, its settings will be will be discarded and replaced with the current settings.", "Update Preset Confirmation", MessageBoxImage.Warning, MessageBoxResult.Cancel, false) == MessageBoxResult.OK);
            // A null or blank result adds nothing.
            if (string.IsNullOrWhiteSpace(name))
                return;

            // The preset is built from the current chart-type Tag and stacking state, read the
            // same way as in RefreshViewConfiguration.
            switch (this.DataContext)
            {
                case IBindableGraph<IViewEnumerationValue> graph:
                    graph.AddConfiguration(name, (this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewInterest> graph:
                    graph.AddConfiguration(name, (this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewItem> graph:
                    graph.AddConfiguration(name, (this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewPeriod> graph:
                    graph.AddConfiguration(name, (this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                case IBindableGraph<IViewPerson> graph:
                    graph.AddConfiguration(name, (this.chartType.SelectedItem as FrameworkElement)?.Tag as string, this.chartStacked.IsChecked.GetValueOrDefault());
                    break;
                default:
                    throw new NotSupportedException("Unknown entity type");
            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click" /> event of the <see cref="Button" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the confirmation returns OK; the preset is identified by
            // the combo's displayed Text, not by its SelectedItem.
            if (MessageDialog.Present(this, "If you continue, the currently selected preset will be permanently deleted.", "Delete Preset Confirmation", MessageBoxImage.Warning, MessageBoxResult.Cancel, false) == MessageBoxResult.OK)
            {
                switch (this.DataContext)
                {
                    case IBindableGraph<IViewEnumerationValue> graph:
                        graph.DeleteConfiguration(this.configurations.Text);
                        break;
                    case IBindableGraph<IViewInterest> graph:
                        graph.DeleteConfiguration(this.configurations.Text);
                        break;
                    case IBindableGraph<IViewItem> graph:
                        graph.DeleteConfiguration(this.configurations.Text);
                        break;
                    case IBindableGraph<IViewPeriod> graph:
                        graph.DeleteConfiguration(this.configurations.Text);
                        break;
                    case IBindableGraph<IViewPerson> graph:
                        graph.DeleteConfiguration(this.configurations.Text);
                        break;
                    default:
                        throw new NotSupportedException("Unknown entity type");
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="RadToggleButton.Checked" /> event of the <see cref="RadToggleButton" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void ChartStacked_Checked(object sender, RoutedEventArgs e)
        {
            // Like ChartType_SelectionChanged, this pushes the new stacking state to the graph
            // only after load and outside configuration application.
            if (this.IsLoaded && !IsConfigurationBeingApplied)
                RefreshViewConfiguration();
        }

        /// <summary>
        /// Handles the <see cref="RadToggleButton.Unchecked" /> event of the <see cref="RadToggleButton" /> object.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">A <see cref="RoutedEventArgs"/> detailing the event parameters.</param>
        /// <returns>N/A</returns>
        private void ChartStacked_Unchecked(object sender, RoutedEventArgs e)
        {
            // Mirrors the Checked handler so that unchecking also reaches the graph, where
            // GetValueOrDefault turns the toggle state into false.
            if (this.IsLoaded && !IsConfigurationBeingApplied)
                RefreshViewConfiguration();
        }

        #endregion
    }
}
