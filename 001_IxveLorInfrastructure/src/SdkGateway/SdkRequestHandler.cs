using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Contracts.Licensing;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Answers each gateway request of the SDK and the AutoCAD plug-in. Licence verdicts, sessions and usage limits
/// are the server's, fetched through <see cref="LicenseApiClient"/> and passed on signed; this class decides none
/// of them. Plug-in presence is kept in <see cref="PluginConnectionManager"/>. Navigation and sign-in requests
/// are raised as events for the panel.
/// </summary>
public sealed class SdkRequestHandler
{
    /// <summary>How long a licence request waits for the panel's start-up sign-in before it is answered.</summary>
    public static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(10);

    private readonly ProductKeyResolver? _licenseResolver;
    private readonly CatalogApiClient? _catalogClient;
    private readonly LicenseApiClient? _licenseClient;
    private readonly PluginConnectionManager _plugins;
    private readonly PanelStartupGate _startupGate;

    /// <param name="licenseCache">Not read here: the resolver keeps the verdicts in the same cache.</param>
    /// <param name="leaseService">Not read here: seat moves reach the cache through it directly.</param>
    /// <param name="offlineModeService">Not read here: the resolver serves a signed lease while offline.</param>
    /// <param name="pluginInstaller">Not used by the gateway; update checks compare with the catalogue.</param>
    /// <param name="catalogCache">Not used: the gateway keeps no catalogue copy of its own.</param>
    /// <param name="resultSigner">Not used: the gateway signs nothing; verdicts carry the server's signature.</param>
    public SdkRequestHandler(
        ILicenseCache? licenseCache,
        LicenseLeaseService? leaseService,
        OfflineModeService? offlineModeService,
        ProductKeyResolver? licenseResolver,
        CatalogApiClient? catalogClient,
        Func<object?>? pluginInstaller,
        object? catalogCache,
        object? resultSigner,
        LicenseApiClient? licenseClient,
        PluginConnectionManager? plugins = null,
        PanelStartupGate? startupGate = null)
    {
        _licenseResolver = licenseResolver;
        _catalogClient = catalogClient;
        _licenseClient = licenseClient;
        _plugins = plugins ?? PluginConnectionManager.Instance;
        _startupGate = startupGate ?? PanelStartupGate.Default;
    }

    /// <summary>The plug-ins this handler registers.</summary>
    public PluginConnectionManager Plugins => _plugins;

    /// <summary>A plug-in asked for the panel window.</summary>
    public event EventHandler? ShowWindowRequested;

    /// <summary>A plug-in asked for a panel page (an ixvelor:// link without the scheme).</summary>
    public event EventHandler<string>? NavigationRequested;

    /// <summary>The server refused a licence request because nobody is signed in; the host application's name.</summary>
    public event EventHandler<string>? SignInNeeded;

    /// <summary>A plug-in queued a cloud-settings change (the product key); the panel's sync sends the outbox.</summary>
    public event EventHandler<string>? CloudSettingsOutboxChanged;

    /// <summary>A plug-in needs its cloud-settings binding resolved (the product key).</summary>
    public event EventHandler<string>? CloudSettingsResolveBinding;

    public async Task<SdkResponse> HandleAsync(SdkRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.ProtocolVersion < SdkProtocol.MinVersion || request.ProtocolVersion > SdkProtocol.Version)
        {
            SdkResponse mismatch = RefusalWriter.Failure(request, RefusalWriter.ProtocolVersionMismatch,
                $"Protocol {request.ProtocolVersion} is not served; {SdkProtocol.MinVersion}..{SdkProtocol.Version} are.");
            mismatch.IsVersionMismatch = true;
            return mismatch;
        }

        try
        {
            return request.RequestType switch
            {
                SdkRequestType.Ping => Ok(request),
                SdkRequestType.RegisterPlugin => RegisterPlugin(request),
                SdkRequestType.PluginHeartbeat => _plugins.Heartbeat(request.PluginInstanceId)
                    ? Ok(request)
                    : RefusalWriter.Failure(request, RefusalWriter.PluginNotRegistered),
                SdkRequestType.UnregisterPlugin => Unregister(request),
                SdkRequestType.Navigate => Navigate(request),
                SdkRequestType.LicenseCheck => await CheckLicenseAsync(request, ct).ConfigureAwait(false),
                SdkRequestType.Refresh => await RefreshAsync(request, ct).ConfigureAwait(false),
                SdkRequestType.StartSession => await SessionAsync(request, "start", ct).ConfigureAwait(false),
                SdkRequestType.SessionHeartbeat => await SessionAsync(request, "heartbeat", ct).ConfigureAwait(false),
                SdkRequestType.ReleaseSession => await SessionAsync(request, "release", ct).ConfigureAwait(false),
                SdkRequestType.ReportUsage => await UsageAsync(request, "report", ct).ConfigureAwait(false),
                SdkRequestType.GetUsage => await UsageAsync(request, "current", ct).ConfigureAwait(false),
                SdkRequestType.UpdateCheck => await CheckUpdateAsync(request, ct).ConfigureAwait(false),
                _ => RefusalWriter.Failure(request, RefusalWriter.UnknownRequestType, "Request type " + request.RequestType),
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            IpcDiagLog.Write(ex, "SdkRequestHandler: request " + request.RequestType + " failed");
            return RefusalWriter.Failure(request, RefusalWriter.ServiceUnavailable, ex.GetType().Name);
        }
    }

