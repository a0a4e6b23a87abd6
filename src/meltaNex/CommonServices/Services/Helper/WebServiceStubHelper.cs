/*
 * Decides whether a web service call should be answered by a stub instead of the real service.
 * Three gates must all pass. First, the environment must not be Dealerspeed and its name must
 * start with QA, TEST, PREPROD or INT. Second, a mock.xml in the common config folder must
 * whitelist the dealer and outlet and carry a valid signature. Third, the call's name must appear
 * in the semicolon-separated mockedwebservices app setting. A configuration read error is logged
 * as a warning and yields false.
 */
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace IXVIVAN.meltaNex.CommonServices.Services.Helper
{
  internal class WebServiceStubHelper
  {
    public static bool StubWebService(WebServiceCall webService, CommonServices.Models.Environment selectedEnvironment, string dpNr, string outletNr)
    {
      try
      {
        // The name check ignores case and surrounding spaces, so " qa2 " passes while "Production"
        // fails; a null or Dealerspeed environment is never stubbed.
        if (selectedEnvironment == null || selectedEnvironment.IsDealerspeed || !(selectedEnvironment.Name.ToUpper().Trim().StartsWith("QA", StringComparison.OrdinalIgnoreCase) || selectedEnvironment.Name.ToUpper().Trim().StartsWith("TEST", StringComparison.OrdinalIgnoreCase) || selectedEnvironment.Name.ToUpper().Trim().StartsWith("PREPROD", StringComparison.OrdinalIgnoreCase) || selectedEnvironment.Name.ToUpper().Trim().StartsWith("INT", StringComparison.OrdinalIgnoreCase)))
          return false;
        string path = Path.Combine(ConfigurationHelper.GetCommonConfigPath(), "mock.xml");
        // && short-circuits, so the whitelist is read only when the file exists, and the signature
        // only when the whitelist matches.
        bool flag1 = File.Exists(path) && ActivationCertificateHelper.IsInWhiteList(path, dpNr, outletNr) && ActivationCertificateHelper.IsWhiteListSignatureValid(path, "StubMock");
        if (!flag1)
          return false;
        string str = ConfigurationManager.AppSettings["mockedwebservices"];
        bool flag2;
        // Entries must match the enum name exactly, case included, and are not trimmed: "A;B"
        // matches B but "A; B" does not.
        if (!string.IsNullOrEmpty(str) && str.Split(';').ToList<string>().Contains(webService.ToString()))
          flag2 = true;
        else
          flag2 = false;
        // flag1 is already true here, so the result equals flag2.
        return flag1 & flag2;
      }
      catch (ConfigurationErrorsException ex)
      {
        Logger.Instance()?.Log(ICSEventId.ICS0001, "WebService.StubWebService", "Failed to load stubbed webservices from app.config", EventKind.Technical, LogLevel.Warning, (Exception) ex);
        return false;
      }
    }
  }
}
