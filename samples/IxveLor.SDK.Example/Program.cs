using System.Security.Cryptography;
using System.Text;
using IxveLor.SDK;
using IxveLor.SDK.Legal;
using IxveLor.SDK.Settings;
using IxveLor.SDK.Telemetry;

// Пример плагина продукта: вызовы SDK в том порядке, какого он ждёт, и результат каждого.
// Без панели SDK отвечает сам (офлайн-кэш, отказ); пример ничего за панель не отвечает.
const string productKey = "GG-1A2B-3C4D-5E6F-7A8B";
const string version = "1.0.0";

// 1. Инициализация: ключ в форме, которую SDK проверяет (GG-XXXX-XXXX-XXXX-XXXX).
LicenseResult verdict = await IxveLorLicense.Initialize(new LicenseOptions
{
    ProductKey = productKey,
    PluginVersion = version,
});
Print("Initialize", Describe(verdict));

// 2. Лицензия и фича.
Print("CheckLicenseAsync", Describe(await IxveLorLicense.CheckLicenseAsync()));
Print("HasFeature(EXPORT)", IxveLorLicense.HasFeature("EXPORT"));

// 3. Учёт использования лимита фичи.
UsageResult usage = await IxveLorLicense.IncrementUsageAsync("EXPORT", "CONFIGURATIONS");
Print("IncrementUsageAsync", $"IsSuccess={usage.IsSuccess} ErrorCode={usage.ErrorCode} Message={usage.ErrorMessage} CurrentUsage={usage.CurrentUsage}");

// 4. Соглашения: состояние, принятие текста и согласие на телеметрию.
AgreementClient agreements = IxveLorAgreements.For(productKey);
string eulaSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Лицензионное соглашение примера"))).ToLowerInvariant();
AgreementState state = agreements.GetState("eula", eulaSha256);
Print("Agreements.GetState", $"{state.Acceptance} source={state.Source} telemetry={state.Telemetry}");
AgreementWriteResult accepted = agreements.Accept("eula", eulaSha256, "Лицензионное соглашение", telemetryConsent: true);
Print("Agreements.Accept", $"{accepted.Outcome} {accepted.Message}");
Print("Agreements.SetTelemetryConsent", agreements.SetTelemetryConsent(true).Outcome);
Print("Agreements.TelemetryConsent", agreements.TelemetryConsent);

// 5. Телеметрия: счётчики команд за сегодня.
UsageReporter reporter = IxveLorUsage.For(productKey);
var counts = new Dictionary<string, long> { ["EXPORT"] = 1, ["OPEN"] = 2 };
UsageSubmitResult added = reporter.AddCounts(DateTime.Today, version, counts);
Print("Usage.AddCounts", $"{added.Outcome} skipped={added.SkippedCommands}");
UsageSubmitResult totals = reporter.SubmitTotals(DateTime.Today, version, counts);
Print("Usage.SubmitTotals", $"{totals.Outcome} skipped={totals.SkippedCommands}");

// 6. Облачные настройки: чтение и запись документа продукта.
CloudSettingsClient settings = CloudSettingsClient.For(productKey);
Print("Settings.Availability", settings.Availability);
CloudSettingsReadResult read = settings.Get(CloudSettingsScope.Product, "example/options.json");
Print("Settings.Get", $"{read.Outcome} {read.Message}");
CloudSettingsWriteResult written = settings.Put(CloudSettingsScope.Product, "example/options.json", Encoding.UTF8.GetBytes("{\"units\":\"mm\"}"));
Print("Settings.Put", $"{written.Outcome} {written.Code} {written.Message}");

// 7. Завершение.
IxveLorLicense.Shutdown();
Print("Shutdown", $"IsInitialized={IxveLorLicense.IsInitialized}");

static string Describe(LicenseResult r) =>
    $"IsValid={r.IsValid} Status={r.Status} ErrorCode={r.ErrorCode} Offline={r.IsOfflineMode} Message={r.Message}";

static void Print(string call, object? result) => Console.WriteLine($"{call}: {result}");
