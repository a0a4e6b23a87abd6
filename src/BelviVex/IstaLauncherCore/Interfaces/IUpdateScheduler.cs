/*
 * Weekly update schedule made of selected weekdays and a time of day. It raises separate events
 * when the update time or the launcher update time is reached. It can be activated and
 * deactivated, and it must be disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IUpdateScheduler : INotifyPropertyChanged, IDisposable
    {
        event EventHandler<EventArgs> IstaLauncherUpdateTimeReached;

        event EventHandler<EventArgs> UpdateTimeReached;

        bool IsActive { get; }

        IEnumerable<DayOfWeek> UpdateDays { get; }

        int UpdateHour { get; }

        int UpdateMinute { get; }

        DateTime UpdateTime { get; }

        /// <summary>
        /// IndexerName renames the indexer to IsUpdateDaySet for other .NET languages and
        /// reflection. The set accessor selects or clears a weekday.
        /// </summary>
        [IndexerName("IsUpdateDaySet")]
        bool this[DayOfWeek dayOfWeek] { get; set; }

        bool Activate();

        bool ClearDay(DayOfWeek dayOfWeek);

        void Deactivate();

        /// <summary>
        /// Increment and Decrement step the scheduled time.
        /// </summary>
        void Decrement();

        void Increment();

        bool SetDay(DayOfWeek dayOfWeek);

        /// <summary>
        /// Returns a bool, so callers can tell whether the time was accepted.
        /// </summary>
        bool SetUpdateTime(int updateHour, int updateMinute);
    }
}
