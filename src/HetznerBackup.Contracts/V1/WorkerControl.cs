/*
 * Describes the gRPC service the worker exposes and provides both ends of it. Each RPC is a static
 * Method descriptor, built once from the service name, the method name and a pair of protobuf
 * marshallers. On the server side, an abstract base holds the virtual handlers, and BindService
 * hands them to a gRPC binder. On the client side, each call becomes a CallInvoker invocation on
 * the same descriptors, so the route and the request and reply types of every call agree at both
 * ends. Every call is unary except StreamEvents, which streams WorkerEvent messages from the
 * worker to the caller.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace HetznerBackup.Contracts.V1;

/// <summary>The WorkerControl service of Protos/worker.proto: its methods, the client and the server base.</summary>
public static class WorkerControl
{
    /// <summary>
    /// Forms the route of every call as /hetznerbackup.v1.WorkerControl/&lt;method&gt;, for example
    /// /hetznerbackup.v1.WorkerControl/Ping. A client and a server built with different values here
    /// cannot reach each other's methods.
    /// </summary>
    private const string ServiceName = "hetznerbackup.v1.WorkerControl";

    /// <summary>
    /// The method name and both message types must be identical on client and server, because the
    /// bytes on the wire carry no type information of their own.
    /// </summary>
    private static readonly Method<PingRequest, PingReply> PingMethod = Create<PingRequest, PingReply>(MethodType.Unary, "Ping");
    private static readonly Method<Empty, ListConnectionsReply> ListConnectionsMethod = Create<Empty, ListConnectionsReply>(MethodType.Unary, "ListConnections");
    private static readonly Method<CreateConnectionRequest, CreateConnectionReply> CreateConnectionMethod = Create<CreateConnectionRequest, CreateConnectionReply>(MethodType.Unary, "CreateConnection");
    /// <summary>
    /// DeleteConnection, DeleteJob, CancelJob and ListRestorePoints all take IdRequest, so only the
    /// method name in the route tells these calls apart.
    /// </summary>
    private static readonly Method<IdRequest, Empty> DeleteConnectionMethod = Create<IdRequest, Empty>(MethodType.Unary, "DeleteConnection");
    private static readonly Method<ProbeProtocolsRequest, ProbeProtocolsReply> ProbeProtocolsMethod = Create<ProbeProtocolsRequest, ProbeProtocolsReply>(MethodType.Unary, "ProbeProtocols");
    private static readonly Method<Empty, ListJobsReply> ListJobsMethod = Create<Empty, ListJobsReply>(MethodType.Unary, "ListJobs");
    private static readonly Method<SaveJobRequest, JobInfo> SaveJobMethod = Create<SaveJobRequest, JobInfo>(MethodType.Unary, "SaveJob");
    private static readonly Method<IdRequest, Empty> DeleteJobMethod = Create<IdRequest, Empty>(MethodType.Unary, "DeleteJob");
    private static readonly Method<RunJobNowRequest, RunJobNowReply> RunJobNowMethod = Create<RunJobNowRequest, RunJobNowReply>(MethodType.Unary, "RunJobNow");
    private static readonly Method<ArchiveInventoryRequest, ArchiveInventoryReply> GetArchiveInventoryMethod = Create<ArchiveInventoryRequest, ArchiveInventoryReply>(MethodType.Unary, "GetArchiveInventory");
    private static readonly Method<AdoptArchivesRequest, AdoptArchivesReply> AdoptArchivesMethod = Create<AdoptArchivesRequest, AdoptArchivesReply>(MethodType.Unary, "AdoptArchives");
    private static readonly Method<IdRequest, Empty> CancelJobMethod = Create<IdRequest, Empty>(MethodType.Unary, "CancelJob");
    private static readonly Method<ListRunsRequest, ListRunsReply> ListRunsMethod = Create<ListRunsRequest, ListRunsReply>(MethodType.Unary, "ListRuns");
    private static readonly Method<BrowseRemoteRequest, BrowseRemoteReply> BrowseRemoteMethod = Create<BrowseRemoteRequest, BrowseRemoteReply>(MethodType.Unary, "BrowseRemote");
    private static readonly Method<IdRequest, ListRestorePointsReply> ListRestorePointsMethod = Create<IdRequest, ListRestorePointsReply>(MethodType.Unary, "ListRestorePoints");
    /// <summary>
    /// BrowseRemote and BrowseRestorePoint both reply with BrowseRemoteReply.
    /// </summary>
    private static readonly Method<BrowseRestorePointRequest, BrowseRemoteReply> BrowseRestorePointMethod = Create<BrowseRestorePointRequest, BrowseRemoteReply>(MethodType.Unary, "BrowseRestorePoint");
    private static readonly Method<RestoreRequest, RestoreReply> RestoreMethod = Create<RestoreRequest, RestoreReply>(MethodType.Unary, "Restore");
    private static readonly Method<Empty, SettingsInfo> GetSettingsMethod = Create<Empty, SettingsInfo>(MethodType.Unary, "GetSettings");
    private static readonly Method<SetPausedRequest, Empty> SetPausedMethod = Create<SetPausedRequest, Empty>(MethodType.Unary, "SetPaused");
    /// <summary>
    /// The only server-streaming call. One Empty request opens a stream of WorkerEvent replies that
    /// lasts until the server's handler finishes or the call ends.
    /// </summary>
    private static readonly Method<Empty, WorkerEvent> StreamEventsMethod = Create<Empty, WorkerEvent>(MethodType.ServerStreaming, "StreamEvents");

    /// <summary>
    /// Builds one descriptor. The constraints are what MessageParser needs to make empty instances,
    /// so every request and reply type must be a class with a public parameterless constructor that
    /// implements IMessage of itself.
    /// </summary>
    private static Method<TRequest, TReply> Create<TRequest, TReply>(MethodType type, string name)
        where TRequest : class, IMessage<TRequest>, new()
        where TReply : class, IMessage<TReply>, new() =>
        new(type, ServiceName, name, Marshal<TRequest>(), Marshal<TReply>());

    /// <summary>
    /// Called twice per descriptor, once for the request type and once for the reply type, making a
    /// fresh parser each time.
    /// </summary>
    private static Marshaller<TMessage> Marshal<TMessage>()
        where TMessage : class, IMessage<TMessage>, new()
    {
        // The factory gives ParseFrom a new empty message to merge the incoming bytes into, so
        // parsing rests on each type's own MergeFrom.
        var parser = new MessageParser<TMessage>(() => new TMessage());
        // ToByteArray sizes its buffer from CalculateSize and then calls WriteTo, so those two
        // must agree for a message to be sent.
        return Marshallers.Create(message => message.ToByteArray(), parser.ParseFrom);
    }

    /// <summary>What the worker serves; each call it does not override answers Unimplemented.</summary>
    [BindServiceMethod(typeof(WorkerControl), "BindService")]
    public abstract class WorkerControlBase
    {
        /// <summary>
        /// Each handler throws synchronously rather than returning a faulted task. gRPC turns the
        /// RpcException into an Unimplemented status for the caller, with an empty detail text.
        /// </summary>
        public virtual Task<PingReply> Ping(PingRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<ListConnectionsReply> ListConnections(Empty request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        public virtual Task<CreateConnectionReply> CreateConnection(CreateConnectionRequest request, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));

        /// <summary>
        /// Replies with Empty, so a caller learns of a failure only through the call's status.
        /// </summary>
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

        /// <summary>
        /// Unlike the unary handlers, this returns a plain Task and writes each event to
        /// responseStream. The stream stays open until that task completes, and context's
        /// cancellation token tells the handler when the caller has gone.
        /// </summary>
        public virtual Task StreamEvents(Empty request, IServerStreamWriter<WorkerEvent> responseStream, ServerCallContext context) =>
            throw new RpcException(new Status(StatusCode.Unimplemented, ""));
    }

    /// <summary>Also called with no service, to discover the methods alone.</summary>
    public static void BindService(ServiceBinderBase binder, WorkerControlBase? serviceImpl)
    {
        // With a null serviceImpl, each descriptor is registered with a null handler. Otherwise
        // each delegate is bound to this instance's virtual method, so a subclass override is what
        // runs.
        binder.AddMethod(PingMethod, serviceImpl is null ? null : new UnaryServerMethod<PingRequest, PingReply>(serviceImpl.Ping));
        binder.AddMethod(ListConnectionsMethod, serviceImpl is null ? null : new UnaryServerMethod<Empty, ListConnectionsReply>(serviceImpl.ListConnections));
        binder.AddMethod(CreateConnectionMethod, serviceImpl is null ? null : new UnaryServerMethod<CreateConnectionRequest, CreateConnectionReply>(serviceImpl.CreateConnection));
        binder.AddMethod(DeleteConnectionMethod, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, Empty>(serviceImpl.DeleteConnection));
        binder.AddMethod(ProbeProtocolsMethod, serviceImpl is null ? null : new UnaryServerMethod<ProbeProtocolsRequest, ProbeProtocolsReply>(serviceImpl.ProbeProtocols));
        binder.AddMethod(ListJobsMethod, serviceImpl is null ? null : new UnaryServerMethod<Empty, ListJobsReply>(serviceImpl.ListJobs));
        binder.AddMethod(SaveJobMethod, serviceImpl is null ? null : new UnaryServerMethod<SaveJobRequest, JobInfo>(serviceImpl.SaveJob));
        binder.AddMethod(DeleteJobMethod, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, Empty>(serviceImpl.DeleteJob));
        binder.AddMethod(RunJobNowMethod, serviceImpl is null ? null : new UnaryServerMethod<RunJobNowRequest, RunJobNowReply>(serviceImpl.RunJobNow));
        binder.AddMethod(GetArchiveInventoryMethod, serviceImpl is null ? null : new UnaryServerMethod<ArchiveInventoryRequest, ArchiveInventoryReply>(serviceImpl.GetArchiveInventory));
        binder.AddMethod(AdoptArchivesMethod, serviceImpl is null ? null : new UnaryServerMethod<AdoptArchivesRequest, AdoptArchivesReply>(serviceImpl.AdoptArchives));
        binder.AddMethod(CancelJobMethod, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, Empty>(serviceImpl.CancelJob));
        binder.AddMethod(ListRunsMethod, serviceImpl is null ? null : new UnaryServerMethod<ListRunsRequest, ListRunsReply>(serviceImpl.ListRuns));
        binder.AddMethod(BrowseRemoteMethod, serviceImpl is null ? null : new UnaryServerMethod<BrowseRemoteRequest, BrowseRemoteReply>(serviceImpl.BrowseRemote));
        binder.AddMethod(ListRestorePointsMethod, serviceImpl is null ? null : new UnaryServerMethod<IdRequest, ListRestorePointsReply>(serviceImpl.ListRestorePoints));
        binder.AddMethod(BrowseRestorePointMethod, serviceImpl is null ? null : new UnaryServerMethod<BrowseRestorePointRequest, BrowseRemoteReply>(serviceImpl.BrowseRestorePoint));
        binder.AddMethod(RestoreMethod, serviceImpl is null ? null : new UnaryServerMethod<RestoreRequest, RestoreReply>(serviceImpl.Restore));
        binder.AddMethod(GetSettingsMethod, serviceImpl is null ? null : new UnaryServerMethod<Empty, SettingsInfo>(serviceImpl.GetSettings));
        binder.AddMethod(SetPausedMethod, serviceImpl is null ? null : new UnaryServerMethod<SetPausedRequest, Empty>(serviceImpl.SetPaused));
        // Streaming needs the ServerStreamingServerMethod delegate type, which matches
        // StreamEvents' three-parameter signature. An RPC added above must also be added here, or
        // the server never serves it and callers get Unimplemented.
        binder.AddMethod(StreamEventsMethod, serviceImpl is null ? null : new ServerStreamingServerMethod<Empty, WorkerEvent>(serviceImpl.StreamEvents));
    }

    /// <summary>
    /// Typed wrapper over a channel's CallInvoker. Every call passes the shared descriptor, a null
    /// host so the channel's own target is used, the options and the request.
    /// </summary>
    public class WorkerControlClient : ClientBase<WorkerControlClient>
    {
        /// <summary>
        /// Several clients can share one channel; the channel, not the client, owns the connection.
        /// </summary>
        public WorkerControlClient(ChannelBase channel) : base(channel)
        {
        }

        /// <summary>
        /// Only NewInstance uses this, when ClientBase derives a copy of the client with a changed
        /// configuration.
        /// </summary>
        private WorkerControlClient(ClientBaseConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Only Ping and StreamEvents have this convenience form, which packs headers, deadline and
        /// cancellation into CallOptions. Every other call must be given CallOptions directly.
        /// </summary>
        public AsyncUnaryCall<PingReply> PingAsync(PingRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default) =>
            PingAsync(request, new CallOptions(headers, deadline, cancellationToken));

        /// <summary>
        /// Returns at once; awaiting the call yields the reply or throws an RpcException carrying
        /// the server's status.
        /// </summary>
        public AsyncUnaryCall<PingReply> PingAsync(PingRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(PingMethod, null, options, request);

        /// <summary>
        /// Empty is the protobuf well-known type with no fields, so an empty request encodes to
        /// zero bytes.
        /// </summary>
        public AsyncUnaryCall<ListConnectionsReply> ListConnectionsAsync(Empty request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(ListConnectionsMethod, null, options, request);

        public AsyncUnaryCall<CreateConnectionReply> CreateConnectionAsync(CreateConnectionRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(CreateConnectionMethod, null, options, request);

        public AsyncUnaryCall<Empty> DeleteConnectionAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(DeleteConnectionMethod, null, options, request);

        public AsyncUnaryCall<ProbeProtocolsReply> ProbeProtocolsAsync(ProbeProtocolsRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(ProbeProtocolsMethod, null, options, request);

        public AsyncUnaryCall<ListJobsReply> ListJobsAsync(Empty request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(ListJobsMethod, null, options, request);

        public AsyncUnaryCall<JobInfo> SaveJobAsync(SaveJobRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(SaveJobMethod, null, options, request);

        public AsyncUnaryCall<Empty> DeleteJobAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(DeleteJobMethod, null, options, request);

        public AsyncUnaryCall<RunJobNowReply> RunJobNowAsync(RunJobNowRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(RunJobNowMethod, null, options, request);

        public AsyncUnaryCall<ArchiveInventoryReply> GetArchiveInventoryAsync(ArchiveInventoryRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(GetArchiveInventoryMethod, null, options, request);

        public AsyncUnaryCall<AdoptArchivesReply> AdoptArchivesAsync(AdoptArchivesRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(AdoptArchivesMethod, null, options, request);

        public AsyncUnaryCall<Empty> CancelJobAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(CancelJobMethod, null, options, request);

        public AsyncUnaryCall<ListRunsReply> ListRunsAsync(ListRunsRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(ListRunsMethod, null, options, request);

        public AsyncUnaryCall<BrowseRemoteReply> BrowseRemoteAsync(BrowseRemoteRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(BrowseRemoteMethod, null, options, request);

        public AsyncUnaryCall<ListRestorePointsReply> ListRestorePointsAsync(IdRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(ListRestorePointsMethod, null, options, request);

        public AsyncUnaryCall<BrowseRemoteReply> BrowseRestorePointAsync(BrowseRestorePointRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(BrowseRestorePointMethod, null, options, request);

        public AsyncUnaryCall<RestoreReply> RestoreAsync(RestoreRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(RestoreMethod, null, options, request);

        public AsyncUnaryCall<SettingsInfo> GetSettingsAsync(Empty request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(GetSettingsMethod, null, options, request);

        public AsyncUnaryCall<Empty> SetPausedAsync(SetPausedRequest request, CallOptions options) =>
            CallInvoker.AsyncUnaryCall(SetPausedMethod, null, options, request);

        public AsyncServerStreamingCall<WorkerEvent> StreamEvents(Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default) =>
            StreamEvents(request, new CallOptions(headers, deadline, cancellationToken));

        /// <summary>
        /// Returns as soon as the call starts. The caller reads WorkerEvent items from
        /// ResponseStream until it ends and should dispose the call, which also cancels it if it is
        /// still open.
        /// </summary>
        public AsyncServerStreamingCall<WorkerEvent> StreamEvents(Empty request, CallOptions options) =>
            CallInvoker.AsyncServerStreamingCall(StreamEventsMethod, null, options, request);

        /// <summary>
        /// Must return a WorkerControlClient built from the given configuration, so copies made by
        /// ClientBase keep the typed methods.
        /// </summary>
        protected override WorkerControlClient NewInstance(ClientBaseConfiguration configuration) => new(configuration);
    }
}
