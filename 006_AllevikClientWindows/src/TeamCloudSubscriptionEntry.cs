/*
 * Holds the fields that CreateTeamCloudSubscriptionDialog binds to: the subscription's name and
 * login, the first person's name, login and password with its confirmation, and a device name.
 * Each property stores its value through DataContextBase.SetBackedProperty.
 * MainWindow.TryTeamCloud hands the same entry back to the dialog after a refusal, so entered
 * values survive a retry.
 */
namespace Allevik.Client.Windows
{
	/// <summary>
	/// What CreateTeamCloudSubscriptionDialog collects for BindableTeamOnboarding.CreateSubscriptionAsync.
	/// </summary>
	public class TeamCloudSubscriptionEntry : DataContextBase
	{
		/// <summary>
		/// Backing fields; a value is written only through its property's setter.
		/// </summary>
		private string confirmPersonalPassword;
		private string deviceName;
		private string personalLogin;
		private string personalName;
		private string personalPassword;
		private string subscriptionLogin;
		private string subscriptionName;

		/// <summary>
		/// The value is passed by in-reference to the base class helper together with its backing
		/// field.
		/// </summary>
		public string ConfirmPersonalPassword { get { return this.confirmPersonalPassword; } set { this.SetBackedProperty(ref this.confirmPersonalPassword, in value); } }
		public string DeviceName { get { return this.deviceName; } set { this.SetBackedProperty(ref this.deviceName, in value); } }
		public string PersonalLogin { get { return this.personalLogin; } set { this.SetBackedProperty(ref this.personalLogin, in value); } }
		public string PersonalName { get { return this.personalName; } set { this.SetBackedProperty(ref this.personalName, in value); } }
		public string PersonalPassword { get { return this.personalPassword; } set { this.SetBackedProperty(ref this.personalPassword, in value); } }
		public string SubscriptionLogin { get { return this.subscriptionLogin; } set { this.SetBackedProperty(ref this.subscriptionLogin, in value); } }
		public string SubscriptionName { get { return this.subscriptionName; } set { this.SetBackedProperty(ref this.subscriptionName, in value); } }
	}
}
