/*
 * Lets a user choose which entity a quick-entry filter should match, and then writes that choice
 * into a view's predicate. InitializeAsync must complete before anything else is used. It stores
 * the proxy, view and property, reads a snapshot from the change listener and fills the available
 * entities from the snapshot's attributes, optionally limited to enumeration attributes. It then
 * preselects the first one. The Entity setter lets a binding change the selection. CommitAsync
 * replaces the view's predicate definition with one that holds a single IsElementIn filter for the
 * chosen entity on this property.
 */
using EditableEntityType = Allevik.Client.Management.EditableEntityType;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    public class EditableQuickEntrySpecificationResolution<TEntity> : IEditableQuickEntrySpecificationResolution<TEntity>, INotifyPropertyChanged where TEntity : class, IViewEntityBase
    {
        #region constructors

        internal EditableQuickEntrySpecificationResolution()
        {
        }

        #endregion

        #region methods

        internal async Task InitializeAsync(ClientProxy clientProxy, IView<TEntity> view, PropertyInfo property, EditableEntityType entityType)
        {
            /* snagging a snapshot to resolve the available property instances
             */

            this.ClientProxy = clientProxy;
            this.Property = property;
            this.View = view;

            var snapshot = await clientProxy.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

            // The entity type is treated as bit flags, so Attribute combined with Enumerated takes
            // this branch and also narrows the list to attributes whose IsEnumeration is set.
            if ((entityType & EditableEntityType.Attribute) > 0)
            {
                var attributesQuery = snapshot.Attributes.AsEnumerable();
                if ((entityType & EditableEntityType.Enumerated) > 0)
                {
                    attributesQuery = attributesQuery.Where(a => a.Value.IsEnumeration);
                }

                // An empty result stops initialization with a user-facing FunctionalException, and
                // the message depends on whether list properties were requested.
                if (!attributesQuery.Any())
                {
                    if ((entityType & EditableEntityType.Enumerated) > 0)
                    {
                        throw new FunctionalException("We need to create at least one List Property before we can select one in a filter.", "I'm Afraid We Can't Do That Right Now");
                    }
                    else
                    {
                        throw new FunctionalException("We need to create at least one Property before we can select one in a filter.", "I'm Afraid We Can't Do That Right Now");
                    }
                }

                // Each snapshot entry becomes a BindableGuidEntity built from its key and its
                // Name, wrapped through the proxy.
                _AvailableEntities = new SynchronizedObservableCollection<IBindableGuidEntity>(clientProxy.Owner
                    , attributesQuery.Select(a => clientProxy.WrapBindableGuidEntity(new BindableGuidEntity(a.Key, a.Value.Name)))
                    , SynchronizationMode.Post);
            }
            else
            {
                // Any entity type without the Attribute flag is rejected.
                throw new NotSupportedException(string.Format("I don't know how to resolve a selection requirement for quick entry for this entity type: {0}"
                    , entityType));
            }

            // First cannot fail here, because the empty case threw above. The field is assigned
            // directly, so no PropertyChanged is raised for this initial selection.
            _Entity = _AvailableEntities.First();
        }

        public event PropertyChangedEventHandler PropertyChanged;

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

        private PropertyInfo Property;
        private SynchronizedObservableCollection<IBindableGuidEntity> _AvailableEntities;
        public ReadOnlyObservableCollection<IBindableGuidEntity> AvailableEntities
        {
            get
            {
                // Each read returns a new read-only wrapper over the same underlying collection.
                // Before InitializeAsync the field is null, and the wrapper constructor rejects
                // null.
                return new ReadOnlyObservableCollection<IBindableGuidEntity>(_AvailableEntities);
            }
        }

        private ClientProxy ClientProxy;
        private IView<TEntity> View;
        private IBindableGuidEntity _Entity;
        public IBindableGuidEntity Entity
        {
            get
            {
                return _Entity;
            }
            set
            {
                _Entity = value;
                OnPropertyChanged(nameof(Entity));
            }
        }

        public async Task CommitAsync()
        {
            // With no selection nothing is changed. Otherwise existing filters are kept except
            // those on the same PropertyInfo, and null Filters counts as empty. For example,
            // filters on properties A and B with Property A become B plus A IsElementIn {selected
            // Id}, and the search text is carried over.
            if (_Entity != null)
            {
                /* set the appropriate predicate definition for further quick entry efforts
                 */
                await View.SetPredicateDefinitionAsync(new PredicateDefinition<TEntity>((View.PredicateDefinition.Filters ?? Enumerable.Empty<Filter<TEntity>>())
                        /* do not include any filters for the same property */
                        .Where(f => f.Property != Property)
                        /* include the selected entity */
                        .Concat(new Filter<TEntity>[] { new Filter<TEntity>(Property, FilterOperation.IsElementIn, new Guid[] { _Entity.Id }) })
                        /* preserve the current search text */
                        , View.PredicateDefinition.SearchText))
                    .ConfigureAwait(false);
            }
        }

        #endregion
    }
}
