/*
 * Presents one entity view (attributes, enumeration values, interests, items, periods or people)
 * as a sortable WPF list and passes user actions to the view object and the client proxy.
 * Assigning ViewBase builds a grid column for each visible view column and subscribes to three
 * change streams: the view's property changes, its column collection, and the grid's own column
 * collection. Column reordering, column show/hide and header-click sorting are mirrored into the
 * view. The view's SortColumnIndex and SortDescending then drive the list's SortDescriptions, and
 * the IgnoreViewSortPropertyChanges flag stops index-only updates from sorting again. Most command
 * handlers branch on the view's entity type and send the selected entities' ids to an editor
 * dialog or to App.ClientProxy.
 */
namespace Allevik.Client.Windows
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Microsoft.Win32;
    using Allevik.Client.Views;
    using Allevik.Client.Views.Entities;
    using Telerik.Windows;
    using Telerik.Windows.Controls;
    using GridViewColumn = System.Windows.Controls.GridViewColumn;

    public partial class View : UserControl
    {
        public View()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Registers ViewBase. Its change callback fills the grid with the view's visible columns
        /// in their current order and then hooks the view, its column list and the grid's columns.
        /// The callback treats the new value as an IViewBase and requires its ViewColumns to
        /// implement INotifyCollectionChanged, because the cast below is unconditional.
        /// </summary>
        public static readonly DependencyProperty ViewBaseProperty = DependencyProperty.Register(
            nameof(View.ViewBase),
            typeof(IViewBase),
            typeof(View),
            new PropertyMetadata(
                null,
                (sender, e) =>
                {
                    var view = sender as View;

                    var viewBase = e.NewValue as IViewBase;

                    // Hidden view columns get no grid column here. They are added later only
                    // through Column_Checked or a collection change that brings in a visible
                    // column.
                    foreach (var viewColumn in viewBase.ViewColumns.Where(vc => vc.IsVisible))
                    {
                        view.AddGridViewColumn(viewColumn);
                    }

                    // After these subscriptions, later sort-property changes, column additions and
                    // removals, and user drags of grid columns all flow back through the handlers
                    // below.
                    viewBase.PropertyChanged += view.View_PropertyChanged;

                    ((System.Collections.Specialized.INotifyCollectionChanged)viewBase.ViewColumns).CollectionChanged += view.ViewColumns_CollectionChanged;

                    view.gridView.Columns.CollectionChanged += view.GridView_Columns_CollectionChanged;
                }));

        public IViewBase ViewBase
        {
            get { return (IViewBase)this.GetValue(View.ViewBaseProperty); }
            set { this.SetValue(View.ViewBaseProperty, value); }
        }

        /// <summary>
        /// When true, the control acts as a picker. Return or a left click commits the current
        /// selection through SelectionCommitted, Up and Down in the search box move the selection,
        /// and the second quick-search box is the one given focus.
        /// </summary>
        public static readonly DependencyProperty ForSelectionProperty = DependencyProperty.Register(
            nameof(View.ForSelection),
            typeof(bool),
            typeof(View),
            new PropertyMetadata(false));
        /// <summary>
        /// Set only around assignments to ViewBase.SortColumnIndex that just re-point the index at
        /// the same logical column after a reorder or header click. While it is set,
        /// View_PropertyChanged and the first layout pass skip re-sorting.
        /// </summary>
        private bool IgnoreViewSortPropertyChanges;
        /// <summary>
        /// These two dictionaries form a two-way map between view columns and the grid columns
        /// built for them. Entries are always added and removed as a pair, and a view column is
        /// only in the map while its grid column is shown.
        /// </summary>
        private Dictionary<IViewColumn, GridViewColumn> GridViewColumns = new Dictionary<IViewColumn, GridViewColumn>();
        private Dictionary<GridViewColumn, IViewColumn> ViewColumns = new Dictionary<GridViewColumn, IViewColumn>();
        /// <summary>
        /// Direction last applied by Sort. A second click on the same header flips it, so ascending
        /// becomes descending and then ascending again.
        /// </summary>
        private ListSortDirection LastDirection;
        /// <summary>
        /// Header of the column the list is currently sorted by, as found by Sort. Comparing it
        /// with the clicked header decides whether a click toggles the direction or starts
        /// ascending.
        /// </summary>
        private GridViewColumnHeader LastHeaderClicked;

        public bool ForSelection
        {
            get { return (bool)this.GetValue(View.ForSelectionProperty); }
            set { this.SetValue(View.ForSelectionProperty, value); }
        }

        public string EntityTypeName
        {
            get
            {
                return this.ViewBase.EntityType.Name;
            }
        }

        public static readonly DependencyProperty SelectedEntityProperty = DependencyProperty.Register(
            nameof(View.SelectedEntity),
            typeof(object),
            typeof(View));

        public object SelectedEntity
        {
            get { return this.GetValue(View.SelectedEntityProperty); }
            set { this.SetValue(View.SelectedEntityProperty, value); }
        }

        /// <summary>
        /// Raised in selection mode when the user confirms the highlighted entity with Return in
        /// the search box or a left-button release on the list.
        /// </summary>
        public event EventHandler SelectionCommitted;

        protected virtual void OnSelectionCommitted(EventArgs e)
        {
            this.SelectionCommitted?.Invoke(this, e);
        }

        /// <summary>
        /// When true, a double-click on the list raises SelectedEntityDoubleClicked instead of
        /// opening the modify editor for the selection.
        /// </summary>
        public static readonly DependencyProperty CustomSelectedEntityDoubleClickProperty = DependencyProperty.Register(
            nameof(View.CustomSelectedEntityDoubleClick),
            typeof(bool),
            typeof(View),
            new PropertyMetadata(false));

        public bool CustomSelectedEntityDoubleClick
        {
            get { return (bool)this.GetValue(View.CustomSelectedEntityDoubleClickProperty); }
            set { this.SetValue(View.CustomSelectedEntityDoubleClickProperty, value); }
        }

        public event RoutedEventHandler SelectedEntityDoubleClicked;

        private void OnSelectedEntityDoubleClicked(RoutedEventArgs e)
        {
            this.SelectedEntityDoubleClicked?.Invoke(this, e);
        }

        /// <summary>
        /// One-shot timer that delays the quick search. It is replaced on every keystroke, so only
        /// the last text typed within 500 ms is searched.
        /// </summary>
        private Timer QuickSearchTimer;

        /// <summary>
        /// Reacts to view property changes. Only SortColumnIndex and SortDescending lead to work,
        /// and the sort is re-applied from the view's current values instead of from the event
        /// data.
        /// </summary>
        private void View_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The view may raise PropertyChanged on any thread, but the list can only be touched
            // on its dispatcher thread. In that case the same handler is queued there with the
            // original arguments and this call returns.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new EventHandler<PropertyChangedEventArgs>(this.View_PropertyChanged), DispatcherPriority.Normal, sender, e);
                return;
            }

            // Live sorting makes the list re-position items whose sorted property changes, instead
            // of only sorting when the sort descriptions are rebuilt.
            this.listView.Items.IsLiveSorting = true;

            if (!this.IgnoreViewSortPropertyChanges)
            {
                if
                (
                    e.PropertyName == nameof(IViewBase.SortColumnIndex) ||
                    e.PropertyName == nameof(IViewBase.SortDescending)
                )
                {
                    this.ApplyViewSort();
                }
            }
        }

        /// <summary>
        /// Copies the view's sort state into the list. SortDescending selects the direction, and an
        /// index outside the view's columns (for example -1) leaves the list unsorted because Sort
        /// clears the old descriptions first.
        /// </summary>
        private void ApplyViewSort()
        {
            // The designer has no live view to read sort settings from.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            this.Sort(this.ViewBase.SortColumnIndex, this.ViewBase.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending);
        }

        /// <summary>
        /// Keeps the grid in step with additions and removals in the view's column list. Work is
        /// queued to the dispatcher because gridView may only be changed on its own thread.
        /// </summary>
        private void ViewColumns_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Ignore re-ordering operations.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
            {
                return;
            }

            // A Replace adds the new visible items and removes the old ones. A Reset carries
            // neither NewItems nor OldItems, so it adds and removes nothing.
            this.Dispatcher.InvokeAsync
            (
                () =>
                {
                    // New columns are appended at the grid's right end without moving them in the
                    // view, because changedByUser stays false.
                    var newViewColumns = (e.NewItems ?? new object[0]).Cast<IViewColumn>().Where(v => v.IsVisible).ToArray();
                    var removedViewColumns = (e.OldItems ?? new object[0]).Cast<IViewColumn>().ToArray();

                    foreach (var viewColumn in newViewColumns)
                    {
                        this.AddGridViewColumn(viewColumn, false);
                    }
                    foreach (var viewColumn in removedViewColumns)
                    {
                        this.RemoveGridViewColumn(viewColumn);
                    }
                }
            );
        }

        /// <summary>
        /// Mirrors a user drag of a grid column header into the view's column order. Only Move
        /// actions matter, since additions and removals come from this control itself.
        /// </summary>
        private void GridView_Columns_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
            {
                // The sort is tracked by index, so the sorted column is captured as an object
                // before the move and its index is looked up again afterwards. With columns [A, B,
                // C] sorted by C (index 2), moving C to the front gives [C, A, B], and
                // SortColumnIndex becomes 0.
                var activeColumn = default(IViewColumn);

                if (this.ViewBase.SortColumnIndex >= 0)
                {
                    activeColumn = this.ViewBase.ViewColumns[this.ViewBase.SortColumnIndex];
                }

                // The moved grid column is mapped back to its view column to find its position in
                // the full view list. NewStartingIndex is its new position among the displayed
                // grid columns and is passed as given. The move runs under the view's column lock.
                lock (this.ViewBase.ViewColumnsLock)
                {
                    this.ViewBase.MoveColumn(this.ViewBase.ViewColumns.IndexOf(this.ViewColumns[(GridViewColumn)e.NewItems[0]]), e.NewStartingIndex);
                }

                // The index is rewritten with the flag set, so the list keeps its current sort
                // instead of rebuilding it for what is still the same column.
                if (activeColumn != null)
                {
                    this.IgnoreViewSortPropertyChanges = true;
                    this.ViewBase.SortColumnIndex = this.ViewBase.ViewColumns.IndexOf(activeColumn);
                    this.IgnoreViewSortPropertyChanges = false;
                }
            }
        }

        /// <summary>
        /// Runs when the user ticks a column in the show/hide menu. The menu item's DataContext
        /// must be the IViewColumn it stands for.
        /// </summary>
        private void Column_Checked(object sender, RoutedEventArgs e)
        {
            var viewColumn = (IViewColumn)((RadMenuItem)sender).DataContext;

            // The export and the saved view read IsVisible.
            viewColumn.IsVisible = true;
            this.AddGridViewColumn(viewColumn, true);
        }

        /// <summary>
        /// Builds and shows a grid column for a view column, unless one is already mapped. The
        /// property's CLR type picks both the cell template and the header style and template. The
        /// column's header and width are bound to the view column, and the pair is recorded in both
        /// dictionaries. When changedByUser is true, the view column is also moved to the end of
        /// the view's list to match where the grid put it.
        /// </summary>
        private void AddGridViewColumn(IViewColumn viewColumn, bool changedByUser = false)
        {
            // Guards against a second grid column for the same view column, for example when a
            // tick and a collection change both report it.
            if (!this.GridViewColumns.ContainsKey(viewColumn))
            {
                var property = viewColumn.Property;
                var propertyType = property.PropertyType;
                var viewPropertyAttribute = property.GetCustomAttributes(typeof(ViewPropertyAttribute), true).Cast<ViewPropertyAttribute>().FirstOrDefault();
                var bindingPath = property.Name;

                // Indexed columns bind through an indexer. A property Values with indexers 2 and 5
                // gives the path Values[2,5], and Sort builds the same path so sorting uses the
                // displayed value.
                if (viewColumn.Indexers.Length > 0)
                {
                    bindingPath = bindingPath + "[" + string.Join(",", viewColumn.Indexers) + "]";
                }

                {
                    var gridViewColumn = new GridViewColumn();

                    string xaml;

                    // Each branch builds a one-TextBlock template in a string.Format pattern.
                    // Doubled braces become single braces, and {0} is later replaced by the
                    // binding path. Booleans pass through YesNoValueConverter and are centred.
                    if (propertyType == typeof(bool))
                    {
                        if (viewPropertyAttribute != null && !string.IsNullOrWhiteSpace(viewPropertyAttribute.Format))
                        {
                            // A ViewProperty format is added through StringFormat={}{0:format}.
                            // The leading {} keeps XAML from reading the format as a markup
                            // extension.
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, Converter={{StaticResource YesNoValueConverter}}, StringFormat={{}}{{0:" + viewPropertyAttribute.Format + "}}}}\" HorizontalAlignment=\"Center\" /></DataTemplate>";
                        }
                        else
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, Converter={{StaticResource YesNoValueConverter}}}}\" HorizontalAlignment=\"Center\" /></DataTemplate>";
                        }
                        gridViewColumn.HeaderContainerStyle = this.FindResource("BooleanColumnHeaderStyle") as Style;
                        gridViewColumn.HeaderTemplate = this.FindResource("BooleanColumnHeaderTemplate") as DataTemplate;
                    }
                    else if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                    {
                        if (viewPropertyAttribute != null && !string.IsNullOrWhiteSpace(viewPropertyAttribute.Format))
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, Converter={{StaticResource LocalTimeValueConverter}}, StringFormat={{}}{{0:" + viewPropertyAttribute.Format + "}}}}\" HorizontalAlignment=\"Right\" /></DataTemplate>";
                        }
                        else
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, Converter={{StaticResource LocalTimeValueConverter}}}}\" HorizontalAlignment=\"Right\" /></DataTemplate>";
                        }
                        gridViewColumn.HeaderContainerStyle = this.FindResource("DateTimeColumnHeaderStyle") as Style;
                        gridViewColumn.HeaderTemplate = this.FindResource("DateTimeColumnHeaderTemplate") as DataTemplate;
                    }
                    else if (new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) }.Contains(propertyType))
                    {
                        if (viewPropertyAttribute != null && !string.IsNullOrWhiteSpace(viewPropertyAttribute.Format))
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, StringFormat={{}}{{0:" + viewPropertyAttribute.Format + "}}}}\" HorizontalAlignment=\"Right\" /></DataTemplate>";
                        }
                        else
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay}}\" HorizontalAlignment=\"Right\" /></DataTemplate>";
                        }
                        gridViewColumn.HeaderContainerStyle = this.FindResource("NumberColumnHeaderStyle") as Style;
                        gridViewColumn.HeaderTemplate = this.FindResource("NumberColumnHeaderTemplate") as DataTemplate;
                    }
                    else if (propertyType == typeof(TimeSpan) || propertyType == typeof(TimeSpan?))
                    {
                        if (viewPropertyAttribute != null && !string.IsNullOrWhiteSpace(viewPropertyAttribute.Format))
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, Converter={{StaticResource HourSpanValueConverter}}, StringFormat={{}}{{0:" + viewPropertyAttribute.Format + "}}}}\" HorizontalAlignment=\"Right\" /></DataTemplate>";
                        }
                        else
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, Converter={{StaticResource HourSpanValueConverter}}}}\" HorizontalAlignment=\"Right\" /></DataTemplate>";
                        }
                        gridViewColumn.HeaderContainerStyle = this.FindResource("TimeSpanColumnHeaderStyle") as Style;
                        gridViewColumn.HeaderTemplate = this.FindResource("TimeSpanColumnHeaderTemplate") as DataTemplate;
                    }
                    else
                    {
                        if (viewPropertyAttribute != null && !string.IsNullOrWhiteSpace(viewPropertyAttribute.Format))
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay, StringFormat={{}}{{0:" + viewPropertyAttribute.Format + "}}}}\" HorizontalAlignment=\"Left\" /></DataTemplate>";
                        }
                        else
                        {
                            xaml = "<DataTemplate><TextBlock Text=\"{{Binding {0}, Mode=OneWay}}\" HorizontalAlignment=\"Left\" /></DataTemplate>";
                        }
                        gridViewColumn.HeaderContainerStyle = this.FindResource("StringColumnHeaderStyle") as Style;
                        gridViewColumn.HeaderTemplate = this.FindResource("StringColumnHeaderTemplate") as DataTemplate;
                    }

                    // Replaces {0} with the binding path and turns each doubled brace into a
                    // single one, so the string becomes valid XAML.
                    xaml = string.Format(xaml, bindingPath);

                    // The template string has no xmlns declarations, so the parser context maps
                    // the default and x prefixes to the standard WPF namespaces. That lets
                    // DataTemplate and TextBlock resolve.
                    var parserContext = new ParserContext
                    {
                        XamlTypeMapper = new XamlTypeMapper(new string[0])
                    };

                    parserContext.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                    parserContext.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

                    // The converters in the template are StaticResource references, so resources
                    // with those names must be reachable when the cells are created.
                    gridViewColumn.CellTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(xaml, parserContext);

                    // The header follows the view column's Header one way, so renaming the column
                    // in the view updates the grid.
                    BindingOperations.SetBinding
                    (
                        gridViewColumn,
                        GridViewColumn.HeaderProperty,
                        new Binding()
                        {
                            Source = viewColumn,
                            Mode = BindingMode.OneWay,
                            Path = new PropertyPath(nameof(IViewColumn.Header))
                        }
                    );

                    // Two-way width binding writes the user's column resizing back into the view
                    // column, and width changes made in the view resize the grid column.
                    BindingOperations.SetBinding
                    (
                        gridViewColumn,
                        GridViewColumn.WidthProperty,
                        new Binding()
                        {
                            Source = viewColumn,
                            Mode = BindingMode.TwoWay,
                            Path = new PropertyPath(nameof(IViewColumn.Width))
                        }
                    );

                    // Both maps are filled before the grid column is added, because adding it
                    // raises the grid's collection event and the handlers look columns up in these
                    // maps.
                    this.ViewColumns.Add(gridViewColumn, viewColumn);
                    this.GridViewColumns.Add(viewColumn, gridViewColumn);
                    this.gridView.Columns.Add(gridViewColumn);

                    // A column shown by the user is appended at the grid's right end. The view
                    // column is therefore moved to the last grid position, the sort index is
                    // recaptured, and it is restored with the same pattern the drag handler uses.
                    if (changedByUser)
                    {
                        var activeColumn = default(IViewColumn);

                        if (this.ViewBase.SortColumnIndex >= 0)
                        {
                            activeColumn = this.ViewBase.ViewColumns[this.ViewBase.SortColumnIndex];
                        }

                        lock (this.ViewBase.ViewColumnsLock)
                        {
                            this.ViewBase.MoveColumn(this.ViewBase.ViewColumns.IndexOf(viewColumn), this.gridView.Columns.Count - 1);
                        }

                        if (activeColumn != null)
                        {
                            this.IgnoreViewSortPropertyChanges = true;
                            this.ViewBase.SortColumnIndex = this.ViewBase.ViewColumns.IndexOf(activeColumn);
                            this.IgnoreViewSortPropertyChanges = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides a column from the show/hide menu. IsVisible is cleared on the view column before
        /// its grid column and map entries are removed.
        /// </summary>
        private void Column_Unchecked(object sender, RoutedEventArgs e)
        {
            var viewColumn = (IViewColumn)((RadMenuItem)sender).DataContext;

            viewColumn.IsVisible = false;
            this.RemoveGridViewColumn(viewColumn);
        }

        /// <summary>
        /// Drops the grid column and both map entries for a view column. A view column that is not
        /// shown is ignored, so repeated removals do nothing.
        /// </summary>
        private void RemoveGridViewColumn(IViewColumn viewColumn)
        {
            if (this.GridViewColumns.TryGetValue(viewColumn, out var gridViewColumn))
            {
                this.ViewColumns.Remove(gridViewColumn);
                this.GridViewColumns.Remove(viewColumn);
                this.gridView.Columns.Remove(gridViewColumn);
            }
        }

        /// <summary>
        /// Turns a header click into new sort settings on the view. The list itself is sorted only
        /// when the view reports the change back through View_PropertyChanged.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            // The padding header fills the space right of the last column and belongs to no view
            // column.
            if (e.OriginalSource is GridViewColumnHeader headerClicked && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                var direction = default(ListSortDirection);

                // A different header always starts ascending. Clicking the current sort header
                // again flips LastDirection, for example from ascending to descending.
                if (headerClicked != this.LastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (this.LastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                // The index is set with re-sorting suppressed so the list is sorted once, not
                // twice.
                this.IgnoreViewSortPropertyChanges = true;
                this.ViewBase.SortColumnIndex = this.ViewBase.ViewColumns.IndexOf(this.ViewColumns[headerClicked.Column]);
                this.IgnoreViewSortPropertyChanges = false;
                // SortDescending is set outside the flag, so any change notification it raises
                // reaches View_PropertyChanged, which calls ApplyViewSort with both values.
                this.ViewBase.SortDescending = (direction == ListSortDirection.Descending);
            }
        }

        /// <summary>
        /// Replaces the list's sort with a single sort on the chosen view column's binding path. It
        /// then finds that column's header among the live header visuals so the next click knows
        /// which header and direction are current.
        /// </summary>
        private void Sort(int sortBy, ListSortDirection direction)
        {
            this.listView.Items.SortDescriptions.Clear();

            // sortBy indexes the view's full column list, hidden columns included, not the grid's
            // displayed columns.
            if (sortBy >= 0 && sortBy < this.ViewBase.ViewColumns.Count)
            {
                var viewColumn = this.ViewBase.ViewColumns[sortBy];

                var bindingPath = viewColumn.Property.Name;

                if (viewColumn.Indexers.Length > 0)
                {
                    bindingPath = bindingPath + "[" + string.Join(",", viewColumn.Indexers) + "]";
                }

                this.listView.Items.SortDescriptions.Add(new SortDescription(bindingPath, direction));

                // The headers are found from the first GridViewColumnHeader in the list's visual
                // tree, and then its siblings are scanned. Before the header row exists nothing is
                // recorded, which is why UserControl_LayoutUpdated applies the sort again after
                // layout.
                var firstHeader = this.listView.FindChild<GridViewColumnHeader>();

                if (firstHeader != null)
                {
                    var headerParent = firstHeader.Parent;

                    var headerParentChildrenCount = VisualTreeHelper.GetChildrenCount(headerParent);

                    for (var i = 0; i < headerParentChildrenCount; i += 1)
                    {
                        var columnHeader = VisualTreeHelper.GetChild(headerParent, i) as GridViewColumnHeader;

                        if (columnHeader != null && columnHeader.Column != null && this.ViewColumns[columnHeader.Column] == viewColumn)
                        {
                            // The previous sort header's column loses its header template when
                            // another column becomes the sort column.
                            if (this.LastHeaderClicked != null && this.LastHeaderClicked != columnHeader)
                            {
                                this.LastHeaderClicked.Column.HeaderTemplate = null;
                            }

                            this.LastDirection = direction;
                            this.LastHeaderClicked = columnHeader;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the create editor for the view's entity type and gives keyboard focus back to the
        /// list after it closes. Because this is an async void handler, an unknown entity type's
        /// exception is raised on the dispatcher.
        /// </summary>
        private async void CreateNew(object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow(this);

            if (this.ViewBase.EntityType == typeof(IViewAttribute))
            {
                await AttributeEditor.PresentCreateNew(parent);
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewEnumerationValue))
            {
                await EnumerationValueEditor.PresentCreateNew(parent, (IView<IViewEnumerationValue>)this.ViewBase);
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                await InterestEditor.PresentCreateNew (parent);
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                await ItemEditor.PresentCreateNew (parent);
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                await PeriodEditor.PresentCreateNew (parent);
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewPerson))
            {
                await PersonEditor.PresentCreateNew (parent);
                Keyboard.Focus(this.listView);
            }
            else
            {
                throw new NotSupportedException("Don't know how to create these!");
            }
        }

        /// <summary>
        /// Opens the modify editor for the selection. Attributes, enumeration values, periods and
        /// people edit only the first selected entity and do nothing when none is selected.
        /// Interests and items pass every selected entity, which can be an empty array.
        /// </summary>
        private async void Modify (object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow (this);

            if (this.ViewBase.EntityType == typeof(IViewAttribute))
            {
                var attributeToModify = this.GetSelectedItemsArray().Cast<IViewAttribute>().FirstOrDefault ();

                if (attributeToModify != null)
                {
                    await AttributeEditor.PresentModify (parent, attributeToModify);
                    Keyboard.Focus(this.listView);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewEnumerationValue))
            {
                var enumerationValueToModify = this.GetSelectedItemsArray().Cast<IViewEnumerationValue>().FirstOrDefault();

                if (enumerationValueToModify != null)
                {
                    await EnumerationValueEditor.PresentModify(parent, enumerationValueToModify);
                    Keyboard.Focus(this.listView);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                // The interest and item editors take an array, so several entities are edited
                // together.
                await InterestEditor.PresentModify (parent, this.GetSelectedItemsArray().Cast<IViewInterest>().ToArray());
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                await ItemEditor.PresentModify (parent, this.GetSelectedItemsArray().Cast<IViewItem>().ToArray());
                Keyboard.Focus(this.listView);
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                var periodToModify = this.GetSelectedItemsArray().Cast<IViewPeriod>().FirstOrDefault ();

                if (periodToModify != null)
                {
                    await PeriodEditor.PresentModify (parent, periodToModify, false);
                    Keyboard.Focus(this.listView);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewPerson))
            {
                var personToModify = this.GetSelectedItemsArray().Cast<IViewPerson>().FirstOrDefault ();

                if (personToModify != null)
                {
                    await PersonEditor.PresentModify (parent, personToModify);
                    Keyboard.Focus(this.listView);
                }
            }
            else
            {
                throw new NotSupportedException("Don't know how to modify those!");
            }
        }

        /// <summary>
        /// Deletes all selected entities of the view's type after confirmation. Each branch fills
        /// only its own id argument of DeleteEntitiesAsync and leaves the other five null.
        /// </summary>
        private async void Delete(object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow (this);

            // Only an explicit Cancel stops the delete. Any other dialog result goes ahead.
            if (MessageDialog.Present
                (
                parent,
                "Are you sure you want to delete what you have selected?",
                "Confirm Delete",
                icon: MessageBoxImage.Exclamation) ==
                MessageBoxResult.Cancel
            )
            {
                return;
            }

            // The exception filter treats every rejection reason from
            // CannotDeleteNonExistentAttribute to CannotDeleteNonExistentPerson as one range, so
            // it relies on those enum values being contiguous. Other failures propagate.
            try
            {
                if (this.ViewBase.EntityType == typeof(IViewAttribute))
                {
                    await App.ClientProxy.DeleteEntitiesAsync
                    (
                        attributeIds:
                            this.GetSelectedItemsArray()
                                .Cast<IViewAttribute>()
                                .Select(i => i.Id)
                                .ToArray(),
                        enumerationValueIds: null,
                        interestIds: null,
                        itemIds: null,
                        periodIds: null,
                        personIds: null
                    );

                    Keyboard.Focus(this.listView);
                }
                else if (this.ViewBase.EntityType == typeof(IViewEnumerationValue))
                {
                    await App.ClientProxy.DeleteEntitiesAsync
                    (
                        attributeIds: null,
                        enumerationValueIds:
                            this.GetSelectedItemsArray()
                                .Cast<IViewEnumerationValue>()
                                .Select(i => i.Id)
                                .ToArray(),
                        interestIds: null,
                        itemIds: null,
                        periodIds: null,
                        personIds: null
                    );
                    Keyboard.Focus(this.listView);
                }
                else if (this.ViewBase.EntityType == typeof(IViewInterest))
                {
                    await App.ClientProxy.DeleteEntitiesAsync
                    (
                        attributeIds: null,
                        enumerationValueIds: null,
                        interestIds:
                            this.GetSelectedItemsArray()
                                .Cast<IViewInterest>()
                                .Select(i => i.Id)
                                .ToArray(),
                        itemIds: null,
                        periodIds: null,
                        personIds: null
                    );

                    Keyboard.Focus(this.listView);
                }
                else if (this.ViewBase.EntityType == typeof(IViewItem))
                {
                    await App.ClientProxy.DeleteEntitiesAsync
                    (
                        attributeIds: null,
                        enumerationValueIds: null,
                        interestIds: null,
                        itemIds:
                            this.GetSelectedItemsArray()
                                .Cast<IViewItem>()
                                .Select(i => i.Id)
                                .ToArray(),
                        periodIds: null,
                        personIds: null
                    );

                    Keyboard.Focus(this.listView);
                }
                else if (this.ViewBase.EntityType == typeof(IViewPeriod))
                {
                    await App.ClientProxy.DeleteEntitiesAsync
                    (
                        attributeIds: null,
                        enumerationValueIds: null,
                        interestIds: null,
                        itemIds: null,
                        periodIds:
                            this.GetSelectedItemsArray()
                                .Cast<IViewPeriod>()
                                .Select(i => i.Id)
                                .ToArray(),
                        personIds: null
                    );

                    Keyboard.Focus(this.listView);
                }
                else if (this.ViewBase.EntityType == typeof(IViewPerson))
                {
                    await App.ClientProxy.DeleteEntitiesAsync
                    (
                        attributeIds: null,
                        enumerationValueIds: null,
                        interestIds: null,
                        itemIds: null,
                        periodIds: null,
                        personIds:
                            this.GetSelectedItemsArray()
                                .Cast<IViewPerson>()
                                .Select(i => i.Id)
                                .ToArray()
                    );

                    Keyboard.Focus(this.listView);
                }
                else
                {
                    throw new NotSupportedException("Don't know how to delete those!");
                }
            }
            catch (ChangeSetRejectedException ex) when (ex.Reason >= ChangeSetRejectionReason.CannotDeleteNonExistentAttribute && ex.Reason <= ChangeSetRejectionReason.CannotDeleteNonExistentPerson)
            {
                // The entities were already gone, so the delete did not happen. Refreshing the
                // list's items redraws it from the view's visible entities.
                this.listView.Items.Refresh();
            }
        }

        /// <summary>
        /// Runs a quick-view operation on the selection. The operation's method is called as a
        /// static method with the selected entities typed for the view. It returns settings from
        /// which a new editable view is created and committed, and the result is selected in the
        /// main window.
        /// </summary>
        private async void QuickViewClick(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            var quickViewOperation = element.DataContext as IQuickViewOperation;

            var parent = Window.GetWindow(this);

            try
            {
                var mapping = default(object);

                switch (this.ViewBase.EntityType.Name)
                {
                    case nameof(IViewAttribute):
                        // Invoke passes null as the target, so the operation's MethodInfo must be
                        // static and accept a sequence of the view's entity interface.
                        mapping = quickViewOperation.MethodInfo.Invoke (null, new object[] { this.GetSelectedItemsArray().Cast<IViewAttribute>() });
                        break;
                    case nameof(IViewEnumerationValue):
                        mapping = quickViewOperation.MethodInfo.Invoke(null, new object[] { this.GetSelectedItemsArray().Cast<IViewEnumerationValue>() });
                        break;
                    case nameof(IViewInterest):
                        mapping = quickViewOperation.MethodInfo.Invoke (null, new object[] { this.GetSelectedItemsArray().Cast<IViewInterest>() });
                        break;
                    case nameof(IViewItem):
                        mapping = quickViewOperation.MethodInfo.Invoke (null, new object[] { this.GetSelectedItemsArray().Cast<IViewItem>() });
                        break;
                    case nameof(IViewPeriod):
                        mapping = quickViewOperation.MethodInfo.Invoke (null, new object[] { this.GetSelectedItemsArray().Cast<IViewPeriod>() });
                        break;
                    case nameof(IViewPerson):
                        mapping = quickViewOperation.MethodInfo.Invoke (null, new object[] { this.GetSelectedItemsArray().Cast<IViewPerson>() });
                        break;
                    default:
                        throw new NotSupportedException();
                }

                var quickViewedView = default(IViewBase);

                // The returned object must be QuickViewSettings for one of the six entity types.
                // Any other result, null included, leaves quickViewedView null, and nothing is
                // shown.
                switch (mapping)
                {
                    case QuickViewSettings<IViewAttribute> settings:
                        {
                            var view = await EditableView<IViewAttribute>.CreateAsync(App.ClientProxy, null, settings);
                            quickViewedView = await view.CommitChangesAsync();
                        }
                        break;
                    case QuickViewSettings<IViewEnumerationValue> settings:
                        {
                            var view = await EditableView<IViewEnumerationValue>.CreateAsync(App.ClientProxy, null, settings);
                            quickViewedView = await view.CommitChangesAsync();
                        }
                        break;
                    case QuickViewSettings<IViewInterest> settings:
                        {
                            var view = await EditableView<IViewInterest>.CreateAsync(App.ClientProxy, null, settings);
                            quickViewedView = await view.CommitChangesAsync();
                        }
                        break;
                    case QuickViewSettings<IViewItem> settings:
                        {
                            var view = await EditableView<IViewItem>.CreateAsync(App.ClientProxy, null, settings);
                            quickViewedView = await view.CommitChangesAsync();
                        }
                        break;
                    case QuickViewSettings<IViewPeriod> settings:
                        {
                            var view = await EditableView<IViewPeriod>.CreateAsync(App.ClientProxy, null, settings);
                            quickViewedView = await view.CommitChangesAsync();
                        }
                        break;
                    case QuickViewSettings<IViewPerson> settings:
                        {
                            var view = await EditableView<IViewPerson>.CreateAsync(App.ClientProxy, null, settings);
                            quickViewedView = await view.CommitChangesAsync();
                        }
                        break;
                }

                // The new view is shown only when this control sits in the main window.
                if (quickViewedView != null && parent is MainWindow mainWindow)
                {
                    mainWindow.SelectView(quickViewedView);
                }
            }
            catch (QuickViewException ex)
            {
                MessageDialog.Present (parent, ex.Message, "Unable to Quick View", icon: MessageBoxImage.Error);
            }
        }

        private void QuickEntryChecked(object sender, RoutedEventArgs e)
        {
            this.quickEntryBox.FocusForInput();
        }

        /// <summary>
        /// Submits the quick-entry text on Return. Blank or whitespace-only text is ignored, and
        /// the box is cleared only after the view has finished the entry.
        /// </summary>
        private async void QuickEntryBoxKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if(!string.IsNullOrWhiteSpace(this.quickEntryBox.Text))
                {
                    switch (this.ViewBase)
                    {
                        // Only enumeration-value, item and person views accept quick entry. Any
                        // other view type throws.
                        case IView<IViewEnumerationValue> view: await view.QuickEntryAsync(this.quickEntryBox.Text); break;
                        case IView<IViewItem> view: await view.QuickEntryAsync(this.quickEntryBox.Text); break;
                        case IView<IViewPerson> view: await view.QuickEntryAsync(this.quickEntryBox.Text); break;
                        default: throw new NotSupportedException();
                    }
                    this.quickEntryBox.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Both search boxes get the same text. Changing TextBox.Text raises TextChanged, so this
        /// also schedules a search through QuickSearch_TextChanged when the text differs from the
        /// view's current search.
        /// </summary>
        public void SetQuickSearch(string text)
        {
            this.quickSearch1.Text = text;
            this.quickSearch2.Text = text;
        }

        /// <summary>
        /// Clears the view's search text first and then empties both boxes. In the designer a view
        /// of unknown type is tolerated so the control can still render.
        /// </summary>
        public async Task ClearQuickSearch()
        {
            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view: await view.ClearSearchTextAsync(); break;
                case IView<IViewEnumerationValue> view: await view.ClearSearchTextAsync(); break;
                case IView<IViewInterest> view: await view.ClearSearchTextAsync(); break;
                case IView<IViewItem> view: await view.ClearSearchTextAsync(); break;
                case IView<IViewPeriod> view: await view.ClearSearchTextAsync(); break;
                case IView<IViewPerson> view: await view.ClearSearchTextAsync(); break;
                default:
                    {
                        if (!DesignerProperties.GetIsInDesignMode(this))
                        {
                            throw new NotSupportedException();
                        }
                    }
                    break;
            }

            try
            {
                this.quickSearch1.Text = null;
                this.quickSearch2.Text = null;
            }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// Moves the selection down one row and wraps to the first row from the last. With five
        /// rows and index 4 selected, the selection becomes index 0. With no selection, the first
        /// row is chosen.
        /// </summary>
        public void SelectDown()
        {
            if (this.listView.Items.Count > 0)
            {
                if (this.listView.SelectedItem == null || this.listView.SelectedIndex == (this.listView.Items.Count - 1))
                {
                    this.listView.SelectedIndex = 0;
                }
                else
                {
                    this.listView.SelectedIndex += 1;
                }

                this.listView.ScrollIntoView(this.listView.SelectedItem);
            }
        }

        /// <summary>
        /// Moves the selection up one row and wraps to the last row from the first. With five rows
        /// and index 0 selected, the selection becomes index 4. With no selection, the last row is
        /// chosen.
        /// </summary>
        public void SelectUp()
        {
            if (this.listView.Items.Count > 0)
            {
                if (this.listView.SelectedItem == null || this.listView.SelectedIndex == 0)
                {
                    this.listView.SelectedIndex = this.listView.Items.Count - 1;
                }
                else
                {
                    this.listView.SelectedIndex -= 1;
                }

                this.listView.ScrollIntoView(this.listView.SelectedItem);
            }
        }

        /// <summary>
        /// Debounces searches. Any pending timer is disposed, and a new one fires once after 500 ms
        /// with no repeat. Typing abc quickly therefore runs a single search for abc half a second
        /// after the last key.
        /// </summary>
        private void ResetQuickSearchTimer(Func<Task> quickSearch)
        {
            if (this.QuickSearchTimer != null)
            {
                this.QuickSearchTimer?.Dispose();
                this.QuickSearchTimer = null;
            }

            // The callback runs on a thread-pool thread. It drops its own timer reference before
            // awaiting, and ConfigureAwait(false) keeps the rest of the search off the UI thread.
            this.QuickSearchTimer = new Timer(async (target) =>
            {
                this.QuickSearchTimer?.Dispose();
                this.QuickSearchTimer = null;
                await quickSearch().ConfigureAwait(false);
            }, null, 500, Timeout.Infinite);
        }

        /// <summary>
        /// Schedules a debounced search for the typed text. Each block tests for one typed view,
        /// and after the first match it returns. The search replaces the view's predicate with a
        /// clone that carries the new search text.
        /// </summary>
        private void QuickSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchText = ((TextBox)sender).Text;

            {
                var attributeView = this.ViewBase as IView<IViewAttribute>;

                if (attributeView != null)
                {
                    // A search is scheduled only when the text differs from the predicate's
                    // current search text. Text set back from the view therefore does not start
                    // another query.
                    if (Convert.ToString(searchText) != Convert.ToString(attributeView.PredicateDefinition.SearchText))
                    {
                        this.ResetQuickSearchTimer(async () => { await attributeView.SetPredicateDefinitionAsync(attributeView.PredicateDefinition.Clone(searchText)).ConfigureAwait(false); });
                    }

                    return;
                }
            }

            {
                var enumerationValueView = this.ViewBase as IView<IViewEnumerationValue>;

                if (enumerationValueView != null)
                {
                    if (Convert.ToString(searchText) != Convert.ToString(enumerationValueView.PredicateDefinition.SearchText))
                    {
                        this.ResetQuickSearchTimer(async () => { await enumerationValueView.SetPredicateDefinitionAsync(enumerationValueView.PredicateDefinition.Clone(searchText)).ConfigureAwait(false); });
                    }

                    return;
                }
            }

            {
                var interestView = this.ViewBase as IView<IViewInterest>;

                if (interestView != null)
                {
                    if (Convert.ToString(searchText) != Convert.ToString(interestView.PredicateDefinition.SearchText))
                    {
                        this.ResetQuickSearchTimer(async () => { await interestView.SetPredicateDefinitionAsync(interestView.PredicateDefinition.Clone(searchText)).ConfigureAwait(false); });
                    }

                    return;
                }
            }

            {
                var itemView = this.ViewBase as IView<IViewItem>;

                if (itemView != null)
                {
                    if (Convert.ToString(searchText) != Convert.ToString(itemView.PredicateDefinition.SearchText))
                    {
                        this.ResetQuickSearchTimer(async () => { await itemView.SetPredicateDefinitionAsync(itemView.PredicateDefinition.Clone(searchText)).ConfigureAwait(false); });
                    }

                    return;
                }
            }

            {
                var periodView = this.ViewBase as IView<IViewPeriod>;

                if (periodView != null)
                {
                    if (Convert.ToString(searchText) != Convert.ToString(periodView.PredicateDefinition.SearchText))
                    {
                        this.ResetQuickSearchTimer(async () => { await periodView.SetPredicateDefinitionAsync(periodView.PredicateDefinition.Clone(searchText)).ConfigureAwait(false); });
                    }

                    return;
                }
            }

            {
                var personView = this.ViewBase as IView<IViewPerson>;

                if (personView != null)
                {
                    if (Convert.ToString(searchText) != Convert.ToString(personView.PredicateDefinition.SearchText))
                    {
                        this.ResetQuickSearchTimer(async () => { await personView.SetPredicateDefinitionAsync(personView.PredicateDefinition.Clone(searchText)).ConfigureAwait(false); });
                    }

                    return;
                }
            }

            // With no view assigned the change is ignored. A view of any other type throws.
            if (this.ViewBase != null)
            {
                throw new NotSupportedException("Cannot set search for that type of view");
            }
        }

        /// <summary>
        /// In selection mode the search box also drives the list. Up and Down move the highlight
        /// while focus stays in the box, and Return commits the highlighted entity.
        /// </summary>
        private void QuickSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (this.ForSelection)
            {
                if (e.Key == Key.Return)
                {
                    if (this.listView.SelectedItem != null)
                    {
                        this.OnSelectionCommitted(new EventArgs());
                    }
                }
                else if (e.Key == Key.Down)
                {
                    this.SelectDown();
                }
                else if (e.Key == Key.Up)
                {
                    this.SelectUp();
                }
            }
        }

        /// <summary>
        /// Starts timing the work item behind the first selected entity. For interests and periods
        /// that is their ItemId, and for items it is the item's own Id.
        /// </summary>
        private async void StartTiming(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                var itemId = this.GetSelectedItemsArray().Cast<IViewInterest>().Select(i => i.ItemId).FirstOrDefault();

                // FirstOrDefault on an empty selection gives Guid.Empty, which this check treats
                // as nothing selected.
                if (itemId != Guid.Empty)
                {
                    await App.ClientProxy.StartTimingAsync(itemId);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                var itemId = this.GetSelectedItemsArray().Cast<IViewItem>().Select(i => i.Id).FirstOrDefault();

                if (itemId != Guid.Empty)
                {
                    await App.ClientProxy.StartTimingAsync(itemId);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                var itemId = this.GetSelectedItemsArray().Cast<IViewPeriod>().Select(i => i.ItemId).FirstOrDefault();

                if (itemId != Guid.Empty)
                {
                    await App.ClientProxy.StartTimingAsync(itemId);
                }
            }
            else
            {
                throw new NotSupportedException("Don't know how to start timing those!");
            }
        }

        /// <summary>
        /// Runs on the first layout pass, when the header visuals that Sort searches for exist.
        /// </summary>
        private async void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            // Re-applies the view's sort now that headers can be found, so LastHeaderClicked and
            // LastDirection match the saved sort.
            this.listView.Items.IsLiveSorting = true;

            if (!this.IgnoreViewSortPropertyChanges)
            {
                this.ApplyViewSort();
            }

            // Only the client proxy's default item view has its quick search cleared when it is
            // first laid out.
            if (this.ViewBase == App.ClientProxy?.DefaultItemView)
            {
                await this.ClearQuickSearch();
            }

            // Should only happen once, so unsubscribe.
            this.LayoutUpdated -= this.UserControl_LayoutUpdated;
        }

        /// <summary>
        /// The four Resolve handlers below forward a filter-resolution request to the typed view.
        /// Any view type outside the six throws.
        /// </summary>
        private async void ResolveQuickEntryQuickEntryFilter(object sender, RoutedEventArgs e)
        {
            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view: await view.ResolveQuickEntryQuickEntryFilterAsync(); break;
                case IView<IViewEnumerationValue> view: await view.ResolveQuickEntryQuickEntryFilterAsync(); break;
                case IView<IViewInterest> view: await view.ResolveQuickEntryQuickEntryFilterAsync(); break;
                case IView<IViewItem> view: await view.ResolveQuickEntryQuickEntryFilterAsync(); break;
                case IView<IViewPeriod> view: await view.ResolveQuickEntryQuickEntryFilterAsync(); break;
                case IView<IViewPerson> view: await view.ResolveQuickEntryQuickEntryFilterAsync(); break;
                default: throw new NotSupportedException();
            }
        }

        private async void ResolveQuickEntryUnenterableFilter(object sender, RoutedEventArgs e)
        {
            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view: await view.ResolveQuickEntryUnenterableFilterAsync(); break;
                case IView<IViewEnumerationValue> view: await view.ResolveQuickEntryUnenterableFilterAsync(); break;
                case IView<IViewInterest> view: await view.ResolveQuickEntryUnenterableFilterAsync(); break;
                case IView<IViewItem> view: await view.ResolveQuickEntryUnenterableFilterAsync(); break;
                case IView<IViewPeriod> view: await view.ResolveQuickEntryUnenterableFilterAsync(); break;
                case IView<IViewPerson> view: await view.ResolveQuickEntryUnenterableFilterAsync(); break;
                default: throw new NotSupportedException();
            }
        }

        private async void ResolveQuickEntryAmbiguousFilter(object sender, RoutedEventArgs e)
        {
            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view: await view.ResolveQuickEntryAmbiguousFilterAsync(); break;
                case IView<IViewEnumerationValue> view: await view.ResolveQuickEntryAmbiguousFilterAsync(); break;
                case IView<IViewInterest> view: await view.ResolveQuickEntryAmbiguousFilterAsync(); break;
                case IView<IViewItem> view: await view.ResolveQuickEntryAmbiguousFilterAsync(); break;
                case IView<IViewPeriod> view: await view.ResolveQuickEntryAmbiguousFilterAsync(); break;
                case IView<IViewPerson> view: await view.ResolveQuickEntryAmbiguousFilterAsync(); break;
                default: throw new NotSupportedException();
            }
        }

        private async void ResolveQuickEntrySearchTextSpecified(object sender, RoutedEventArgs e)
        {
            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view: await view.ResolveQuickEntrySearchTextSpecifiedAsync(); break;
                case IView<IViewEnumerationValue> view: await view.ResolveQuickEntrySearchTextSpecifiedAsync(); break;
                case IView<IViewInterest> view: await view.ResolveQuickEntrySearchTextSpecifiedAsync(); break;
                case IView<IViewItem> view: await view.ResolveQuickEntrySearchTextSpecifiedAsync(); break;
                case IView<IViewPeriod> view: await view.ResolveQuickEntrySearchTextSpecifiedAsync(); break;
                case IView<IViewPerson> view: await view.ResolveQuickEntrySearchTextSpecifiedAsync(); break;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Asks the view for an attribute-specification resolution, then shows the dialog for
        /// choosing an attribute with that result.
        /// </summary>
        private async void ResolveQuickEntryAttributeSpecificationRequired(object sender, RoutedEventArgs e)
        {
            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view:
                    {
                        var parent = Window.GetWindow(this);
                        var resolution = await view.ResolveQuickEntryAttributeSpecificationRequiredAsync();
                        QuickEntrySpecificationResolutionDialog.PresentSelectAttribute (parent, resolution);
                    }
                    break;
                case IView<IViewEnumerationValue> view:
                    {
                        var parent = Window.GetWindow(this);
                        var resolution = await view.ResolveQuickEntryAttributeSpecificationRequiredAsync();
                        QuickEntrySpecificationResolutionDialog.PresentSelectAttribute (parent, resolution);
                    }
                    break;
                case IView<IViewInterest> view:
                    {
                        var parent = Window.GetWindow(this);
                        var resolution = await view.ResolveQuickEntryAttributeSpecificationRequiredAsync();
                        QuickEntrySpecificationResolutionDialog.PresentSelectAttribute (parent, resolution);
                    }
                    break;
                case IView<IViewItem> view:
                    {
                        var parent = Window.GetWindow(this);
                        var resolution = await view.ResolveQuickEntryAttributeSpecificationRequiredAsync();
                        QuickEntrySpecificationResolutionDialog.PresentSelectAttribute (parent, resolution);
                    }
                    break;
                case IView<IViewPeriod> view:
                    {
                        var parent = Window.GetWindow(this);
                        var resolution = await view.ResolveQuickEntryAttributeSpecificationRequiredAsync();
                        QuickEntrySpecificationResolutionDialog.PresentSelectAttribute (parent, resolution);
                    }
                    break;
                case IView<IViewPerson> view:
                    {
                        var parent = Window.GetWindow(this);
                        var resolution = await view.ResolveQuickEntryAttributeSpecificationRequiredAsync();
                        QuickEntrySpecificationResolutionDialog.PresentSelectAttribute (parent, resolution);
                    }
                    break;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Opens the timeframe editor for the first selected period. Nothing happens when no period
        /// is selected.
        /// </summary>
        private async void Split (object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow(this);

            if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                var periodId = this.GetSelectedItemsArray().Cast<IViewPeriod>().Select(i => i.Id).FirstOrDefault();

                if (periodId != Guid.Empty)
                {
                    await TimeframeEditor.Present (parent, periodId);
                }
            }
            else
            {
                throw new NotSupportedException("Don't know how to split those!");
            }
        }

        /// <summary>
        /// Makes the list the focused element of the window's focus scope.
        /// </summary>
        public void FocusListView()
        {
            var parent = Window.GetWindow(this);
            FocusManager.SetFocusedElement(parent, this.listView);
        }

        /// <summary>
        /// After confirmation, sends every selected period id to the server to be merged. As the
        /// dialog text says, only back-to-back periods that share a work item and person are
        /// merged.
        /// </summary>
        private async void MergePeriods (object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow(this);

            if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                if (MessageDialog.Present(
                    parent,
                    "Are you sure you want to merge all the " + "Time Slices".ToLowerInvariant() + " that you have selected which have a common combination of " +
                    "Work Item".ToLowerInvariant() + " and " + "Person".ToLowerInvariant() + " back-to-back?",
                    "Confirm Merge Time Slices",
                    icon: MessageBoxImage.Exclamation
                ) == MessageBoxResult.Cancel)
                {
                    return;
                }

                // All selected ids are sent in one call, so the server sees the whole set at once.
                await App.ClientProxy.MergePeriodsAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewPeriod>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else
            {
                throw new NotSupportedException("Can't merge non-periods!");
            }
        }

        /// <summary>
        /// Marks the selected interests or items complete at the end of their latest period. Other
        /// entity types throw.
        /// </summary>
        private async void SetCompleteAtEnd(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                await App.ClientProxy.SetInterestsCompleteAtLatestPeriodEndAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewInterest>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                await App.ClientProxy.SetItemsCompleteAtLatestPeriodEndAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewItem>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else
            {
                throw new NotSupportedException("Can't set complete!");
            }
        }

        private void Graph(object sender, RoutedEventArgs e)
        {
            LightGraphDialog.Produce(this.ViewBase);
        }

        /// <summary>
        /// Double-clicking a row either raises the custom event or opens the modify editor.
        /// </summary>
        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on the list's scrollbars are ignored so that fast scrolling does not
            // open an editor.
            if (e.OriginalSource is FrameworkElement element && element.FindParent<ScrollBar>() != null)
            {
                return;
            }

            if (this.CustomSelectedEntityDoubleClick)
            {
                this.OnSelectedEntityDoubleClicked(new RoutedEventArgs());
            }
            else
            {
                this.Modify(sender, e);
            }
        }

        /// <summary>
        /// Asks for a target work item and moves every selected period to it. Cancelling the dialog
        /// returns null, and then nothing is moved.
        /// </summary>
        private async void MoveToItem(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                var selectedItem = SelectItemDialog.Present (Window.GetWindow(this), "Select the " + "Work Item".ToLower() + " to which you'd like to move the selected " + "Time Slices".ToLower() + ".");

                if (selectedItem != null)
                {
                    await App.ClientProxy.MovePeriodsToItemAsync
                    (
                        this.GetSelectedItemsArray()
                            .Cast<IViewPeriod>()
                            .Select(p => p.Id),
                        selectedItem.Id
                    );
                }
            }
            else
            {
                throw new NotSupportedException("Can't move non-periods!");
            }
        }

        /// <summary>
        /// Copies rows to the clipboard in two formats produced by the view: CSV and tab-separated
        /// text.
        /// </summary>
        private void CopyToClipboard (object sender, RoutedEventArgs e)
        {
            var formatArtifacts = default(Dictionary<string, string>);

            // With no selection the whole view is copied, since null means no id filter. Otherwise
            // only the selected rows' ids are passed.
            if (this.listView.SelectedItems.Count == 0)
            {
                switch (this.ViewBase)
                {
                    case IView<IViewAttribute> view: formatArtifacts = view.GenerateAllFormats(true, null); break;
                    case IView<IViewEnumerationValue> view: formatArtifacts = view.GenerateAllFormats(true, null); break;
                    case IView<IViewInterest> view: formatArtifacts = view.GenerateAllFormats(true, null); break;
                    case IView<IViewItem> view: formatArtifacts = view.GenerateAllFormats(true, null); break;
                    case IView<IViewPeriod> view: formatArtifacts = view.GenerateAllFormats(true, null); break;
                    case IView<IViewPerson> view: formatArtifacts = view.GenerateAllFormats(true, null); break;
                    default: throw new NotSupportedException();
                }
            }
            else
            {
                switch (this.ViewBase)
                {
                    case IView<IViewAttribute> view: formatArtifacts = view.GenerateAllFormats (true, this.GetSelectedItemsArray().Cast<IViewAttribute>().Select (entity => entity.Id)); break;
                    case IView<IViewEnumerationValue> view: formatArtifacts = view.GenerateAllFormats (true, this.GetSelectedItemsArray().Cast<IViewEnumerationValue>().Select (entity => entity.Id)); break;
                    case IView<IViewInterest> view: formatArtifacts = view.GenerateAllFormats (true, this.GetSelectedItemsArray().Cast<IViewInterest>().Select (entity => entity.Id)); break;
                    case IView<IViewItem> view: formatArtifacts = view.GenerateAllFormats (true, this.GetSelectedItemsArray().Cast<IViewItem>().Select (entity => entity.Id)); break;
                    case IView<IViewPeriod> view: formatArtifacts = view.GenerateAllFormats (true, this.GetSelectedItemsArray().Cast<IViewPeriod>().Select (entity => entity.Id)); break;
                    case IView<IViewPerson> view: formatArtifacts = view.GenerateAllFormats (true, this.GetSelectedItemsArray().Cast<IViewPerson>().Select (entity => entity.Id)); break;
                    default: throw new NotSupportedException();
                }
            }

            // The CSV goes in as the comma-separated format and the TSV as plain Unicode text.
            // Pasting into a plain text target therefore gives the tab-separated form. The
            // dictionary must contain the keys Csv and Tsv.
            var dataObject = new DataObject();
            dataObject.SetText(formatArtifacts["Csv"], TextDataFormat.CommaSeparatedValue);
            dataObject.SetText(formatArtifacts["Tsv"], TextDataFormat.UnicodeText);
            Clipboard.SetDataObject(dataObject);
        }

        /// <summary>
        /// Exports the whole view to a file in the format chosen in the save dialog. The last
        /// filter pattern used is remembered in App.Configuration.
        /// </summary>
        private async void ExportToDisk(object sender, RoutedEventArgs e)
        {
            var title = this.ViewBase.Name;

            // Characters that are not valid in file names are removed from the view name. The
            // cleaned title is also used as the HTML page title.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                title = title.Replace(new string(c, 1), string.Empty);
            }

            var dlg = new SaveFileDialog()
            {
                Title = "Export View as...",
                FileName = App.RemoveReservedFileSystemChars(title),
                Filter =
                    "CSV (Comma-Separated Format)|*.csv|" +
                    "HTML (Hypertext Markup Language)|*.html;*.htm|" +
                    "RTF (Rich Text Format)|*.rtf|" +
                    "TSV (Tab-Separated Format)|*.tsv|" +
                    "All Supported Formats|*.csv;*.tsv|" +
                    "All Files|*.*",
                FilterIndex = 1
            };

            // Preselects the filter the user picked last time. When nothing matches, the dialog
            // keeps FilterIndex 1 (CSV).
            dlg.SetSaveFileDialogFilterIndexByFilteringPattern(App.Configuration.LastSaveViewFilteringPattern);

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                App.Configuration.LastSaveViewFilteringPattern = dlg.GetSaveFileDialogFilteringPattern();

                var filterIndex = dlg.FilterIndex;

                // FilterIndex is 1-based: 1 CSV, 2 HTML, 3 RTF, 4 TSV, 5 all supported, 6 all
                // files. For 5 or 6 the format comes from the extension, so report.htm under All
                // Files exports HTML, and an unknown extension falls back to CSV.
                if (filterIndex > 4)
                {
                    var extension = Path.GetExtension(dlg.FileName).ToLowerInvariant();

                    if (new[] { ".html", ".htm" }.Contains(extension))
                    {
                        filterIndex = 2;
                    }
                    else if (extension == ".rtf")
                    {
                        filterIndex = 3;
                    }
                    else if (extension == ".tsv")
                    {
                        filterIndex = 4;
                    }
                    else
                    {
                        filterIndex = 1;
                    }
                }

                var encodedText = default(string);

                switch (filterIndex)
                {
                    case 2:
                    {
                        var encodedInnerText = default(string);

                        switch (this.ViewBase)
                        {
                            case IView<IViewAttribute> view: encodedInnerText = view.GenerateHtml(true, null); break;
                            case IView<IViewEnumerationValue> view: encodedInnerText = view.GenerateHtml(true, null); break;
                            case IView<IViewInterest> view: encodedInnerText = view.GenerateHtml(true, null); break;
                            case IView<IViewItem> view: encodedInnerText = view.GenerateHtml(true, null); break;
                            case IView<IViewPeriod> view: encodedInnerText = view.GenerateHtml(true, null); break;
                            case IView<IViewPerson> view: encodedInnerText = view.GenerateHtml(true, null); break;
                            default: throw new NotSupportedException();
                        }


                        // The view's HTML fragment is wrapped in a minimal document. The title is
                        // HTML-encoded so characters such as & or < in the view name do not break
                        // the markup.
                        encodedText = "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n    <title>" + WebUtility.HtmlEncode(title) + "</title>\r\n</head>\r\n<body>\r\n" + encodedInnerText + "\r\n</body>\r\n</html>";
                    }
                    break;
		                case 3:
		                {
		                    switch (this.ViewBase)
		                    {
		                        case IView<IViewAttribute> view: encodedText = view.GenerateRtf(true, null); break;
		                        case IView<IViewEnumerationValue> view: encodedText = view.GenerateRtf(true, null); break;
		                        case IView<IViewInterest> view: encodedText = view.GenerateRtf(true, null); break;
		                        case IView<IViewItem> view: encodedText = view.GenerateRtf(true, null); break;
		                        case IView<IViewPeriod> view: encodedText = view.GenerateRtf(true, null); break;
		                        case IView<IViewPerson> view: encodedText = view.GenerateRtf(true, null); break;
		                        default: throw new NotSupportedException();
		                    }
		                }
		                break;
		                case 4:
		                {
		                    switch (this.ViewBase)
		                    {
		                        case IView<IViewAttribute> view: encodedText = view.GenerateTsv(true, null); break;
		                        case IView<IViewEnumerationValue> view: encodedText = view.GenerateTsv(true, null); break;
		                        case IView<IViewInterest> view: encodedText = view.GenerateTsv(true, null); break;
		                        case IView<IViewItem> view: encodedText = view.GenerateTsv(true, null); break;
		                        case IView<IViewPeriod> view: encodedText = view.GenerateTsv(true, null); break;
		                        case IView<IViewPerson> view: encodedText = view.GenerateTsv(true, null); break;
		                        default: throw new NotSupportedException();
		                    }
		                }
		                break;
		                default:
		                {
		                    switch (this.ViewBase)
		                    {
		                        case IView<IViewAttribute> view: encodedText = view.GenerateCsv(true, null); break;
		                        case IView<IViewEnumerationValue> view: encodedText = view.GenerateCsv(true, null); break;
		                        case IView<IViewInterest> view: encodedText = view.GenerateCsv(true, null); break;
		                        case IView<IViewItem> view: encodedText = view.GenerateCsv(true, null); break;
		                        case IView<IViewPeriod> view: encodedText = view.GenerateCsv(true, null); break;
		                        case IView<IViewPerson> view: encodedText = view.GenerateCsv(true, null); break;
		                        default: throw new NotSupportedException();
		                    }
		                }
		                break;
                }

                // Writing is retried when the file cannot be opened or written. After ten failed
                // attempts with 250 ms pauses between them (nine pauses, about 2.25 s), an error
                // box is shown and the export stops.
                var saveAttempts = 0;

                while (true)
                {
                    try
                    {
                        // FileMode.Create replaces any existing file. StreamWriter with
                        // Encoding.UTF8 writes a byte-order mark at the start. Other programs may
                        // read the file while it is written, but not write to it.
                        using (var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                        using (var sw = new StreamWriter(fs, Encoding.UTF8))
                        {
                            sw.Write(encodedText);
                            break;
                        }
                    }
                    catch
                    {
                        // Any exception counts as a failed attempt, not only a locked file.
                        if (++saveAttempts < 10)
                        {
                            await Task.Delay(250);
                        }
                        else
                        {
                            MessageBox.Show(Window.GetWindow(this), "Failed to acquire write lock.", "Export to Disk Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the selected interests or items complete as of now. Other entity types throw.
        /// </summary>
        private async void SetCompleteAtNow(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                await App.ClientProxy.SetInterestsCompleteAtNowAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewInterest>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                await App.ClientProxy.SetItemsCompleteAtNowAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewItem>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else
            {
                throw new NotSupportedException("Can't set complete!");
            }
        }

        /// <summary>
        /// Clears the completed state of the selected interests or items. Other entity types throw.
        /// </summary>
        private async void SetIncomplete(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                await App.ClientProxy.SetInterestsIncompleteAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewInterest>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                await App.ClientProxy.SetItemsIncompleteAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewItem>()
                        .Select(i => i.Id)
                        .ToArray()
                );
            }
            else
            {
                throw new NotSupportedException("Can't set complete!");
            }
        }

        /// <summary>
        /// The show/hide columns button is handled by the shared App.DropDownButtonClick.
        /// </summary>
        private void ShowOrHideColumns_Click (object sender, RoutedEventArgs e)
        {
            App.DropDownButtonClick (sender, e);
        }

        /// <summary>
        /// Focuses the search box that belongs to the current mode and selects its text, so the
        /// next keystrokes replace the old search.
        /// </summary>
        public void FocusQuickSearch()
        {
            if (this.ForSelection)
            {
                this.quickSearch2.SelectAll();
                this.quickSearch2.Focus();
                Keyboard.Focus(this.quickSearch2);
            }
            else
            {
                this.quickSearch1.SelectAll();
                this.quickSearch1.Focus();
                Keyboard.Focus(this.quickSearch1);
            }
        }

        /// <summary>
        /// Subscribes to the view's EntitiesAdded event while the control is loaded. The generic
        /// handler is bound to the view's entity type, and Unloaded removes the same subscriptions,
        /// so each load and unload pair leaves exactly one subscription.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewAttribute))
            {
                ((IView<IViewAttribute>)this.ViewBase).EntitiesAdded += this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewEnumerationValue))
            {
                ((IView<IViewEnumerationValue>)this.ViewBase).EntitiesAdded += this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                ((IView<IViewInterest>)this.ViewBase).EntitiesAdded += this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                ((IView<IViewItem>)this.ViewBase).EntitiesAdded += this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                ((IView<IViewPeriod>)this.ViewBase).EntitiesAdded += this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewPerson))
            {
                ((IView<IViewPerson>)this.ViewBase).EntitiesAdded += this.View_EntitiesAdded;
            }
            else
            {
                throw new NotSupportedException("Don't know how to monitor this kind of view!");
            }
        }

        /// <summary>
        /// Shows a toast that lists newly added entities, one line each from ToString, under a
        /// heading. The work runs through the dispatcher at Send priority because the event may
        /// come from another thread.
        /// </summary>
        private void View_EntitiesAdded<TEntity>(object sender, EntitiesAddedEventArgs<TEntity> e) where TEntity : IViewEntityBase
        {
            this.Dispatcher.SmartInvoke
            (
                () =>
                {
                    var stackPanel = new StackPanel()
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Orientation = Orientation.Vertical
                    };

                    stackPanel.Children.Add
                    (
                        new TextBlock()
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Margin = new Thickness(0, 0, 0, 10),
                            TextWrapping = TextWrapping.Wrap,
                            Text = "New additions:"
                        }
                    );

                    foreach (var entity in e.Entities)
                    {
                        stackPanel.Children.Add
                        (
                            new TextBlock()
                            {
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                TextWrapping = TextWrapping.Wrap,
                                Text = entity.ToString()
                            }
                        );
                    }

                    // The toast lasts 10000 ms plus 1250 ms per entity for up to 15 entities, so
                    // four entities give 15000 ms. Sixteen or more give 30000 ms, and 0 is passed
                    // while the user is away. Clicking the toast opens the main window, selects
                    // this view and activates the window.
                    App.ShowToastAsync(this.ViewBase.Name + " Requires Attention", stackPanel, typeof(GrindstoneLogo), !App.ClientProxy.UserIsAway ? e.Entities.Count < 16 ? 10000 + (e.Entities.Count * 1250) : 30000 : 0 , true, async () =>
                    {
                        await App.OpenMainWindow(true);

                        var viewMainWindow = (MainWindow)Window.GetWindow(this);
                        viewMainWindow.SelectView(this.ViewBase);
                        viewMainWindow.Activate();
                    });
                },
                DispatcherPriority.Send
            );
        }

        /// <summary>
        /// Removes the EntitiesAdded subscription made in UserControl_Loaded. The same type
        /// dispatch is used, so the handler removed matches the one added.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewAttribute))
            {
                ((IView<IViewAttribute>)this.ViewBase).EntitiesAdded -= this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewEnumerationValue))
            {
                ((IView<IViewEnumerationValue>)this.ViewBase).EntitiesAdded -= this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                ((IView<IViewInterest>)this.ViewBase).EntitiesAdded -= this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                ((IView<IViewItem>)this.ViewBase).EntitiesAdded -= this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                ((IView<IViewPeriod>)this.ViewBase).EntitiesAdded -= this.View_EntitiesAdded;
            }
            else if (this.ViewBase.EntityType == typeof(IViewPerson))
            {
                ((IView<IViewPerson>)this.ViewBase).EntitiesAdded -= this.View_EntitiesAdded;
            }
            else
            {
                throw new NotSupportedException("Don't know how to monitor this kind of view!");
            }

        }

        /// <summary>
        /// After confirmation, toggles whether the first selected attribute is a list with
        /// predefined values. The dialog warns that the attribute is recreated and that views
        /// filtering on it may need new filter settings.
        /// </summary>
        private async void ToggleAttributeEnumeration(object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow(this);

            if (this.ViewBase.EntityType == typeof(IViewAttribute))
            {
                if (MessageDialog.Present(parent,

                   "Are you sure you want to toggle whether this " + "Property".ToLowerInvariant() + " is a list with pre-defined list values?" +

                   "\r\n\r\n(This will actually require re-creating the " + "Property".ToLowerInvariant() + " anew, which can cause you and/or your team to have to change the filter settings of views for them to work properly again.)",

                   "Toggle Listing",
                   icon: MessageBoxImage.Exclamation
                ) == MessageBoxResult.Cancel)
                {
                    return;
                }

                await App.ClientProxy.ToggleAttributeEnumerationAsync
                (
                    this.GetSelectedItemsArray()
                        .Cast<IViewAttribute>()
                        .Select(i => i.Id)
                        .FirstOrDefault()
                );
            }
            else
            {
                throw new NotSupportedException("Can't toggle enumeration of non-attributes!");
            }
        }

        /// <summary>
        /// Scrolls the list back to its top-left corner. Before the scroll viewer exists this does
        /// nothing.
        /// </summary>
        public void ResetScrolling()
        {
            var scrollViewer = this.listView.FindChild<ScrollViewer>();

            if (scrollViewer != null)
            {
                scrollViewer.ScrollToLeftEnd();
                scrollViewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Opens the security editor for the first selected person. Nothing happens when no person
        /// is selected.
        /// </summary>
        private async void EditPersonSecurity (object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewPerson))
            {
                var personId = this.GetSelectedItemsArray().Cast<IViewPerson>().Select(i => i.Id).FirstOrDefault();

                if (personId != Guid.Empty)
                {
                    await PersonSecurityEditor.Present(Window.GetWindow(this), personId);
                }
            }
            else
            {
                throw new NotSupportedException("Invalid entity type");
            }
        }

        /// <summary>
        /// Keyboard shortcuts on the list: Delete deletes, Return modifies, F5 starts timing,
        /// Insert creates, and Ctrl+C copies.
        /// </summary>
        private void ListView_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Delete:
                {
                    e.Handled = true;

                    // The action is queued through Task.Run and then invoked back on the
                    // dispatcher. The key handler therefore finishes and marks the key handled
                    // before the action, and any dialog it opens, runs on the UI thread.
                    Task.Run
                    (
                        () =>
                        {
                            this.Dispatcher.Invoke
                            (
                                (Action)(() =>
                                {
                                    this.Delete(sender, e);
                                })
                            );
                        }
                    );
                }
                break;
                case Key.Return:
                {
                    e.Handled = true;

                    Task.Run
                    (
                        () =>
                        {
                            this.Dispatcher.Invoke
                            (
                                (Action)(() =>
                                {
                                    this.Modify(sender, e);
                                })
                            );
                        }
                    );
                }
                break;
                    case Key.F5:
                {
                    e.Handled = true;

                    Task.Run
                    (
                        () =>
                        {
                            this.Dispatcher.Invoke
                            (
                                (Action)(() =>
                                {
                                    this.StartTiming(sender, e);
                                })
                            );
                        }
                    );
                }
                break;
                case Key.Insert:
                {
                    e.Handled = true;

                    Task.Run
                    (
                        () =>
                        {
                            this.Dispatcher.Invoke
                            (
                                (Action)(() =>
                                {
                                    this.CreateNew(sender, e);
                                })
                            );
                        }
                    );
                }
                break;
                case Key.C:
                {
                    // The test only checks that Control is among the held modifiers, so
                    // Ctrl+Shift+C also copies. The copy runs directly, with no deferral.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
                    {
                        e.Handled = true;

                        this.CopyToClipboard(sender, e);
                    }
                }
                break;
            }
        }

        /// <summary>
        /// In selection mode, releasing the left button over the list commits whatever is now
        /// selected.
        /// </summary>
        private void ListView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && this.ForSelection)
            {
                if (this.listView.SelectedItem != null)
                {
                    this.OnSelectionCommitted(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Gives the context menu this control as its DataContext so menu bindings can reach the
        /// control's members, and places it against the list.
        /// </summary>
        private void ContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            var contextMenu = (RadContextMenu)sender;
            contextMenu.DataContext = this;
            contextMenu.PlacementTarget = this.listView;
        }

        /// <summary>
        /// The show/hide menu binds to the view itself. Column_Checked and Column_Unchecked expect
        /// each of its items' DataContext to be an IViewColumn.
        /// </summary>
        private void ShowOrHideColumns_Opening(object sender, RadRoutedEventArgs e)
        {
            var contextMenu = (RadContextMenu)sender;
            contextMenu.DataContext = this.ViewBase;
        }

        /// <summary>
        /// Sends the ids of the selected entities to the view whenever the list selection changes.
        /// </summary>
        private async void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await this.ViewBase.SetSelectionAsync
            (
                this.GetSelectedItemsArray()
                    .Cast<IViewEntityBase>()
                    .ToList()
                    .Select(entity => entity.Id)
            );
        }

        /// <summary>
        /// Opens the quick add-time editor for the first selected interest, item, period or person.
        /// Nothing happens when none is selected.
        /// </summary>
        private async void QuicklyAddTime(object sender, RoutedEventArgs e)
        {
            if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                var interest = this.GetSelectedItemsArray().Cast<IViewInterest>().FirstOrDefault();

                if (interest != null)
                {
                    await PeriodEditor.PresentQuickAdd(Window.GetWindow(this), interest);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                var item = this.GetSelectedItemsArray().Cast<IViewItem>().FirstOrDefault();

                if (item != null)
                {
                    await PeriodEditor.PresentQuickAdd(Window.GetWindow(this), item);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                var period = this.GetSelectedItemsArray().Cast<IViewPeriod>().FirstOrDefault();

                if (period != null)
                {
                    await PeriodEditor.PresentQuickAdd(Window.GetWindow(this), period);
                }
            }
            else if (this.ViewBase.EntityType == typeof(IViewPerson))
            {
                var person = this.GetSelectedItemsArray().Cast<IViewPerson>().FirstOrDefault();

                if (person != null)
                {
                    await PeriodEditor.PresentQuickAdd(Window.GetWindow(this), person);
                }
            }
            else
            {
                throw new NotSupportedException("Don't know how to quickly add time for those!");
            }
        }

        /// <summary>
        /// ClearQuickSearch1 and ClearQuickSearch2 serve the clear buttons of the two search boxes,
        /// and both clear the view's search and both boxes.
        /// </summary>
        private async void ClearQuickSearch1 (object sender, RoutedEventArgs e)
        {
            await this.ClearQuickSearch();
        }

        private async void ClearQuickSearch2(object sender, RoutedEventArgs e)
        {
            await this.ClearQuickSearch();
        }

        /// <summary>
        /// Copies the list's current items into a new array. Later changes to the item collection
        /// do not affect code that enumerates the copy.
        /// </summary>
        private object[] GetItemsArray()
        {
            var items = new object[this.listView.Items.Count];
            this.listView.Items.CopyTo(items, 0);
            return items;
        }

        /// <summary>
        /// Copies the current selection into a new array, so commands work on the selection as it
        /// was when they started.
        /// </summary>
        private object[] GetSelectedItemsArray()
        {
            var items = new object[this.listView.SelectedItems.Count];
            this.listView.SelectedItems.CopyTo(items, 0);
            return items;
        }

        /// <summary>
        /// Opens the view settings editor for this view. Any view type outside the six throws.
        /// </summary>
        private async void ModifyView(object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow(this);

            switch (this.ViewBase)
            {
                case IView<IViewAttribute> view: await ViewEditor.PresentModifyAsync (parent, view, false); break;
                case IView<IViewEnumerationValue> view: await ViewEditor.PresentModifyAsync (parent, view, false); break;
                case IView<IViewInterest> view: await ViewEditor.PresentModifyAsync (parent, view, false); break;
                case IView<IViewItem> view: await ViewEditor.PresentModifyAsync (parent, view, false); break;
                case IView<IViewPeriod> view: await ViewEditor.PresentModifyAsync (parent, view, false); break;
                case IView<IViewPerson> view: await ViewEditor.PresentModifyAsync (parent, view, false); break;
                default: throw new NotSupportedException("Don't know how to modify that kind of view!");
            }
        }

        /// <summary>
        /// Duplicates the selected entities and then selects the copies. Person views are not
        /// handled here and throw.
        /// </summary>
        private async void Duplicate(object sender, RoutedEventArgs e)
        {
            var ids = this.GetSelectedItemsArray().Cast<IViewEntityBase>().Select (entity => entity.Id).ToArray();
            var duplicateIds = default(IReadOnlyList<Guid>);

            if (this.ViewBase.EntityType == typeof(IViewAttribute))
            {
                duplicateIds = await App.ClientProxy.DuplicateAttributesAsync (ids);
            }
            else if (this.ViewBase.EntityType == typeof(IViewEnumerationValue))
            {
                duplicateIds = await App.ClientProxy.DuplicateEnumerationValuesAsync (ids);
            }
            else if (this.ViewBase.EntityType == typeof(IViewInterest))
            {
                duplicateIds = await App.ClientProxy.DuplicateInterestsAsync (ids);
            }
            else if (this.ViewBase.EntityType == typeof(IViewItem))
            {
                duplicateIds = await App.ClientProxy.DuplicateItemsAsync (ids);
            }
            else if (this.ViewBase.EntityType == typeof(IViewPeriod))
            {
                duplicateIds = await App.ClientProxy.DuplicatePeriodsAsync (ids);
            }
            else
            {
                throw new NotSupportedException();
            }

            // Waits until pending changes are processed so the duplicates can appear among the
            // list items before they are looked up.
            await App.ClientProxy.WaitForPendingChangesProcessedAsync();

            var duplicateIdsIndex = new HashSet<Guid> (duplicateIds);

            this.listView.SelectedItems.Clear();

            // Duplicates are matched by id through a hash set. Any duplicate not yet in the list
            // is simply left unselected.
            foreach (var entity in this.GetItemsArray().Cast<IViewEntityBase>().Where (entity => duplicateIdsIndex.Contains (entity.Id)))
            {
                this.listView.SelectedItems.Add (entity);
            }
        }
    }
}
