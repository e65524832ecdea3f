/*
 * Bindable holder for the account form's values. Each property stores into its own private field
 * through the base class's SetBackedProperty, which takes the new value as an in argument.
 */
namespace Allevik.Client.Windows
{
	public class ValdenoAccountEntry : DataContextBase
	{
		private string company;
		private string confirmPassword;
		private string email;
		private bool isSignUp;
		private string name;
		private string password;

		public string Company
		{
			get { return this.company; }
			set { this.SetBackedProperty(ref this.company, in value); }
		}

		/// <summary>
		/// ValdenoAccountDialog.Present fills ConfirmPassword and Password from the password boxes
		/// rather than through binding.
		/// </summary>
		public string ConfirmPassword
		{
			get { return this.confirmPassword; }
			set { this.SetBackedProperty(ref this.confirmPassword, in value); }
		}

		public string Email
		{
			get { return this.email; }
			set { this.SetBackedProperty(ref this.email, in value); }
		}

		public bool IsSignUp
		{
			get { return this.isSignUp; }
			set { this.SetBackedProperty(ref this.isSignUp, in value); }
		}

		public string Name
		{
			get { return this.name; }
			set { this.SetBackedProperty(ref this.name, in value); }
		}

		public string Password
		{
			get { return this.password; }
			set { this.SetBackedProperty(ref this.password, in value); }
		}
	}
}
