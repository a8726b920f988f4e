/*
 * Keeps a computer-wide licence in memory. The licence is loaded from a shared machine store and
 * rebuilt from a server-signed ticket whose RSA signature and claims are checked locally.
 * Activation and refresh both hold the client's single-slot semaphore and the store's
 * cross-process lock while they reload the stored state, post JSON to the server, verify the
 * returned ticket, save it and only then apply it to the fields. PeriodicAsync is the timer entry
 * point: it picks up changes other processes made to the store and calls RefreshAsync once
 * nextRefresh has passed. Every state change ends in Notify, and Snapshot turns the fields into
 * the status object for the interface.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
namespace PVZScannerBridge;

internal sealed class LicenseClient:IDisposable{
 private const string ActivateUrl="https://scanner-portal.example/api/v1/activate_key.php";
 private const string RefreshUrl="https://scanner-portal.example/api/v1/refresh.php";
 private const string Product="pvzscanner";
 private const long OfflineMaximum=259200;
 /// <summary>
 /// Shared by all default-constructed clients. When the 12-second timeout runs out, a
 /// TaskCanceledException is thrown, and SendAsync reports it as network_unavailable with
 /// connection "offline".
 /// </summary>
 private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(12)};
 private readonly MachineLicenseStore store;private readonly HttpClient http;private readonly RSA?verifyingKey;
 /// <summary>
 /// Lets only one of activate, refresh or reset run at a time. It is always taken with a zero wait,
 /// so a call made while another is running returns at once instead of queueing.
 /// </summary>
 private readonly SemaphoreSlim semaphore=new(1,1);
 private SavedLicenseState?saved;private string deviceId="",plan="";private string?ticket,refreshToken;
 /// <summary>
 /// All times are Unix seconds. lastObservedUnix only ever grows, because Apply keeps the larger of
 /// the stored and in-memory values.
 /// </summary>
 private string?licenseId;private long validUntil,subscriptionEndsAt,issuedAt,lastObservedUnix,lastSuccessfulCheckAt,lastAttemptAt;private long?subscriptionPeriodStartedAt;
 private bool busy;private string message="Введите ключ из личного кабинета scanner-portal.example. Активация действует на весь компьютер.";private string connection="unknown";
 /// <summary>
 /// MinValue means no wait is pending: a non-forced refresh is due at once, and a manual refresh is
 /// not throttled.
 /// </summary>
 private DateTimeOffset nextManualRefresh=DateTimeOffset.MinValue,nextRefresh=DateTimeOffset.MinValue;
 /// <summary>
 /// Raised through Notify on whichever thread made the change.
 /// </summary>
 public event Action?Changed;
 private const string StorageMessage="Общая лицензия компьютера недоступна. Установите FendaNia Scanner для всех пользователей с правами администратора и проверьте доступ к папке ProgramData.";
 private const string LegacyMigrationMessage="Если Scanner уже активирован в другом профиле Windows этого компьютера, один раз запустите обновлённую версию в том профиле — активация станет общей.";
 /// <summary>
 /// Windows-only default wiring: a machine store in its default folder, the per-user local
 /// application data folder as its second location, Windows state protection, the embedded public
 /// key and the shared HttpClient.
 /// </summary>
 [System.Runtime.Versioning.SupportedOSPlatform("windows")]public LicenseClient():this(new MachineLicenseStore(MachineLicenseStore.DefaultFolder,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PVZScannerBridge"),new WindowsLicenseStateProtection()),LoadPublicKey(),Http){}
 internal LicenseClient(MachineLicenseStore store,RSA?verifyingKey,HttpClient http){
  this.store=store;this.verifyingKey=verifyingKey;this.http=http;
  // Takes the store lock without waiting and blocks synchronously. If the lock or the read fails,
  // an unlocked Read is used as the fallback. Any failure there clears the licence, and a null
  // result leaves saved null, which gets the storage message.
  try{using var stable=store.AcquireAsync(TimeSpan.Zero).GetAwaiter().GetResult();Apply(CurrentMachineState());}
  catch{try{var current=store.Read();if(current!=null)Apply(current);}catch{StorageFailed();}if(saved==null)message=StorageMessage;}
  // A missing public key takes priority over every other start-up message, because without it no
  // ticket can ever verify.
  if(verifyingKey==null)message="В сборке отсутствует публичный ключ сервера лицензий. Обратитесь к разработчику.";
  else if(IsLicensed)message="Лицензия этого компьютера подтверждена. Проверяем сервер…";
 }
 /// <summary>
 /// Any failure, including a missing resource or a bad PEM, returns null. With a null key,
 /// VerifyTicket rejects everything and IsLicensed is always false.
 /// </summary>
 private static RSA?LoadPublicKey(){try{using var stream=typeof(LicenseClient).Assembly.GetManifestResourceStream("PVZScannerBridge.LicensePublicKey.pem");if(stream==null)return null;using var reader=new StreamReader(stream);var rsa=RSA.Create();rsa.ImportFromPem(reader.ReadToEnd());return rsa;}catch{return null;}}
 private SavedLicenseState CurrentMachineState(){
  // A state that was loaded earlier but has now vanished from the store is an error rather than a
  // reason to start over. The exception reaches the caller's catch, which calls StorageFailed.
  if(saved!=null&&store.Read()==null)throw new IOException("Previously loaded shared state is missing.");
  // AcceptLegacy is the check handed to the store for deciding whether an older state may be taken
  // over.
  return store.InitializeOrMigrate(AcceptLegacy);
 }
 public bool IsLicensed=>verifyingKey!=null&&validUntil>SafeNowUnix()&&issuedAt>0;
 /// <summary>
 /// `is` binds tighter than `&amp;&amp;`, so this is IsLicensed and (plan is monthly or yearly). A
 /// trial plan never qualifies, and OzonTaskLicenseId is null for it.
 /// </summary>
 public bool CanAlertOzonTasks=>IsLicensed&&plan is "monthly" or "yearly";
 internal string?OzonTaskLicenseId=>CanAlertOzonTasks?licenseId:null;
 /// <summary>
 /// A clock set back below the highest time already seen does not make an expired ticket current
 /// again.
 /// </summary>
 private long SafeNowUnix()=>Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),lastObservedUnix);
 internal string?StatsTicket=>IsLicensed?ticket:null;
 internal string StatsDeviceId=>deviceId;
 /// <summary>
 /// Reads uid from the ticket payload without checking the signature again. IsLicensed guarantees
 /// Apply verified this ticket. Only a positive integer string is returned; anything else, or a
 /// parse error, gives null.
 /// </summary>
 internal string?StatsUserId{get{if(!IsLicensed||string.IsNullOrWhiteSpace(ticket))return null;try{using var document=JsonDocument.Parse(B64(ticket!.Split('.')[0]));var value=document.RootElement.GetProperty("uid").GetString();return long.TryParse(value,out var id)&&id>0?value:null;}catch{return null;}}}
 public object Snapshot(){
  long now=SafeNowUnix();var licensed=IsLicensed;
  // Rounded up. Example: 90000 seconds left gives 90000/86400 = 1.04, which becomes 2 days. A
  // negative difference is clamped to 0.
  int accessDays=licensed?Math.Max(0,(int)Math.Ceiling((subscriptionEndsAt-now)/86400d)):0;
  int accessHours=licensed?Math.Max(0,(int)Math.Ceiling((validUntil-now)/3600d)):0;
  // Checked in order. Example: licensed, 10 days left and online gives "warning". Offline with 6
  // hours of ticket left gives "critical" even with many days of subscription left.
  string level=!licensed?"inactive":accessDays<=3||(connection=="offline"&&accessHours<=12)?"critical":accessDays<=14||connection=="offline"?"warning":"ok";
  string statusLabel=!licensed?"Нет доступа":connection=="offline"?"Офлайн-доступ":accessDays<=3?"Скоро истечёт":accessDays<=14?"Требуется продление":"Лицензия активна";
  // nextRefreshAt is 0 when no refresh is scheduled. hasSavedActivation depends only on a stored
  // refresh token, not on whether the ticket is still valid.
  return new{active=licensed,busy,status=licensed?"active":"inactive",message,level,statusLabel,connection,plan,licenseId,validUntil,subscriptionEndsAt,subscriptionPeriodStartedAt,lastSuccessfulCheckAt,lastAttemptAt,nextRefreshAt=nextRefresh==DateTimeOffset.MinValue?0:nextRefresh.ToUnixTimeSeconds(),secondsRemaining=licensed?Math.Max(0,subscriptionEndsAt-now):0,daysRemaining=accessDays,offlineHoursRemaining=accessHours,hasSavedActivation=!string.IsNullOrEmpty(refreshToken),deviceName=Environment.MachineName,activationScope="computer"};
 }
 private void Notify()=>Changed?.Invoke();
 /// <summary>
 /// Decodes base64url by swapping the URL-safe characters and padding to a multiple of 4. Example:
 /// length 6 gives (6+3)/4*4 = 8, so "==" is added. Length 8 is left unchanged.
 /// </summary>
 private static byte[] B64(string input){var text=input.Replace('-','+').Replace('_','/');return Convert.FromBase64String(text.PadRight((text.Length+3)/4*4,'='));}
 /// <summary>
 /// Lowercase hex SHA-256 of the UTF-8 device id, compared with the ticket's device_hash claim.
 /// </summary>
 private static string DeviceHash(string id)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
 /// <summary>
 /// The ticket has the form payload.signature, both base64url. The signature is RSA PKCS#1 v1.5
 /// over SHA-256 of the raw payload bytes. The out values may already be filled when false is
 /// returned, so callers use them only on true.
 /// </summary>
 private bool VerifyTicket(string source,string expectedDevice,bool requireCurrent,out long valid,out long subEnds,out long issued,out string serverPlan,out string?id){
  // Overlong tickets and invalid device ids are rejected before any decoding.
  valid=subEnds=issued=0;serverPlan="";id=null;if(verifyingKey==null||source.Length>12000||!MachineLicenseStore.ValidId(expectedDevice))return false;
  try{var parts=source.Split('.');if(parts.Length!=2)return false;var payload=B64(parts[0]);var signature=B64(parts[1]);if(!verifyingKey.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))return false;
   // Any missing or mistyped claim makes GetProperty or a getter throw, and the catch turns that
   // into false.
   using var document=JsonDocument.Parse(payload);var root=document.RootElement;if(root.GetProperty("v").GetInt32()!=1||root.GetProperty("product").GetString()!=Product||root.GetProperty("device_hash").GetString()!=DeviceHash(expectedDevice))return false;
   valid=root.GetProperty("valid_until").GetInt64();subEnds=root.GetProperty("subscription_ends_at").GetInt64();issued=root.GetProperty("issued_at").GetInt64();serverPlan=root.GetProperty("plan").GetString()??"";
   // license_id is optional. If present, it must be a string or number that parses to a positive
   // long, and it is stored in invariant form, so "007" becomes "7".
   if(root.TryGetProperty("license_id",out var idElement)){if(!long.TryParse(idElement.ValueKind==JsonValueKind.String?idElement.GetString():idElement.ValueKind==JsonValueKind.Number?idElement.GetRawText():null,out var parsed)||parsed<=0)return false;id=parsed.ToString(System.Globalization.CultureInfo.InvariantCulture);}
   // Example with now=150000: issued=1000, valid=200000, subEnds=500000 passes, since issued is
   // within 300 seconds of now, valid is after issued and no later than subEnds, the span is at
   // most 259500, and valid is still ahead of now.
   var now=SafeNowUnix();return issued>0&&issued<=now+300&&valid>issued&&valid<=subEnds&&valid-issued<=259500&&(!requireCurrent||valid>now)&&serverPlan is "trial" or "monthly" or "yearly";
  }catch{return false;}
 }
 /// <summary>
 /// requireCurrent is false, so an expired ticket still proves that the state was signed for its
 /// own device id.
 /// </summary>
 private bool AcceptLegacy(SavedLicenseState state)=>state.Ticket!=null&&VerifyTicket(state.Ticket,state.DeviceId,false,out _,out _,out _,out _,out _);
 /// <summary>
 /// Derived fields are cleared first and filled only from a ticket that verifies as current. A
 /// stale or forged ticket leaves the client unlicensed while keeping its refresh token.
 /// </summary>
 private void Apply(SavedLicenseState state){validUntil=issuedAt=0;
  saved=state;deviceId=state.DeviceId;ticket=state.Ticket;refreshToken=state.RefreshToken;
  lastObservedUnix=Math.Max(lastObservedUnix,state.LastObservedUnix);
  lastSuccessfulCheckAt=state.LastSuccessfulCheckAt;validUntil=subscriptionEndsAt=issuedAt=0;plan="";licenseId=null;subscriptionPeriodStartedAt=null;
  if(ticket!=null&&VerifyTicket(ticket,deviceId,true,out var verifiedUntil,out var verifiedSubEnds,out var verifiedIssued,out var verifiedPlan,out var verifiedId)){validUntil=verifiedUntil;subscriptionEndsAt=verifiedSubEnds;issuedAt=verifiedIssued;plan=verifiedPlan;licenseId=verifiedId;subscriptionPeriodStartedAt=ReadVerifiedPeriodStart(ticket,verifiedIssued,verifiedSubEnds);}
  // The next automatic refresh is 25 minutes after the last successful check. With no successful
  // check yet, it is due immediately.
  nextRefresh=lastSuccessfulCheckAt>0?DateTimeOffset.FromUnixTimeSeconds(lastSuccessfulCheckAt).AddMinutes(25):DateTimeOffset.MinValue;}
 /// <summary>
 /// Called only after verification, so the '.' exists. The start is kept only if it is a positive
 /// number no later than issued and before the end; otherwise it is null.
 /// </summary>
 private static long?ReadVerifiedPeriodStart(string verifiedTicket,long issued,long end){using var document=JsonDocument.Parse(B64(verifiedTicket[..verifiedTicket.IndexOf('.')]));return document.RootElement.TryGetProperty("subscription_period_started_at",out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var started)&&started>0&&started<=issued&&started<end?started:null;}
 /// <summary>
 /// Keeps the device id and the highest observed time but drops the ticket and refresh token. The
 /// result is never licensed.
 /// </summary>
 private SavedLicenseState Cleared(SavedLicenseState current)=>new(){DeviceId=current.DeviceId,MigrationComplete=true,LastObservedUnix=Math.Max(current.LastObservedUnix,DateTimeOffset.UtcNow.ToUnixTimeSeconds())};
 /// <summary>
 /// Only the in-memory licence is dropped. saved and deviceId are kept, so a later successful
 /// reload can restore access.
 /// </summary>
 private void StorageFailed(){
  validUntil=issuedAt=subscriptionEndsAt=0;licenseId=ticket=refreshToken=null;plan="";subscriptionPeriodStartedAt=null;connection="error";message=StorageMessage;
 }
 /// <summary>
 /// Returns ok, or an error code for Friendly. Fields change only after the new ticket has been
 /// verified and saved, so memory never shows a licence the store lacks.
 /// </summary>
 private async Task<(bool ok,string? error)>SendAsync(string url,object request,CancellationToken ct){
  try{lastAttemptAt=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
   connection="checking";
   using var content=new StringContent(JsonSerializer.Serialize(request),System.Text.Encoding.UTF8,"application/json");
   using var response=await http.PostAsync(url,content,ct);
   // An oversized reply, judged by its header or by its body, is reported as
   // invalid_server_signature.
   if(response.Content.Headers.ContentLength>65536)return(false,"invalid_server_signature");
   var body=await response.Content.ReadAsStringAsync(ct);
   if(body.Length>65536)return(false,"invalid_server_signature");
   using var document=JsonDocument.Parse(body);var root=document.RootElement;
   var error=root.TryGetProperty("error",out var errorValue)?errorValue.GetString()??"":"";
   // Example: a 503 with no error field gives connection "offline" and "http_503". A 403 with
   // error invalid_key gives connection "error" and invalid_key. A body that is not JSON throws
   // and becomes request_failed.
   if(!response.IsSuccessStatusCode||!root.TryGetProperty("ok",out var okValue)||!okValue.GetBoolean()){connection=(int)response.StatusCode>=500?"offline":"error";return(false,error.Length>0?error:$"http_{(int)response.StatusCode}");}
   var newTicket=root.GetProperty("license").GetString()??"";var newRefresh=root.GetProperty("refresh_token").GetString()??"";
   // The new ticket must be current and bound to this device id, and the refresh token must be 40
   // to 512 characters long.
   if(newRefresh.Length<40||newRefresh.Length>512||!VerifyTicket(newTicket,deviceId,true,out _,out _,out _,out _,out _)){connection="error";return(false,"invalid_server_signature");}
   var next=new SavedLicenseState{DeviceId=deviceId,Ticket=newTicket,RefreshToken=newRefresh,MigrationComplete=true,LastObservedUnix=Math.Max(lastObservedUnix,DateTimeOffset.UtcNow.ToUnixTimeSeconds()),LastSuccessfulCheckAt=DateTimeOffset.UtcNow.ToUnixTimeSeconds()};
   try{store.Save(next);}catch{StorageFailed();return(false,"storage_unavailable");}
   Apply(next);connection="online";message="Лицензия активна для всех пользователей Windows на этом компьютере.";return(true,null);
  }catch(HttpRequestException){connection="offline";return(false,"network_unavailable");}catch(TaskCanceledException){connection="offline";return(false,"network_unavailable");}catch{connection="error";return(false,"request_failed");}
 }
 /// <summary>
 /// Maps server and local error codes to interface messages. An unknown code is shown raw, and null
 /// is shown as "unknown".
 /// </summary>
 private static string Friendly(string?error)=>error switch{
  "invalid_key"=>"Ключ не найден или отозван. Проверьте его в кабинете scanner-portal.example.",
  "device_already_licensed"=>"Этот компьютер уже привязан к другой лицензии. Второй ключ не активирован; текущая привязка сохранена. Для замены откройте личный кабинет на scanner-portal.example → «Заменить лицензию на ПК».",
  "device_license_conflict"=>"Этот компьютер привязан к нескольким лицензиям вашего аккаунта. Откройте личный кабинет на scanner-portal.example → «Заменить лицензию на ПК» и выберите одну лицензию, которую нужно оставить. Затем активируйте её ключ в Scanner. До этого сервер не сможет подтвердить доступ.",
  "device_limit_reached"=>"Эта лицензия уже привязана к компьютеру. Если Scanner уже активирован в другом профиле Windows этого компьютера, один раз запустите обновлённую версию в том профиле — активация станет общей. Для другого физического ПК нужна отдельная лицензия.",
  "trial_device_locked"=>"Пробный доступ закреплён за компьютером. Если Scanner уже активирован в другом профиле Windows этого компьютера, один раз запустите обновлённую версию в том профиле — активация станет общей. Для другого физического ПК приобретите отдельную лицензию.",
  "refresh_conflict"=>"Лицензия уже проверяется. Общая активация сохранена; повторите проверку немного позже.",
  "subscription_expired" or "subscription_inactive"=>"Период этой лицензии завершён. Продлите её на scanner-portal.example.",
  "license_disabled" or "license_inactive"=>"Эта лицензия отключена. Проверьте её статус в личном кабинете.",
  "account_blocked"=>"Аккаунт заблокирован администратором. Проверьте статус в личном кабинете scanner-portal.example.",
  "too_many_attempts"=>"Слишком много запросов. Попробуйте через 15 минут.",
  "invalid_server_signature"=>"Ответ сервера не прошёл проверку цифровой подписи. Проверьте настройки ключей.",
  "device_not_authorized" or "invalid_token"=>"Устройство отвязано. Введите действующий ключ заново.",
  "network_unavailable"=>"Нет связи с scanner-portal.example. Действует последний подписанный офлайн-допуск (если не истёк).",
  "https_required"=>"Для лицензирования нужен HTTPS на сервере.",
  "storage_unavailable"=>StorageMessage,
  _=>"Ошибка проверки лицензии ("+(error??"unknown")+")."};
 public async Task ActivateAsync(string key){
  key=key.Trim().ToUpperInvariant();
  // The format is checked before the semaphore is taken, so bad input never blocks other
  // operations. The groups use an alphabet without I, O, 0 and 1.
  if(!Regex.IsMatch(key,@"^PVZY-(?:[A-HJ-NP-Z2-9]{8}-){3}[A-HJ-NP-Z2-9]{8}$")){message="Некорректный формат ключа. Скопируйте его целиком из личного кабинета.";Notify();return;}
  if(!await semaphore.WaitAsync(0))return;busy=true;message="Активируем лицензию для всего компьютера…";Notify();
  try{
   // Waits up to 20 seconds for the store lock. A timeout or any storage error falls into the
   // catch and calls StorageFailed. On success, SendAsync has already set the message.
   using(await store.AcquireAsync(TimeSpan.FromSeconds(20))){
    // The state is reloaded under the lock so the device id matches what another process may have
    // written.
    Apply(CurrentMachineState());
    var result=await SendAsync(ActivateUrl,new{key,device_id=deviceId,device_name=Environment.MachineName},CancellationToken.None);
    if(!result.ok)message=Friendly(result.error);
   }
  }catch{StorageFailed();}
  finally{busy=false;semaphore.Release();Notify();}
 }
 public async Task RefreshAsync(bool force=false){
  if(!await semaphore.WaitAsync(0))return;busy=true;
  try{
   using var stable=await store.AcquireAsync(TimeSpan.FromSeconds(20));
   Apply(CurrentMachineState());
   // Without a refresh token there is nothing to refresh. Only a manual request explains why.
   if(String.IsNullOrEmpty(refreshToken)){if(force)message="Сначала активируйте ключ из личного кабинета.";return;}
   var now=DateTimeOffset.UtcNow;if(!force&&now<nextRefresh)return;
   // Manual checks run at most once per 10 seconds, and they ignore the automatic schedule.
   if(force&&now<nextManualRefresh){message="Повторить ручную проверку можно через несколько секунд.";return;}
   if(force)nextManualRefresh=now.AddSeconds(10);
   message="Проверяем лицензию компьютера через scanner-portal.example…";Notify();
   var result=await SendAsync(RefreshUrl,new{device_id=deviceId,refresh_token=refreshToken},CancellationToken.None);
   if(!result.ok){
    message=Friendly(result.error);
    // These codes mean the server revoked access, so the cleared state is saved for every user and
    // applied. saved is non-null here because it was just applied. A failing Save falls into the
    // catch below.
    if(result.error is "device_not_authorized" or "subscription_inactive" or "invalid_token" or "subscription_expired" or "account_blocked" or "license_disabled" or "license_inactive"){var cleared=Cleared(saved!);store.Save(cleared);Apply(cleared);}
    // Retries after 3 minutes for network failures and http_5xx codes, and after 10 minutes
    // otherwise. After a success, Apply has already scheduled the next refresh 25 minutes after
    // the check.
    nextRefresh=DateTimeOffset.UtcNow.AddMinutes(result.error=="network_unavailable"||result.error?.StartsWith("http_5",StringComparison.Ordinal)==true?3:10);
   }
  }
  catch{StorageFailed();nextRefresh=DateTimeOffset.UtcNow.AddSeconds(15);}
  finally{busy=false;semaphore.Release();Notify();}
 }
 /// <summary>
 /// Skips the tick while another operation holds the semaphore. The store is read without the lock,
 /// and only a changed Revision is applied, so changes made by other profiles or processes show up
 /// here.
 /// </summary>
 public async Task PeriodicAsync(){if(semaphore.CurrentCount==0)return;
  try{var current=store.Read();if(current!=null&&current.Revision!=saved?.Revision){Apply(current);message=IsLicensed?"Общая лицензия компьютера обновлена.":"Активация этого компьютера изменена. Проверьте выбранную лицензию.";Notify();}else if(current==null&&saved!=null){StorageFailed();Notify();}}catch{StorageFailed();Notify();}
  // This call is non-forced, so RefreshAsync still checks nextRefresh under the lock.
  if(DateTimeOffset.UtcNow>=nextRefresh)await RefreshAsync();}
 public async Task ResetActivationAsync(){
  // Unlike activate and refresh, a reset tried while busy tells the user to wait.
  if(!await semaphore.WaitAsync(0)){message="Дождитесь завершения проверки.";Notify();return;}
  busy=true;Notify();
  try{
   using var stable=await store.AcquireAsync(TimeSpan.FromSeconds(20));
   // The reset only clears the local shared state; no request is sent to the server.
   var current=CurrentMachineState();
   var reset=Cleared(current);
   store.Save(reset);
   Apply(reset);
   lastAttemptAt=0;
   connection="unknown";
   nextManualRefresh=DateTimeOffset.MinValue;
   message="Активация сброшена для всех пользователей этого компьютера. Для освобождения места отвяжите ПК на сайте.";
  }catch{StorageFailed();}
  finally{busy=false;semaphore.Release();Notify();}
 }
 /// <summary>
 /// The HttpClient is not disposed, because the default constructor passes the shared static
 /// instance.
 /// </summary>
 public void Dispose(){semaphore.Dispose();verifyingKey?.Dispose();}
}
