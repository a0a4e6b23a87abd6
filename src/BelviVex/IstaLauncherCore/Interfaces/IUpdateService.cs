/*
 * Observable on/off state of the update service, which Refresh re-reads.
 */
using System.ComponentModel;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IUpdateService : INotifyPropertyChanged
    {
        bool IsUpdateServiceEnabled { get; }

        void Refresh();
    }
}
