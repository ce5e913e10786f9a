using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;

namespace Zenrerio.Client.App;

/// <summary>
/// 运行时的创建、后台 Outbox 投递与释放。Windows 上密钥由 DPAPI 保护并随工作区保存；
/// 其他系统上检查点与审批签名密钥只在本进程内存中存在，不写入任何密钥文件，也不加载云端令牌。
/// </summary>
public sealed partial class ClientRuntime
{
    private IExecutionJournal _journal => _workspace;
    private readonly ProtectedLocalJsonStore? _checkpointStore;
    private readonly AesGcmPayloadProtector? _evidenceProtector;
    private readonly ICloudAccessTokenProvider? _cloudTokenProvider;
    private readonly HttpClient? _cloudHttpClient;
    private string _databaseRecoveryStatus => _workspace.RecoveryReport.Status;
    private readonly SemaphoreSlim _manifestVersionGate = new(1, 1);
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly object _operationSync = new();
    private bool _acceptingOperations = true;
    private int _activeOperations;
    private TaskCompletionSource<bool> _operationsDrained = CompletedDrain();
    private int _disposeStarted;
    private CancellationTokenSource? _cloudTurnCancellation;
    private string? _activeCloudTaskId;
    private Task? _outboxTask;
    private Process? _realWorkerProcess;

    private ClientRuntime(
        ClientSettings settings,
        string workspacePath,
        SqliteWorkspaceStore workspace,
        JsonLineAuditLog auditLog,
        AesGcmPayloadProtector evidenceProtector,
        EcdsaP256PayloadSigner approvalSigner,
        ICloudAccessTokenProvider? cloudTokenProvider)
    {
        _settings = settings;
        WorkspacePath = workspacePath;
        _workspace = workspace;
        _auditLog = auditLog;
        _evidenceProtector = evidenceProtector;
        _evidenceStore = new SqliteEvidenceStore(workspace, evidenceProtector);
        _checkpointStore = new ProtectedLocalJsonStore(evidenceProtector, "zenrerio-client-checkpoint-v1");
        _approvalSigner = approvalSigner;
        _cloudTokenProvider = cloudTokenProvider;
        _cloudHttpClient = new HttpClient(new BearerTokenHandler(cloudTokenProvider) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = new Uri(ZenrerioCloudEndpoint.Resolve(settings.CloudEndpoint)),
            Timeout = TimeSpan.FromMinutes(15)
        };
    }

    /// <summary>
    /// 打开工作区（数据库、审计日志、密钥），在 Windows 上启动 Worker，开始投递 Outbox，
    /// 并按保留天数清理过期对话。
    /// </summary>
    public static async Task<ClientRuntime> CreateAsync(
        ClientSettings settings,
        string workspacePath,
        CancellationToken cancellationToken = default)
    {
        workspacePath = Path.GetFullPath(workspacePath);
        Directory.CreateDirectory(workspacePath);
        var workspace = new SqliteWorkspaceStore(Path.Combine(workspacePath, "workspace.db"));
        var auditLog = new JsonLineAuditLog(Path.Combine(workspacePath, "logs", "client-audit.jsonl"));
        var keyDirectory = Path.Combine(workspacePath, "keys");
        AesGcmPayloadProtector protector;
        EcdsaP256PayloadSigner signer;
        ICloudAccessTokenProvider? tokenProvider = null;
        if (OperatingSystem.IsWindows())
        {
            protector = new AesGcmPayloadProtector(new WindowsDpapiEvidenceKeyStore(Path.Combine(keyDirectory, "evidence.key")).GetOrCreateKey());
            signer = new WindowsDpapiSigningKeyStore(Path.Combine(keyDirectory, "approval-signing.key")).GetOrCreateSigner(settings.DeviceId);
            var token = new WindowsDpapiCloudCredentialStore(keyDirectory).TryLoad(CloudCredentialKind.AccessToken);
            tokenProvider = token is null ? null : new StaticCloudAccessTokenProvider(token);
        }
        else
        {
            protector = new AesGcmPayloadProtector(RandomNumberGenerator.GetBytes(32));
            signer = new EcdsaP256PayloadSigner(settings.DeviceId, ECDsa.Create(ECCurve.NamedCurves.nistP256), ownsKey: true);
        }

        var runtime = new ClientRuntime(settings, workspacePath, workspace, auditLog, protector, signer, tokenProvider);
        var worker = runtime.TryStartRealWorker();
        if (worker.Process is not null)
        {
            worker = await runtime.VerifyWorkerStartupAsync(worker.Process, cancellationToken);
            runtime._realWorkerProcess = worker.Process;
        }
        await auditLog.AppendAsync(new AuditEvent(
            DateTimeOffset.UtcNow,
            "INFO",
            "client.started",
            Metadata: new Dictionary<string, object?>
            {
                ["worker_status"] = worker.Status,
                ["worker_error_type"] = worker.ErrorType,
                ["database_recovery_status"] = runtime._databaseRecoveryStatus
            }), cancellationToken);
        var purge = await workspace.PurgeAgentConversationsAsync(
            settings.ProjectId,
            DateTimeOffset.UtcNow.AddDays(-Math.Max(1, settings.AgentConversationRetentionDays)),
            cancellationToken);
        EngineeringCodeDraftStorage.DeleteExports(Path.Combine(workspacePath, "drafts"), purge.EngineeringCodeDrafts);
        runtime._outboxTask = Task.Run(() => runtime.RunOutboxAsync(runtime._shutdown.Token));
        return runtime;
    }

    public ValueTask DisposeAsync() => DisposeCoreAsync();

    /// <summary>
    /// 认领待投递的 Outbox 消息并发往云端；可重试的失败按次数退避，超过上限进入死信。
    /// </summary>
    private async Task RunOutboxAsync(CancellationToken cancellationToken)
    {
        const int MaxAttempts = 8;
        var transport = new CloudAwareOutboxTransport(_cloudHttpClient!, _settings);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (var message in await _journal.ClaimPendingOutboxAsync(16, TimeSpan.FromMinutes(2), cancellationToken))
                {
                    try
                    {
                        await transport.SendAsync(message, cancellationToken);
                        await _journal.MarkOutboxSentAsync(message.Id, message.ClaimToken!, cancellationToken);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        var failure = exception is IOutboxDeliveryFailure deliveryFailure
                            ? new OutboxFailure(deliveryFailure.ErrorCode ?? exception.GetType().Name, exception.Message, deliveryFailure.Retryable)
                            : new OutboxFailure(exception.GetType().Name, exception.Message, exception is HttpRequestException or TimeoutException or IOException);
                        await _journal.MarkOutboxAttemptFailedAsync(
                            message.Id,
                            message.ClaimToken!,
                            MaxAttempts,
                            DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 5 << Math.Min(message.Attempt, 6))),
                            failure,
                            cancellationToken);
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>
    /// 有令牌时为每个请求附加 Bearer 令牌；云端返回 401 时作废该令牌。
    /// </summary>
    private sealed class BearerTokenHandler(ICloudAccessTokenProvider? provider) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (provider is null)
            {
                return await base.SendAsync(request, cancellationToken);
            }
            var token = await provider.GetAccessTokenAsync(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            var response = await base.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                provider.Invalidate(token.Value);
            }
            return response;
        }
    }
}
