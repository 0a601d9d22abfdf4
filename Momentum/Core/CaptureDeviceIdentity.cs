/*
 * Keeps a per-scope RSA device identity on disk: a 2048-bit key pair, an optional enrollment
 * record and the last accepted server device state, serialized to JSON, protected (by default with
 * Windows DPAPI for the current user) and stored in device.dat beside a lock file. The constructor
 * loads or creates that state and repairs an unused 1024-bit key when nothing depends on it; any
 * failure leaves the instance unavailable with Problem set. Enrollment builds a signed
 * registration request, AcceptState merges checked server responses, and Sign,
 * DecryptLinkCredential and StateRequest use the private key. Methods that change state hold _gate
 * and the file lock, re-read the file and confirm the key before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Momentum.Core
{
    internal sealed class CaptureDeviceIdentity
    {
        /// <summary>
        /// Full path of device.dat under the root passed to the constructor; the lock file is this
        /// path plus ".lock".
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Read rejects any file whose stored scope differs from this value, and the default
        /// protector mixes it into the DPAPI entropy, so identities of different scopes cannot be
        /// swapped.
        /// </summary>
        private readonly string _scope;
        /// <summary>
        /// Turns serialized JSON into stored text; when no protector is passed, the constructor
        /// supplies a DPAPI one that prefixes its output with "DPAPI1:".
        /// </summary>
        private readonly Func<string, string> _protect;
        /// <summary>
        /// Inverse of _protect; the default one refuses any text without the "DPAPI1:" prefix
        /// instead of treating it as plain JSON.
        /// </summary>
        private readonly Func<string, string> _unprotect;
        /// <summary>
        /// Guards _state and every method that reads or replaces it; Monitor locks are reentrant,
        /// so methods holding it can still call Sign and DeviceInstallId.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// The in-memory copy of the last verified file contents; null means the identity could not
        /// be loaded and Available is false.
        /// </summary>
        private Dictionary<string, object> _state;
        /// <summary>
        /// Computed once in the constructor from the public key; ValidState, EnsureSameKey and
        /// CopyApprovedTo compare against it, so it must be set before any of them run.
        /// </summary>
        internal string Fingerprint { get; private set; }
        /// <summary>
        /// Empty while the identity is usable; the constructor sets a message on failure and a
        /// successful AcceptState clears it.
        /// </summary>
        internal string Problem { get; private set; } = "";
        internal bool Available { get { return _state != null; } }
        internal string DeviceInstallId { get { lock (_gate) return CaptureProtocol.Text(_state, "deviceInstallId"); } }
        /// <summary>
        /// Returns a clone so callers cannot alter the cached key map; null when the identity is
        /// unavailable.
        /// </summary>
        internal Dictionary<string, object> PublicKey { get { lock (_gate) return CaptureProtocol.Clone(Map(_state, "publicKey")); } }
        /// <summary>
        /// True only when a device state exists and its captureRequired value is the boolean true;
        /// a missing value or one of another type counts as false.
        /// </summary>
        internal bool CaptureRequired { get { lock (_gate) { var device = Map(_state, "deviceState"); return device != null && device.TryGetValue("captureRequired", out object value) && value is bool boolean && boolean; } } }
        internal Dictionary<string, object> ApprovedBinding
        {
            get
            {
                lock (_gate)
                {
                    var device = Map(_state, "deviceState");
                    // Only an approved status yields a binding; pending, revoked or absent states
                    // give null, so callers can treat null as no approval.
                    return CaptureProtocol.Text(device, "status") != "approved" ? null : Binding(device);
                }
            }
        }
        internal Dictionary<string, object> DeviceState { get { lock (_gate) return CaptureProtocol.Clone(Map(_state, "deviceState")); } }
        /// <summary>
        /// Builds a multi-line summary for display, using the server device state first and falling
        /// back to the local enrollment for tenant and seat.
        /// </summary>
        internal string PublicIdentityDetails()
        {
            lock (_gate)
            {
                if (_state == null) return "Device identity unavailable. Local identity recovery is required; no approval is confirmed.";
                var device = Map(_state, "deviceState");
                var enrollment = Map(_state, "enrollment");
                // The device state holds server-confirmed values, so it is preferred; before any
                // response only the enrollment knows the tenant and seat.
                var evidence = device ?? enrollment;
                var deviceStatus = CaptureProtocol.Text(device, "status");
                // Device status wins; without one, the text depends on whether an enrollment was
                // ever saved. Example: enrollment present, no device state gives "Awaiting a
                // verified server response".
                var status = deviceStatus == "approved" ? "Approved (last received state)" :
                    deviceStatus == "pending" ? "Pending administrator approval" :
                    deviceStatus == "revoked" ? "Revoked (last received state)" :
                    enrollment == null ? "Not submitted yet" : "Awaiting a verified server response";
                return $"Registration: {status}\nCompany ID: {CaptureProtocol.Text(evidence, "tenantId") ?? "Not available yet"}\nMember UID: {CaptureProtocol.Text(device, "memberUid") ?? "Not confirmed by server yet"}\nSeat credential ID: {CaptureProtocol.Text(evidence, "seatId") ?? "Not available yet"}\nDevice ID: {CaptureProtocol.Text(device, "deviceId") ?? "Not returned by server yet"}\nPublic key fingerprint (SHA-256): {Fingerprint}";
            }
        }

        internal CaptureDeviceIdentity(string root, string scope, Func<string, string> protect = null,
            Func<string, string> unprotect = null)
        {
            _scope = scope;
            _path = Path.Combine(root, "device.dat");
            // The scope is folded into the DPAPI entropy, so a blob written for scope A will not
            // unprotect under scope B.
            byte[] entropy = Encoding.UTF8.GetBytes("Momentum capture device v1:" + scope);
            _protect = protect ?? (plain => "DPAPI1:" + Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), entropy, DataProtectionScope.CurrentUser)));
            _unprotect = unprotect ?? (encrypted => {
                if (!encrypted.StartsWith("DPAPI1:", StringComparison.Ordinal))
                    throw new InvalidDataException("Unprotected device key refused.");
                // Substring(7) strips the seven-character "DPAPI1:" prefix before Base64 decoding.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted.Substring(7)),
                    entropy, DataProtectionScope.CurrentUser));
            });
            try
            {
                Directory.CreateDirectory(root);
                // The lease is held across read, repair and write so another process cannot
                // replace device.dat midway.
                using (Lease())
                {
                    if (File.Exists(_path))
                    {
                        _state = Read();
                        // A key that fails the 2048-bit check is only repaired when
                        // CanRecoverUnregisteredWeakKey shows nothing was registered or recorded
                        // with it; otherwise the exception reaches the outer catch.
                        try { ValidateKey(_state); }
                        catch (InvalidDataException)
                        {
                            if (!CanRecoverUnregisteredWeakKey(root, _state)) throw;
                            // The new key keeps the old install id, so the installation identity
                            // stays the same while the key pair changes.
                            var repaired = CreateState(scope, CaptureProtocol.Text(_state, "deviceInstallId"));
                            // The old protected file is copied aside before being overwritten, and
                            // the copy is compared by hash; if archiving fails, Write is never
                            // reached.
                            PreserveWeakKey(root);
                            Write(repaired);
                            // Re-reading after writing confirms the stored text unprotects and
                            // parses, rather than trusting the in-memory dictionary.
                            _state = Read();
                            ValidateKey(_state);
                            Logger.Info("An unregistered legacy RSA key was repaired. Its original protected bytes and local accounting history were retained.");
                        }
                    }
                    else
                    {
                        // A first run creates a fresh install id and key; reading it back runs the
                        // same checks as an existing file.
                        Write(CreateState(scope, Guid.NewGuid().ToString()));
                        _state = Read();
                    }
                    // Set before the device-state check below because ValidState compares the
                    // response fingerprint with this property.
                    Fingerprint = KeyFingerprint(Map(_state, "publicKey"));
                    ValidateKey(_state);
                    var device = Map(_state, "deviceState");
                    var enrollment = Map(_state, "enrollment");
                    // A saved device state must match the saved enrollment's tenant and seat and
                    // pass ValidState; a device state with no enrollment is treated as corrupt.
                    if (device != null && (enrollment == null ||
                        !ValidState(device, CaptureProtocol.Text(enrollment, "tenantId"), CaptureProtocol.Text(enrollment, "seatId"))))
                        throw new InvalidDataException("Saved device approval is invalid.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including I/O, DPAPI or parse errors, leaves the instance
                // unavailable; signing methods then throw and Enrollment returns null.
                _state = null;
                Problem = "Device identity needs local recovery. Existing hours and queues are retained.";
                Logger.Warn(Problem, ex);
            }
        }

        /// <summary>
        /// Opens the lock file exclusively, retrying up to 20 times 25 ms apart (about half a
        /// second) on sharing or lock violations (Win32 codes 32 and 33).
        /// </summary>
        private FileStream Lease()
        {
            for (int attempt = 0;attempt < 20;attempt++)
            {
                try { return new FileStream(_path + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None); }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33)
                { Thread.Sleep(25); }
            }
            // The final attempt runs outside the filter, so a still-busy lock file raises its
            // IOException to the caller.
            return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
        }
        private Dictionary<string, object> Read()
        {
            // The 64 KiB (65536 bytes) cap is checked before reading, so an oversized file is
            // refused without loading it.
            if (new FileInfo(_path).Length > 64L * 1024) throw new InvalidDataException("Device key file exceeds its size limit.");
            var state = JsonMini.Parse(_unprotect(File.ReadAllText(_path))) as Dictionary<string, object>;
            // Structural checks only: schema 1, matching scope, a GUID install id and both key
            // maps. Key strength and consistency are checked separately by ValidateKey.
            if (CaptureProtocol.Number(state, "schemaVersion", -1L) != 1 ||
                CaptureProtocol.Text(state, "scope") != _scope ||
                !Guid.TryParse(CaptureProtocol.Text(state, "deviceInstallId"), out _) ||
                Map(state, "privateKey") == null || Map(state, "publicKey") == null)
                throw new InvalidDataException("Device key identity could not be verified.");
            return state;
        }
        private void Write(Dictionary<string, object> state)
        {
            AtomicSessionFile.Write(_path, _protect(JsonMini.Serialize(state)));
        }
        /// <summary>
        /// Generates a new 2048-bit key and an empty identity with null enrollment and device
        /// state; these seven entries are the exact shape CanRecoverUnregisteredWeakKey expects.
        /// </summary>
        private static Dictionary<string, object> CreateState(string scope, string installId)
        {
            using var rsa = new RSACng(2048);
            RSAParameters key = rsa.ExportParameters(true);
            var state = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1,
                ["scope"] = scope,
                ["deviceInstallId"] = installId,
                ["publicKey"] = new Dictionary<string, object>
                {
                    ["kty"] = "RSA", ["n"] = CaptureProtocol.Base64Url(key.Modulus),
                    ["e"] = CaptureProtocol.Base64Url(key.Exponent)
                },
                ["privateKey"] = Private(key),
                ["enrollment"] = null,
                ["deviceState"] = null
            };
            ValidateKey(state);
            return state;
        }

        /// <summary>
        /// Allows replacing a weak key only if the file has exactly the seven entries CreateState
        /// writes, with enrollment and device state null, no flow.dat or flow.dat.tmp, and a
        /// 1024-bit key.
        /// </summary>
        private static bool CanRecoverUnregisteredWeakKey(string root, Dictionary<string, object> state)
        {
            if (state.Count != 7 || !state.ContainsKey("schemaVersion") ||
                !state.ContainsKey("scope") || !state.ContainsKey("deviceInstallId") ||
                !state.ContainsKey("publicKey") || !state.ContainsKey("privateKey") ||
                !state.TryGetValue("enrollment", out object enrollment) || enrollment != null ||
                !state.TryGetValue("deviceState", out object device) || device != null ||
                File.Exists(Path.Combine(root, "flow.dat")) || File.Exists(Path.Combine(root, "flow.dat.tmp")))
                return false;
            // A key of any size other than 1024 bits, or one whose halves disagree, is not
            // repaired.
            try { ValidateKeySize(state, 1024); }
            catch { return false; }
            try
            {
                var journals = Path.Combine(root, "journals");
                // With no journals directory there is no local history tied to the key.
                if (!Directory.Exists(journals)) return true;
                // Reparse points (links or junctions) anywhere in the journal tree stop recovery
                // instead of being followed.
                if ((File.GetAttributes(journals) & FileAttributes.ReparsePoint) != 0) return false;
                foreach (var directory in Directory.EnumerateDirectories(journals))
                {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return false;
                    var header = Path.Combine(directory, "header.json");
                    if (!File.Exists(header) || new FileInfo(header).Length > 64L * 1024) return false;
                    var doc = JsonMini.Parse(File.ReadAllText(header)) as Dictionary<string, object>;
                    // Each journal must be an accounting-v1 header with a valid session id and
                    // start time and an explicit null binding, meaning it was never tied to a
                    // registered device.
                    if (CaptureProtocol.Number(doc, "schemaVersion", -1) != 1 ||
                        CaptureProtocol.Text(doc, "projection") != "accounting-v1" ||
                        !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(doc, "sessionId")) ||
                        !CaptureProtocol.ValidUtc(CaptureProtocol.Text(doc, "sessionStartUtc")) ||
                        !doc.TryGetValue("binding", out object binding) || binding != null)
                        return false;
                    var chunks = Path.Combine(directory, "chunks");
                    if (Directory.Exists(chunks))
                    {
                        if ((File.GetAttributes(chunks) & FileAttributes.ReparsePoint) != 0) return false;
                        // Any entry in a chunks directory means data was captured, so the loop
                        // returns false on the first item found.
                        foreach (var _ in Directory.EnumerateFileSystemEntries(chunks)) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the current device.dat into key-recovery under a random name, never overwriting,
        /// and verifies the copy by comparing hashes of both files' bytes.
        /// </summary>
        private void PreserveWeakKey(string root)
        {
            var recovery = Path.Combine(root, "key-recovery");
            Directory.CreateDirectory(recovery);
            if ((File.GetAttributes(recovery) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Key recovery archive needs review.");
            var destination = Path.Combine(recovery,
                "device-rsa1024-" + Guid.NewGuid().ToString("N") + ".dat");
            File.Copy(_path, destination, false);
            if (CaptureProtocol.Hash(File.ReadAllBytes(_path)) != CaptureProtocol.Hash(File.ReadAllBytes(destination)))
                throw new IOException("Original protected key could not be archived safely.");
        }

        /// <summary>
        /// Returns the named child only when it is a nested dictionary; a null parent, missing key
        /// or value of another type all give null.
        /// </summary>
        private static Dictionary<string, object> Map(IDictionary<string, object> value, string name)
        {
            return value != null && value.TryGetValue(name, out var child) ?
                child as Dictionary<string, object> : null;
        }
        /// <summary>
        /// Hashes a fixed label, modulus and exponent joined by newlines, so the fingerprint
        /// depends only on the public key and matches what the server compares.
        /// </summary>
        internal static string KeyFingerprint(IDictionary<string, object> key)
        {
            return CaptureProtocol.Hash("momentum-device-key-v1\n" + CaptureProtocol.Text(key, "n") +
                "\n" + CaptureProtocol.Text(key, "e"));
        }
        private static Dictionary<string, object> Private(RSAParameters key)
        {
            return new Dictionary<string, object>
            {
                ["n"] = Convert.ToBase64String(key.Modulus), ["e"] = Convert.ToBase64String(key.Exponent),
                ["d"] = Convert.ToBase64String(key.D), ["p"] = Convert.ToBase64String(key.P),
                ["q"] = Convert.ToBase64String(key.Q), ["dp"] = Convert.ToBase64String(key.DP),
                ["dq"] = Convert.ToBase64String(key.DQ), ["iq"] = Convert.ToBase64String(key.InverseQ)
            };
        }
        /// <summary>
        /// Decodes the standard Base64 fields written by Private; a missing field passes null to
        /// Convert.FromBase64String and throws.
        /// </summary>
        private static RSAParameters Parameters(IDictionary<string, object> key)
        {
            return new RSAParameters
            {
                Modulus = Convert.FromBase64String(CaptureProtocol.Text(key, "n")),
                Exponent = Convert.FromBase64String(CaptureProtocol.Text(key, "e")),
                D = Convert.FromBase64String(CaptureProtocol.Text(key, "d")),
                P = Convert.FromBase64String(CaptureProtocol.Text(key, "p")),
                Q = Convert.FromBase64String(CaptureProtocol.Text(key, "q")),
                DP = Convert.FromBase64String(CaptureProtocol.Text(key, "dp")),
                DQ = Convert.FromBase64String(CaptureProtocol.Text(key, "dq")),
                InverseQ = Convert.FromBase64String(CaptureProtocol.Text(key, "iq"))
            };
        }
        /// <summary>
        /// Produces a Base64 RSA PKCS#1 v1.5 signature over the UTF-8 text with SHA-256, importing
        /// the private key into a new RSACng each call.
        /// </summary>
        internal string Sign(string text)
        {
            lock (_gate)
            {
                if (_state == null) throw new InvalidOperationException("Device signing key is unavailable.");
                using var rsa = new RSACng();
                rsa.ImportParameters(Parameters(Map(_state, "privateKey")));
                return Convert.ToBase64String(rsa.SignData(CaptureProtocol.Utf8.GetBytes(text),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        internal string DecryptLinkCredential(string ciphertext)
        {
            lock (_gate)
            {
                if (_state == null)
                    throw new InvalidOperationException("Device signing key is unavailable.");
                // A 2048-bit key gives 256-byte RSA blocks, so any other decoded length is refused
                // before decryption.
                var encrypted = Convert.FromBase64String(ciphertext);
                if (encrypted.Length != 256)
                    throw new InvalidDataException("Invalid encrypted connection size.");
                using var rsa = new RSACng();
                rsa.ImportParameters(Parameters(Map(_state, "privateKey")));
                return CaptureProtocol.Utf8.GetString(rsa.Decrypt(
                    encrypted, RSAEncryptionPadding.OaepSHA256));
            }
        }
        /// <summary>
        /// Writes this installation's key with an approved state into another root and scope, so
        /// that location can load an already approved identity.
        /// </summary>
        internal void CopyApprovedTo(string root, string scope, Dictionary<string, object> enrollment,
            Dictionary<string, object> approved)
        {
            lock (_gate)
            {
                var tenant = CaptureProtocol.Text(enrollment, "tenantId");
                var seat = CaptureProtocol.Text(enrollment, "seatId");
                // The approval must be valid for the enrollment's tenant and seat, and the
                // enrollment must carry this installation's id and public key fingerprint.
                if (_state == null || !ValidState(approved, tenant, seat) ||
                    CaptureProtocol.Text(approved, "status") != "approved" ||
                    CaptureProtocol.Text(enrollment, "deviceInstallId") != DeviceInstallId ||
                    KeyFingerprint(Map(enrollment, "publicKey")) != Fingerprint)
                    throw new InvalidDataException("The approved browser connection does not match this installation.");
                var state = CaptureProtocol.Clone(_state);
                state["scope"] = scope;
                var record = CaptureProtocol.Clone(enrollment);
                // The copied enrollment is re-signed over the same field order Enrollment uses,
                // keeping the signature consistent with its fields.
                record["signature"] = Sign(string.Join("\n", "momentum-device-enrollment-v1", tenant, seat,
                    DeviceInstallId, CaptureProtocol.Text(record, "requestId"), Fingerprint,
                    CaptureProtocol.Text(record, "deviceLabel"), CaptureProtocol.Text(record, "clientVersion")));
                state["enrollment"] = record;
                state["deviceState"] = CaptureProtocol.Clone(approved);
                Directory.CreateDirectory(root);
                var path = Path.Combine(root, "device.dat");
                // Protection is done inline with the target scope's entropy because _protect is
                // bound to this instance's scope.
                byte[] entropy = Encoding.UTF8.GetBytes("Momentum capture device v1:" + scope);
                const string marker = "DPAPI1:";
                using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // An existing target is only confirmed, never overwritten: it must use the
                    // same scope, key and device id, must not be revoked, and must hold a valid
                    // state for the tenant and seat.
                    if (File.Exists(path))
                    {
                        if (new FileInfo(path).Length > 64L * 1024) throw new InvalidDataException("Existing capture identity exceeds its size limit.");
                        var existing = File.ReadAllText(path);
                        if (!existing.StartsWith(marker, StringComparison.Ordinal)) throw new InvalidDataException("Existing capture identity is not protected.");
                        var decrypted = JsonMini.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            Convert.FromBase64String(existing.Substring(marker.Length)), entropy,
                            DataProtectionScope.CurrentUser))) as Dictionary<string, object>;
                        ValidateKey(decrypted);
                        var existingDevice = Map(decrypted, "deviceState");
                        if (CaptureProtocol.Text(decrypted, "scope") != scope ||
                            KeyFingerprint(Map(decrypted, "publicKey")) != Fingerprint ||
                            CaptureProtocol.Text(existingDevice, "deviceId") != CaptureProtocol.Text(approved, "deviceId") ||
                            CaptureProtocol.Text(existingDevice, "status") == "revoked")
                            throw new InvalidDataException("A different or revoked capture identity already occupies this connection.");
                        if (!ValidState(existingDevice, tenant, seat))
                            throw new InvalidDataException("Existing capture approval is invalid.");
                        return;
                    }
                    var encrypted = marker + Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(JsonMini.Serialize(state)), entropy, DataProtectionScope.CurrentUser));
                    AtomicSessionFile.Write(path, encrypted);
                }
                // Loading the written file through a new instance runs the full constructor
                // checks; it must be available, have the same fingerprint and report an approved
                // binding.
                var staged = new CaptureDeviceIdentity(root, scope);
                if (!staged.Available || staged.Fingerprint != Fingerprint || staged.ApprovedBinding == null)
                    throw new InvalidDataException("The staged capture identity could not be verified.");
            }
        }
        /// <summary>
        /// Returns the saved enrollment if one exists for the same tenant and seat, otherwise
        /// creates, signs and saves a new one; returns null for an unavailable identity or unsafe
        /// ids.
        /// </summary>
        internal Dictionary<string, object> Enrollment(string tenantId, string seatId, string label, string version)
        {
            lock (_gate)
            {
                if (_state == null || !CaptureProtocol.SafeIdentity(tenantId) || !CaptureProtocol.SafeIdentity(seatId))
                    return null;
                using var lockStream = Lease();
                // The file is re-read under the lease so an enrollment saved by another process is
                // reused rather than replaced.
                Dictionary<string, object> state = Read();
                EnsureSameKey(state); var existing = Map(state, "enrollment");
                if (existing != null)
                {
                    if (CaptureProtocol.Text(existing, "tenantId") != tenantId ||
                        CaptureProtocol.Text(existing, "seatId") != seatId)
                        throw new InvalidDataException("The saved enrollment belongs to another company or seat.");
                    _state = state; return CaptureProtocol.Clone(existing);
                }
                // Cleaning strips line breaks, so label and version cannot add lines to the
                // newline-joined signed text.
                label = Clean(label, 120); version = Clean(version, 40);
                var enrollment = new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1, ["requestId"] = Guid.NewGuid().ToString(),
                    ["tenantId"] = tenantId, ["seatId"] = seatId, ["deviceInstallId"] = CaptureProtocol.Text(state, "deviceInstallId"),
                    ["deviceLabel"] = label, ["clientVersion"] = version, ["publicKey"] = Map(state, "publicKey")
                };
                // The signed text is the fixed label then tenant, seat, install id, request id,
                // fingerprint, label and version joined with newlines; CopyApprovedTo rebuilds the
                // same order.
                enrollment["signature"] = Sign(string.Join("\n", "momentum-device-enrollment-v1",
                    tenantId, seatId, CaptureProtocol.Text(enrollment, "deviceInstallId"),
                    CaptureProtocol.Text(enrollment, "requestId"), Fingerprint, label, version));
                state["enrollment"] = enrollment; Write(state); _state = state;
                return CaptureProtocol.Clone(enrollment);
            }
        }
        /// <summary>
        /// Example: "  Laptop\r\nA " becomes "Laptop  A"; longer values are cut to the maximum
        /// length, 120 for labels and 40 for versions.
        /// </summary>
        private static string Clean(string value, int maximum)
        {
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }
        /// <summary>
        /// Guards writes: the file re-read under the lease must hold a valid 2048-bit key whose
        /// fingerprint equals the one loaded at construction.
        /// </summary>
        private void EnsureSameKey(Dictionary<string, object> state)
        {
            ValidateKey(state);
            if (KeyFingerprint(Map(state, "publicKey")) != Fingerprint)
                throw new InvalidDataException("The device signing identity changed on disk.");
        }
        private static void ValidateKey(Dictionary<string, object> state)
        {
            ValidateKeySize(state, 2048);
        }

        /// <summary>
        /// Imports the private key, then requires the exact size (2048 bits means a 256-byte
        /// modulus), kty "RSA", exponent AQAB (65537), and public n and e equal to those derived
        /// from the private key.
        /// </summary>
        private static void ValidateKeySize(Dictionary<string, object> state, int requiredBits)
        {
            using var rsa = new RSACng();
            rsa.ImportParameters(Parameters(Map(state, "privateKey")));
            var actual = rsa.ExportParameters(false);
            var publicKey = Map(state, "publicKey");
            if (rsa.KeySize != requiredBits || actual.Modulus == null || actual.Modulus.Length != requiredBits / 8 ||
                CaptureProtocol.Text(publicKey, "kty") != "RSA" ||
                CaptureProtocol.Text(publicKey, "e") != "AQAB" ||
                CaptureProtocol.Text(publicKey, "n") != CaptureProtocol.Base64Url(actual.Modulus) ||
                CaptureProtocol.Text(publicKey, "e") != CaptureProtocol.Base64Url(actual.Exponent))
                throw new InvalidDataException("Private and public device keys do not match.");
        }
        /// <summary>
        /// Checks a server device-state response against the expected tenant and seat and this
        /// key's fingerprint, and requires a boolean captureRequired and a known status.
        /// </summary>
        private bool ValidState(Dictionary<string, object> response, string tenantId, string seatId)
        {
            if (CaptureProtocol.Number(response, "schemaVersion", -1) != 1 ||
                !CaptureProtocol.SafeIdentity(tenantId) || !CaptureProtocol.SafeIdentity(seatId) ||
                CaptureProtocol.Text(response, "tenantId") != tenantId ||
                CaptureProtocol.Text(response, "seatId") != seatId ||
                CaptureProtocol.Text(response, "fingerprint") != Fingerprint ||
                !CaptureProtocol.ValidSha(CaptureProtocol.Text(response, "deviceId")) ||
                !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(response, "memberUid")) ||
                !response.TryGetValue("captureRequired", out object requiredValue) ||
                !(requiredValue is bool))
                return false;
            var status = CaptureProtocol.Text(response, "status");
            if (status != "pending" && status != "approved" && status != "revoked") return false;
            // An approved response must also require capture and carry a revision id, approval
            // time and accounting user id; pending and revoked responses need none of these.
            if (status == "approved" &&
                ((bool)requiredValue != true ||
                 !CaptureProtocol.ValidSha(CaptureProtocol.Text(response, "revisionId")) ||
                 !CaptureProtocol.ValidUtc(CaptureProtocol.Text(response, "approvedUtc")) ||
                 !CaptureProtocol.SafeIdentity(CaptureProtocol.Text(response, "accountingUserId"))))
                return false;
            return true;
        }

        internal bool ValidApprovedState(Dictionary<string, object> response, string tenantId, string seatId)
        {
            return CaptureProtocol.Text(response, "status") == "approved" &&
                ValidState(response, tenantId, seatId);
        }

        /// <summary>
        /// Extracts the five fields that tie captured data to this device, leaving out status and
        /// approval details.
        /// </summary>
        private static Dictionary<string, object> Binding(IDictionary<string, object> response)
        {
            return new Dictionary<string, object>
            {
                ["tenantId"] = CaptureProtocol.Text(response, "tenantId"),
                ["deviceId"] = CaptureProtocol.Text(response, "deviceId"),
                ["memberUid"] = CaptureProtocol.Text(response, "memberUid"),
                ["seatId"] = CaptureProtocol.Text(response, "seatId"),
                ["fingerprint"] = CaptureProtocol.Text(response, "fingerprint")
            };
        }
        /// <summary>
        /// Merges a checked server response into the saved state, returning false instead of
        /// throwing on mismatches.
        /// </summary>
        internal bool AcceptState(Dictionary<string, object> response, string tenantId, string seatId)
        {
            lock (_gate)
            {
                if (_state == null || !ValidState(response, tenantId, seatId)) return false;
                var status = CaptureProtocol.Text(response, "status");
                using var lockStream = Lease(); var state = Read(); EnsureSameKey(state);
                var enrollment = Map(state, "enrollment");
                if (enrollment == null || CaptureProtocol.Text(enrollment, "tenantId") != tenantId ||
                    CaptureProtocol.Text(enrollment, "seatId") != seatId) return false;
                var previous = Map(state, "deviceState");
                // Once a device state is saved, later responses must name the same device and
                // member.
                if (previous != null && (CaptureProtocol.Text(previous, "deviceId") != CaptureProtocol.Text(response, "deviceId") ||
                    CaptureProtocol.Text(previous, "memberUid") != CaptureProtocol.Text(response, "memberUid"))) return false;
                var oldStatus = CaptureProtocol.Text(previous, "status");
                // Revoked is final, and an approved device cannot fall back to pending; approved
                // to revoked and pending to approved are allowed.
                if ((oldStatus == "revoked" && status != "revoked") || (oldStatus == "approved" && status == "pending")) return false;
                var accepted = CaptureProtocol.Clone(response);
                // captureRequired stays true once set: a later response saying false cannot turn
                // it off.
                if (previous != null && previous.TryGetValue("captureRequired", out object required) &&
                    required is bool captureWasRequired && captureWasRequired)
                    accepted["captureRequired"] = true;
                state["deviceState"] = accepted; Write(state); _state = state;
                // A successful merge clears any earlier problem message.
                Problem = ""; return true;
            }
        }
        /// <summary>
        /// Builds a signed state query for a binding. It takes no lock itself; Sign locks _gate and
        /// throws when the identity is unavailable.
        /// </summary>
        internal Dictionary<string, object> StateRequest(IDictionary<string, object> binding)
        {
            var request = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["tenantId"] = CaptureProtocol.Text(binding, "tenantId"),
                ["seatId"] = CaptureProtocol.Text(binding, "seatId"), ["deviceId"] = CaptureProtocol.Text(binding, "deviceId"),
                ["requestId"] = Guid.NewGuid().ToString()
            };
            // The signed text is a fixed label then tenant, seat, device id and a fresh request
            // id, joined with newlines.
            request["signature"] = Sign(string.Join("\n", "momentum-device-state-v1",
                CaptureProtocol.Text(request, "tenantId"), CaptureProtocol.Text(request, "seatId"),
                CaptureProtocol.Text(request, "deviceId"), CaptureProtocol.Text(request, "requestId")));
            return request;
        }
    }
}
