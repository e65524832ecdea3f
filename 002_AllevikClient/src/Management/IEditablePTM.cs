/*
 * Declares the editable, bindable contracts behind the management screens: attributes, attribute
 * values, enumeration values, interests, items, new-person integration, periods, people, person
 * and team security, and timeframes. Most of them expose settable properties that raise change
 * notifications, together with an asynchronous commit method. Most are also IWrapped over the
 * concrete class they name. Optional fields on interests and items pair a value with an IsSet
 * flag. Multi-valued selections use synchronized observable collections, offered beside read-only
 * collections of available entities.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using JetBrains.Annotations;

using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Management
{
    public interface IEditableAttribute : IWrapped<EditableAttribute>, INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        bool IsEnumeration { get; set; }
        bool IsEnumerationLocked { get; }
        string Name { get; set; }
        string Notes { get; set; }
    }

    public interface IEditableAttributeValue : IWrapped<EditableAttributeValue>, INotifyPropertyChanged
    {
        /// <summary>
        /// Attribute and Value both carry CanBeNull, so bindings and callers must handle null for
        /// either one.
        /// </summary>
        [CanBeNull]
        IBindableGuidEntity Attribute { get; set; }
        ReadOnlyObservableCollection<IBindableGuidEntity> AvailableAttributes { get; }
        ReadOnlyObservableCollection<IBindableGuidEntity> AvailableEnumerationValues { get; }
        IBindableGuidEntity EnumerationValue { get; set; }
        bool IsEnumeration { get; }
        bool IsSet { get; set; }

        [CanBeNull]
        object Value { get; set; }
    }

    /// <summary>
    /// T is limited to view entities, so Match can hold any IViewEntityBase; Match is the only
    /// settable member, while Id and Name are read-only.
    /// </summary>
    public interface IEditableEntityMatch<T> : IWrapped<EditableEntityMatch<T>>, INotifyPropertyChanged
        where T : IViewEntityBase
    {
        Guid Id { get; }
        T Match { get; set; }
        string Name { get; }
    }

    public interface IEditableEnumerationValue : IWrapped<EditableEnumerationValue>, INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        IBindableGuidEntity Attribute { get; set; }
        bool AttributeLocked { get; }
        ReadOnlyObservableCollection<IBindableGuidEntity> EnumeratedAttributes { get; }
        string Name { get; set; }
    }

    public interface IEditableInterests : IWrapped<EditableInterests>, INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        ReadOnlyObservableCollection<IBindableGuidEntity> AvailableItems { get; }
        ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople { get; }
        /// <summary>
        /// Complete and Due are nullable, but Estimate is a plain TimeSpan, so a null cannot mark
        /// it unset and its EstimateIsSet flag is the only marker.
        /// </summary>
        DateTime? Complete { get; set; }
        bool CompleteIsSet { get; set; }
        bool CorrelationsLocked { get; }
        DateTime? Due { get; set; }
        bool DueIsSet { get; set; }
        TimeSpan Estimate { get; set; }
        bool EstimateIsSet { get; set; }
        SynchronizedObservableCollection<IBindableGuidEntity> Items { get; }
        SynchronizedObservableCollection<IBindableGuidEntity> People { get; }

        /// <summary>
        /// Both selectors take params arrays, so they can be called with any number of ids,
        /// including none.
        /// </summary>
        void SelectItems(params Guid[] itemIds);
        void SelectPeople(params Guid[] peopleIds);
    }

    public interface IEditableItems : IWrapped<EditableItems>, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// ItemNotNull on the task states that the awaited sequence of Guids is not null; an empty
        /// sequence is still possible.
        /// </summary>
        [ItemNotNull]
        Task<IEnumerable<Guid>> CommitChangesAsync();

        ReadOnlyObservableCollection<IEditableAttributeValue> AttributeValues { get; }
        ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople { get; }
        DateTime? Complete { get; set; }
        bool CompleteIsSet { get; set; }
        DateTime? Due { get; set; }
        bool DueIsSet { get; set; }
        TimeSpan Estimate { get; set; }
        bool EstimateIsSet { get; set; }
        bool IsAssignmentPossible { get; }
        bool IsAssignmentRequired { get; }
        bool IsCreating { get; }
        string Name { get; set; }
        bool NameIsSet { get; set; }
        string Notes { get; set; }
        bool NotesAreSet { get; set; }
        SynchronizedObservableCollection<IBindableGuidEntity> People { get; }
        bool StartTimingOnCreate { get; set; }
    }

	public interface IEditableNewPersonIntegrator : IWrapped<EditableNewPersonIntegrator>, IDisposable, INotifyPropertyChanged
	{
        Task CommitAsync();
        /// <summary>
        /// ImportAsync reads from an IClientProxy source; Progress is nullable and Status is text,
        /// and both are read-only.
        /// </summary>
        Task ImportAsync(IClientProxy source);

        ReadOnlyObservableCollection<IEditableEntityMatch<IViewAttribute>> AttributeMatches { get; }
        ReadOnlyObservableCollection<IEditableEntityMatch<IViewItem>> ItemMatches { get; }
        string Name { get; set; }
        bool OwnData { get; set; }
        double? Progress { get; }
        string Status { get; }
    }

    public interface IEditablePeriod : IWrapped<EditablePeriod>, IDisposable, INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        ReadOnlyObservableCollection<IBindableGuidEntity> AvailableItems { get; }
        ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople { get; }
        TimeSpan Duration { get; set; }
        DateTime End { get; set; }
        bool FromEnd { get; set; }
        Guid Id { get; }
        bool IsTiming { get; }
        IBindableGuidEntity Item { get; set; }
        string Notes { get; set; }
        IBindableGuidEntity Person { get; set; }
        bool PersonLocked { get; }
        DateTime Start { get; set; }
    }

    public interface IEditablePerson : IWrapped<EditablePerson>, INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        string Name { get; set; }
    }

    /// <summary>
    /// Unlike most contracts here, the person and team security interfaces do not extend IWrapped.
    /// </summary>
    public interface IEditablePersonSecurity : INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        ReadOnlyObservableCollection<IBindableGuidEntity> AvailablePeople { get; }
        string ConfirmPassword { get; set; }
        bool IsAdmin { get; set; }
        bool IsEnabled { get; set; }
        string Login { get; set; }
        string Password { get; set; }
        string PersonName { get; }
        bool SetPassword { get; set; }
        bool SetPasswordOptional { get; }
        SynchronizedObservableCollection<IBindableGuidEntity> Supervisees { get; }
        SynchronizedObservableCollection<IBindableGuidEntity> Supervisors { get; }
    }

    public interface IEditableTeamSecurity : INotifyPropertyChanged
    {
        Task CommitChangesAsync();

        /// <summary>
        /// MemberPeriodWindow is nullable, so it can hold no window at all; seven settable member
        /// permission flags follow it.
        /// </summary>
        TimeSpan? MemberPeriodWindow { get; set; }
        bool MembersCanCreateAttributes { get; set; }
        bool MembersCanCreateItems { get; set; }
        bool MembersCanDeleteAttributes { get; set; }
        bool MembersCanDeleteItems { get; set; }
        bool MembersCanReadAllItems { get; set; }
        bool MembersCanUpdateAttributes { get; set; }
        bool MembersCanUpdateItems { get; set; }
    }

    /// <summary>
    /// IEditableTimeframe is neither disposable nor a source of property change notifications,
    /// although the IEditablePeriod entries in its Periods collection are both, and RemovePeriod
    /// takes one of those entries.
    /// </summary>
    public interface IEditableTimeframe : IWrapped<EditableTimeframe>
    {
        Task CommitChangesAsync();

        Task CreateNewPeriodAsync(Guid itemId, DateTime from, DateTime to);

        void Disconnect();

        void RemovePeriod(IEditablePeriod period);

        bool HasChanges { get; }
        DateTime From { get; }
        ReadOnlyObservableCollection<IEditablePeriod> Periods { get; }
        IViewPerson Person { get; }
        DateTime To { get; }
    }
}
