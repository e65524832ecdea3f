/*
 * Immutable Guid-keyed name holder whose ToString returns Name, so bound lists display it.
 */
namespace Allevik.Client {
	public class BindableGuidEntity : IBindableGuidEntity {
		public System.Guid Id { get; private set; }
		public string Name { get; private set; }

		public BindableGuidEntity(System.Guid id, string name) {
			Id = id;
			Name = name;
		}

		public override bool Equals(object obj) {
			// Equal to any IBindableGuidEntity with the same Id, whatever its class or Name; null
			// gives false.
			var reference = obj as IBindableGuidEntity;
			return (reference != null) && (Id == reference.Id);
		}

		public override int GetHashCode() {
			return Id.GetHashCode();
		}

		public override string ToString() {
			return Name;
		}
	}
}
