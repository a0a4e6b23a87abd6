// Stand-in for the meltaNex backend server that CommonServices calls over HTTP (device services
// and technical services, ../shared/jobs.md §5 H1–H8). It answers plain JSON (no ciphering) that
// it computes per request from a shared-storage folder and from one data file
// (stubs/backend-data.json): package list, configurations, outlets, dealers, location-based
// parameters, authorisation. Uploads are stored in a folder. Under bdr/ it stands in for the BDR
// backend (BDRCommonServices): usage rights, package list and parameters of a session's outlet.
namespace IXVIVAN.Stubs.BackendServer
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Xml.Linq;

    public sealed class BackendServer : IDisposable
    {
        private const string DevicePrefix = "deviceservices/rest/", TechnicalPrefix = "technicalServices/rest/", BdrPrefix = "bdr/";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly HttpListener listener = new HttpListener();
        private readonly string sharedStorage, dataFile, uploadFolder;
        private readonly List<Route> routes;
        private readonly ConcurrentDictionary<string, string> sessionsByToken = new ConcurrentDictionary<string, string>();

        public BackendServer(int port, string sharedStorage, string dataFile, string uploadFolder)
        {
            Address = "http://localhost:" + port + "/";
            this.sharedStorage = Path.GetFullPath(sharedStorage);
            this.dataFile = dataFile;
            this.uploadFolder = uploadFolder;
            listener.Prefixes.Add(Address);
            routes = new List<Route>
            {
                new Route("GET", DevicePrefix, "package_list_v06", 0, (r, p) => new { package = PackageList(Device(r)) }),
                new Route("POST", DevicePrefix, "v1/configurations/basic/", 2, (r, p) => ConfigurationBasic(Device(r, p))),
                new Route("POST", DevicePrefix, "v1/configurations/", 2, (r, p) => Configurations(Device(r, p))),
                new Route("POST", DevicePrefix, "v1/location-based-parameter", 0, (r, p) => Data(Device(r).Data, "locationBasedParameters")),
                new Route("POST", DevicePrefix, "devices/logfileupload", 0, (r, p) => Upload(r, Device(r))),
                new Route("POST", DevicePrefix, "client_error_log/upload", 0, (r, p) => Upload(r, Device(r))),
                new Route("GET", TechnicalPrefix, "userinfo/isIspiAdmin", 0, (r, p) => UserAuthorization(r)),
                new Route("POST", DevicePrefix, "v1/devices/confirmpw", 0, (r, p) => Device(r) != null ? "OK" : null),
                new Route("GET", DevicePrefix, "supported_services_v01", 0, (r, p) => SupportedServices(Device(r))),
                new Route("GET", DevicePrefix, "v1/targetoutlet/", 2, (r, p) => TargetOutlet(Device(r), p, false)),
                new Route("GET", DevicePrefix, "v2/targetoutlet/", 2, (r, p) => TargetOutlet(Device(r), p, true)),
                new Route("POST", DevicePrefix, "device_v05/all_dealer_all_outlets", 0, (r, p) => Data(Device(r).Data, "dealers").Select(d => DistributionPartner(d, true))),
                new Route("GET", BdrPrefix, "v1/usageRights/", 1, (r, p) => Configurations(Session(r, p[0]))),
                new Route("GET", BdrPrefix, "v1/packages/", 0, (r, p) => PackageList(Session(r))),
                new Route("GET", BdrPrefix, "v1/location-based-parameter", 0, (r, p) => Data(Session(r).Data, "locationBasedParameters")),
            };
        }

        public string Address { get; }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            object answer;
            try
            {
                var path = request.Url.AbsolutePath.TrimStart('/');
                Match match = null;
                var route = routes.FirstOrDefault(r => r.Method == request.HttpMethod && (match = r.Pattern.Match(path)).Success);
                if (route == null)
                {
                    throw new HttpError(404, "No service at " + path);
                }

                answer = route.Answer(request, match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray());
            }
            catch (HttpError e)
            {
                status = e.Status;
                answer = e.Message;
            }
            catch (Exception e)
            {
                status = 500;
                answer = e.ToString();
            }

            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.AbsolutePath, status);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer as string ?? Json.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = answer is string ? "text/plain; charset=utf-8" : "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException)
            {
                Console.WriteLine("{0} {1}: client gone ({2})", request.HttpMethod, request.Url.AbsolutePath, e.Message);
            }
        }

        /// <summary>
        /// The device calling: the outlet whose device password the request's Basic credentials carry
        /// (user = the device's client id); with dealer and outlet in the path, they must be its own.
        /// </summary>
        private Caller Device(HttpListenerRequest request, string[] dealerAndOutlet = null)
        {
            var credentials = Credentials(request);
            var data = ReadData();
            var device = Data(data, "dealers").SelectMany(d => Data(d, "outlets").Select(o => new Caller { Data = data, Dealer = d, Outlet = o }))
                .FirstOrDefault(c => credentials[0].Length > 0 && Text(c.Outlet, "devicePassword") == credentials[1]);
            if (device == null || (dealerAndOutlet != null && (dealerAndOutlet[0] != Text(device.Dealer, "dpNr") || dealerAndOutlet[1] != Text(device.Outlet, "outletNr"))))
            {
                throw new HttpError(401, "Unauthorized");
            }

            return device;
        }

        /// <summary>
        /// The BDR caller: the outlet that the session names ("bdrSessions" in the data file). The
        /// request must carry an "x-jwt-authorization: Bearer" token, which is not checked; the
        /// usage-rights request links it to its session for the requests that name none.
        /// </summary>
        private Caller Session(HttpListenerRequest request, string sessionId = null)
        {
            var header = request.Headers["x-jwt-authorization"] ?? string.Empty;
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : string.Empty;
            if (token.Length == 0 || (sessionId == null && !sessionsByToken.TryGetValue(token, out sessionId)))
            {
                throw new HttpError(401, "Unauthorized");
            }

            var data = ReadData();
            var session = Data(data, "bdrSessions").FirstOrDefault(s => Text(s, "sessionId") == sessionId);
            var caller = session == null ? null : FindOutlet(data, Text(session, "dpNr"), Text(session, "outletNr"));
            if (caller == null)
            {
                throw new HttpError(404, "No session " + sessionId);
            }

            sessionsByToken[token] = sessionId;
            return caller;
        }

        private static Caller FindOutlet(object data, string dpNr, string outletNr)
        {
            var dealer = Data(data, "dealers").FirstOrDefault(d => Text(d, "dpNr") == dpNr);
            var outlet = dealer == null ? null : Data(dealer, "outlets").FirstOrDefault(o => Text(o, "outletNr") == outletNr);
            return outlet == null ? null : new Caller { Data = data, Dealer = dealer, Outlet = outlet };
        }

        private static string[] Credentials(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? string.Empty;
            var pair = header.StartsWith("Basic ", StringComparison.Ordinal) ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) : string.Empty;
            var colon = pair.IndexOf(':');
            return colon < 0 ? new[] { string.Empty, string.Empty } : new[] { pair.Substring(0, colon), pair.Substring(colon + 1) };
        }

        private string UserAuthorization(HttpListenerRequest request)
        {
            var credentials = Credentials(request);
            var user = Data(ReadData(), "users").FirstOrDefault(u => Text(u, "name") == credentials[0] && Text(u, "password") == credentials[1]);
            if (user == null)
            {
                throw new HttpError(401, "Unauthorized");
            }

            return true.Equals(Dict(user)["isIspiAdmin"]) ? "Authorized" : "NotAuthorized";
        }

        /// <summary>
        /// H1: every file in the shared storage that the outlet's package rights grant, named and
        /// versioned by the meta XML that lists it (or, for a meta XML or unlisted file, by its
        /// name "NAME_VERSION.ext"), with its MD5 and size.
        /// </summary>
        private List<object> PackageList(Caller device)
        {
            if (!Directory.Exists(sharedStorage))
            {
                throw new HttpError(503, "Shared storage not available: " + sharedStorage);
            }

            var described = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var xml in Directory.GetFiles(sharedStorage, "*.xml"))
            {
                var group = XDocument.Load(xml).Root;
                if (group.Name.LocalName == "istaPackageGroup")
                {
                    described[Path.GetFileName(xml)] = new[] { NameOf(xml), VersionOf(group) };
                    foreach (var package in group.Descendants(group.Name.Namespace + "istaPackage"))
                    {
                        var fileName = (string)package.Element(group.Name.Namespace + "fileName");
                        if (fileName != null && !described.ContainsKey(fileName))
                        {
                            described[fileName] = new[] { (string)package.Attribute("packageName"), VersionOf(package) };
                        }
                    }
                }
            }

            // A right's value is its use end date: past it, the package is no longer granted.
            var rights = Data(device.Outlet, "packageRights").Where(r => !DateTime.TryParse(Text(r, "value"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) || end >= DateTime.Today)
                .Select(r => Text(r, "packageName")).ToList();
            var packages = new List<object>();
            foreach (var file in Directory.GetFiles(sharedStorage).OrderBy(f => f, StringComparer.Ordinal))
            {
                var fileName = Path.GetFileName(file);
                var nameAndVersion = described.TryGetValue(fileName, out var known) ? known : new[] { NameOf(file), Path.GetFileNameWithoutExtension(file).Substring(NameOf(file).Length).TrimStart('_') };
                if (rights.Contains(nameAndVersion[0]))
                {
                    using (var md5 = MD5.Create())
                    using (var stream = File.OpenRead(file))
                    {
                        var checkSum = string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
                        packages.Add(new { name = nameAndVersion[0], version = nameAndVersion[1], fileName, checkSum, fileSize = stream.Length, type = 0, priority = 0 });
                    }
                }
            }

            return packages;
        }

        private static string NameOf(string file)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            return stem.LastIndexOf('_') > 0 ? stem.Substring(0, stem.LastIndexOf('_')) : stem;
        }

        private static string VersionOf(XElement element)
        {
            return string.Join(".", new[] { "majorVersion", "minorVersion", "patchVersion" }.Select(a => (string)element.Attribute(a) ?? "0"));
        }

        /// <summary>H2: the shared storage is this server's folder; languages from the data file.</summary>
        private object ConfigurationBasic(Caller device)
        {
            DateTime munich;
            try
            {
                munich = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Berlin");
            }
            catch (TimeZoneNotFoundException)
            {
                munich = DateTime.UtcNow;
            }

            return new
            {
                sharedStoragePath = sharedStorage,
                sharedStoragePathIsDefault = false,
                centralServerTime = munich.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture),
                aboLanguages = Text(device.Data, "aboLanguages"),
                defaultLanguage = Text(device.Data, "defaultLanguage"),
                ispiProcessServicesUrl = Address + "ips/",
                masterIspiProcessServicesUrl = Address + "ips/master/",
            };
        }

        /// <summary>H3: the device's outlet with its properties and package rights.</summary>
        private object Configurations(Caller device)
        {
            return new
            {
                configBasic = ConfigurationBasic(device),
                outlet = Outlet(device.Dealer, device.Outlet),
                distributionPartner = DistributionPartner(device.Dealer, false),
                packageRights = Data(device.Outlet, "packageRights"),
            };
        }

        /// <summary>H8: any outlet of the data file; an unknown one is not found.</summary>
        private object TargetOutlet(Caller device, string[] dealerAndOutlet, bool v2)
        {
            var target = FindOutlet(device.Data, dealerAndOutlet[0], dealerAndOutlet[1]);
            if (target == null)
            {
                throw new HttpError(404, "No outlet " + string.Join("/", dealerAndOutlet));
            }

            var configBasic = new Dictionary<string, object>
            {
                ["ispiProcessServicesUrl"] = Address + "ips/",
                ["masterIspiProcessServicesUrl"] = Address + "ips/master/",
            };
            if (v2)
            {
                configBasic["kaiUrl"] = Address + "kai/";
            }

            return new { configBasic, distributionPartner = DistributionPartner(target.Dealer, false), outlet = Outlet(target.Dealer, target.Outlet) };
        }

        private object DistributionPartner(object dealer, bool withOutlets)
        {
            return new
            {
                dpNr = Text(dealer, "dpNr"),
                hdlNr = Text(dealer, "hdlNr"),
                name = Text(dealer, "name"),
                outletList = withOutlets ? Data(dealer, "outlets").Select(o => Outlet(dealer, o)).ToArray() : new object[0],
            };
        }

        private static object Outlet(object dealer, object outlet)
        {
            var properties = Dict(outlet).TryGetValue("properties", out var p) ? Dict(p) : new Dictionary<string, object>();
            return new
            {
                dpNr = Text(dealer, "dpNr"),
                outletNr = Text(outlet, "outletNr"),
                name = Text(outlet, "name"),
                address = Dict(outlet).TryGetValue("address", out var address) ? address : null,
                properties = properties.Select(kv => new { propertyName = kv.Key, value = kv.Value }).ToArray(),
                permissionList = new object[0],
            };
        }

        /// <summary>H7: the device services this server answers, read from its own route table.</summary>
        private object SupportedServices(Caller device)
        {
            return routes.Where(r => r.Prefix == DevicePrefix).Select(r => new
            {
                name = r.Subject,
                versions = new[] { new { version = "1", httpMethod = r.Method, path = r.Subject } },
            }).ToArray();
        }

        /// <summary>H5: stores the multipart file part in the upload folder as "DEALER-OUTLET_NAME".</summary>
        private string Upload(HttpListenerRequest request, Caller device)
        {
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            var boundary = Encoding.ASCII.GetBytes("\r\n--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"'));
            var text = Encoding.GetEncoding(28591).GetString(body);
            var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            var fileName = Regex.Match(text.Substring(0, headerEnd), "filename=\"([^\"]*)\"").Groups[1].Value;
            var end = text.IndexOf(Encoding.GetEncoding(28591).GetString(boundary), headerEnd, StringComparison.Ordinal);
            var target = Path.Combine(uploadFolder, Text(device.Dealer, "dpNr") + "-" + Text(device.Outlet, "outletNr") + "_" + Path.GetFileName(fileName));
            Directory.CreateDirectory(uploadFolder);
            File.WriteAllBytes(target, body.Skip(headerEnd).Take(end - headerEnd).ToArray());
            return "OK";
        }

        private object ReadData()
        {
            return Json.DeserializeObject(File.ReadAllText(dataFile));
        }

        private static IDictionary<string, object> Dict(object value)
        {
            return (IDictionary<string, object>)value;
        }

        private static IEnumerable<object> Data(object value, string key)
        {
            return Dict(value).TryGetValue(key, out var list) && list is IEnumerable items ? items.Cast<object>() : Enumerable.Empty<object>();
        }

        private static string Text(object value, string key)
        {
            return Dict(value).TryGetValue(key, out var text) ? Convert.ToString(text, CultureInfo.InvariantCulture) : null;
        }

        private sealed class Caller
        {
            public object Data, Dealer, Outlet;
        }

        private sealed class Route
        {
            public Route(string method, string prefix, string subject, int parameters, Func<HttpListenerRequest, string[], object> answer)
            {
                Method = method;
                Prefix = prefix;
                Subject = subject;
                Answer = answer;
                Pattern = new Regex("^" + Regex.Escape(prefix + subject.TrimEnd('/')) + string.Concat(Enumerable.Repeat("/([^/]+)", parameters)) + "/?$");
            }

            public string Method { get; }

            public string Prefix { get; }

            public string Subject { get; }

            public Regex Pattern { get; }

            public Func<HttpListenerRequest, string[], object> Answer { get; }
        }

        private sealed class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }
    }
}
