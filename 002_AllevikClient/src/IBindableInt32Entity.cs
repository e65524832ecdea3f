/*
 * Read-only pair of an Int32 id and a display name, for data binding.
 */
using System;

namespace Allevik.Client
{
    public interface IBindableInt32Entity
    {
        #region Properties
        int Id { get; }
        String Name { get; }
        #endregion
    }
}
