/*
 * Describes how one web service response is cached: a file name format, whether an XML extension
 * is used, the calls it serves and the older URLs it replaces. FileName fills the format with a
 * parameter suffix that only AddParams sets, so an instance made by a constructor renders the
 * placeholder as empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  internal class CacheSetting
  {
    private string fileNameFormat;
    private string paramSuffix;

    /// <summary>
    /// The single call is wrapped in a one-element sequence, so every setting built through this
    /// constructor serves exactly one WebServiceCall; omitting obsoleteUrls yields an empty array.
    /// </summary>
    public CacheSetting(
      string fileName,
      bool useXmlExtension,
      WebServiceCall webServiceCall,
      params string[] obsoleteUrls)
      : this(fileName, useXmlExtension, Enumerable.Repeat<WebServiceCall>(webServiceCall, 1), (IEnumerable<string>) obsoleteUrls)
    {
    }

    /// <summary>
    /// Both sequences are copied into arrays, so later changes to the caller's collections do not
    /// reach this setting.
    /// </summary>
    private CacheSetting(string fileName, bool useXmlExtension = false, IEnumerable<WebServiceCall> webServiceCalls = null, IEnumerable<string> obsoleteUrls = null)
    {
      this.fileNameFormat = fileName;
      this.UseXmlExtension = useXmlExtension;
      this.WebServiceCalls = CacheSetting.ToReadOnlyList<WebServiceCall>(webServiceCalls);
      this.ObsoleteUrls = CacheSetting.ToReadOnlyList<string>(obsoleteUrls);
    }

    /// <summary>
    /// Returns a copy whose suffix is built from the parameters, for example ["123","45"] gives
    /// "_123_45"; an empty array gives an empty suffix. This instance stays unchanged.
    /// </summary>
    public CacheSetting AddParams(string[] param)
    {
      // A shallow copy is enough because the lists it shares with the original are read-only.
      CacheSetting cacheSetting = (CacheSetting) this.MemberwiseClone();
      cacheSetting.paramSuffix = string.Empty;
      foreach (string paramValue in param)
        cacheSetting.paramSuffix = cacheSetting.paramSuffix + "_" + paramValue;
      return cacheSetting;
    }

    /// <summary>
    /// A null sequence becomes an empty array rather than null, so callers can enumerate
    /// WebServiceCalls and ObsoleteUrls without null checks.
    /// </summary>
    private static IReadOnlyList<T> ToReadOnlyList<T>(IEnumerable<T> items)
    {
      if (items != null)
        return (IReadOnlyList<T>) new ReadOnlyCollection<T>((IList<T>) items.ToArray<T>());
      return (IReadOnlyList<T>) Array.Empty<T>();
    }

    /// <summary>
    /// Example: "TargetOutlet{0}" with suffix "_123_45" gives "TargetOutlet_123_45". Without
    /// AddParams the suffix is null, which Format renders as empty, giving "TargetOutlet". A format
    /// without {0}, such as "Outlet", ignores the suffix.
    /// </summary>
    public string FileName => string.Format(this.fileNameFormat, this.paramSuffix);

    public bool UseXmlExtension { get; }

    public IReadOnlyList<string> ObsoleteUrls { get; }

    public IReadOnlyList<WebServiceCall> WebServiceCalls { get; }
  }
}
