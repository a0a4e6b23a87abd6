/*
 * Declares a callback that receives each progress update as a double.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IProgressListener
{
    void NotifyAboutProgressChanged(double progress);
}
