/*
 * Represents a person. Their totals cover every period and interest of theirs, and their attribute
 * values are those of the item they are timing, if any. With no item, those values are empty and
 * ItemId and ItemName are null.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// A person; AssociatedItem is the item the person is timing, if any.
    /// </summary>
    public class ViewPerson : ViewItemAttributeValueContainerEntityBase, IViewPerson
    {
        private string _Name;
        private DateTime? _WentAway;
        private IViewItem _AssociatedItem;

        public ViewPerson(ClientProxy clientProxy, Guid id, string name, DateTime? wentAway)
            : base(clientProxy, id)
        {
            _Name = name;
            _WentAway = wentAway;
        }

        /// <summary>
        /// Raises all properties, since the attribute values and the item fields all follow it.
        /// </summary>
        internal IViewItem AssociatedItem { get => _AssociatedItem; set => Set(ref _AssociatedItem, value, string.Empty); }

        protected override ViewItemAttributeValueContainerEntityBase AttributeValueSource => AssociatedItem?.WrapTarget;
        protected override IEnumerable<IViewPeriod> OwnPeriods => PeriodsWhere(p => p.PersonId == Id);
        protected override IEnumerable<IViewInterest> OwnInterests => InterestsWhere(i => i.PersonId == Id);

        public string Name { get => _Name; internal set => Set(ref _Name, value); }
        public DateTime? WentAway { get => _WentAway; internal set => Set(ref _WentAway, value); }
        /// <summary>
        /// Derived from WentAway, so it changes whenever WentAway does.
        /// </summary>
        public bool IsAway => WentAway != null;
        public Guid? ItemId => AssociatedItem?.Id;
        public string ItemName => AssociatedItem?.Name;
        public ViewPerson WrapTarget => this;
    }
}
