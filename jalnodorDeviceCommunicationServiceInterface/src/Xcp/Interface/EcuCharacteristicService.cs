#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace jalnodor.DeviceCommunicationService.Xcp.Interface;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
public static class EcuCharacteristicService
{
    static readonly string __ServiceName = "EcuCharacteristicService";

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
        #if !GRPC_DISABLE_FAST_SERIALIZATION
        if (message is global::Google.Protobuf.IBufferMessage)
        {
            context.SetPayloadLength(message.CalculateSize());
            global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
            context.Complete();
            return;
        }
        #endif
        context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
        public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
        #if !GRPC_DISABLE_FAST_SERIALIZATION
        if (__Helper_MessageCache<T>.IsBufferMessage)
        {
            return parser.ParseFrom(context.PayloadAsReadOnlySequence());
        }
        #endif
        return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest> __Marshaller_ReadCharacteristicsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse> __Marshaller_ReadCharacteristicsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest> __Marshaller_WriteCharacteristicsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse> __Marshaller_WriteCharacteristicsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest> __Marshaller_DiscoverRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse> __Marshaller_DiscoverResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse.Parser));

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse> __Method_ReadCharacteristics = new grpc::Method<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReadCharacteristics",
        __Marshaller_ReadCharacteristicsRequest,
        __Marshaller_ReadCharacteristicsResponse);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse> __Method_WriteCharacteristics = new grpc::Method<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "WriteCharacteristics",
        __Marshaller_WriteCharacteristicsRequest,
        __Marshaller_WriteCharacteristicsResponse);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse> __Method_Discover = new grpc::Method<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Discover",
        __Marshaller_DiscoverRequest,
        __Marshaller_DiscoverResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
        get { return global::jalnodor.DeviceCommunicationService.Xcp.Interface.EcuCharacteristicServiceReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of EcuCharacteristicService</summary>
    [grpc::BindServiceMethod(typeof(EcuCharacteristicService), "BindService")]
    public abstract class EcuCharacteristicServiceBase
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::System.Threading.Tasks.Task<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse> ReadCharacteristics(global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest request, grpc::ServerCallContext context)
        {
            throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::System.Threading.Tasks.Task<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse> WriteCharacteristics(global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest request, grpc::ServerCallContext context)
        {
            throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::System.Threading.Tasks.Task<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse> Discover(global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest request, grpc::ServerCallContext context)
        {
            throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
        }

    }

    /// <summary>Client for EcuCharacteristicService</summary>
    public class EcuCharacteristicServiceClient : grpc::ClientBase<EcuCharacteristicServiceClient>
    {
        /// <summary>Creates a new client for EcuCharacteristicService</summary>
        /// <param name="channel">The channel to use to make remote calls.</param>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public EcuCharacteristicServiceClient(grpc::ChannelBase channel) : base(channel)
        {
        }
        /// <summary>Creates a new client for EcuCharacteristicService that uses a custom <c>CallInvoker</c>.</summary>
        /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public EcuCharacteristicServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
        {
        }
        /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        protected EcuCharacteristicServiceClient() : base()
        {
        }
        /// <summary>Protected constructor to allow creation of configured clients.</summary>
        /// <param name="configuration">The client configuration.</param>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        protected EcuCharacteristicServiceClient(ClientBaseConfiguration configuration) : base(configuration)
        {
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse ReadCharacteristics(global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return ReadCharacteristics(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse ReadCharacteristics(global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest request, grpc::CallOptions options)
        {
            return CallInvoker.BlockingUnaryCall(__Method_ReadCharacteristics, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse> ReadCharacteristicsAsync(global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return ReadCharacteristicsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse> ReadCharacteristicsAsync(global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest request, grpc::CallOptions options)
        {
            return CallInvoker.AsyncUnaryCall(__Method_ReadCharacteristics, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse WriteCharacteristics(global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return WriteCharacteristics(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse WriteCharacteristics(global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest request, grpc::CallOptions options)
        {
            return CallInvoker.BlockingUnaryCall(__Method_WriteCharacteristics, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse> WriteCharacteristicsAsync(global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return WriteCharacteristicsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse> WriteCharacteristicsAsync(global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest request, grpc::CallOptions options)
        {
            return CallInvoker.AsyncUnaryCall(__Method_WriteCharacteristics, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse Discover(global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return Discover(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse Discover(global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest request, grpc::CallOptions options)
        {
            return CallInvoker.BlockingUnaryCall(__Method_Discover, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse> DiscoverAsync(global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return DiscoverAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse> DiscoverAsync(global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest request, grpc::CallOptions options)
        {
            return CallInvoker.AsyncUnaryCall(__Method_Discover, null, options, request);
        }
        /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
        protected override EcuCharacteristicServiceClient NewInstance(ClientBaseConfiguration configuration)
        {
            return new EcuCharacteristicServiceClient(configuration);
        }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(EcuCharacteristicServiceBase serviceImpl)
    {
        return grpc::ServerServiceDefinition.CreateBuilder()
              .AddMethod(__Method_ReadCharacteristics, serviceImpl.ReadCharacteristics)
              .AddMethod(__Method_WriteCharacteristics, serviceImpl.WriteCharacteristics)
              .AddMethod(__Method_Discover, serviceImpl.Discover).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, EcuCharacteristicServiceBase serviceImpl)
    {
        serviceBinder.AddMethod(__Method_ReadCharacteristics, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.ReadCharacteristicsResponse>(serviceImpl.ReadCharacteristics));
        serviceBinder.AddMethod(__Method_WriteCharacteristics, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.WriteCharacteristicsResponse>(serviceImpl.WriteCharacteristics));
        serviceBinder.AddMethod(__Method_Discover, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverRequest, global::jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse>(serviceImpl.Discover));
    }

}
#endregion