    private static SdkResponse Ok(SdkRequest request) => new() { RequestId = request.RequestId, Success = true };

    private SdkResponse RegisterPlugin(SdkRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.PluginInstanceId))
        {
            return RefusalWriter.Failure(request, RefusalWriter.InvalidRequest, "pluginInstanceId is required");
        }

        _plugins.Register(request.PluginInstanceId, request.PluginVersion, request.HostApplicationName, request.HostProcessId);
        return Ok(request);
    }

    /// <summary>Also the SDK's shutdown request for its instance, which may never have registered: always answered.</summary>
    private SdkResponse Unregister(SdkRequest request)
    {
        _plugins.Unregister(request.PluginInstanceId);
        return Ok(request);
    }

    private SdkResponse Navigate(SdkRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.NavigateTo))
        {
            ShowWindowRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            NavigationRequested?.Invoke(this, request.NavigateTo.Trim());
        }

        return Ok(request);
    }

    private async Task<SdkResponse> RefreshAsync(SdkRequest request, CancellationToken ct)
    {
        // The panel asks by product id after a payment (LicenseIpcClient): that product leaves the licence cache
        // before the answer, and with no product key there is nothing to check.
        if (request.ProductId is { } productId)
        {
            LicenseCacheInvalidator.InvalidateByProductId(productId);
            if (string.IsNullOrWhiteSpace(request.ProductKey))
            {
                return Ok(request);
            }
        }

        if (!string.IsNullOrWhiteSpace(request.ProductKey))
        {
            _licenseResolver?.Forget(request.ProductKey);
        }

        SdkResponse response = await CheckLicenseAsync(request, ct).ConfigureAwait(false);
        response.CanRefreshLicenses = _licenseResolver != null;
        return response;
    }

    private async Task<SdkResponse> CheckLicenseAsync(SdkRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ProductKey))
        {
            return RefusalWriter.Failure(request, RefusalWriter.InvalidRequest, "productKey is required");
        }

        if (_licenseResolver == null)
        {
            return RefusalWriter.Refusal(request, RefusalWriter.ServiceUnavailable, null, LicenseCheckStatus.Unknown);
        }

        // A check made while the panel is still signing in would be refused for want of a session.
        await _startupGate.WaitAsync(StartupWait, ct).ConfigureAwait(false);
        LicenseVerdict verdict = await _licenseResolver.ResolveAsync(new LicenseVerifyRequest
        {
            ProductKey = request.ProductKey!,
            MachineFingerprint = request.MachineFingerprint,
            ComponentHashes = request.ComponentHashes,
            PluginVersion = request.PluginVersion,
            SdkVersion = request.SdkVersion,
            HostApplicationName = request.HostApplicationName,
        }, ct).ConfigureAwait(false);

        if (!verdict.IsValid)
        {
            if (verdict.StatusCode == 401 || string.Equals(verdict.ErrorCode, RefusalWriter.NotAuthenticated, StringComparison.OrdinalIgnoreCase))
            {
                SignInNeeded?.Invoke(this, request.HostApplicationName ?? string.Empty);
            }

            SdkResponse refusal = RefusalWriter.Refusal(request, verdict.ErrorCode, verdict.Message, verdict.Status);
            refusal.IsOfflineMode = verdict.IsOffline;
            CopySignature(refusal, verdict.Envelope);
            return refusal;
        }

        SignedVerdictPayload? payload = verdict.Payload;
        SdkResponse response = new()
        {
            RequestId = request.RequestId,
            Success = true,
            IsValid = true,
            Status = (int)verdict.Status,
            LicenseId = payload?.LicenseId,
            ExpiresAt = payload?.ExpiresAt,
            DaysRemaining = payload?.DaysRemaining,
            Features = payload?.Features,
            FeatureLimits = payload?.FeatureLimits,
            PlanTier = payload?.PlanTier,
            BillingModel = payload?.BillingModel,
            LicenseMode = payload?.LicenseMode,
            FeatureKeys = payload?.FeatureKeys?.Select(k => new FeatureKeyWire { Feature = k.Feature, Kid = k.Kid, Material = k.Material }).ToList(),
            IsOfflineMode = verdict.IsOffline,
            IsFromStaleCache = verdict.Origin == VerdictOrigin.Lease,
        };
        CopySignature(response, verdict.Envelope);
        return response;
    }

    private static void CopySignature(SdkResponse response, SignedVerdictEnvelope? envelope)
    {
        if (envelope == null)
        {
            return;
        }

        response.SignedPayload = envelope.SignedPayload;
        response.Signature = envelope.Signature;
        response.SignedAt = envelope.SignedAt;
        response.KeyVersion = envelope.KeyVersion;
        response.PublicKey = envelope.PublicKeyPem;
    }

    private async Task<SdkResponse> SessionAsync(SdkRequest request, string action, CancellationToken ct)
    {
        if (_licenseClient == null)
        {
            return RefusalWriter.Failure(request, LicenseErrorCodes.StartSessionFailed, "No licence service");
        }

        ApiResponse<LicenseSessionGrant> answer = await _licenseClient.SessionAsync(action, new LicenseSessionRequest
        {
            ProductKey = request.ProductKey,
            SessionToken = request.SessionToken,
            PluginInstanceId = request.PluginInstanceId,
            ClientInfo = request.ClientInfo,
            HostApplicationName = request.HostApplicationName,
        }, ct).ConfigureAwait(false);
        if (!answer.IsSuccess)
        {
            return RefusalWriter.Failure(request, answer.ErrorCode ?? LicenseErrorCodes.StartSessionFailed, answer.ErrorMessage);
        }

        return new SdkResponse
        {
            RequestId = request.RequestId,
            Success = true,
            SessionToken = answer.Data?.SessionToken ?? request.SessionToken,
            SessionId = answer.Data?.SessionId,
            SessionExpiresAt = answer.Data?.ExpiresAt,
            HeartbeatIntervalSeconds = answer.Data?.HeartbeatIntervalSeconds,
        };
    }

    private async Task<SdkResponse> UsageAsync(SdkRequest request, string action, CancellationToken ct)
    {
        if (_licenseClient == null)
        {
            return RefusalWriter.Failure(request, LicenseErrorCodes.InvalidUsageRequest, "No licence service");
        }

        ApiResponse<LicenseUsageVerdict> answer = await _licenseClient.UsageAsync(action, new LicenseUsageRequest
        {
            ProductKey = request.ProductKey,
            FeatureName = request.FeatureName,
            LimitCode = request.LimitCode,
            UsageCount = request.UsageCount,
        }, ct).ConfigureAwait(false);
        if (!answer.IsSuccess)
        {
            return RefusalWriter.Failure(request, answer.ErrorCode ?? LicenseErrorCodes.InvalidUsageRequest, answer.ErrorMessage);
        }

        return new SdkResponse
        {
            RequestId = request.RequestId,
            Success = true,
            LimitValue = answer.Data?.LimitValue,
            LimitCheckPassed = answer.Data?.LimitCheckPassed,
            CurrentUsage = answer.Data?.CurrentUsage,
            UsageLimit = answer.Data?.UsageLimit,
            UsageRemaining = answer.Data?.UsageRemaining,
        };
    }

    /// <summary>Compares the plug-in's version with the catalogue's latest release of the product.</summary>
    private async Task<SdkResponse> CheckUpdateAsync(SdkRequest request, CancellationToken ct)
    {
        ProductDetails? product = null;
        if (_catalogClient != null && !string.IsNullOrWhiteSpace(request.ProductKey))
        {
            Guid? productId = request.ProductId ?? await _catalogClient.ResolveProductIdByKeyAsync(request.ProductKey!, ct).ConfigureAwait(false);
            if (productId is { } id)
            {
                ApiResponse<ProductDetails> details = await _catalogClient.GetProductByIdAsync(id, ct).ConfigureAwait(false);
                product = details.IsSuccess ? details.Data : null;
            }
        }

        bool checkedOk = product != null;
        UpdateCheckOutcome outcome = UpdateCheckOutcomeClassifier.Classify(1, checkedOk ? 1 : 0, checkedOk ? 0 : 1);
        bool hasUpdate = checkedOk
                         && Version.TryParse(product!.LatestVersion, out Version? latest)
                         && Version.TryParse(request.PluginVersion, out Version? current)
                         && latest > current;
        return new SdkResponse
        {
            RequestId = request.RequestId,
            Success = checkedOk,
            ErrorCode = checkedOk ? null : RefusalWriter.ServiceUnavailable,
            HasUpdate = hasUpdate,
            AvailableVersion = hasUpdate ? product!.LatestVersion : null,
            PublishedAt = hasUpdate ? product!.LatestVersionDate : null,
            Changelog = hasUpdate ? product!.Changelog : null,
            Completeness = (int)UpdateCheckCompletenessMap.ToWire(outcome),
        };
    }
}
