/*
 * Contract for team onboarding as a bound UI sees it: asynchronous sign-up, sign-in, confirmation
 * check and subscription creation. Status, BillingStart and ArePrexistingSubscriptions expose
 * state between those calls. Both PropertyChanging and PropertyChanged are part of the contract,
 * so bindings can react before and after a value changes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Allevik.Client
{
    public interface IBindableTeamOnboarding : IWrapped<BindableTeamOnboarding>, INotifyPropertyChanged, INotifyPropertyChanging
    {
        #region Interface
        Task CheckConfirmationAsync();
        /// <summary>
        /// Both the admin password and its confirmation are passed in, so comparing them is left to
        /// the implementation rather than the caller.
        /// </summary>
        Task CreateSubscriptionAsync(
            String subscriptionName,
            String subscriptionLogin,
            String adminName,
            String adminLogin,
            String adminPassword,
            String confirmAdminPassword,
            String deviceName);
        Task SignInAsync(String email, String password);
        Task SignUpAsync(String name, String email, String company, String password, String confirmPassword);
        #endregion

        #region Properties
        bool ArePrexistingSubscriptions { get; }
        DateTime? BillingStart { get; }
        String Status { get; }
        #endregion
    }
}
