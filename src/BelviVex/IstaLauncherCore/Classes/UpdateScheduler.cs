using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
	/// <summary>
	/// This class allows to publish (store in registry) a time schedule for standard update of ISTA software
	/// and to wait until the scheduled time is reached (event publishing when wait for update time is over).
	/// </summary>
	/// <seealso cref="INotifyPropertyChanged" />
	/// <seealso cref="IUpdateScheduler" />
	/// <seealso cref="IDisposable" />
	internal class UpdateScheduler : INotifyPropertyChanged, IUpdateScheduler, IDisposable
	{
		private readonly Task timerTask;
		private readonly ISet<DayOfWeek> updateDays;
		private bool isActive;
		private bool isTimerTaskAlive;
		private bool istaLauncherUpdateCheckActive;
		private DateTime targetTimeIstaLauncherUpdateCheck;
		private int updateHour;
		private int updateMinute;
		private int updateSecond;
		private DateTime updateTime;

		/// <summary>
		/// Constructor providing access to the registry.
		/// </summary>
		/// <param name="istaRegistry">Interface allowing to access the registry.</param>
		/// <exception cref="System.ArgumentNullException">Missing argument (param 'istaRegistry').</exception>
		internal UpdateScheduler(IIstaRegistry istaRegistry)
		{
			if (istaRegistry == null)
			{
				throw new ArgumentNullException("istaRegistry");
			}

			// Initialize the update schedule data members
			updateDays = istaRegistry.GetUpdateDays();
			// 22 and 0 are the defaults passed to the registry getters, giving 22:00:00 when no
			// update time is stored.
			updateHour = istaRegistry.GetUpdateHour(22); // defaults: 22:00:00
			updateMinute = istaRegistry.GetUpdateMinute(0);
			updateSecond = 0; // there is no default for that, so we have to use 0

			IsActive = false;

			// Timer task initialization
			isTimerTaskAlive = true;
			// The polling task runs for the whole life of the object, whether or not the scheduler
			// is active; only Dispose stops it.
			timerTask = Task.Factory.StartNew(TimerTaskAction);
		}

		/// <summary>
		/// Event 'ISTA Launcher Update Time Reached'. Is raised if ISTA Launcher update check time is reached.
		/// </summary>
		public event EventHandler<EventArgs> IstaLauncherUpdateTimeReached;

		/// <summary>
		/// Event 'PropertyChanged' as required by the interface INotifyPropertyChanged.
		/// Is raised when a public property value has changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Event 'Update Time Reached'. Is raised if ISTA update time is reached.
		/// </summary>
		public event EventHandler<EventArgs> UpdateTimeReached;

		#region IUpdateScheduler member implementation

		/// <summary>
		/// Gets a value indicating whether the awaiting for update time of the scheduler is active or not.
		/// </summary>
		public bool IsActive
		{
			get { return isActive; }
			private set
			{
				isActive = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets the update days.
		/// </summary>
		public IEnumerable<DayOfWeek> UpdateDays
		{
			get { return updateDays; }
		}

		/// <summary>
		/// Gets the update hour (0 - 23).
		/// </summary>
		public int UpdateHour
		{
			get { return updateHour; }
			private set
			{
				updateHour = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets the update minute (0 - 59).
		/// </summary>
		public int UpdateMinute
		{
			get { return updateMinute; }
			private set
			{
				updateMinute = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the given day of week is set or not.
		/// </summary>
		/// <param name="dayOfWeek">Day of week.</param>
		/// <returns>True if the given day of week is set, false otherwise.</returns>
		[IndexerName("IsUpdateDaySet")]
		public bool this[DayOfWeek dayOfWeek]
		{
			get { return updateDays.Contains(dayOfWeek); }
			set
			{
				// Changes are silently ignored while the scheduler is active, so the schedule
				// cannot change under a running timer.
				if (isActive)
				{
					return;
				}

				if (value)
				{
					updateDays.Add(dayOfWeek);
				}
				else
				{
					updateDays.Remove(dayOfWeek);
				}

				OnPropertyChanged("IsUpdateDaySet");
			}
		}

		/// <summary>
		/// Gets the date and time for the next update.
		/// </summary>
		public DateTime UpdateTime
		{
			get { return updateTime; }
			private set
			{
				updateTime = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Activates the update schedule timer and therefore the update scheduler working schedule.
		/// </summary>
		/// <returns>True if successful, false otherwise.</returns>
		/// <remarks>
		/// A repeat activation of the timer while it is running doesn't have any effect.
		/// </remarks>
		public bool Activate()
		{
			if (isActive)
			{
				TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(Activate), "Update scheduler is still active.");
				return false;
			}

			if (!updateDays.Any()) // no update day selected => scheduler doesn't work, so no need to start
			{
				TricLogger.Warning(nameof(UpdateScheduler) + "." + nameof(Activate), "No update day set! Scheduler cannot be activated!");
				return false;
			}
			UpdateSchedulerTimer();
			TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(Activate), "Update scheduler is active: {0}", isActive);
			return isActive;
		}

		/// <summary>
		/// Clears the given day of week for the update schedule setting.
		/// </summary>
		/// <param name="dayOfWeek">Day of week. Must not be null.</param>
		/// <returns>True if successful, false otherwise.</returns>
		/// <remarks>
		/// Setting a value when the update schedule is active is not allowed.<br />
		/// Setting a value more than once has no effect.
		/// </remarks>
		public bool ClearDay(DayOfWeek dayOfWeek)
		{
			if (isActive)
			{
				return false;
			}
			updateDays.Remove(dayOfWeek);
			return true;
		}

		/// <summary>
		/// Deactivates the update schedule timer and therefore stops the
		/// update scheduler working schedule without doing anything else.
		/// </summary>
		/// <remarks>
		/// When deactivated, the update schedule timer can be activated again.
		/// </remarks>
		public void Deactivate()
		{
			UpdateSchedulerTimer(true);
		}

		/// <summary>
		/// Decrements the update time by one minute.
		/// </summary>
		public void Decrement()
		{
			var hour = updateHour;
			var minute = updateMinute;
			// shift one minute to earlier time
			if (minute > 0)
			{
				minute--;
			}
			else // minute = 00 -> hour need to be decremented
			{
				minute = 59;
				// Wraps around midnight: 00:00 becomes 23:59 of the same schedule, and the days
				// are left unchanged.
				hour = hour > 0 ? hour - 1 : 23;
			}
			// SetUpdateTime refuses changes while the scheduler is active, so Decrement does
			// nothing then.
			SetUpdateTime(hour, minute);
		}

		/// <summary>
		/// Disposes the timer.
		/// </summary>
		public void Dispose()
		{
			isTimerTaskAlive = false;
			timerTask.Wait();
		}

		/// <summary>
		/// Increments the update time by one minute.
		/// </summary>
		public void Increment()
		{
			var hour = updateHour;
			var minute = updateMinute;
			// shift one minute to later time
			if (minute < 59)
			{
				minute++;
			}
			else // minute = 59 -> hour need to be incremented
			{
				minute = 0;
				// 23:59 wraps to 00:00.
				hour = hour < 23 ? hour + 1 : 0;
			}
			SetUpdateTime(hour, minute);
		}

		/// <summary>
		/// Sets the given day of week for the update schedule setting.
		/// </summary>
		/// <param name="dayOfWeek">Day of week. Must not be null.</param>
		/// <returns>True if successful, false otherwise.</returns>
		/// <remarks>
		/// Setting a value when the update schedule is active is not allowed.<br />
		/// Setting a value more than once has no effect.
		/// </remarks>
		public bool SetDay(DayOfWeek dayOfWeek)
		{
			if (isActive)
			{
				return false;
			}
			updateDays.Add(dayOfWeek);
			return true;
		}

		/// <summary>
		/// Sets the update time by hour and minute. Second is set to 00.
		/// </summary>
		/// <param name="updateHour">Hour value between 0 and 23.</param>
		/// <param name="updateMinute">Minute value between 0 and 59.</param>
		/// <returns>True if successful, false otherwise.</returns>
		public bool SetUpdateTime(int updateHour, int updateMinute)
		{
			return SetUpdateTime(updateHour, updateMinute, 0);
		}

		#endregion

		#region class UpdateScheduler member functions

		/// <summary>
		/// Calculates the target (= ISTA update) date and time when the next ISTA update check shall be triggered.
		/// </summary>
		/// <param name="referenceDateTime">Current date and time.</param>
		/// <returns>Date and time of next ISTA update check (= time to trigger UpdateTimeReached event).</returns>
		/// <remarks>
		/// If no update day is set, the max date/time value is returned.
		/// </remarks>
		internal DateTime CalculateTargetDateTime(DateTime referenceDateTime)
		{
			if (!updateDays.Any()) // no update day selected => calculation can't work
			{
				return DateTime.MaxValue;
			}

			var updateDateTime = new DateTime(referenceDateTime.Year, referenceDateTime.Month, referenceDateTime.Day, updateHour, updateMinute, updateSecond);

			// Moves forward one day at a time until it reaches a chosen weekday that is not in the
			// past; this ends within eight steps because at least one day is set. A time equal to
			// the reference is accepted.
			while (!updateDays.Contains(updateDateTime.DayOfWeek) || (updateDateTime - referenceDateTime) < TimeSpan.Zero)
			{
				updateDateTime = updateDateTime.AddDays(1);
			}

			return updateDateTime;
		}

		/// <summary>
		/// Method to set the time for ISTA update.
		/// It is the time upon ISTA update is starting when days and times accords.
		/// </summary>
		/// <param name="updateHour">Hour value int between 0 and 23.</param>
		/// <param name="updateMinute">Minute value int between 0 and 59.</param>
		/// <param name="updateSecond">Second value int between 0 and 59.</param>
		/// <returns>True if successful, false otherwise.</returns>
		/// <remarks>
		/// Setting the value when the update scheduler is active is not possible.
		/// </remarks>
		internal bool SetUpdateTime(int updateHour, int updateMinute, int updateSecond)
		{
			if (isActive)
			{
				return false;
			}

			if ((updateHour < 0) || (updateHour > 23))
			{
				return false;
			}

			if ((updateMinute >= 0) && (updateMinute <= 59))
			{
				UpdateHour = updateHour;
				UpdateMinute = updateMinute;
				// The seconds are stored without a range check, unlike hour and minute.
				this.updateSecond = updateSecond;
				return true;
			}
			return false;
		}

		#endregion

		#region private methods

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
		/// Checks if the time is reached to check for ISTA Launcher updates and triggers this event if so.
		/// </summary>
		/// <param name="currentDateTime">The current date and time.</param>
		private void CheckIstaLauncherUpdateTime(DateTime currentDateTime)
		{
			var dateTimeDifferenceUntilIstaLauncherUpdateCheck = targetTimeIstaLauncherUpdateCheck - currentDateTime;

			// Fires once: the flag is cleared before the event, so the next poll skips this check.
			if (dateTimeDifferenceUntilIstaLauncherUpdateCheck < TimeSpan.Zero)
			{
				TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(CheckIstaLauncherUpdateTime), "Time reached to check for ISTA Launcher updates.");
				istaLauncherUpdateCheckActive = false;

				if (IstaLauncherUpdateTimeReached != null)
				{
					IstaLauncherUpdateTimeReached(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Checks if the time is reached to check for ISTA updates and triggers this event if so.
		/// </summary>
		/// <param name="currentDateTime">The current date and time.</param>
		private void CheckIstaUpdateTime(DateTime currentDateTime)
		{
			var actualUpdateTimeSpan = (updateTime - currentDateTime);

			if (actualUpdateTimeSpan < TimeSpan.Zero)
			{
				TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(CheckIstaUpdateTime), "Time reached to check for ISTA updates.");
				// Deactivates before raising the event so it fires only once; handlers must call
				// Activate to schedule the next update.
				UpdateSchedulerTimer(true);

				if (UpdateTimeReached != null)
				{
					UpdateTimeReached(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Runs the timer task action.
		/// </summary>
		private void TimerTaskAction()
		{
			while (isTimerTaskAlive)
			{
				var currentDateTime = DateTime.Now;

				if (istaLauncherUpdateCheckActive)
				{
					CheckIstaLauncherUpdateTime(currentDateTime);
				}

				if (isActive)
				{
					CheckIstaUpdateTime(currentDateTime);
				}

				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Starts or stops the update schedule timer for working according the published time schedule.
		/// Parameter deactivate leads to stop.
		/// Without parameter, deactivate, the timer starts or resumes. Note: Value of internal second variable updateSecond is preserved.
		/// </summary>
		/// <param name="deactivate">Optional. Set to true to stop/deactivate the update scheduler timer.</param>
		private void UpdateSchedulerTimer(bool deactivate = false)
		{
			// Reset the intervals
			if (deactivate)
			{
				istaLauncherUpdateCheckActive = false;
				IsActive = false;
				TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(UpdateSchedulerTimer), "Timer deactivated.");
				return;
			}
			// Reset the intervals
			var referenceDateTime = DateTime.Now;

			// Calculate interval until the given time on next update day set (use max values, if no update day set)
			UpdateTime = CalculateTargetDateTime(referenceDateTime);

			// The launcher check is planned 15 minutes before the update. Worked example: an
			// update at 22:00 puts the launcher check at 21:45.
			targetTimeIstaLauncherUpdateCheck = updateTime - new TimeSpan(0, 0, 15, 0);

			var updateTimeSpan = targetTimeIstaLauncherUpdateCheck - referenceDateTime;

			// If the update is less than 15 minutes away, no launcher check is scheduled for this
			// cycle.
			if (updateTimeSpan > TimeSpan.Zero)
			{
				istaLauncherUpdateCheckActive = true;

				TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(UpdateSchedulerTimer), "Time until next ISTA Launcher update check: {0}!", updateTimeSpan);
			}

			TricLogger.Info(nameof(UpdateScheduler) + "." + nameof(UpdateSchedulerTimer), "Time until next ISTA update check: {0}", updateTime - referenceDateTime);

			// Set last so the polling task never sees the scheduler as active before UpdateTime
			// has been computed.
			IsActive = true;
		}

		#endregion
	}
}
