/*
 * Declares the view contracts. The non-generic IViewBase covers columns, sorting, selection and
 * monitoring. The typed IView<TEntity> adds visible entities, a predicate definition, export to
 * four text formats and a quick entry flow. Column and quick view operation contracts complete the
 * set. QuickEntryAvailability lists, as flags, seven reasons quick entry can be blocked.
 * IView<TEntity> has a boolean for six of those reasons, all but AssignmentRequired, plus
 * QuickEntryAvailable. It has resolve methods for five of them, all but AssignmentRequired and
 * EntityTypeNotSupported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;

using Allevik.Client.Reports;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    #region Enumerations

    [Flags]
    public enum QuickEntryAvailability
    {
        /// <summary>
        /// Available is zero, the value with no reason bits set; reasons combine, so
        /// AmbiguousFilter | SearchTextSpecified is 4 | 32 = 36.
        /// </summary>
        Available = 0,
        QuickEntryFilter = 1 << 0,
        UnenterableFilter = 1 << 1,
        AmbiguousFilter = 1 << 2,
        AttributeSpecificationRequired = 1 << 3,
        EntityTypeNotSupported = 1 << 4,
        SearchTextSpecified = 1 << 5,
        AssignmentRequired = 1 << 6,
    }
    #endregion

    public interface IQuickViewOperation : IWrapped<QuickViewOperation>
    {
        string Name { get; }
        Type ViewEntityType { get; }
        MethodInfo MethodInfo { get; }
    }

    public interface IViewBase : INotifyPropertyChanged
    {
        void MoveColumn(int oldIndex, int newIndex);

        Task SetSelectionAsync(IEnumerable<Guid> entityKeys = null);

        Type EntityType { get; }
        Guid Id { get; }
        IBindableGraphConfiguration LastBindableGraphConfiguration { get; set; }
        bool Monitor { get; set; }
        string Name { get; set; }
        TimeSpan? SelectionDurationSum { get; }
        int SortColumnIndex { get; set; }
        bool SortDescending { get; set; }
        ReadOnlyObservableCollection<IViewColumn> ViewColumns { get; }
        object ViewColumnsLock { get; }
        int VisibleEntityCount { get; }

        /// <summary>
        /// WrapBaseTarget returns the concrete ViewBase, the non-generic counterpart of the target
        /// IView&lt;TEntity&gt; gets through IWrapped&lt;View&lt;TEntity&gt;&gt;.
        /// </summary>
        ViewBase WrapBaseTarget { get; }
    }

    public interface IViewColumn : IWrapped<ViewColumn>, INotifyPropertyChanged
    {
        /// <summary>
        /// GetValue is generic over the entity type, so one column can read from any
        /// IViewEntityBase it is handed.
        /// </summary>
        object GetValue<TEntity>(TEntity entity) where TEntity : IViewEntityBase;

        string Header { get; set; }
        object[] Indexers { get; set; }
        bool IsVisible { get; set; }
        PropertyInfo Property { get; set; }
        double Width { get; set; }
    }

    public interface IView<TEntity> : IWrapped<View<TEntity>>,
                                      IViewBase where TEntity : class, IViewEntityBase
    {
        /// <summary>
        /// Handlers receive EntitiesAddedEventArgs typed to this view's entity type.
        /// </summary>
        event EventHandler<EntitiesAddedEventArgs<TEntity>> EntitiesAdded;

        Task ClearSearchTextAsync();

        /// <summary>
        /// Every generator takes includeHeaders, and includeOnlyElements defaults to null, so
        /// callers may leave it out.
        /// </summary>
        Dictionary<string, string> GenerateAllFormats(
            bool includeHeaders,
            IEnumerable<Guid> includeOnlyElements = null
        );

        string GenerateCsv(
            bool includeHeaders,
            IEnumerable<Guid> includeOnlyElements = null
        );

        string GenerateHtml(
            bool includeHeaders,
            IEnumerable<Guid> includeOnlyElements = null
        );

        string GenerateRtf(
            bool includeHeaders,
            IEnumerable<Guid> includeOnlyElements = null
        );

        string GenerateTsv(
            bool includeHeaders,
            IEnumerable<Guid> includeOnlyElements = null
        );

        InlineComparer<TEntity> GetSortingComparer();

        Task QuickEntryAsync(string text);
        Task ResolveQuickEntryAmbiguousFilterAsync();
        /// <summary>
        /// Only this resolver completes with a result: an
        /// IEditableQuickEntrySpecificationResolution offering AvailableEntities, a settable Entity
        /// and CommitAsync; the other resolvers complete with no value.
        /// </summary>
        Task<IEditableQuickEntrySpecificationResolution<TEntity>> ResolveQuickEntryAttributeSpecificationRequiredAsync();
        Task ResolveQuickEntryQuickEntryFilterAsync();
        Task ResolveQuickEntrySearchTextSpecifiedAsync();
        Task ResolveQuickEntryUnenterableFilterAsync();

        /// <summary>
        /// PredicateDefinition is read-only here, so this asynchronous method is its only setter;
        /// ApplyingPredicateDefinition is a separate read-only flag.
        /// </summary>
        Task SetPredicateDefinitionAsync(PredicateDefinition<TEntity> predicateDefinition);

        bool ApplyingPredicateDefinition { get; }
        PredicateDefinition<TEntity> PredicateDefinition { get; }
        bool QuickEntryAmbiguousFilter { get; }
        bool QuickEntryAttributeSpecificationRequired { get; }
        bool QuickEntryAvailable { get; }
        bool QuickEntryEntityTypeNotSupported { get; }
        bool QuickEntryQuickEntryFilter { get; }
        bool QuickEntrySearchTextSpecified { get; }
        bool QuickEntryUnenterableFilter { get; }
        IQuickViewOperation[] QuickViewOperations { get; }
        ReadOnlyObservableCollection<TEntity> VisibleEntities { get; }
    }
}
