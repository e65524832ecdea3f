/*
 * Builds editable filter definitions for views of one entity type, each holding an observable
 * filter collection and a search text that raises PropertyChanged. The factory CreateAsync matches
 * TEntity against six view entity interfaces and creates an instance closed over the matching
 * interface. It passes that instance to the matching wrap method on the proxy's WrapTarget and
 * casts the result back to the requested interface. The private constructor makes the factory the
 * only way to create an instance. CreateAsync runs synchronously and returns the wrapped object
 * directly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    public class EditablePredicateDefinition<TEntity> : IEditablePredicateDefinition<TEntity>, INotifyPropertyChanged where TEntity : IViewEntityBase
    {
        #region constructors

        private EditablePredicateDefinition(IClientProxy clientProxy)
        {
            // The collection is bound to the owner of the proxy's wrap target in Post mode. It is
            // created once here, and Filters has no setter, so bindings always see this same
            // instance.
            _Filters = new SynchronizedObservableCollection<IEditableFilter<TEntity>>(clientProxy.WrapTarget.Owner, SynchronizationMode.Post);
        }

        #endregion

        #region statics

        public static IEditablePredicateDefinition<TEntity> CreateAsync(IClientProxy clientProxy)
        {
            // The comparisons below test exact type identity, so a TEntity that only implements or
            // derives from one of these interfaces falls through to the NotSupportedException.
            var type = typeof(TEntity);
            if (type == typeof(IViewAttribute))
            {
                // The cast back is valid only because TEntity is exactly IViewAttribute in this
                // branch, and only if the wrap method returns an object that implements the
                // requested interface.
                return (IEditablePredicateDefinition<TEntity>)clientProxy.WrapTarget.WrapEditablePredicateDefinitionOfViewAttribute(new EditablePredicateDefinition<IViewAttribute>(clientProxy));
            }
            else if (type == typeof(IViewEnumerationValue))
            {
                return (IEditablePredicateDefinition<TEntity>)clientProxy.WrapTarget.WrapEditablePredicateDefinitionOfViewEnumerationValue(new EditablePredicateDefinition<IViewEnumerationValue>(clientProxy));
            }
            else if (type == typeof(IViewInterest))
            {
                return (IEditablePredicateDefinition<TEntity>)clientProxy.WrapTarget.WrapEditablePredicateDefinitionOfViewInterest(new EditablePredicateDefinition<IViewInterest>(clientProxy));
            }
            else if (type == typeof(IViewItem))
            {
                return (IEditablePredicateDefinition<TEntity>)clientProxy.WrapTarget.WrapEditablePredicateDefinitionOfViewItem(new EditablePredicateDefinition<IViewItem>(clientProxy));
            }
            else if (type == typeof(IViewPeriod))
            {
                return (IEditablePredicateDefinition<TEntity>)clientProxy.WrapTarget.WrapEditablePredicateDefinitionOfViewPeriod(new EditablePredicateDefinition<IViewPeriod>(clientProxy));
            }
            else if (type == typeof(IViewPerson))
            {
                return (IEditablePredicateDefinition<TEntity>)clientProxy.WrapTarget.WrapEditablePredicateDefinitionOfViewPerson(new EditablePredicateDefinition<IViewPerson>(clientProxy));
            }
            else
            {
                // Any TEntity other than the six listed interfaces ends up here.
                throw new NotSupportedException();
            }
        }

        #endregion

        #region methods

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is virtual so a subclass can intercept every notification, including those raised
        /// through the string overload below.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region properties

        private SynchronizedObservableCollection<IEditableFilter<TEntity>> _Filters;
        public SynchronizedObservableCollection<IEditableFilter<TEntity>> Filters
        {
            get
            {
                return _Filters;
            }
        }

        private string _SearchText;
        public string SearchText
        {
            get
            {
                return _SearchText;
            }
            set
            {
                // The event is raised on every assignment, even when the new text equals the old
                // one.
                _SearchText = value;
                OnPropertyChanged(nameof(SearchText));
            }
        }

        #endregion
    }
}
