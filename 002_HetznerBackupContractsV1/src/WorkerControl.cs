using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace HetznerBackup.Contracts.V1;

/// <summary>The WorkerControl service of Protos/worker.proto: its methods, the client and the server base.</summary>
public static class WorkerControl
{
    private const string ServiceName = "hetznerbackup.v1.WorkerControl";

    private static readonly Method<PingRequest, PingReply> __Method_Ping = Create<PingRequest, PingReply>(MethodType.Unary, "Ping");
    private static readonly Method<Empty, ListConnectionsReply> __Method_ListConnections = Create<Empty, ListConnectionsReply>(MethodType.Unary, "ListConnections");
    private static readonly Method<CreateConnectionRequest, CreateConnectionReply> __Method_CreateConnection = Create<CreateConnectionRequest, CreateConnectionReply>(MethodType.Unary, "CreateConnection");
    private static readonly Method<IdRequest, Empty> __Method_DeleteConnection = Create<IdRequest, Empty>(MethodType.Unary, "DeleteConnection");
    private static readonly Method<ProbeProtocolsRequest, ProbeProtocolsReply> __Method_ProbeProtocols = Create<ProbeProtocolsRequest, ProbeProtocolsReply>(MethodType.Unary, "ProbeProtocols");
    private static readonly Method<Empty, ListJobsReply> __Method_ListJobs = Create<Empty, ListJobsReply>(MethodType.Unary, "ListJobs");
    private static readonly Method<SaveJobRequest, JobInfo> __Method_SaveJob = Create<SaveJobRequest, JobInfo>(MethodType.Unary, "SaveJob");
    private static readonly Method<IdRequest, Empty> __Method_DeleteJob = Create<IdRequest, Empty>(MethodType.Unary, "DeleteJob");
    private static readonly Method<RunJobNowRequest, RunJobNowReply> __Method_RunJobNow = Create<RunJobNowRequest, RunJobNowReply>(MethodType.Unary, "RunJobNow");
    private static readonly Method<ArchiveInventoryRequest, ArchiveInventoryReply> __Method_GetArchiveInventory = Create<ArchiveInventoryRequest, ArchiveInventoryReply>(MethodType.Unary, "GetArchiveInventory");
    private static readonly Method<AdoptArchivesRequest, AdoptArchivesReply> __Method_AdoptArchives = Create<AdoptArchivesRequest, AdoptArchivesReply>(MethodType.Unary, "AdoptArchives");
    private static readonly Method<IdRequest, Empty> __Method_CancelJob = Create<IdRequest, Empty>(MethodType.Unary, "CancelJob");
    private static readonly Method<ListRunsRequest, ListRunsReply> __Method_ListRuns = Create<ListRunsRequest, ListRunsReply>(MethodType.Unary, "ListRuns");
    private static readonly Method<BrowseRemoteRequest, BrowseRemoteReply> __Method_BrowseRemote = Create<BrowseRemoteRequest, BrowseRemoteReply>(MethodType.Unary, "BrowseRemote");
    private static readonly Method<BrowseLocalRequest, BrowseLocalReply> __Method_BrowseLocal = Create<BrowseLocalRequest, BrowseLocalReply>(MethodType.Unary, "BrowseLocal");
    private static readonly Method<IdRequest, ListRestorePointsReply> __Method_ListRestorePoints = Create<IdRequest, ListRestorePointsReply>(MethodType.Unary, "ListRestorePoints");
    private static readonly Method<BrowseRestorePointRequest, BrowseRemoteReply> __Method_BrowseRestorePoint = Create<BrowseRestorePointRequest, BrowseRemoteReply>(MethodType.Unary, "BrowseRestorePoint");
    private static readonly Method<RestoreRequest, RestoreReply> __Method_Restore = Create<RestoreRequest, RestoreReply>(MethodType.Unary, "Restore");
    private static readonly Method<Empty, SettingsInfo> __Method_GetSettings = Create<Empty, SettingsInfo>(MethodType.Unary, "GetSettings");
    private static readonly Method<SetPausedRequest, Empty> __Method_SetPaused = Create<SetPausedRequest, Empty>(MethodType.Unary, "SetPaused");
    private static readonly Method<Empty, WorkerEvent> __Method_StreamEvents = Create<Empty, WorkerEvent>(MethodType.ServerStreaming, "StreamEvents");

    private static Method<TRequest, TReply> Create<TRequest, TReply>(MethodType type, string name)
        where TRequest : class, IMessage<TRequest>, new()
        where TReply : class, IMessage<TReply>, new() =>
        new(type, ServiceName, name, Marshal<TRequest>(), Marshal<TReply>());

