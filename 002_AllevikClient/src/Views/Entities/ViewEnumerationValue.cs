/*
 * A view entity for one value of an enumerated attribute. Its items are found by scanning the
 * proxy's items for those whose enumerated value for AttributeId is this value's id. The period
 * and interest overrides filter by those item ids, so the totals follow the current data on each
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// A list value; its totals cover the items that hold it and their periods and interests.
    /// </summary>
    public class ViewEnumerationValue : ViewItemAttributeValueContainerEntityBase, IViewEnumerationValue
    {
        private string _Name;
        private string _AttributeName;

        public ViewEnumerationValue(ClientProxy clientProxy, Guid id, Guid attributeId, string name, string attributeName)
            : base(clientProxy, id)
        {
            AttributeId = attributeId;
            _Name = name;
            _AttributeName = attributeName;
        }

        /// <summary>
        /// A new set is built on every access by scanning all items. An item counts when its entry
        /// for AttributeId equals this value's Id; an item with no entry for the attribute does not
        /// count.
        /// </summary>
        private HashSet<Guid> ItemIds => new HashSet<Guid>(ClientProxy.Items.Where(i => i.ItemEnumeratedAttributeValues.TryGetValue(AttributeId, out var v) && v == Id).Select(i => i.Id));
        /// <summary>
        /// The id set is built once per access here and not once per period tested; the same holds
        /// for interests below.
        /// </summary>
        protected override IEnumerable<IViewPeriod> OwnPeriods { get { var ids = ItemIds; return PeriodsWhere(p => ids.Contains(p.ItemId)); } }
        protected override IEnumerable<IViewInterest> OwnInterests { get { var ids = ItemIds; return InterestsWhere(i => ids.Contains(i.ItemId)); } }

        public Guid AttributeId { get; }
        public string AttributeName { get => _AttributeName; internal set => Set(ref _AttributeName, value); }
        public string Name { get => _Name; internal set => Set(ref _Name, value); }
        /// <summary>
        /// Counts by rebuilding the set, so each read rescans the items.
        /// </summary>
        public int TotalItems => ItemIds.Count;
        public ViewEnumerationValue WrapTarget => this;
    }
}
