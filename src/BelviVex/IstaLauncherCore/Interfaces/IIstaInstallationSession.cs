/*
 * Observable view of one installation run: its target software, its ordered tasks with the current
 * one, overall progress, and start and end timestamps. SilentMode records whether the run was
 * started without user interaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaInstallationSession : INotifyPropertyChanged
    {
        IIstaInstallationTask CurrentTask { get; }

        DateTime EndDate { get; }

        /// <summary>
        /// Use IsActive and IsDone to tell a run in progress from a finished one.
        /// </summary>
        bool IsActive { get; }

        bool IsDone { get; }

        IIstaSoftware IstaTargetSoftware { get; }

        double Progress { get; }

        bool SilentMode { get; }

        DateTime StartDate { get; }

        IEnumerable<IIstaInstallationTask> Tasks { get; }
    }
}
