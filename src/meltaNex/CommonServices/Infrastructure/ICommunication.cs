/*
 * Declares an internal contract for server calls: one typed fetch and three sends, for an object,
 * a file, and a numbered file part with a request id and checksum. Every call takes a user name, a
 * SecureString password and the target web service, and a settable proxy sits beside them.
 */
using System.Net;
using System.Security;

using IXVIVAN.meltaNex.CommonServices.Models;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    interface ICommunication
    {
        IWebProxy Proxy { get; set; }
        T GetServerResponse<T>(string userName, SecureString password, WebService webService);
        string SendDataToServer(string userName, SecureString password, WebService webService, object dataToSend);
        string SendFileToServer(string userName, SecureString password, WebService webService, string filePath);
        string SendLoDToServer(string userName, SecureString password, WebService webService, long requestId, string filePath, int partNr, string checkSum);
    }
}
