/*
 * Pairs a fixed id and name with an editable match, a view entity of type T, and raises a change
 * notification when the match is replaced. Instances come only from the two static Create
 * overloads, one for attributes and one for items, and each passes the new object through the
 * proxy's matching wrapping delegate.
 */
namespace Allevik.Client.Management
{
    using Client;
    using System;
    using System.ComponentModel;

    using TViewEntity = Views.Entities.IViewEntityBase;

    public class EditableEntityMatch<T> : IEditableEntityMatch<T>, IWrapped<EditableEntityMatch<T>>, INotifyPropertyChanged where T : TViewEntity
    {
        private T _Match;

        private EditableEntityMatch(
            Guid id,
            string name,
            T match)
        {
            Id = id;
            Name = name;
            _Match = match;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Id and Name are fixed by the constructor, and only Match can change afterwards.
        /// </summary>
        public Guid Id { get; }

        public T Match
        {
            get { return _Match; }
            set
            {
                _Match = value;
                OnPropertyChanged("Match");
            }
        }

        public string Name { get; }

        public EditableEntityMatch<T> WrapTarget { get { return this; } }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) { PropertyChanged?.Invoke(this, e); }
        protected void OnPropertyChanged(string propertyName) { OnPropertyChanged(new PropertyChangedEventArgs(propertyName)); }

        /// <summary>
        /// As static members of a generic class, these overloads are reached through a closed type
        /// such as EditableEntityMatch&lt;T&gt; for any T that meets the constraint. Each one
        /// builds its own fixed form regardless of that T.
        /// </summary>
        public static IEditableEntityMatch<Views.Entities.IViewAttribute> Create(
            IClientProxy clientProxy,
            Guid id,
            string name,
            Views.Entities.IViewAttribute match)
        {
            return clientProxy.WrapTarget.WrapEditableEntityMatchOfViewAttribute.Invoke(
                new EditableEntityMatch<Views.Entities.IViewAttribute>(id, name, match));
        }

        public static IEditableEntityMatch<Views.Entities.IViewItem> Create(
            IClientProxy clientProxy,
            Guid id,
            string name,
            Views.Entities.IViewItem match)
        {
            return clientProxy.WrapTarget.WrapEditableEntityMatchOfViewItem.Invoke(
                new EditableEntityMatch<Views.Entities.IViewItem>(id, name, match));
        }
    }
}
