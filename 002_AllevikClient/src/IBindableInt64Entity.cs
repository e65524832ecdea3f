/*
 * Read-only pair of an Int64 id and a display name, for data binding.
 */
using System;

namespace Allevik.Client
{
    public interface IBindableInt64Entity
    {
        #region Properties
        Int64 Id { get; }
        String Name { get; }
        #endregion
    }
}
