/*
 * Bindable view of a BindableReferenceEntity that exposes only its name, with change notification.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client
{
    public interface IBindableReferenceEntity : IWrapped<BindableReferenceEntity>, INotifyPropertyChanged
    {
        #region Interface
        String Name { get; }
        #endregion
    }
}
