/*
 * Sets what every view entity exposes at minimum: a Guid Id, a Count and property change
 * notifications.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client.Views.Entities
{
    public interface IViewEntityBase : INotifyPropertyChanged
    {
        int Count { get; }
        Guid Id { get; }
    }
}
