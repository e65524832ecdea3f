/*
 * Immutable long-keyed name holder whose ToString returns Name, so bound lists display it.
 */
namespace Allevik.Client {
	public class BindableInt64Entity : IBindableInt64Entity {
		public long Id { get; private set; }
		public string Name { get; private set; }

		public BindableInt64Entity(long id, string name) {
			Id = id;
			Name = name;
		}

		public override bool Equals(object obj) {
			// Equal to any IBindableInt64Entity with the same Id, whatever its class or Name; null
			// gives false.
			var reference = obj as IBindableInt64Entity;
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
