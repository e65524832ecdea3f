/*
 * Shows a modal dialog for deleting paired clients. Present first awaits a manager built from
 * App.ClientProxy, wraps it in a private data context that raises property-change notifications,
 * and then opens the window modally. While the window is open it listens to the manager's
 * Disconnected event, subscribing on load and unsubscribing on close, and closes itself when that
 * event fires. Deletion always acts on whichever description the data context currently marks as
 * selected.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows {

    public partial class PairedClientsDialog : Window {

        public PairedClientsDialog() {
            InitializeComponent();
        }

        /// <summary>
        /// Returns null if DataContext holds anything other than the private context type, and the
        /// handlers below dereference it without a check, so Present must set it before the window
        /// loads.
        /// </summary>
        private PairedClientsDialogDataContext TypedDataContext {
            get {
                return DataContext as PairedClientsDialogDataContext;
            }
            set {
                DataContext = value;
            }
        }

        private async void DeleteSelected(object sender, RoutedEventArgs e) {
            // Keeps deleting while a selection remains; each pass reads the selection afresh, so
            // the loop ends only once SelectedPairedClientDescription becomes null.
            while (TypedDataContext.SelectedPairedClientDescription != null) {
                await TypedDataContext.PairedClientsManager.DeletePairedClientAsync(TypedDataContext.SelectedPairedClientDescription);
            }
        }

        public static async Task Present(Window owner) {
            var dialog = new PairedClientsDialog() {
                TypedDataContext = new PairedClientsDialogDataContext() {
                    PairedClientsManager = await PairedClientsManager.CreateAsync(App.ClientProxy)
                },
                Owner = owner
            };
            dialog.ShowDialog();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e) {
            TypedDataContext.PairedClientsManager.Disconnected += PairedClientsManager_Disconnected;
        }

        private void PairedClientsManager_Disconnected(object sender, EventArgs e) {
            // Close must run on the window's dispatcher thread, so a call from another thread is
            // marshalled there with a blocking Invoke.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.Invoke(new Action(() => {
                    Close();
                }));
            }
            else {
                Close();
            }
        }

        private void WindowClosed(object sender, EventArgs e) {
            TypedDataContext.PairedClientsManager.Disconnected -= PairedClientsManager_Disconnected;
        }

        private class PairedClientsDialogDataContext : DataContextBase {

            private IPairedClientsManager _PairedClientsManager;
            public IPairedClientsManager PairedClientsManager {
                get {
                    return _PairedClientsManager;
                }
                set {
                    _PairedClientsManager = value;
                    OnPropertyChanged("PairedClientsManager");
                }
            }

            private Allevik.Transport.PairedClientDescription _SelectedPairedClientDescription;
            public Allevik.Transport.PairedClientDescription SelectedPairedClientDescription {
                get {
                    return _SelectedPairedClientDescription;
                }
                set {
                    _SelectedPairedClientDescription = value;
                    OnPropertyChanged("SelectedPairedClientDescription");
                }
            }
        }
    }
}
