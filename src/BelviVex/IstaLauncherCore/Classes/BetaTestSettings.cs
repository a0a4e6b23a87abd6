/*
 * Holds the beta-test opt-in state behind a selectable UI item and keeps the launcher service in
 * step with it. Setting IsSelected raises PropertyChanged and then runs
 * InformUserAboutSelectedBetaTest. That method asks the user through the installation callback
 * before an opt-in is stored, and it resets the selection when the user does not confirm. Both
 * collaborators are required at construction, and SaveChangedBetaTestSettings sends the current
 * selection to the service.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class BetaTestSettings : INotifyPropertyChanged, IBetaTestSettings
    {
        private bool isSelected;
        private string tabItemVisibility = "Hidden";
        private readonly IInstallationProcessCallback installationProcessCallback;
        private readonly IIstaLauncherServiceClient istaLauncherService;


        internal BetaTestSettings(IInstallationProcessCallback installationProcessCallback, IIstaLauncherServiceClient istaLauncherService)
        {
            if (installationProcessCallback == null)
            {
                throw new ArgumentNullException("installationProcessCallback");
            }
            if (istaLauncherService == null)
            {
                throw new ArgumentNullException("istaLauncherService");
            }
            this.TabItemVisibility = tabItemVisibility;
            this.installationProcessCallback = installationProcessCallback;
            this.istaLauncherService = istaLauncherService;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get { return isSelected; }
            // The setter does not compare with the old value or guard against re-entry, so every
            // assignment notifies and runs the prompt or save again, even when the value is
            // unchanged.
            set
            {
                this.isSelected = value;
                OnPropertyChanged("IsSelected");
                InformUserAboutSelectedBetaTest();
            }
        }

        public string TabItemVisibility
        {
            get { return tabItemVisibility; }
            set
            {
                this.tabItemVisibility = value;
                OnPropertyChanged("TabItemVisibility");
            }
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Trace: setting true asks the user. On confirmation the service receives true. On refusal
        /// IsSelected is set to false, which re-enters this method through the setter and stores
        /// false with the service.
        /// </summary>
        private void InformUserAboutSelectedBetaTest()
        {
            if (!IsSelected)
            {
                SaveChangedBetaTestSettings();
                return;
            }
            bool? isBetaTestOptionEnabled = this.installationProcessCallback.NotifyUserAboutBetaTestParticipation();
            // A null answer from the callback counts as a refusal.
            if (isBetaTestOptionEnabled ?? false)
            {
                SaveChangedBetaTestSettings();
            }
            else
            {
                IsSelected = false;
            }
        }

        public void SaveChangedBetaTestSettings()
        {
            this.istaLauncherService.SetBetaTestEnabled(this.IsSelected);
        }

        /// <summary>
        /// The property setter has already raised TabItemVisibility, and then a second notification
        /// goes out under the name "SetTabItemVisibility".
        /// </summary>
        public void SetTabItemVisibility(string visibilityValue)
        {
            this.TabItemVisibility = visibilityValue;
            OnPropertyChanged("SetTabItemVisibility");
        }
    }
}
