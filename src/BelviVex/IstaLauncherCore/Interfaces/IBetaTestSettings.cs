/*
 * Beta-test state: whether participation is selected, and a visibility string for a tab that
 * callers set through SetTabItemVisibility. Changes can be observed through PropertyChanged.
 */
using System.ComponentModel;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IBetaTestSettings : INotifyPropertyChanged
    {
        bool IsSelected { get; }
        string TabItemVisibility { get; }
        void SetTabItemVisibility(string visibilityValue);
    }
}
