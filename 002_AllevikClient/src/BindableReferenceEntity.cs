/*
 * Holds a display name plus an opaque object reference and raises PropertyChanged whenever either
 * is set, including during construction, when no handler can yet be attached.
 */
namespace Allevik.Client {
	public class BindableReferenceEntity : IBindableReferenceEntity, IWrapped<BindableReferenceEntity>, System.ComponentModel.INotifyPropertyChanged {
		private string _Name;
		private object _Reference;

		public BindableReferenceEntity(string name, object reference) {
			Name      = name;
			Reference = reference;
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e) {
			PropertyChanged?.Invoke(this, e);
		}

		private void OnPropertyChanged(string propertyName) {
			OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		public string Name {
			get { return _Name; }
			// Only code in this assembly may rename; each set notifies, even when the value is
			// unchanged.
			internal set { _Name = value; OnPropertyChanged(nameof(Name)); }
		}

		internal object Reference {
			get { return _Reference; }
			private set { _Reference = value; OnPropertyChanged(nameof(Reference)); }
		}

		/// <summary>
		/// Returns the instance itself to satisfy IWrapped.
		/// </summary>
		public BindableReferenceEntity WrapTarget {
			get { return this; }
		}
	}
}
