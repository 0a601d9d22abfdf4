using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Momentum.Core
{
    /// <summary>
    /// The Momentum Workspace client of one connection (a <see cref="TenantTokenBroker"/>): the
    /// session documents (through a durable <see cref="SessionOutbox"/>), the permanent accounting
    /// delivery (<see cref="CaptureDeliveryService"/>), tasks, schedule items, projects and their
    /// checklists, drawings and project files. Documents are Firestore REST documents under
    /// tenants/{tenantId}; every call carries the broker's id token.
    /// </summary>
    public sealed class FirebaseSync
    {
        private const string Documents = "v1/projects/momentum/databases/(default)/documents/";
        private const string DocumentNames = "projects/momentum/databases/(default)/documents/";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public sealed class TaskQueryResult
        {
            public TaskRecord Task;
            public DateTime UpdateTime;
        }

        public sealed class ChecklistTickResult
        {
            public List<ChecklistItemRecord> Checklist;
            public string Error;
        }

        public sealed class UploadDrawingsResult
        {
            public string Error;
            public int Uploaded;
            public int Replaced;
            public List<string> Errors = new List<string>();
        }

        private readonly SessionOutbox _sessions;
        private readonly CaptureDeliveryService _capture;

        public TenantTokenBroker Broker { get; }
        internal SessionSyncState SessionSyncState => _sessions.State;
        /// <summary>The company's monitoring-tier floor (2, hours only, until the server says otherwise).</summary>
        public int RequiredMinTier => Broker.RequiredMinTier;
        public string SessionSyncStatus => _sessions.Status;
        public string CaptureSyncStatus => _capture.Status;
        public string CaptureIdentityDetails => _capture.PublicIdentityDetails;

        private FirebaseSync(TenantTokenBroker broker)
        {
            Broker = broker;
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Momentum");
            string queues = Path.Combine(root, "session-outbox-v1");
            _sessions = new SessionOutbox(Path.Combine(queues, broker.QueueScope), SendSessionAsync,
                message => Logger.Warn(message), connectionQueuesRoot: queues);
            _capture = new CaptureDeliveryService(Path.Combine(root, "capture-v1", broker.QueueScope), broker.QueueScope,
                typeof(FirebaseSync).Assembly.GetName().Version.ToString(), ConnectionAsync, CaptureRequestAsync,
                () => MonitoringAck.IsAcknowledged() && MonitoringAck.IsTierCompliant(RequiredMinTier),
                () => broker.CaptureRequired, () => _sessions.State.PendingSessions,
                latestPolicyRevision: () => broker.TrackingPolicy?.RevisionId);
        }

        /// <summary>The client of a connection, or null when there is none.</summary>
        public static FirebaseSync FromBroker(TenantTokenBroker broker)
        {
            return broker == null ? null : new FirebaseSync(broker);
        }

        // ---- session snapshots and accounting ----------------------------------------------

        internal CaptureJournal OpenCaptureSession(string sessionId, DateTime start, CapturedTrackingPolicy policy,
            Dictionary<string, object> reportedIdentity)
        {
            return _capture.OpenSession(sessionId, start, policy, reportedIdentity);
        }

        /// <summary>Queues the snapshot as the session document's typed fields; flushNow sends it at once.</summary>
        public void EnqueueSessionUpsert(string sessionId, Dictionary<string, object> snapshot, bool flushNow)
        {
            _sessions.Enqueue(sessionId, JsonMini.Serialize(Fields(snapshot)), flushNow);
        }

        public void NotifyCaptureBoundary() { _capture.Wake(); }

        public bool FinishSessionSync(TimeSpan timeout) { return _sessions.Finish(timeout); }
        public bool WaitForSessionSyncStop(TimeSpan timeout) { return _sessions.WaitForStop(timeout); }
        public bool FinishCaptureSync(TimeSpan timeout) { return _capture.Finish(timeout); }
        public bool WaitForCaptureSyncStop(TimeSpan timeout) { return _capture.WaitForStop(timeout); }

        // Sends one queued snapshot: tier-filtered wire fields, only with the modeler's acknowledged
        // notice, confirmed only by the stored document the server returns.
        private async Task<SessionAcknowledgement> SendSessionAsync(string sessionId, string fieldsJson)
        {
            if (string.IsNullOrEmpty(await Broker.GetIdTokenAsync().ConfigureAwait(false))) return null;
            string body = SessionWirePayload.Prepare(fieldsJson, Broker.TenantId, Broker.SeatId, MonitoringAck.ShouldCapture);
            if (!MonitoringAck.IsAcknowledged() || !MonitoringAck.IsTierCompliant(RequiredMinTier)) return null;
            string document = "tenants/" + Broker.TenantId + "/sessions/" + sessionId;
            var response = await CallAsync(new HttpMethod("PATCH"), Documents + document, body).ConfigureAwait(false);
            if (!response.Item1) { Logger.Warn("Session upload was refused: " + response.Item2); return null; }
            return SessionAcknowledgement.Validate(sessionId, DocumentNames + document, body, response.Item2);
        }

        private async Task<Tuple<string, string>> ConnectionAsync()
        {
            return string.IsNullOrEmpty(await Broker.GetIdTokenAsync().ConfigureAwait(false)) ? null : Tuple.Create(Broker.TenantId, Broker.SeatId);
        }

        private async Task<CaptureApiResult> CaptureRequestAsync(string path, Dictionary<string, object> body, CancellationToken cancellation)
        {
            var response = await SendAsync(HttpMethod.Post, path, body, cancellation).ConfigureAwait(false);
            if (response == null) return null;
            Dictionary<string, object> answer = null;
            try { answer = JsonMini.Parse(response.Item2) as Dictionary<string, object>; } catch (FormatException) { }
            return new CaptureApiResult { Status = response.Item1, Body = answer };
        }

        // ---- tasks, schedule, projects ---------------------------------------------------------

        /// <summary>Every task document whose assigneeId is the given modeler, with its update time.</summary>
        public async Task<List<TaskQueryResult>> QueryTasksByAssigneeAsync(string assignee)
        {
            var query = new Dictionary<string, object>
            {
                ["structuredQuery"] = new Dictionary<string, object>
                {
                    ["from"] = new List<object> { new Dictionary<string, object> { ["collectionId"] = "tasks" } },
                    ["where"] = new Dictionary<string, object> { ["fieldFilter"] = new Dictionary<string, object>
                    {
                        ["field"] = new Dictionary<string, object> { ["fieldPath"] = "assigneeId" },
                        ["op"] = "EQUAL", ["value"] = Value(assignee)
                    } }
                }
            };
            var rows = await ReadAsync(HttpMethod.Post, Documents + "tenants/{tenant}:runQuery", query).ConfigureAwait(false) as List<object>;
            return rows.OfType<Dictionary<string, object>>().Select(row => Map(row, "document")).Where(d => d != null)
                .Select(d => new TaskQueryResult { Task = Decode<TaskRecord>(d), UpdateTime = Utc(CaptureProtocol.Text(d, "updateTime")) ?? DateTime.MinValue })
                .ToList();
        }

        /// <summary>Writes the given task fields only (an update mask of their names).</summary>
        public async Task<bool> PatchTaskAsync(string taskId, Dictionary<string, object> fields)
        {
            string mask = string.Join("&", fields.Keys.Select(k => "updateMask.fieldPaths=" + Uri.EscapeDataString(k)));
            var response = await CallAsync(new HttpMethod("PATCH"), Documents + "tenants/{tenant}/tasks/" + Uri.EscapeDataString(taskId) + "?" + mask,
                new Dictionary<string, object> { ["fields"] = Fields(fields) }).ConfigureAwait(false);
            if (!response.Item1) Logger.Warn("Task update was refused: " + response.Item2);
            return response.Item1;
        }

        /// <summary>A new task for the reviewed revision of a task: its document with the revision's title,
        /// scope review, reason and reference, open again.</summary>
        public async Task<TaskRecord> CreateTaskRevisionAsync(TaskRecord task, string title, string reason, string reference)
        {
            var original = await ReadAsync(HttpMethod.Get, Documents + "tenants/{tenant}/tasks/" + Uri.EscapeDataString(task.Id), null).ConfigureAwait(false) as Dictionary<string, object>;
            var fields = new Dictionary<string, object>(Map(original, "fields") ?? new Dictionary<string, object>());
            foreach (string closed in new[] { "id", "kanbanStatus", "seenUtc", "doneUtc", "dismissedUtc", "snoozeUntilUtc", "remindAtUtc", "isComplete", "isRejected", "rejectedBy", "rejectReason", "rejectFileId" })
                fields.Remove(closed);
            foreach (var change in new Dictionary<string, object> { ["title"] = title, ["status"] = MomentumTaskStatus.Pending.ToString(), ["scopeStatus"] = "ScopeReview",
                ["scopeReason"] = reason, ["revisionReference"] = reference, ["revisionOf"] = task.Id, ["createdUtc"] = DateTime.UtcNow })
                fields[change.Key] = Value(change.Value);
            var created = await ReadAsync(HttpMethod.Post, Documents + "tenants/{tenant}/tasks",
                new Dictionary<string, object> { ["fields"] = fields }).ConfigureAwait(false) as Dictionary<string, object>;
            return Decode<TaskRecord>(created);
        }

        /// <summary>The schedule items of the company; drafts only for the schedule builder's view.</summary>
        public async Task<List<ScheduleItemRecord>> QueryScheduleItemsAsync(bool buildAdmin)
        {
            var list = await ReadAsync(HttpMethod.Get, Documents + "tenants/{tenant}/schedule_items", null).ConfigureAwait(false) as Dictionary<string, object>;
            return Rows(list).Select(Decode<ScheduleItemRecord>).Where(item => buildAdmin || !item.Draft).ToList();
        }

        /// <summary>The company's projects, or null when they cannot be read.</summary>
        public async Task<List<MomentumProject>> QueryProjectsAsync()
        {
            try
            {
                var list = await ReadAsync(HttpMethod.Get, Documents + "tenants/{tenant}/projects", null).ConfigureAwait(false) as Dictionary<string, object>;
                return Rows(list).Select(Decode<MomentumProject>).ToList();
            }
            catch (Exception ex) { Logger.Warn("Project query failed", ex); return null; }
        }

        public async Task<ChecklistTickResult> TickChecklistItemAsync(string projectId, string itemId, bool done, string by)
        {
            var response = await CallAsync(HttpMethod.Post, "api/projects/" + Uri.EscapeDataString(projectId) + "/checklist/" + Uri.EscapeDataString(itemId),
                new Dictionary<string, object> { ["done"] = done, ["by"] = by }).ConfigureAwait(false);
            if (!response.Item1) return new ChecklistTickResult { Error = Problem(response.Item2) };
            return new ChecklistTickResult { Checklist = Decode<MomentumProject>(JsonMini.Parse(response.Item2) as Dictionary<string, object>).Checklist };
        }

        // ---- workspace token, files and drawings ---------------------------------------------

        /// <summary>A short-lived workspace token for the Sheets pane, or null.</summary>
        public async Task<string> GetApiTokenAsync()
        {
            var response = await CallAsync(HttpMethod.Post, "api/token", new Dictionary<string, object>()).ConfigureAwait(false);
            return response.Item1 ? CaptureProtocol.Text(JsonMini.Parse(response.Item2) as Dictionary<string, object>, "token") : null;
        }

        /// <summary>A browser address of a project file, or null.</summary>
        public async Task<string> GetProjectFileUrlAsync(string projectId, string fileId)
        {
            try
            {
                var response = await CallAsync(HttpMethod.Get, "api/projects/" + Uri.EscapeDataString(projectId) + "/files/" + Uri.EscapeDataString(fileId) + "/url", null).ConfigureAwait(false);
                return response.Item1 ? CaptureProtocol.Text(JsonMini.Parse(response.Item2) as Dictionary<string, object>, "url") : null;
            }
            catch (Exception ex) { Logger.Warn("Project file address could not be read", ex); return null; }
        }

        /// <summary>Uploads one batch of sheet PDFs; a drawing with the name of an existing one replaces it.</summary>
        public async Task<UploadDrawingsResult> UploadProjectDrawingsAsync(string projectId, string by, List<(string FileName, string SheetNumber, byte[] Pdf)> drawings)
        {
            try
            {
                var response = await CallAsync(HttpMethod.Post, "api/projects/" + Uri.EscapeDataString(projectId) + "/drawings", new Dictionary<string, object>
                {
                    ["by"] = by,
                    ["drawings"] = drawings.Select(d => new Dictionary<string, object> { ["fileName"] = d.FileName, ["sheetNumber"] = d.SheetNumber, ["pdfBase64"] = Convert.ToBase64String(d.Pdf) }).ToList()
                }).ConfigureAwait(false);
                if (!response.Item1) return new UploadDrawingsResult { Error = Problem(response.Item2) };
                var answer = JsonMini.Parse(response.Item2) as Dictionary<string, object>;
                return new UploadDrawingsResult
                {
                    Uploaded = (int)CaptureProtocol.Number(answer, "uploaded", 0), Replaced = (int)CaptureProtocol.Number(answer, "replaced", 0),
                    Errors = (answer.TryGetValue("errors", out object errors) ? errors as List<object> : null)?.OfType<string>().ToList() ?? new List<string>()
                };
            }
            catch (Exception ex) { return new UploadDrawingsResult { Error = ex.Message }; }
        }

        // ---- transport ------------------------------------------------------------------------

        // Item1: the HTTP status; Item2: the response text; null without an id token. {tenant} in the path is the broker's tenant.
        private async Task<Tuple<int, string>> SendAsync(HttpMethod method, string path, object body, CancellationToken cancellation)
        {
            string token = await Broker.GetIdTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token)) return null;
            using (var request = new HttpRequestMessage(method, Broker.BaseAddress + path.TrimStart('/').Replace("{tenant}", Uri.EscapeDataString(Broker.TenantId))))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = new StringContent(body as string ?? JsonMini.Serialize(body), Encoding.UTF8, "application/json");
                using (var response = await Http.SendAsync(request, cancellation).ConfigureAwait(false))
                    return Tuple.Create((int)response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        // Item1: 2xx; Item2: the response text (or why there is none).
        private async Task<Tuple<bool, string>> CallAsync(HttpMethod method, string path, object body)
        {
            var response = await SendAsync(method, path, body, CancellationToken.None).ConfigureAwait(false);
            return response == null ? Tuple.Create(false, "Momentum could not sign in to the workspace.")
                : Tuple.Create(response.Item1 >= 200 && response.Item1 < 300, response.Item2);
        }

        // The parsed answer of a request that must succeed.
        private async Task<object> ReadAsync(HttpMethod method, string path, object body)
        {
            var response = await CallAsync(method, path, body).ConfigureAwait(false);
            if (!response.Item1) throw new InvalidOperationException("Momentum Workspace refused the request: " + Problem(response.Item2));
            return JsonMini.Parse(response.Item2);
        }

        private static string Problem(string answer)
        {
            try { return CaptureProtocol.Text(JsonMini.Parse(answer) as Dictionary<string, object>, "error") ?? answer; }
            catch (FormatException) { return answer; }
        }

        // ---- Firestore typed values -------------------------------------------------------------

        internal static Dictionary<string, object> Fields(IDictionary<string, object> map)
        {
            return map.ToDictionary(p => p.Key, p => (object)Value(p.Value));
        }

        // Timestamps keep microseconds, the precision Firestore stores, so the readback matches the upload.
        private static Dictionary<string, object> Value(object value)
        {
            switch (value)
            {
                case null: return new Dictionary<string, object> { ["nullValue"] = null };
                case string text: return new Dictionary<string, object> { ["stringValue"] = text };
                case bool flag: return new Dictionary<string, object> { ["booleanValue"] = flag };
                case Enum name: return new Dictionary<string, object> { ["stringValue"] = name.ToString() };
                case DateTime time:
                    var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
                    return new Dictionary<string, object> { ["timestampValue"] = utc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture) };
                case TimeSpan span: return new Dictionary<string, object> { ["doubleValue"] = span.TotalSeconds };
                case int _: case long _: case short _: case byte _:
                    return new Dictionary<string, object> { ["integerValue"] = Convert.ToString(value, CultureInfo.InvariantCulture) };
                case double _: case float _: case decimal _:
                    return new Dictionary<string, object> { ["doubleValue"] = Convert.ToDouble(value, CultureInfo.InvariantCulture) };
                case IDictionary<string, object> map:
                    return new Dictionary<string, object> { ["mapValue"] = new Dictionary<string, object> { ["fields"] = Fields(map) } };
                case IEnumerable list:
                    return new Dictionary<string, object> { ["arrayValue"] = new Dictionary<string, object> { ["values"] = list.Cast<object>().Select(v => (object)Value(v)).ToList() } };
                default:
                    return Value(value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                        .ToDictionary(p => char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1), p => p.GetValue(value, null)));
            }
        }

        private static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> list)
        {
            return list != null && list.TryGetValue("documents", out object rows) && rows is List<object> items ? items.OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        // A document as a record: each camelCase field sets the public property or field of that name;
        // the id defaults to the document's own name.
        private static T Decode<T>(Dictionary<string, object> document) where T : new()
        {
            var fields = new Dictionary<string, object>(Map(document, "fields") ?? new Dictionary<string, object>());
            string name = CaptureProtocol.Text(document, "name") ?? "";
            if (!fields.ContainsKey("id")) fields["id"] = Value(name.Substring(name.LastIndexOf('/') + 1));
            return (T)Read(typeof(T), new Dictionary<string, object> { ["mapValue"] = new Dictionary<string, object> { ["fields"] = fields } });
        }

        private static object Read(Type type, Dictionary<string, object> value)
        {
            if (value == null) return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value.TryGetValue("stringValue", out object raw) || value.TryGetValue("timestampValue", out raw))
                return type == typeof(string) ? raw : type == typeof(DateTime) ? (object)Utc(raw as string) : null;
            if (value.TryGetValue("booleanValue", out raw)) return type == typeof(bool) ? raw : null;
            if (value.TryGetValue("integerValue", out raw) || value.TryGetValue("doubleValue", out raw))
                return type == typeof(int) || type == typeof(long) || type == typeof(double) ? Convert.ChangeType(raw, type, CultureInfo.InvariantCulture) : null;
            if (value.TryGetValue("arrayValue", out raw) && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                var values = raw is Dictionary<string, object> array && array.TryGetValue("values", out object items) ? items as List<object> : null;
                foreach (var item in values ?? new List<object>())
                {
                    object read = Read(type.GetGenericArguments()[0], item as Dictionary<string, object>);
                    if (read != null) list.Add(read);
                }
                return list;
            }
            if (value.TryGetValue("mapValue", out raw) && type.GetConstructor(Type.EmptyTypes) != null && type != typeof(string))
            {
                object record = Activator.CreateInstance(type);
                foreach (var field in Map(raw as Dictionary<string, object>, "fields") ?? new Dictionary<string, object>())
                {
                    string member = char.ToUpperInvariant(field.Key[0]) + field.Key.Substring(1);
                    var property = type.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
                    var slot = type.GetField(member, BindingFlags.Public | BindingFlags.Instance);
                    if (property == null && slot == null) continue;
                    object read = Read(property != null ? property.PropertyType : slot?.FieldType, field.Value as Dictionary<string, object>);
                    if (read == null) continue;
                    if (property != null && property.CanWrite) property.SetValue(record, read, null);
                    else slot?.SetValue(record, read);
                }
                return record;
            }
            return null;
        }

        private static DateTime? Utc(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int dot = text.IndexOf('.');
            if (dot >= 0 && text.Length - dot - 2 > 7) text = text.Substring(0, dot + 8) + "Z";
            DateTime parsed;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed) ? parsed : (DateTime?)null;
        }

        private static Dictionary<string, object> Map(Dictionary<string, object> map, string name)
        {
            return map != null && map.TryGetValue(name, out object value) ? value as Dictionary<string, object> : null;
        }
    }
}
