/*
 * WCF service contract exposing StartUpdate as an HTTP operation. WebInvoke without arguments maps
 * it to POST, and the call returns an int.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    [ServiceContract]
    public interface IIstaLauncherServiceExternal
    {
        [OperationContract]
        [WebInvoke]
        int StartUpdate();
    }
}
