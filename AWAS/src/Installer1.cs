using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace AWAS
{
	/// <summary>
	/// Set up an installer class with the RunInstaller attribute equal to true. 
	/// Within this class, set up methods to override the Install and Uninstall methods 
	/// of the base Installer class as follows:
	/// </summary>
	[RunInstaller(true)]
	public class Installer1 : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components = null;

		public Installer1()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		public override void Install(IDictionary stateSaver)
		{
			// The base installer runs first so its state is saved before COM registration;
			// SetCodeBase records the assembly path so the host can load it from the install
			// folder.
			base.Install(stateSaver);
			RegistrationServices regServices = new RegistrationServices();
			bool result = regServices.RegisterAssembly(
				GetType().Assembly, 
				AssemblyRegistrationFlags.SetCodeBase);
		}
		public override void Uninstall(IDictionary savedState)
		{
			// Unregistering reverses Install; the result flag is not checked, so a failed
			// registration change does not stop the install or uninstall.
			base.Uninstall(savedState);
			RegistrationServices regServices = new RegistrationServices();
			bool result = regServices.UnregisterAssembly(
				GetType().Assembly);
		}

		/// <summary>
		/// Only the designer container is owned here; it is disposed only when called from Dispose,
		/// not from a finalizer.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}

}
