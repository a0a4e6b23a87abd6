/*
 * Carries the text of the installer action that MsiContext reports to subscribers of its
 * ActionTextChanged event.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Msi
{
    internal class MsiActionTextEventArgs : EventArgs
    {
        #region Constructors

        internal MsiActionTextEventArgs(string actionText)
        {
            ActionText = actionText;
        }

        #endregion Constructors

        #region Properties

        public string ActionText { get; set; }

        #endregion Properties
    }
}
