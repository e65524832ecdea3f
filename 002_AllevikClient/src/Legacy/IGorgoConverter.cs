/*
 * Contract for an asynchronous converter set up through login and hosting properties. The password
 * is passed only as a ConvertAsync argument. Progress and Status are read-only and announced
 * through change notification.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Allevik.Client.Legacy
{
    public interface IGorgoConverter : INotifyPropertyChanged
    {
        #region Methods
        Task ConvertAsync(string password);

        #endregion

        #region Properties
        string AccountLogin { get; set; }
        bool IsPrivatelyHosted { get; set; }
        string PrivateHostingUrl { get; set; }

        double? Progress { get; }
        string Status { get; }

        string UserLogin { get; set; }

        #endregion
    }
}