    private static Marshaller<TMessage> Marshal<TMessage>()
        where TMessage : class, IMessage<TMessage>, new()
    {
        var parser = new MessageParser<TMessage>(() => new TMessage());
        return Marshallers.Create(message => message.ToByteArray(), parser.ParseFrom);
    }

    /// <summary>What the worker serves; each call it does not override answers Unimplemented.</summary>
    [BindServiceMethod(typeof(WorkerControl), "BindService")]
    public abstract class WorkerControlBase
    {
        public virtual Task<PingReply> Ping(PingRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ListConnectionsReply> ListConnections(Empty request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<CreateConnectionReply> CreateConnection(CreateConnectionRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<Empty> DeleteConnection(IdRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ProbeProtocolsReply> ProbeProtocols(ProbeProtocolsRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ListJobsReply> ListJobs(Empty request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<JobInfo> SaveJob(SaveJobRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<Empty> DeleteJob(IdRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<RunJobNowReply> RunJobNow(RunJobNowRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ArchiveInventoryReply> GetArchiveInventory(ArchiveInventoryRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<AdoptArchivesReply> AdoptArchives(AdoptArchivesRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<Empty> CancelJob(IdRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ListRunsReply> ListRuns(ListRunsRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<BrowseRemoteReply> BrowseRemote(BrowseRemoteRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<BrowseLocalReply> BrowseLocal(BrowseLocalRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ListRestorePointsReply> ListRestorePoints(IdRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<BrowseRemoteReply> BrowseRestorePoint(BrowseRestorePointRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<RestoreReply> Restore(RestoreRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<SettingsInfo> GetSettings(Empty request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<Empty> SetPaused(SetPausedRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task StreamEvents(Empty request, IServerStreamWriter<WorkerEvent> responseStream, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    /// <summary>Also called with no service, to discover the methods alone.</summary>
    public static void BindService(ServiceBinderBase binder, WorkerControlBase? serviceImpl)
    {
        binder.AddMethod(__Method_Ping, serviceImpl is null ? null : new UnaryServerMethod<PingRequest, PingReply>(serviceImpl.Ping));
        binder.AddMethod(__Method_ListConnections, serviceImpl is null ? null : new UnaryServerMethod<Empty, ListConnectionsReply>(serviceImpl.ListConnections));
        binder.AddMethod(__Method_CreateConnection, serviceImpl is null ? null : new UnaryServerMethod<CreateConnectionRequest, CreateConnectionReply>(serviceImpl.CreateConnection));
        binder.AddMethod(__Method_DeleteConnection, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, Empty>(serviceImpl.DeleteConnection));
        binder.AddMethod(__Method_ProbeProtocols, serviceImpl is null ? null : new UnaryServerMethod<ProbeProtocolsRequest, ProbeProtocolsReply>(serviceImpl.ProbeProtocols));
        binder.AddMethod(__Method_ListJobs, serviceImpl is null ? null : new UnaryServerMethod<Empty, ListJobsReply>(serviceImpl.ListJobs));
        binder.AddMethod(__Method_SaveJob, serviceImpl is null ? null : new UnaryServerMethod<SaveJobRequest, JobInfo>(serviceImpl.SaveJob));
        binder.AddMethod(__Method_DeleteJob, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, Empty>(serviceImpl.DeleteJob));
        binder.AddMethod(__Method_RunJobNow, serviceImpl is null ? null : new UnaryServerMethod<RunJobNowRequest, RunJobNowReply>(serviceImpl.RunJobNow));
        binder.AddMethod(__Method_GetArchiveInventory, serviceImpl is null ? null : new UnaryServerMethod<ArchiveInventoryRequest, ArchiveInventoryReply>(serviceImpl.GetArchiveInventory));
        binder.AddMethod(__Method_AdoptArchives, serviceImpl is null ? null : new UnaryServerMethod<AdoptArchivesRequest, AdoptArchivesReply>(serviceImpl.AdoptArchives));
        binder.AddMethod(__Method_CancelJob, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, Empty>(serviceImpl.CancelJob));
        binder.AddMethod(__Method_ListRuns, serviceImpl is null ? null : new UnaryServerMethod<ListRunsRequest, ListRunsReply>(serviceImpl.ListRuns));
        binder.AddMethod(__Method_BrowseRemote, serviceImpl is null ? null : new UnaryServerMethod<BrowseRemoteRequest, BrowseRemoteReply>(serviceImpl.BrowseRemote));
        binder.AddMethod(__Method_BrowseLocal, serviceImpl is null ? null : new UnaryServerMethod<BrowseLocalRequest, BrowseLocalReply>(serviceImpl.BrowseLocal));
        binder.AddMethod(__Method_ListRestorePoints, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, ListRestorePointsReply>(serviceImpl.ListRestorePoints));
        binder.AddMethod(__Method_BrowseRestorePoint, serviceImpl is null ? null : new UnaryServerMethod<BrowseRestorePointRequest, BrowseRemoteReply>(serviceImpl.BrowseRestorePoint));
        binder.AddMethod(__Method_Restore, serviceImpl is null ? null : new UnaryServerMethod<RestoreRequest, RestoreReply>(serviceImpl.Restore));
        binder.AddMethod(__Method_GetSettings, serviceImpl is null ? null : new UnaryServerMethod<Empty, SettingsInfo>(serviceImpl.GetSettings));
        binder.AddMethod(__Method_SetPaused, serviceImpl is null ? null : new UnaryServerMethod<SetPausedRequest, Empty>(serviceImpl.SetPaused));
        binder.AddMethod(__Method_StreamEvents, serviceImpl is null ? null : new ServerStreamingServerMethod<Empty, WorkerEvent>(serviceImpl.StreamEvents));
    }

    public class WorkerControlClient : ClientBase<WorkerControlClient>
    {
        public WorkerControlClient(ChannelBase channel) : base(channel)
        {
        }

        private WorkerControlClient(ClientBaseConfiguration configuration) : base(configuration)
        {
        }

        public AsyncUnaryCall<PingReply> PingAsync(PingRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default) =>
            PingAsync(request, new CallOptions(headers, deadline, cancellationToken));


        public AsyncUnaryCall<PingReply> PingAsync(PingRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_Ping, null, options, request);

        public AsyncUnaryCall<ListConnectionsReply> ListConnectionsAsync(Empty request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_ListConnections, null, options, request);

        public AsyncUnaryCall<CreateConnectionReply> CreateConnectionAsync(CreateConnectionRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_CreateConnection, null, options, request);

        public AsyncUnaryCall<Empty> DeleteConnectionAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_DeleteConnection, null, options, request);

        public AsyncUnaryCall<ProbeProtocolsReply> ProbeProtocolsAsync(ProbeProtocolsRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_ProbeProtocols, null, options, request);

        public AsyncUnaryCall<ListJobsReply> ListJobsAsync(Empty request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_ListJobs, null, options, request);

        public AsyncUnaryCall<JobInfo> SaveJobAsync(SaveJobRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_SaveJob, null, options, request);

        public AsyncUnaryCall<Empty> DeleteJobAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_DeleteJob, null, options, request);

        public AsyncUnaryCall<RunJobNowReply> RunJobNowAsync(RunJobNowRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_RunJobNow, null, options, request);

        public AsyncUnaryCall<ArchiveInventoryReply> GetArchiveInventoryAsync(ArchiveInventoryRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_GetArchiveInventory, null, options, request);

        public AsyncUnaryCall<AdoptArchivesReply> AdoptArchivesAsync(AdoptArchivesRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_AdoptArchives, null, options, request);

        public AsyncUnaryCall<Empty> CancelJobAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_CancelJob, null, options, request);

        public AsyncUnaryCall<ListRunsReply> ListRunsAsync(ListRunsRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_ListRuns, null, options, request);

        public AsyncUnaryCall<BrowseRemoteReply> BrowseRemoteAsync(BrowseRemoteRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_BrowseRemote, null, options, request);

        public AsyncUnaryCall<BrowseLocalReply> BrowseLocalAsync(BrowseLocalRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_BrowseLocal, null, options, request);

        public AsyncUnaryCall<ListRestorePointsReply> ListRestorePointsAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_ListRestorePoints, null, options, request);

        public AsyncUnaryCall<BrowseRemoteReply> BrowseRestorePointAsync(BrowseRestorePointRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_BrowseRestorePoint, null, options, request);

        public AsyncUnaryCall<RestoreReply> RestoreAsync(RestoreRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_Restore, null, options, request);

        public AsyncUnaryCall<SettingsInfo> GetSettingsAsync(Empty request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_GetSettings, null, options, request);

        public AsyncUnaryCall<Empty> SetPausedAsync(SetPausedRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(__Method_SetPaused, null, options, request);

        public AsyncServerStreamingCall<WorkerEvent> StreamEvents(Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default) =>
            StreamEvents(request, new CallOptions(headers, deadline, cancellationToken));

        public AsyncServerStreamingCall<WorkerEvent> StreamEvents(Empty request, CallOptions options) =>
            CallInvoker.AsyncServerStreamingCall(__Method_StreamEvents, null, options, request);

        protected override WorkerControlClient NewInstance(ClientBaseConfiguration configuration) => new(configuration);
    }
}
