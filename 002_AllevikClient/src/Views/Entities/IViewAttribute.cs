/*
 * Declares the read-only view of an attribute: its Guid Id, whether it is enumerated, its name and
 * its notes. Each member is tagged with a ViewProperty attribute that takes positional arguments.
 * Id is the only member tagged FilterIdType.Attribute; the other three use FilterIdType.None.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client.Views.Entities
{
    public interface IViewAttribute : IViewEntityBase, INotifyPropertyChanged, IWrapped<ViewAttribute>
    {
        #region Properties

        [ViewProperty(FilterIdType.Attribute, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        Guid Id { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 1, 100, false, true, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        bool IsEnumerated { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 0, 250, true, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        string Name { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, true, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        string Notes { get; }
        #endregion
    }
}
