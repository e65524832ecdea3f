/*
 * Holds editable copies of a view's name, monitor flag and predicate definition for an entity
 * type, raising PropertyChanged on edits. CreateAsync fills them from an existing view, from
 * quick-view settings, or from defaults, converts the predicate to its editable form, and wraps
 * the result by entity type. CommitChangesAsync converts the predicate back first. It then either
 * writes the values into the existing view or, when there is no view or DuplicateOnCommitChanges
 * was called, creates a new view through the proxy.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    /// <summary>
    /// Edits a view's name, monitoring and predicate; with no view, or after
    /// DuplicateOnCommitChanges, committing creates a new view.
    /// </summary>
    public class EditableView<TEntity> : IEditableView<TEntity> where TEntity : class, IViewEntityBase
    {
        private ClientProxy ClientProxy;
        /// <summary>
        /// Null when editing starts from quick-view settings or from nothing; committing then
        /// always creates a view.
        /// </summary>
        private IView<TEntity> View;
        private bool Duplicate;
        private string _Name;
        private bool _Monitor;
        private IEditablePredicateDefinition<TEntity> _PredicateDefinition;

        private EditableView()
        {
        }

        /// <summary>
        /// Values come first from the view, then from the quick-view settings, then from defaults:
        /// a null name, monitoring off and an empty predicate. Only InvalidOperationException is
        /// turned into a FunctionalException with localized text; other exceptions pass through.
        /// </summary>
        public static async Task<IEditableView<TEntity>> CreateAsync(IClientProxy clientProxy, IView<TEntity> view, QuickViewSettings<TEntity> quickViewSettings = null)
        {
            var result = new EditableView<TEntity> { ClientProxy = clientProxy.WrapTarget, View = view };
            try
            {
                result._Name = view?.Name ?? quickViewSettings?.BaseSettings?.Name;
                result._Monitor = view?.Monitor ?? quickViewSettings?.BaseSettings?.Monitor ?? false;
                var predicateDefinition = view?.PredicateDefinition ?? quickViewSettings?.PredicateDefinition ?? new PredicateDefinition<TEntity>();
                result._PredicateDefinition = await predicateDefinition.ToEditableAsync(result.ClientProxy).ConfigureAwait(false);
            }
            catch (InvalidOperationException e)
            {
                throw new FunctionalException(e.Message, Text.EditableViewInitializeException, e);
            }
            // The closed generic type picks the matching proxy wrapper; any other entity type
            // throws NotSupportedException.
            switch (result)
            {
                case EditableView<IViewAttribute> v: return (IEditableView<TEntity>)result.ClientProxy.WrapEditableViewOfViewAttribute(v);
                case EditableView<IViewEnumerationValue> v: return (IEditableView<TEntity>)result.ClientProxy.WrapEditableViewOfViewEnumerationValue(v);
                case EditableView<IViewInterest> v: return (IEditableView<TEntity>)result.ClientProxy.WrapEditableViewOfViewInterest(v);
                case EditableView<IViewItem> v: return (IEditableView<TEntity>)result.ClientProxy.WrapEditableViewOfViewItem(v);
                case EditableView<IViewPeriod> v: return (IEditableView<TEntity>)result.ClientProxy.WrapEditableViewOfViewPeriod(v);
                case EditableView<IViewPerson> v: return (IEditableView<TEntity>)result.ClientProxy.WrapEditableViewOfViewPerson(v);
                default: throw new NotSupportedException(Text.EditableViewCreateException);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies "Name" or "Monitor" from the calling setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Raises the event even when the value is unchanged.
        /// </summary>
        public bool Monitor { get => _Monitor; set { _Monitor = value; OnPropertyChanged(); } }
        public string Name { get => _Name; set { _Name = value; OnPropertyChanged(); } }
        public object PredicateDefinition => _PredicateDefinition;
        public Type ViewEntityType => typeof(TEntity);

        /// <summary>
        /// One-way: nothing clears the flag, so every later commit also creates a new view.
        /// </summary>
        public void DuplicateOnCommitChanges() => Duplicate = true;

        /// <summary>
        /// Converts and discards the result, so an invalid predicate throws FunctionalException and
        /// nothing else changes.
        /// </summary>
        public void ValidateChanges() => ToPredicateDefinition();

        private PredicateDefinition<TEntity> ToPredicateDefinition()
        {
            try
            {
                return PredicateDefinition<TEntity>.FromEditable(_PredicateDefinition);
            }
            catch (InvalidOperationException e)
            {
                throw new FunctionalException(e.Message, Text.EditableViewCommitChangesException, e);
            }
        }

        public async Task<IViewBase> CommitChangesAsync()
        {
            // Conversion comes first, so an invalid predicate throws before any view is changed or
            // created.
            var predicateDefinition = ToPredicateDefinition();
            if (View != null && !Duplicate)
            {
                // The name and monitor flag are written before the predicate is awaited, so they
                // stay applied even if setting the predicate fails.
                View.Name = Name;
                View.Monitor = Monitor;
                await View.SetPredicateDefinitionAsync(predicateDefinition).ConfigureAwait(false);
                return View;
            }
            // When duplicating, the source view's sort column and direction carry over; with no
            // source they are 0 and ascending.
            var settings = new ViewBaseSettings { Name = Name, Monitor = Monitor, SortColumnIndex = View?.SortColumnIndex ?? 0, SortDescending = View?.SortDescending ?? false };
            switch (predicateDefinition)
            {
                case PredicateDefinition<IViewAttribute> p: return await ClientProxy.CreateAttributeViewAsync(settings, p).ConfigureAwait(false);
                case PredicateDefinition<IViewEnumerationValue> p: return await ClientProxy.CreateEnumerationValueViewAsync(settings, p).ConfigureAwait(false);
                case PredicateDefinition<IViewInterest> p: return await ClientProxy.CreateInterestViewAsync(settings, p).ConfigureAwait(false);
                case PredicateDefinition<IViewItem> p: return await ClientProxy.CreateItemViewAsync(settings, p).ConfigureAwait(false);
                case PredicateDefinition<IViewPeriod> p: return await ClientProxy.CreatePeriodViewAsync(settings, p).ConfigureAwait(false);
                case PredicateDefinition<IViewPerson> p: return await ClientProxy.CreatePersonViewAsync(settings, p).ConfigureAwait(false);
                default: throw new NotSupportedException(Text.EditableViewCommitChangesException);
            }
        }
    }
}
