using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
	/// <summary>
	/// This class allows to get the info, whether the update service is enabled.
	/// </summary>
	/// <seealso cref="IUpdateService" />
	/// <seealso cref="INotifyPropertyChanged" />
	internal class UpdateService : INotifyPropertyChanged, IUpdateService
	{
		private IIstaRegistry iIstaRegistry;
		private bool isUpdateServiceEnabled;

		/// <summary>
		/// Constructor providing access to the registry.
		/// </summary>
		/// <param name="istaRegistry">Interface to access the registry.</param>
		/// <exception cref="System.ArgumentNullException">Missing argument (param 'istaRegistry').</exception>
		internal UpdateService(IIstaRegistry istaRegistry)
		{
			if (istaRegistry == null)
			{
				throw new ArgumentNullException("istaRegistry");
			}
			// Must be assigned before Refresh, which reads from the registry.
			iIstaRegistry = istaRegistry;

			// Initialize the update service state
			Refresh();
		}

		/// <summary>
		/// Event 'PropertyChanged' as required by the interface INotifyPropertyChanged.
		/// Is raised when a public property value has changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#region IUpdateService member implementation

		/// <summary>
		/// Gets a value indicating whether the update service is enabled or not.
		/// The property value is read from registry on each refresh.
		/// </summary>
		public bool IsUpdateServiceEnabled
		{
			get { return isUpdateServiceEnabled; }
			private set
			{
				isUpdateServiceEnabled = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Raises the PropertyChanged event.
		/// </summary>
		/// <param name="propertyName">Name of the changed property.</param>
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Raises PropertyChanged on every call, even when the registry value has not changed.
		/// </summary>
		public void Refresh()
		{
			IsUpdateServiceEnabled = iIstaRegistry.IsUpdateServiceEnabled();
		}

		#endregion
	}
}
