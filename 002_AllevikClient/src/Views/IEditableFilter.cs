/*
 * Declares the editable filter contracts that a view's search is built from. A predicate
 * definition holds search text and a synchronized list of filters. Each filter picks a property,
 * an operation and a parameter, and an attribute value filter does the same against a chosen
 * attribute. A quick entry resolution lets a caller pick one entity from those available and
 * commit it. An editable view carries a name, a monitor flag and a predicate definition, with
 * validate, duplicate and commit steps. All of these contracts raise property change
 * notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

using JetBrains.Annotations;

using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    /// <summary>
    /// Mirrors IEditableFilter, but chooses an Attribute from AvailableAttributes instead of a
    /// Property, and adds the read-only Enumerated flag.
    /// </summary>
    public interface IEditableAttributeValueFilter :
                         INotifyPropertyChanged
    {
        [CanBeNull]
        IBindableGuidEntity Attribute { get; set; }
        ReadOnlyObservableCollection<IBindableGuidEntity> AvailableAttributes { get; }
        ReadOnlyObservableCollection<IBindableFilterOperation> AvailableFilterOperations { get; }
        bool CanCaseInsensitive { get; }
        bool CanNegate { get; }
        bool CaseInsensitive { get; set; }
        [CanBeNull]
        object DefaultUIEditScratch { get; set; }
        bool Enumerated { get; }
        [CanBeNull]
        IBindableFilterOperation FilterOperation { get; set; }
        [CanBeNull]
        object FilterParameter { get; set; }
        /// <summary>
        /// The parameter can be held in several shapes at once: a plain object, a single id entity
        /// and a synchronized collection of id entities; FilterParameterType names which kind of
        /// value the parameter is.
        /// </summary>
        SynchronizedObservableCollection<IBindableGuidEntity> FilterParameterIdEntities { get; }
        [CanBeNull]
        IBindableGuidEntity FilterParameterIdEntity { get; set; }
        EditableFilterParameterType FilterParameterType { get; }
        bool Negate { get; set; }
        /// <summary>
        /// UIEditScratch, UIEditScratchIdEntity and DefaultUIEditScratch are nullable slots kept
        /// apart from FilterParameter.
        /// </summary>
        [CanBeNull]
        object UIEditScratch { get; set; }
        [CanBeNull]
        IBindableGuidEntity UIEditScratchIdEntity { get; set; }
    }

    public interface IEditableFilter<TEntity> : INotifyPropertyChanged
        where TEntity : IViewEntityBase
    {
        ReadOnlyObservableCollection<IBindableFilterOperation> AvailableFilterOperations { get; }
        ReadOnlyObservableCollection<IBindableFilterProperty> AvailableProperties { get; }
        bool CanCaseInsensitive { get; }
        bool CanNegate { get; }
        bool CaseInsensitive { get; set; }
        object DefaultUIEditScratch { get; set; }
        IBindableFilterOperation FilterOperation { get; set; }
        object FilterParameter { get; set; }
        SynchronizedObservableCollection<IBindableGuidEntity> FilterParameterIdEntities { get; }
        IBindableGuidEntity FilterParameterIdEntity { get; set; }
        EditableFilterParameterType FilterParameterType { get; }
        bool Negate { get; set; }
        IBindableFilterProperty Property { get; set; }
        object UIEditScratch { get; set; }
        IBindableGuidEntity UIEditScratchIdEntity { get; set; }
    }

    public interface IEditablePredicateDefinition<TEntity>
        : INotifyPropertyChanged
        where TEntity : IViewEntityBase
    {
        SynchronizedObservableCollection<IEditableFilter<TEntity>> Filters { get; }
        string SearchText { get; set; }
    }

    public interface IEditableQuickEntrySpecificationResolution<TEntity> : INotifyPropertyChanged
        where TEntity : IViewEntityBase
    {
        Task CommitAsync();

        ReadOnlyObservableCollection<IBindableGuidEntity> AvailableEntities { get; }
        IBindableGuidEntity Entity { get; set; }
    }

    public interface IEditableView<TEntity> : INotifyPropertyChanged
        where TEntity : IViewEntityBase
    {
        /// <summary>
        /// CommitChangesAsync completes with the non-generic IViewBase, and PredicateDefinition is
        /// typed object, so neither member exposes TEntity.
        /// </summary>
        Task<IViewBase> CommitChangesAsync();

        void DuplicateOnCommitChanges();
        void ValidateChanges();

        bool Monitor { get; set; }
        string Name { get; set; }
        object PredicateDefinition { get; }
        Type ViewEntityType { get; }
    }
}
