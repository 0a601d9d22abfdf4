// Stand-in for the Momentum Workspace backend, which cannot be had here. It serves on 127.0.0.1 what the
// Momentum add-in (Momentum/) calls: the token exchange (TenantTokenBroker), the Firestore documents that
// FirebaseSync reads and writes (sessions, tasks, projects with checklists, schedule_items), drawings and
// project files, the workspace token, the capture API (CaptureDeliveryService) and the device-link poll and
// cancel (BrowserConnectionService), plus the approve steps a browser and an administrator take. For the Sheets
// pane's page (webui-dist/workspace/revit.html, origin https://momentum-sheets.local) it lists a project's files
// and the family library to the workspace token.
// It starts from a seed file (tenants, keys, documents, project files, library), keeps what it is sent and answers from that.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MomentumServer
{
    public sealed class BackendServer : IDisposable
    {
        private const string Root = "/v1/projects/momentum/databases/(default)/documents/";
        private const string NamePrefix = "projects/momentum/databases/(default)/documents/";
        private const string PaneOrigin = "https://momentum-sheets.local";

        private sealed class Refusal : Exception
        {
            internal readonly int Status; internal readonly string Code;
            internal Refusal(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        private readonly object _gate = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        private readonly byte[] _secret = Guid.NewGuid().ToByteArray();
        private readonly Dictionary<string, Dictionary<string, object>> _tenants = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _keys = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _documents = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, object>> _devices = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _chunks = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _files = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _links = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _webTokens = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, List<object>> _library = new Dictionary<string, List<object>>();

        public string BaseAddress { get; }

        public BackendServer(int port, string seedPath)
        {
            BaseAddress = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            _listener.Prefixes.Add(BaseAddress);
            var seed = _json.DeserializeObject(File.ReadAllText(seedPath)) as Dictionary<string, object> ?? throw new InvalidDataException("The seed file is not a JSON object.");
            foreach (var key in List(seed, "keys").OfType<Dictionary<string, object>>())
                _keys[Text(key, "key")] = key;
            foreach (var tenant in List(seed, "tenants").OfType<Dictionary<string, object>>())
            {
                string tenantId = Text(tenant, "tenantId");
                _tenants[tenantId] = tenant;
                foreach (var file in List(tenant, "files").OfType<Dictionary<string, object>>())
                    _files[tenantId + "/" + Text(file, "projectId") + "/" + Text(file, "fileId")] = new Dictionary<string, object>(file)
                        { ["tenantId"] = tenantId, ["bytes"] = Encoding.UTF8.GetBytes(Text(file, "content") ?? ""), ["access"] = Guid.NewGuid().ToString("N") };
                _library[tenantId] = List(tenant, "library").OfType<Dictionary<string, object>>().Select(family => (object)new Dictionary<string, object>
                {
                    ["name"] = Text(family, "name"), ["category"] = Text(family, "category"), ["modelNumber"] = Text(family, "modelNumber"),
                    ["url"] = LibraryFile(tenantId, Text(family, "name") + ".rfa", Text(family, "content")),
                    ["sidecarUrl"] = Text(family, "typeCatalog") == null ? null : LibraryFile(tenantId, Text(family, "name") + ".txt", Text(family, "typeCatalog"))
                }).ToList();
                var documents = tenant.TryGetValue("documents", out object value) ? value as Dictionary<string, object> : null;
                if (documents == null) continue;
                foreach (var collection in documents)
                    foreach (var item in List(documents, collection.Key).OfType<Dictionary<string, object>>())
                        Store("tenants/" + tenantId + "/" + collection.Key + "/" + Text(item, "id"),
                            item.ToDictionary(p => p.Key, p => Typed(p.Key, p.Value)), null);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "MomentumServer" }.Start();
        }

        public void Dispose() { try { _listener.Close(); } catch { } }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            int status = 200; object answer; byte[] raw = null;
            if (context.Request.Headers["Origin"] == PaneOrigin) context.Response.AddHeader("Access-Control-Allow-Origin", PaneOrigin);
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Authorization, Content-Type");
                context.Response.StatusCode = 204;
                context.Response.Close();
                return;
            }
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                var body = string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() :
                    _json.DeserializeObject(text) as Dictionary<string, object> ?? throw new Refusal(400, "BAD_REQUEST", "A JSON object was expected.");
                lock (_gate) answer = Route(context.Request, Uri.UnescapeDataString(context.Request.Url.AbsolutePath), body, out raw);
            }
            catch (Refusal refusal) { status = refusal.Status; answer = new Dictionary<string, object> { ["code"] = refusal.Code, ["error"] = refusal.Message }; }
            catch (Exception error) { status = 400; answer = new Dictionary<string, object> { ["code"] = "BAD_REQUEST", ["error"] = error.Message }; }
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = raw != null ? "application/pdf" : "application/json";
                byte[] bytes = raw ?? Encoding.UTF8.GetBytes(_json.Serialize(answer));
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { }
        }

        private object Route(HttpListenerRequest request, string path, Dictionary<string, object> body, out byte[] raw)
        {
            raw = null;
            string method = request.HttpMethod;
            if (method == "POST" && path == "/auth/token") return Exchange(body);
            if (method == "POST" && path.StartsWith("/api/device-links/", StringComparison.Ordinal)) return PollLink(body, path.Substring(18));
            if (method == "POST" && path == "/admin/device-links") return ApproveLink(body);
            if (method == "POST" && path == "/admin/devices/approve") return ApproveDevice(Text(body, "deviceId"));
            if (method == "GET" && path.StartsWith("/files/", StringComparison.Ordinal))
            {
                var file = _files.Values.FirstOrDefault(f => Text(f, "access") == path.Substring(7)) ?? throw new Refusal(404, "NOT_FOUND", "No such file.");
                raw = (byte[])file["bytes"]; return null;
            }
            var claims = Authorize(request);
            string tenant = Text(claims, "tenantId");
            if (path.StartsWith(Root, StringComparison.Ordinal)) return Documents(method, path.Substring(Root.Length), tenant, request, body);
            if (method == "POST" && path == "/api/token")
            {
                string token = Guid.NewGuid().ToString("N");
                _webTokens[token] = new Dictionary<string, object>(claims) { ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 240 };
                return new Dictionary<string, object> { ["token"] = token, ["expiresIn"] = 240 };
            }
            if (method == "GET" && path == "/api/library")
                return new Dictionary<string, object> { ["families"] = _library.TryGetValue(tenant, out var families) ? families : new List<object>() };
            if (path.StartsWith("/capture/", StringComparison.Ordinal) && method == "POST") return Capture(path.Substring(9), claims, body);
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length >= 4 && parts[0] == "api" && parts[1] == "projects")
            {
                string projectPath = "tenants/" + tenant + "/projects/" + parts[2];
                if (!_documents.ContainsKey(projectPath)) throw new Refusal(404, "NOT_FOUND", "No such project.");
                if (method == "POST" && parts.Length == 5 && parts[3] == "checklist") return Tick(projectPath, parts[4], body);
                if (method == "POST" && parts.Length == 4 && parts[3] == "drawings") return Upload(tenant, parts[2], body);
                if (method == "GET" && parts.Length == 4 && parts[3] == "files")
                    return new Dictionary<string, object>
                    {
                        ["files"] = _files.Values.Where(f => Text(f, "tenantId") == tenant && Text(f, "projectId") == parts[2]).OrderBy(f => Text(f, "fileName"), StringComparer.OrdinalIgnoreCase)
                            .Select(f => f.Where(p => p.Key != "bytes" && p.Key != "access" && p.Key != "content" && p.Key != "tenantId").ToDictionary(p => p.Key, p => p.Value)).ToList()
                    };
                if (method == "GET" && parts.Length == 6 && parts[3] == "files" && parts[5] == "url")
                {
                    _files.TryGetValue(tenant + "/" + parts[2] + "/" + parts[4], out var file);
                    if (file == null) throw new Refusal(404, "NOT_FOUND", "No such file.");
                    return new Dictionary<string, object> { ["url"] = BaseAddress + "files/" + Text(file, "access") };
                }
            }
            throw new Refusal(404, "NOT_FOUND", "No such endpoint: " + method + " " + path);
        }

        // ---- token exchange -------------------------------------------------------------------

        private object Exchange(Dictionary<string, object> body)
        {
            string keyText = Text(body, "key");
            if (keyText == null || !_keys.TryGetValue(keyText, out var key)) throw new Refusal(401, "UNKNOWN_KEY", "The tenant key or credential is not recognised.");
            string tenantId = Text(key, "tenantId");
            var tenant = _tenants.TryGetValue(tenantId, out var found) ? found : new Dictionary<string, object>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new Dictionary<string, object> { ["tenantId"] = tenantId, ["seatId"] = Text(key, "seatId") ?? "", ["uid"] = Text(key, "memberUid") ?? "", ["iat"] = now, ["exp"] = now + 3600 };
            string unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(_json.Serialize(claims)));
            return new Dictionary<string, object>
            {
                ["idToken"] = unsigned + "." + Base64Url(new HMACSHA256(_secret).ComputeHash(Encoding.ASCII.GetBytes(unsigned))),
                ["expiresIn"] = 3600, ["tenantId"] = tenantId, ["seatId"] = Text(key, "seatId") ?? "",
                ["captureRequired"] = tenant.TryGetValue("captureRequired", out object required) && required is bool yes && yes,
                ["access"] = Text(tenant, "access") ?? "", ["accessTitle"] = Text(tenant, "accessTitle") ?? "", ["accessMessage"] = Text(tenant, "accessMessage") ?? "",
                ["requiredMinTier"] = tenant.TryGetValue("requiredMinTier", out object tier) ? tier : 2,
                ["trackingPolicy"] = tenant.TryGetValue("trackingPolicy", out object policy) ? policy : null
            };
        }

        // The add-in's id token, or a workspace token handed out by POST /api/token (the Sheets pane's page).
        private Dictionary<string, object> Authorize(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            string[] parts = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Split('.') : new string[0];
            if (parts.Length == 1 && _webTokens.TryGetValue(parts[0], out var web))
                return Convert.ToInt64(web["exp"], CultureInfo.InvariantCulture) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    ? throw new Refusal(401, "UNAUTHENTICATED", "The workspace token expired.") : web;
            if (parts.Length != 3 || parts[2] != Base64Url(new HMACSHA256(_secret).ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))))
                throw new Refusal(401, "UNAUTHENTICATED", "A valid id token is required.");
            var claims = (Dictionary<string, object>)_json.DeserializeObject(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            if (Convert.ToInt64(claims["exp"], CultureInfo.InvariantCulture) < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                throw new Refusal(401, "UNAUTHENTICATED", "The id token expired.");
            return claims;
        }

        // ---- Firestore documents ----------------------------------------------------------------

        private object Documents(string method, string relative, string tenant, HttpListenerRequest request, Dictionary<string, object> body)
        {
            string own = "tenants/" + tenant;
            if (relative != own + ":runQuery" && !relative.StartsWith(own + "/", StringComparison.Ordinal))
                throw new Refusal(403, "PERMISSION_DENIED", "The document belongs to another tenant.");
            if (method == "POST" && relative.EndsWith(":runQuery", StringComparison.Ordinal)) return Query(own, body);
            bool document = relative.Split('/').Length % 2 == 0;
            if (method == "GET" && document)
                return _documents.TryGetValue(relative, out var found) ? found : throw new Refusal(404, "NOT_FOUND", "No such document.");
            if (method == "GET")
                return new Dictionary<string, object> { ["documents"] = Children(relative).ToList() };
            var fields = body.TryGetValue("fields", out object value) ? value as Dictionary<string, object> : null;
            if (fields == null) throw new Refusal(400, "INVALID_ARGUMENT", "A document body with fields is required.");
            if (method == "PATCH" && document) return Store(relative, fields, request.QueryString.GetValues("updateMask.fieldPaths"));
            if (method == "POST" && !document) return Store(relative + "/" + Guid.NewGuid().ToString("N"), fields, null);
            throw new Refusal(405, "METHOD_NOT_ALLOWED", method + " is not served here.");
        }

        private IEnumerable<Dictionary<string, object>> Children(string collection)
        {
            return _documents.Where(d => d.Key.StartsWith(collection + "/", StringComparison.Ordinal) && d.Key.IndexOf('/', collection.Length + 1) < 0)
                .OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => d.Value);
        }

        private Dictionary<string, object> Store(string path, Dictionary<string, object> fields, string[] mask)
        {
            string now = Stamp(DateTime.UtcNow);
            if (!_documents.TryGetValue(path, out var document))
                _documents[path] = document = new Dictionary<string, object> { ["name"] = NamePrefix + path, ["fields"] = new Dictionary<string, object>(), ["createTime"] = now };
            var stored = (Dictionary<string, object>)document["fields"];
            if (mask == null) stored.Clear();
            foreach (string name in mask ?? fields.Keys.ToArray())
            {
                if (fields.TryGetValue(name, out object value)) stored[name] = value;
                else stored.Remove(name);
            }
            document["updateTime"] = now;
            return document;
        }

        // structuredQuery: from one collection, optionally where one field EQUAL a value.
        private object Query(string parent, Dictionary<string, object> body)
        {
            var query = Map(body, "structuredQuery");
            var from = List(query, "from").OfType<Dictionary<string, object>>().FirstOrDefault();
            var filter = Map(Map(query, "where"), "fieldFilter");
            string field = Text(Map(filter, "field"), "fieldPath");
            if (from == null || (filter != null && (Text(filter, "op") != "EQUAL" || field == null)))
                throw new Refusal(400, "INVALID_ARGUMENT", "Only a single-collection query with one EQUAL filter is served.");
            string expected = filter == null ? null : _json.Serialize(filter["value"]);
            string readTime = Stamp(DateTime.UtcNow);
            var results = Children(parent + "/" + Text(from, "collectionId"))
                .Where(d => expected == null || (((Dictionary<string, object>)d["fields"]).TryGetValue(field, out object v) && _json.Serialize(v) == expected))
                .Select(d => (object)new Dictionary<string, object> { ["document"] = d, ["readTime"] = readTime }).ToList();
            if (results.Count == 0) results.Add(new Dictionary<string, object> { ["readTime"] = readTime });
            return results;
        }

        // ---- project checklist, drawings and files ----------------------------------------------

        private object Tick(string projectPath, string itemId, Dictionary<string, object> body)
        {
            var project = _documents[projectPath];
            var fields = (Dictionary<string, object>)project["fields"];
            var item = List(Map(Map(fields, "checklist"), "arrayValue"), "values").OfType<Dictionary<string, object>>()
                .Select(v => Map(Map(v, "mapValue"), "fields")).FirstOrDefault(f => Text(Map(f, "id"), "stringValue") == itemId)
                ?? throw new Refusal(404, "NOT_FOUND", "No such checklist item.");
            bool done = body.TryGetValue("done", out object value) && value is bool yes && yes;
            item["done"] = new Dictionary<string, object> { ["booleanValue"] = done };
            item["doneBy"] = new Dictionary<string, object> { ["stringValue"] = done ? Text(body, "by") ?? "" : "" };
            item["doneUtc"] = done ? new Dictionary<string, object> { ["timestampValue"] = Stamp(DateTime.UtcNow) } : new Dictionary<string, object> { ["nullValue"] = null };
            project["updateTime"] = Stamp(DateTime.UtcNow);
            return project;
        }

        private object Upload(string tenant, string projectId, Dictionary<string, object> body)
        {
            int uploaded = 0, replaced = 0; var errors = new List<object>();
            foreach (var drawing in List(body, "drawings").OfType<Dictionary<string, object>>())
            {
                string name = Text(drawing, "fileName") ?? "";
                byte[] pdf;
                try { pdf = Convert.FromBase64String(Text(drawing, "pdfBase64") ?? ""); }
                catch (FormatException) { errors.Add(name + ": the file data is not base64."); continue; }
                if (name.Length == 0 || pdf.Length < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-") { errors.Add(name + ": not a PDF drawing."); continue; }
                var existing = _files.Values.FirstOrDefault(f => Text(f, "tenantId") == tenant && Text(f, "projectId") == projectId && string.Equals(Text(f, "fileName"), name, StringComparison.OrdinalIgnoreCase));
                if (existing != null) replaced++; else uploaded++;
                string fileId = existing != null ? Text(existing, "fileId") : Guid.NewGuid().ToString("N");
                _files[tenant + "/" + projectId + "/" + fileId] = new Dictionary<string, object>
                {
                    ["tenantId"] = tenant, ["projectId"] = projectId, ["fileId"] = fileId, ["fileName"] = name, ["sheetNumber"] = Text(drawing, "sheetNumber"),
                    ["uploadedBy"] = Text(body, "by"), ["uploadedUtc"] = Stamp(DateTime.UtcNow), ["bytes"] = pdf, ["access"] = Guid.NewGuid().ToString("N")
                };
            }
            return new Dictionary<string, object> { ["uploaded"] = uploaded, ["replaced"] = replaced, ["errors"] = errors };
        }

        // A library family or type catalog, served like a project file at files/{access}.
        private string LibraryFile(string tenantId, string fileName, string content)
        {
            string access = Guid.NewGuid().ToString("N");
            _files[tenantId + "/library/" + fileName] = new Dictionary<string, object>
                { ["tenantId"] = tenantId, ["fileName"] = fileName, ["bytes"] = Encoding.UTF8.GetBytes(content ?? ""), ["access"] = access };
            return BaseAddress + "files/" + access;
        }

        // ---- capture API ----------------------------------------------------------------------

        private object Capture(string action, Dictionary<string, object> claims, Dictionary<string, object> body)
        {
            string tenant = Text(claims, "tenantId"), seat = Text(claims, "seatId");
            if (Text(body, "tenantId") != tenant || (Text(body, "seatId") != null && Text(body, "seatId") != seat))
                throw new Refusal(403, "CAPTURE_IDENTITY_MISMATCH", "The request names another company or seat.");
            if (action == "enrollments")
            {
                var key = Map(body, "publicKey");
                string fingerprint = Fingerprint(key);
                var device = _devices.Values.FirstOrDefault(d => Text(d, "tenantId") == tenant && Text(d, "fingerprint") == fingerprint);
                if (device == null) device = NewDevice(tenant, seat, Text(claims, "uid"), fingerprint);
                return Text(device, "seatId") == seat ? device : throw new Refusal(409, "CAPTURE_DEVICE_CONFLICT", "The device is enrolled for another seat.");
            }
            if (!_devices.TryGetValue(Text(body, "deviceId") ?? "", out var known) || Text(known, "tenantId") != tenant)
                throw new Refusal(404, "CAPTURE_DEVICE_UNKNOWN", "No such device.");
            if (action == "device-state") return known;
            if (Text(known, "status") != "approved") throw new Refusal(403, "CAPTURE_DEVICE_NOT_APPROVED", "The device is not approved.");
            if (action == "chunks")
            {
                string payload = Text(body, "payloadJson") ?? "";
                long sequence = Convert.ToInt64(body["chunkSequence"], CultureInfo.InvariantCulture);
                if (Hash(payload) != Text(body, "payloadSha256")) throw new Refusal(400, "CAPTURE_PAYLOAD_HASH", "The payload hash does not match.");
                string chunkKey = ChunkKey(Text(body, "deviceId"), Text(body, "sessionId"), sequence);
                if (_chunks.TryGetValue(chunkKey, out var stored))
                    return Text(stored, "payloadSha256") == Text(body, "payloadSha256") ? Receipt(stored) : throw new Refusal(409, "CAPTURE_CHUNK_CONFLICT", "Another chunk holds this sequence.");
                _chunks.TryGetValue(ChunkKey(Text(body, "deviceId"), Text(body, "sessionId"), sequence - 1), out var previous);
                if (sequence < 1 || (sequence > 1 && previous == null) || Text(body, "previousSha256") != (previous == null ? null : Text(previous, "payloadSha256")))
                    throw new Refusal(409, "CAPTURE_CHUNK_OUT_OF_ORDER", "The chunk does not follow the stored chain.");
                body["receivedUtc"] = Stamp(DateTime.UtcNow);
                body["memberUid"] = Text(known, "memberUid");
                _chunks[chunkKey] = body;
                return Receipt(body);
            }
            if (action == "receipts")
            {
                long sequence = Convert.ToInt64(body["chunkSequence"], CultureInfo.InvariantCulture);
                if (!_chunks.TryGetValue(ChunkKey(Text(body, "deviceId"), Text(body, "sessionId"), sequence), out var stored) || Text(stored, "payloadSha256") != Text(body, "payloadSha256"))
                    throw new Refusal(404, "CAPTURE_CHUNK_UNKNOWN", "No such chunk was received.");
                return Receipt(stored);
            }
            if (action == "health")
            {
                if (Hash(Text(body, "payloadJson") ?? "") != Text(body, "payloadSha256")) throw new Refusal(400, "CAPTURE_PAYLOAD_HASH", "The payload hash does not match.");
                body["receivedUtc"] = Stamp(DateTime.UtcNow);
                return new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1, ["deviceId"] = body["deviceId"], ["runId"] = body["runId"], ["healthSequence"] = body["healthSequence"],
                    ["payloadSha256"] = body["payloadSha256"], ["receivedUtc"] = body["receivedUtc"]
                };
            }
            throw new Refusal(404, "NOT_FOUND", "No such capture endpoint.");
        }

        private static string ChunkKey(string device, string session, long sequence) { return device + "/" + session + "/" + sequence.ToString(CultureInfo.InvariantCulture); }

        private static Dictionary<string, object> Receipt(Dictionary<string, object> chunk)
        {
            return new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["tenantId"] = chunk["tenantId"], ["seatId"] = chunk["seatId"], ["deviceId"] = chunk["deviceId"], ["memberUid"] = chunk["memberUid"],
                ["sessionId"] = chunk["sessionId"], ["chunkSequence"] = chunk["chunkSequence"], ["payloadSha256"] = chunk["payloadSha256"], ["receivedUtc"] = chunk["receivedUtc"]
            };
        }

        private Dictionary<string, object> NewDevice(string tenant, string seat, string memberUid, string fingerprint)
        {
            string deviceId = Hash("momentum-device-id-v1\n" + tenant + "\n" + fingerprint + "\n" + Guid.NewGuid().ToString("N"));
            var device = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["tenantId"] = tenant, ["seatId"] = seat, ["fingerprint"] = fingerprint, ["deviceId"] = deviceId,
                ["memberUid"] = string.IsNullOrEmpty(memberUid) ? "member-" + seat : memberUid,
                ["captureRequired"] = _tenants.TryGetValue(tenant, out var t) && t.TryGetValue("captureRequired", out object required) && required is bool yes && yes,
                ["status"] = "pending"
            };
            _devices[deviceId] = device;
            return device;
        }

        // The administrator's approval of an enrolled device.
        private object ApproveDevice(string deviceId)
        {
            if (deviceId == null || !_devices.TryGetValue(deviceId, out var device)) throw new Refusal(404, "CAPTURE_DEVICE_UNKNOWN", "No such device.");
            device["status"] = "approved"; device["captureRequired"] = true;
            device["revisionId"] = Hash("momentum-device-approval-v1\n" + deviceId + "\n" + Guid.NewGuid().ToString("N"));
            device["approvedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            device["accountingUserId"] = device["memberUid"];
            return device;
        }

        // ---- device links -----------------------------------------------------------------------

        private object PollLink(Dictionary<string, object> body, string action)
        {
            string linkId = Text(body, "linkId");
            if (linkId == null || (action != "poll" && action != "cancel")) throw new Refusal(400, "BAD_REQUEST", "A link id and poll or cancel are required.");
            if (!_links.TryGetValue(linkId, out var link))
                _links[linkId] = link = new Dictionary<string, object> { ["status"] = "awaiting-browser" };
            string status = Text(link, "status");
            if ((status == "awaiting-browser" || status == "awaiting-admin") && link.ContainsKey("expiresUtc") &&
                DateTime.Parse(Text(link, "expiresUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) < DateTime.UtcNow)
                link["status"] = status = "expired";
            if (action == "cancel" && (status == "awaiting-browser" || status == "awaiting-admin")) link["status"] = status = "cancelled";
            var answer = new Dictionary<string, object> { ["schemaVersion"] = 1, ["linkId"] = linkId, ["status"] = status };
            if (status == "approved" && action == "poll")
            {
                string redeemedBy = Text(link, "redeemedBy");
                if (redeemedBy != null && redeemedBy != Text(body, "pollRequestId")) answer["status"] = status = "already-redeemed";
                else
                {
                    link["redeemedBy"] = Text(body, "pollRequestId");
                    foreach (string name in new[] { "credential", "credentialReceiptId", "tenantId", "seatId", "enrollment", "deviceState" }) answer[name] = link[name];
                    answer["pollRequestId"] = Text(body, "pollRequestId");
                    return answer;
                }
            }
            answer["pairCode"] = PairCode(linkId);
            if (link.ContainsKey("expiresUtc")) answer["expiresUtc"] = link["expiresUtc"];
            return answer;
        }

        // The browser's step: the signed-in user confirms the request for a company seat (approve false leaves it
        // with the administrator); with approve true the seat gets a new credential sealed to the link key.
        private object ApproveLink(Dictionary<string, object> body)
        {
            var start = _json.DeserializeObject(Encoding.UTF8.GetString(FromBase64Url(Text(body, "request") ?? ""))) as Dictionary<string, object>
                ?? throw new Refusal(400, "BAD_REQUEST", "The link request is unreadable.");
            string tenant = Text(body, "tenantId"), seat = Text(body, "seatId");
            if (tenant == null || !_tenants.ContainsKey(tenant) || string.IsNullOrEmpty(seat)) throw new Refusal(404, "NOT_FOUND", "No such company seat.");
            var publicKey = Map(start, "publicKey");
            string fingerprint = Fingerprint(publicKey);
            string linkId = Hash("momentum-device-link-v1\n" + Text(start, "requestId") + "\n" + fingerprint);
            if (!_links.TryGetValue(linkId, out var link)) _links[linkId] = link = new Dictionary<string, object>();
            if (Text(link, "status") == "approved" || Text(link, "status") == "cancelled") throw new Refusal(409, "LINK_CLOSED", "This link is already " + Text(link, "status") + ".");
            link["expiresUtc"] = Text(start, "expiresUtc");
            link["status"] = "awaiting-admin";
            if (body.TryGetValue("approve", out object approve) && approve is bool yes && yes)
            {
                string memberUid = _keys.Values.Where(k => Text(k, "tenantId") == tenant && Text(k, "seatId") == seat).Select(k => Text(k, "memberUid")).FirstOrDefault();
                string credential = "cred-" + Guid.NewGuid().ToString("N");
                _keys[credential] = new Dictionary<string, object> { ["key"] = credential, ["tenantId"] = tenant, ["seatId"] = seat, ["memberUid"] = memberUid };
                var device = ApproveDevice(Text(NewDevice(tenant, seat, memberUid, fingerprint), "deviceId")) as Dictionary<string, object>;
                var enrollment = new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1, ["requestId"] = Text(start, "requestId"), ["tenantId"] = tenant, ["seatId"] = seat,
                    ["deviceInstallId"] = Text(start, "deviceInstallId"), ["deviceLabel"] = Text(start, "deviceLabel"), ["clientVersion"] = Text(start, "clientVersion"), ["publicKey"] = publicKey
                };
                link["status"] = "approved"; link["tenantId"] = tenant; link["seatId"] = seat;
                link["credential"] = Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(credential), publicKey));
                link["credentialReceiptId"] = Guid.NewGuid().ToString();
                link["enrollment"] = enrollment;
                link["deviceState"] = new Dictionary<string, object>(device);
            }
            return new Dictionary<string, object> { ["linkId"] = linkId, ["pairCode"] = PairCode(linkId), ["status"] = link["status"] };
        }

        private static string PairCode(string linkId)
        {
            ulong value = ulong.Parse(linkId.Substring(0, 12), NumberStyles.HexNumber, CultureInfo.InvariantCulture) % 100000000UL;
            string digits = value.ToString("D8", CultureInfo.InvariantCulture);
            return digits.Substring(0, 4) + "-" + digits.Substring(4);
        }

        // RSA-OAEP with SHA-256 (RFC 8017 7.1.1), which the runtime's RSA classes here do not offer for encryption.
        private static byte[] Seal(byte[] message, Dictionary<string, object> publicKey)
        {
            byte[] modulus = FromBase64Url(Text(publicKey, "n")), exponent = FromBase64Url(Text(publicKey, "e"));
            int k = modulus.Length, hLen = 32;
            if (message.Length > k - 2 * hLen - 2) throw new Refusal(400, "BAD_REQUEST", "The credential is too long for the link key.");
            using (var sha = SHA256.Create())
            {
                byte[] db = new byte[k - hLen - 1];
                Buffer.BlockCopy(sha.ComputeHash(new byte[0]), 0, db, 0, hLen);
                db[db.Length - message.Length - 1] = 1;
                Buffer.BlockCopy(message, 0, db, db.Length - message.Length, message.Length);
                byte[] seed = new byte[hLen];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(seed);
                Xor(db, Mask(sha, seed, db.Length));
                Xor(seed, Mask(sha, db, hLen));
                byte[] em = new byte[k];
                Buffer.BlockCopy(seed, 0, em, 1, hLen);
                Buffer.BlockCopy(db, 0, em, 1 + hLen, db.Length);
                byte[] c = BigInteger.ModPow(Unsigned(em), Unsigned(exponent), Unsigned(modulus)).ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
                return new byte[k - c.Length].Concat(c).ToArray();
            }
        }

        private static BigInteger Unsigned(byte[] bigEndian) { return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray()); }
        private static void Xor(byte[] target, byte[] mask) { for (int i = 0; i < target.Length; i++) target[i] ^= mask[i]; }
        private static byte[] Mask(SHA256 sha, byte[] seed, int length)
        {
            var output = new List<byte>();
            for (int counter = 0; output.Count < length; counter++)
                output.AddRange(sha.ComputeHash(seed.Concat(new[] { (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter }).ToArray()));
            return output.Take(length).ToArray();
        }

        // ---- helpers ----------------------------------------------------------------------------

        // Seed values become Firestore typed values; a text field named *Utc is a timestamp.
        private object Typed(string name, object value)
        {
            if (value == null) return new Dictionary<string, object> { ["nullValue"] = null };
            if (value is string text) return name != null && name.EndsWith("Utc", StringComparison.Ordinal) ? new Dictionary<string, object> { ["timestampValue"] = text } : new Dictionary<string, object> { ["stringValue"] = text };
            if (value is bool) return new Dictionary<string, object> { ["booleanValue"] = value };
            if (value is int || value is long) return new Dictionary<string, object> { ["integerValue"] = Convert.ToString(value, CultureInfo.InvariantCulture) };
            if (value is decimal || value is double) return new Dictionary<string, object> { ["doubleValue"] = value };
            if (value is Dictionary<string, object> map)
                return new Dictionary<string, object> { ["mapValue"] = new Dictionary<string, object> { ["fields"] = map.ToDictionary(p => p.Key, p => Typed(p.Key, p.Value)) } };
            return new Dictionary<string, object> { ["arrayValue"] = new Dictionary<string, object> { ["values"] = ((System.Collections.IEnumerable)value).Cast<object>().Select(v => Typed(null, v)).ToList() } };
        }

        private static string Stamp(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture); }
        private static string Text(Dictionary<string, object> map, string name) { return map != null && map.TryGetValue(name, out object value) ? value as string : null; }
        private static Dictionary<string, object> Map(Dictionary<string, object> map, string name) { return map != null && map.TryGetValue(name, out object value) ? value as Dictionary<string, object> : null; }
        private static IEnumerable<object> List(Dictionary<string, object> map, string name)
        {
            return map != null && map.TryGetValue(name, out object value) && value is System.Collections.IEnumerable items && !(value is string) ? items.Cast<object>() : Enumerable.Empty<object>();
        }
        private static string Hash(string text)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
        private static string Fingerprint(Dictionary<string, object> publicKey) { return Hash("momentum-device-key-v1\n" + Text(publicKey, "n") + "\n" + Text(publicKey, "e")); }
        private static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }
    }
}
