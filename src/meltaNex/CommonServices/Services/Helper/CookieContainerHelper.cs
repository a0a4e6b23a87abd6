/*
 * Provides one process-wide cookie container that is seeded with SMCHALLENGE cookies for two
 * domains and seeded again every two hours. The container and its timer are created on the first
 * GetCookieContainer call, and later calls return the same instance.
 */
using IXVIVAN.meltaNex.CommonServices.Logging;
using System;
using System.Net;
using System.Timers;

namespace IXVIVAN.meltaNex.CommonServices.Services.Helper
{
  internal static class CookieContainerHelper
  {
    private static CookieContainer cookieContainer;
    private static Timer refreshTimer;
    /// <summary>
    /// 7200000 ms is two hours, the refresh timer's interval.
    /// </summary>
    private const int RefreshInterval = 7200000;

    internal static CookieContainer GetCookieContainer()
    {
      // Only the first call creates the container and starts the timer. Holding the timer in a
      // static field keeps it referenced for the life of the process.
      if (CookieContainerHelper.cookieContainer != null)
        return CookieContainerHelper.cookieContainer;
      CookieContainerHelper.cookieContainer = new CookieContainer();
      CookieContainerHelper.AddSmChallengeCookies();
      CookieContainerHelper.refreshTimer = new Timer() { Interval = RefreshInterval };
      // System.Timers.Timer repeats by default, so the cookies are added again on every interval.
      CookieContainerHelper.refreshTimer.Elapsed += (sender, e) => CookieContainerHelper.AddSmChallengeCookies();
      CookieContainerHelper.refreshTimer.Start();
      return CookieContainerHelper.cookieContainer;
    }

    private static void AddSmChallengeCookies()
    {
      try
      {
        // If this Add throws, the second domain's cookie is skipped for that round.
        CookieContainerHelper.cookieContainer.Add(CookieContainerHelper.CreateSmChallengeCookie(".sso-portal.example"));
        CookieContainerHelper.cookieContainer.Add(CookieContainerHelper.CreateSmChallengeCookie(".sso-intranet.example"));
      }
      catch (Exception ex) when (ex is CookieException || ex is ArgumentException || ex is ArgumentNullException)
      {
        Logger.Instance()?.Log(ICSEventId.ICS0049, "CookieConainerHelper:AddSMChallengeCookie", "Invalid Cookie: ", EventKind.Technical, LogLevel.Error, ex);
      }
    }

    private static Cookie CreateSmChallengeCookie(string domain)
    {
      // Secure limits the cookie to HTTPS requests, and the leading dot in the domain lets it
      // match subdomains.
      return new Cookie() { Name = "SMCHALLENGE", Value = "YES", Domain = domain, Path = "/", Secure = true };
    }
  }
}
