/*
 * Validates signed activation codes and short-lived server permits for one license bound to this
 * machine, and keeps the session on disk encrypted for the current Windows user. A new license
 * starts with Prepare, which checks the code offline. Activate then posts the code to the server,
 * and CompleteActivation saves the session once a permit is accepted. Later runs use Load and call
 * Refresh periodically so CanRead stays true. Signing out goes through BeginSignOut, which
 * persists the flag, and then SignOut. Permit state lives only in memory; SavedSession is what
 * reaches disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

internal sealed class ScannerLicense {
  /// <summary>
  /// Lifetime of a permit in seconds. It limits both the local stopwatch and how far in the future
  /// a permit's expiry may lie.
  /// </summary>
  private const int PermitSeconds= 90;
  private static readonly DateTimeOffset Epoch= new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
  private static readonly JavaScriptSerializer Json= new JavaScriptSerializer();
  /// <summary>
  /// Redirects are not followed, so a 3xx reply reaches the callers as a status that none of them
  /// accepts.
  /// </summary>
  private static readonly HttpClient Client= new HttpClient(new HttpClientHandler { AllowAutoRedirect= false, UseCookies= false }) {
    Timeout= TimeSpan.FromSeconds(10),
    MaxResponseContentBufferSize= 4096
  };
  private readonly SavedSession session;
  private readonly byte[] verificationKey;
  /// <summary>
  /// A monotonic clock for the permit's age, so changing the system time cannot stretch a permit
  /// past PermitSeconds. CanRead also checks the signed wall-clock expiry.
  /// </summary>
  private readonly Stopwatch permitAge= new Stopwatch();
  /// <summary>
  /// Time since the last refresh attempt or accepted permit. Refresh uses it to make at most one
  /// server call per 30 seconds.
  /// </summary>
  private readonly Stopwatch lastAttempt= new Stopwatch();
  private DateTimeOffset permitExpiry;
  /// <summary>
  /// Set while a refresh request is in flight, so overlapping Refresh calls return the current
  /// state instead of sending a second request.
  /// </summary>
  private bool checking;

  private ScannerLicense(SavedSession session, byte[] verificationKey) {
    this.session= session;
    this.verificationKey= verificationKey;
  }

  internal string PendingCode { get { return session.PendingCode; } }
  internal bool IsSigningOut { get { return session.SigningOut; } }
  internal bool IsActive { get { return !IsSigningOut && PendingCode == null; } }
  /// <summary>
  /// Sessions store the ID as 32 lowercase hex digits, but requests send it hyphenated; for example
  /// "00112233445566778899aabbccddeeff" becomes "00112233-4455-6677-8899-aabbccddeeff".
  /// </summary>
  private string RequestLicenseId { get { return Guid.ParseExact(session.LicenseId, "N").ToString("D"); } }
  internal bool CanRead { get { return IsActive && permitAge.IsRunning && permitAge.Elapsed < TimeSpan.FromSeconds(PermitSeconds) && DateTimeOffset.UtcNow < permitExpiry; } }

  internal static string DeviceName {
    get {
      string computer= Environment.MachineName;
      // A machine name outside the allowed pattern is replaced by "Windows-" plus the first 8 hex
      // characters of the fingerprint.
      return Regex.IsMatch(computer, @"\A[A-Za-z0-9._-]{1,63}\z") ? computer : "Windows-" + MachineFingerprint().Substring(0, 8);
    }
  }

  internal static bool IsConfigured {
    get { return Array.IndexOf(typeof(ScannerLicense).Assembly.GetManifestResourceNames(), "ScannerPublicKey") >= 0; }
  }

  /// <summary>
  /// Returns null when the code fails verification or no key resource exists. The new session gets
  /// a fresh credential and keeps the code as pending until CompleteActivation clears it.
  /// </summary>
  internal static ScannerLicense Prepare(string code) {
    byte[] key= ReadVerificationKey();
    string trimmed= (code ?? string.Empty).Trim();
    string id= VerifyActivationCode(trimmed, key);
    return id==null ? null : new ScannerLicense(new SavedSession { LicenseId= id, Fingerprint= MachineFingerprint(), Credential= RandomCredential(), PendingCode= trimmed }, key);
  }

  internal async Task<ActivationResult> Activate() {
    ActivationResult result= new ActivationResult();
    // The permit must echo this fresh challenge, which ties any accepted permit to this one
    // request.
    string challenge= RandomCredential();
    using (HttpResponseMessage response= await Post("activate", new {
      code= PendingCode, fingerprint= session.Fingerprint, deviceName= DeviceName, challenge
    })) {
      if (response!=null) {
        string content= await response.Content.ReadAsStringAsync();
        // A 409 reply may name the device that already holds the license. Accepted needs both a
        // 200 status and a valid permit, so a null response leaves Accepted false and DeviceName
        // null.
        if (response.StatusCode==HttpStatusCode.Conflict) { result.DeviceName= ReadConflictingDevice(content); }
        result.Accepted= response.StatusCode==HttpStatusCode.OK && AcceptPermit(content, challenge);
      }
    }
    return result;
  }

  internal static string ReadConflictingDevice(string content) {
    try {
      Dictionary<string, object> values= Json.DeserializeObject(content) as Dictionary<string, object>;
      object code, device;
      // The name is returned only for the conflicting-session code and only if it matches the same
      // pattern DeviceName enforces. Malformed JSON ends in null as well.
      if (values!=null
          && values.TryGetValue("code", out code) && Equals(code, "laptop_session_active")
          && values.TryGetValue("deviceName", out device) && device is string
          && Regex.IsMatch((string)device, @"\A[A-Za-z0-9._-]{1,63}\z")) {
        return (string)device;
      }
    } catch (ArgumentException) {
    } catch (InvalidOperationException) {}
    return null;
  }

  internal async Task<bool> Refresh() {
    if (!IsActive) { return false; }
    // A throttled or overlapping call does not contact the server and reports the current permit
    // state.
    if (checking || (lastAttempt.IsRunning && lastAttempt.Elapsed < TimeSpan.FromSeconds(30))) { return CanRead; }
    checking= true;
    lastAttempt.Restart();
    try {
      string challenge= RandomCredential();
      using (HttpResponseMessage response= await Post("refresh", new {
        licenseId= RequestLicenseId, fingerprint= session.Fingerprint, challenge
      })) {
        // Sign-out may have started while the request was pending, and that takes precedence over
        // any reply.
        if (!IsActive) { return false; }
        // With no answer, a 5xx status or 429, the existing permit is kept until it expires on its
        // own.
        if (response==null || (int)response.StatusCode>=500 || response.StatusCode==(HttpStatusCode)429) { return CanRead; }
        if (response.StatusCode==HttpStatusCode.OK && AcceptPermit(await response.Content.ReadAsStringAsync(), challenge)) { return CanRead; }
      }
    } finally {
      checking= false;
    }
    // Any other reply, including a 200 with an invalid permit, ends the permit at once, so CanRead
    // becomes false.
    permitAge.Reset();
    return false;
  }

  internal async Task<bool> SignOut() {
    using (HttpResponseMessage response= await Post("sign-out", new { licenseId= RequestLicenseId, fingerprint= session.Fingerprint })) {
      return response!=null && response.StatusCode==HttpStatusCode.NoContent;
    }
  }

  private async Task<HttpResponseMessage> Post(string operation, object body) {
    try {
      using (HttpRequestMessage request= new HttpRequestMessage(HttpMethod.Post, "https://licensing.example/api/v1/client/scanner/laptop/" + operation)) {
        request.Headers.Authorization= new AuthenticationHeaderValue("Install", session.Credential);
        request.Content= new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
        // Network failures and timeouts become null, which every caller treats as no answer.
        return await Client.SendAsync(request);
      }
    } catch (HttpRequestException) { return null; } catch (TaskCanceledException) { return null; }
  }

  private bool AcceptPermit(string proof, string challenge) {
    DateTimeOffset expiry;
    // A permit that arrives after BeginSignOut is discarded. A valid one also restarts the
    // throttle, so the next refresh waits 30 seconds.
    if (!VerifyPermit(proof, challenge, out expiry) || IsSigningOut) {
      return false;
    }
    permitExpiry= expiry;
    permitAge.Restart();
    lastAttempt.Restart();
    return true;
  }

  internal bool VerifyPermit(string proof, string challenge, out DateTimeOffset expiry) {
    expiry= Epoch;
    // The permit has seven dot-separated parts. The first six are signed, and they must carry this
    // session's license ID and fingerprint and the exact challenge sent.
    if (proof==null || proof.Length>300) { return false; }
    string[] parts= proof.Split('.');
    long seconds, now= (long)(DateTimeOffset.UtcNow-Epoch).TotalSeconds;
    if (parts.Length!=7 || parts[0]!="evnevio-laptop-permit-v1" || parts[1]!="dev" || parts[2]!=session.LicenseId
        || parts[3]!=session.Fingerprint || parts[4]!=challenge || !long.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
        || seconds<=now || seconds>now+PermitSeconds+15 || !VerifySignature(string.Join(".", parts, 0, 6), parts[6], verificationKey)) {
      return false;
    }
    expiry= Epoch.AddSeconds(seconds);
    return true;
  }

  private static string VerifyActivationCode(string code, byte[] key) {
    if (code.Length>160 || key==null) { return null; }
    string[] parts= code.Split('.');
    Guid id;
    if (parts.Length!=4 || parts[0]!="evnevio-laptop-v1" || parts[1]!="dev" || !Guid.TryParseExact(parts[2], "N", out id)
        || id==Guid.Empty || parts[2]!=id.ToString("N")
        || !VerifySignature(string.Join(".", parts, 0, 3), parts[3], key)) {
      return null;
    }
    return parts[2];
  }

  private static bool VerifySignature(string message, string encoded, byte[] publicKey) {
    // 86 base64url characters plus the added "==" make 88 characters, which decode to 64 bytes.
    if (!Regex.IsMatch(encoded, @"\A[A-Za-z0-9_-]{86}\z")) { return false; }
    try {
      byte[] signature= Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/') + "==");
      // Re-encoding and comparing rejects strings whose unused trailing bits differ, so only one
      // text form of each signature verifies.
      if (Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_')!=encoded) { return false; }
      using (CngKey key= CngKey.Import(publicKey, CngKeyBlobFormat.EccPublicBlob))
      using (ECDsaCng ecdsa= new ECDsaCng(key) { HashAlgorithm= CngAlgorithm.Sha256 }) {
        return ecdsa.VerifyData(Encoding.ASCII.GetBytes(message), signature);
      }
    } catch (CryptographicException) { return false; }
  }

  /// <summary>
  /// Returns null when the resource is absent, which Prepare and Load treat as an unconfigured
  /// build.
  /// </summary>
  private static byte[] ReadVerificationKey() {
    using (Stream resource= typeof(ScannerLicense).Assembly.GetManifestResourceStream("ScannerPublicKey")) {
      if (resource==null) { return null; }
      using (BinaryReader reader= new BinaryReader(resource)) { return reader.ReadBytes(72); }
    }
  }

  private static string RandomCredential() {
    byte[] bytes= new byte[32];
    using (RandomNumberGenerator random= RandomNumberGenerator.Create()) { random.GetBytes(bytes); }
    return Hex(bytes);
  }
  private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

  private static string MachineFingerprint() {
    string guid= Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
    Guid machine;
    // Without a usable MachineGuid no fingerprint can be made, so this throws instead of binding
    // the license to an empty value.
    if (!Guid.TryParse(guid, out machine) || machine==Guid.Empty) { throw new InvalidDataException("A Windows machine identifier is required for Scanox."); }
    // The result is 64 lowercase hex characters. It is stored in the session and compared on Load,
    // so a session copied to another machine is rejected.
    using (SHA256 hash= SHA256.Create()) { return Hex(hash.ComputeHash(Encoding.ASCII.GetBytes("valbelio-scanox:dev:" + machine.ToString("N")))); }
  }

  internal static ScannerLicense Load(string path) {
    byte[] key= ReadVerificationKey();
    // A missing key or file yields null. A file that exists but fails any check throws, and
    // Unprotect errors propagate to the caller.
    if (key==null || !File.Exists(path)) { return null; }
    byte[] encoded;
    using (BinaryReader reader= new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))) {
      if (reader.BaseStream.Length>4096) { throw new InvalidDataException("Invalid Scanox session."); }
      encoded= reader.ReadBytes((int)reader.BaseStream.Length);
    }
    byte[] plain= ProtectedData.Unprotect(encoded, null, DataProtectionScope.CurrentUser);
    SavedSession saved= Json.Deserialize<SavedSession>(Encoding.UTF8.GetString(plain));
    Guid id;
    if (saved==null || !Guid.TryParseExact(saved.LicenseId, "N", out id) || id==Guid.Empty
        || saved.Fingerprint!=MachineFingerprint() || saved.Credential==null
        || !Regex.IsMatch(saved.Credential, @"\A[0-9a-f]{64}\z")
        || (saved.PendingCode!=null && VerifyActivationCode(saved.PendingCode, key)!=saved.LicenseId)) {
      throw new InvalidDataException("Invalid Scanox session.");
    }
    return new ScannerLicense(saved, key);
  }

  internal void Save(string path) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // The encrypted data goes to a unique temporary file and then replaces the target, so an
    // existing session file is swapped whole. The delete in finally only finds the temporary file
    // if writing or replacing failed.
    string temp= path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    byte[] plain= Encoding.UTF8.GetBytes(Json.Serialize(session));
    try {
      File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
      if (File.Exists(path)) { File.Replace(temp, path, null); } else { File.Move(temp, path); }
    } finally { File.Delete(temp); }
  }

  internal void CompleteActivation(string path) {
    string code= session.PendingCode;
    // The code is cleared before saving, so the file on disk marks the license active. If the save
    // fails, the code is restored and the permit dropped, which keeps memory and disk in
    // agreement.
    session.PendingCode= null;
    try { Save(path); } catch { session.PendingCode= code; permitAge.Reset(); throw; }
  }

  internal void BeginSignOut(string path) {
    // The flag is set and saved before the server call, so a restart during sign-out still loads
    // the session as signing out and IsActive stays false.
    session.SigningOut= true;
    permitAge.Reset();
    Save(path);
  }

  public sealed class SavedSession {
    public string LicenseId { get; set; }
    public string Fingerprint { get; set; }
    public string Credential { get; set; }
    public string PendingCode { get; set; }
    public bool SigningOut { get; set; }
  }

  public sealed class ActivationResult {
    public bool Accepted { get; set; }
    public string DeviceName { get; set; }
  }
}
