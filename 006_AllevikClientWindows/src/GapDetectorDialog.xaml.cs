/*
 * Dialog for listing the gaps found by a gap detector and editing or assigning them. Present
 * creates the detector from App.ClientProxy, stores it in the BindableGapDetector dependency
 * property for the XAML bindings, and shows the window modally. Closing the window disposes the
 * detector and clears the property. The time-limit check box handlers set or clear the detector's
 * IncludeTimesOfDay, and the edit and assign handlers act on the gaps selected in the gaps list.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Linq;
using System.Windows;
using static Allevik.Utilities;

namespace Allevik.Client.Windows
{
    partial class GapDetectorDialog
    {
        #region Public Constructors

        public GapDetectorDialog()
        {
            InitializeComponent();
        }

        #endregion Public Constructors

        #region Private Properties

        Guid? PersonId { get; set; }

        #endregion Private Properties

        #region Public Properties

        public IBindableGapDetector? BindableGapDetector
        {
            get => (IBindableGapDetector)GetValue(BindableGapDetectorProperty);
            set => SetValue(BindableGapDetectorProperty, value);
        }

        #endregion Public Properties

        #region Public Methods

        public static void Present(Window owner, Guid? personId = null)
        {
            var gapDetectorDialog = new GapDetectorDialog
            {
                Owner = owner,
                PersonId = personId,
                BindableGapDetector = Allevik.Client.Management.BindableGapDetector.Create(App.ClientProxy)
            };
            gapDetectorDialog.ShowDialog();
        }

        #endregion Public Methods

        #region Public Fields

        /// <summary>
        /// Registered with a null default, so the property holds nothing until Present sets it.
        /// </summary>
        public static readonly DependencyProperty BindableGapDetectorProperty = DependencyProperty.Register(nameof(BindableGapDetector), typeof(IBindableGapDetector), typeof(GapDetectorDialog), new PropertyMetadata(null));

        #endregion Public Fields

        #region Private Methods

        void Window_Closed(object sender, EventArgs e)
        {
            // The property is cleared after Dispose, so handlers that run later find null rather
            // than a disposed detector.
            if (BindableGapDetector is not null)
            {
                BindableGapDetector.Dispose();
                BindableGapDetector = null;
            }
        }

        void LimitTimeChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Acts only while the window is loaded and visible. A picker with no selection
                // falls back to 9:00 for the start or 17:00 for the end. A NullReferenceException,
                // such as one from a detector already cleared on close, is swallowed.
                if (IsLoaded && IsVisible)
                    BindableGapDetector!.IncludeTimesOfDay = CreateEnumerable((timeRangeFrom.SelectedValue?.TimeOfDay ?? TimeSpan.FromHours(9), timeRangeTo.SelectedValue?.TimeOfDay ?? TimeSpan.FromHours(17)));
            }
            catch (NullReferenceException) { }
        }

        void LimitTimeUnchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting null removes the time-of-day range that LimitTimeChecked set.
                if (IsLoaded && IsVisible)
                    BindableGapDetector!.IncludeTimesOfDay = null;
            }
            catch (NullReferenceException) { }
        }

        void EditGap(object sender, RoutedEventArgs e)
        {
            // Opens the timeframe editor on the selected gap's start and end; with nothing
            // selected, only a hint is shown.
            if (gaps.SelectedItem is IBindableGap bindableGap)
                TimeframeEditor.Present(this, bindableGap.Start, bindableGap.End);
            else MessageDialog.Present(this, "Please select a gap above and then click this button to edit it.", "Edit which gap?");
        }

        async void AssignGaps(object sender, RoutedEventArgs e)
        {
            // The loop ends when the user picks no item or the assignment succeeds. item keeps the
            // last choice and is passed back to the prompt; a FunctionalException is shown and the
            // prompt appears again. Other exceptions escape this async void handler.
            if (gaps.SelectedItems.Count > 0)
                for (IViewItem? item = null; ;)
                    try
                    {
                        // "Work Item".ToLower() puts "work item" into the question text.
                        item = SelectItemDialog.Present(this, "To which " + "Work Item".ToLower() + " would you like to assign the selected gaps?", item);
                        if (item is not null)
                            await gaps.SelectedItems.Cast<IBindableGap>().AssignToItemAsync(BindableGapDetector!, item.Id);
                        return;
                    }
                    catch (FunctionalException ex)
                    {
                        App.DisplayFunctionalException(this, ex);
                    }
            else MessageDialog.Present(this, "Please select one or more gaps above and then click this button to select a Work Item.", "Assign which gaps?");
        }

        #endregion Private Methods
    }
}
