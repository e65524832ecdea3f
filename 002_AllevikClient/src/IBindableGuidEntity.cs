/*
 * Read-only pair of a Guid id and a display name, for data binding.
 */
using System;

namespace Allevik.Client
{
    public interface IBindableGuidEntity
    {
        #region Properties
        Guid Id { get; }
        String Name { get; }
        #endregion
    }
}
