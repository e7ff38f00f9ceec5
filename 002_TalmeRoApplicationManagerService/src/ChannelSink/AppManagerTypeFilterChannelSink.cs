/*
 * Screens incoming binary remoting requests against a fixed list of allowed types before the
 * normal formatter sink sees them. The provider builds a chain with this filter sink first, then a
 * BinaryServerFormatterSink, then whatever sink the next provider created. For each request the
 * filter buffers the stream and deserializes it once with a formatter whose binder throws on any
 * type not listed. It then rewinds the buffer and hands the same bytes on. A request that is
 * rejected or fails is answered with a serialized ReturnMessage carrying the exception instead of
 * being forwarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;

namespace TalmeRo.ApplicationManager.Service.ChannelSink
{
    public class AppManagerTypeFilterChannelSink : IServerChannelSink
    {
        /// <summary>
        /// When built by the provider below this is always a BinaryServerFormatterSink, which
        /// receives the request bytes after screening.
        /// </summary>
        private IServerChannelSink nextSink;

        public AppManagerTypeFilterChannelSink( IServerChannelSink nextSink, IChannelReceiver receiver )
        {
            this.nextSink = nextSink;
            if ( receiver == null )
            {
                throw new System.ArgumentNullException( nameof( receiver ) );
            }
        }

        /// <summary>
        /// Every formatter made here gets the allow-list binder, so all deserialization through it
        /// is checked; TypesAlways writes type information for every member.
        /// </summary>
        internal static BinaryFormatter CreateBinaryFormatter()
        {
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            binaryFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
            binaryFormatter.Binder = new AppManagerTypeFilterSerializationBinder();
            binaryFormatter.FilterLevel = TypeFilterLevel.Full;
            binaryFormatter.TypeFormat = FormatterTypeStyle.TypesAlways;
            binaryFormatter.Context = new StreamingContext( StreamingContextStates.Other );
            return binaryFormatter;
        }

        internal static IMessage DeserializeBinaryRequestMessage( string objectUri, Stream inputStream )
        {
            // The header handler ignores the incoming headers and returns objectUri, so the
            // rebuilt message is addressed to the URI taken from the transport headers.
            return (IMessage)CreateBinaryFormatter().Deserialize( inputStream, ( Header[] headers ) => { return objectUri; } );
        }

        internal static Stream SerializeBinaryMessage( IMessage msg )
        {
            MemoryStream mem = new MemoryStream();
            BinaryFormatter bin = CreateBinaryFormatter();
            bin.SurrogateSelector = new RemotingSurrogateSelector();
            bin.Serialize( mem, msg, null );
            mem.Position = 0;
            return mem;
        }

        public ServerProcessing ProcessMessage( IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders,
            Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream )
        {
            if ( requestStream == null )
            {
                throw new ArgumentNullException( nameof( requestStream ) );
            }

            if ( requestHeaders == null )
            {
                throw new ArgumentNullException( nameof( requestHeaders ) );
            }

            try
            {
                using ( MemoryStream inputStream = new MemoryStream() )
                {
                    // The incoming stream is copied to memory because it must be read twice: once
                    // for screening and once by the next sink.
                    requestStream.CopyTo( inputStream );
                    inputStream.Position = 0;
                    // The result is discarded; the call exists so the binder throws
                    // SecurityException on any disallowed type before the request goes further.
                    DeserializeBinaryRequestMessage( (string)requestHeaders[ "__RequestUri" ], inputStream );
                    // Without this rewind the next sink would start at the end of the buffer and
                    // read nothing.
                    inputStream.Position = 0;

                    // Passing null as the message makes the BinaryServerFormatterSink deserialize
                    // the request itself from the rewound stream. The using block disposes the
                    // buffer once this call returns, so the next sink must finish reading it
                    // within the call.
                    return nextSink.ProcessMessage( sinkStack, null, requestHeaders, inputStream, out responseMsg, out responseHeaders, out responseStream );
                }
            }
            catch ( Exception ex )
            {
                // Any exception, whether a SecurityException from the binder or a failure further
                // down the chain, becomes a ReturnMessage that is serialized as the reply and
                // reported as Complete.
                responseMsg = new ReturnMessage( ex, null );
                responseStream = SerializeBinaryMessage( responseMsg );
                responseStream.Position = 0;
                responseHeaders = new TransportHeaders();
                return ServerProcessing.Complete;
            }
        }

        public void AsyncProcessResponse( IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream )
        {
            // This sink only handles requests synchronously, so asynchronous responses are not
            // supported.
            throw new NotSupportedException();
        }

        public Stream GetResponseStream( IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers )
        {
            throw new NotSupportedException();
        }

        public IServerChannelSink NextChannelSink => this.nextSink;
        public IDictionary Properties => null;
    }

    public class AppManagerTypeFilterFormatterSinkProvider : IServerFormatterSinkProvider
    {
        public IServerChannelSinkProvider Next { get; set; }

        /// <summary>
        /// No channel data is published.
        /// </summary>
        public void GetChannelData( IChannelDataStore channelData )
        {
        }

        public IServerChannelSink CreateSink( IChannelReceiver channel )
        {
            if ( channel == null )
            {
                throw new System.ArgumentNullException( nameof( channel ) );
            }

            IServerChannelSink nextSink = null;
            if ( Next != null )
            {
                nextSink = Next.CreateSink( channel );
            }


            // The chain order is this filter, then the binary formatter sink, then the next
            // provider's sink, which is null when Next is unset.
            return new AppManagerTypeFilterChannelSink( new BinaryServerFormatterSink( BinaryServerFormatterSink.Protocol.Other, nextSink, channel ), channel );
        }
    }

    internal class AppManagerTypeFilterSerializationBinder : SerializationBinder
    {
        private struct AssemblyTypeTuple
        {
            public string AssemblyName { get; }
            public string TypeName { get; }

            /// <summary>
            /// The constructor takes the type name first and the assembly name second, the reverse
            /// of the property order.
            /// </summary>
            public AssemblyTypeTuple( string typeName, string assemblyName )
            {
                this.AssemblyName = assemblyName;
                this.TypeName = typeName;
            }
        }

        /// <summary>
        /// Most entries build the core library's simple name and version at run time, so only the
        /// culture and key token are fixed text. The generic List entry must include its full
        /// bracketed argument in the type name to match.
        /// </summary>
        private static List<AssemblyTypeTuple> allowedTypes = new List<AssemblyTypeTuple>()
        {
            new AssemblyTypeTuple( "System.Runtime.Remoting.TypeInfo", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
            new AssemblyTypeTuple( "System.Runtime.Remoting.ChannelInfo", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
            new AssemblyTypeTuple( "System.Runtime.Remoting.Channels.CrossAppDomainData", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
            new AssemblyTypeTuple( "System.Runtime.Remoting.Messaging.LogicalCallContext", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
            new AssemblyTypeTuple( "System.Runtime.Remoting.ObjRef", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),

            new AssemblyTypeTuple( "System.Runtime.Remoting.Channels.ChannelDataStore", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
            new AssemblyTypeTuple( "TalmeRo.ApplicationManager.Common.MutexRequest", "TalmeRo.ApplicationManager.Common, Version=2.0.0.0, Culture=neutral, PublicKeyToken=4f570df270576350"),
            new AssemblyTypeTuple( "System.Security.Cryptography.X509Certificates.X509Certificate2", "System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" ),
            new AssemblyTypeTuple( "System.Collections.Generic.List`1[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]", $@"{typeof(string).Assembly.GetName().Name}, Version={typeof(string).Assembly.GetName().Version}, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
        };

        /// <summary>
        /// Both names must equal an entry exactly, with case-sensitive comparison. Returning null
        /// leaves type loading to the formatter's default resolution. Any other type throws, which
        /// aborts the whole deserialization.
        /// </summary>
        public override Type BindToType( string assemblyName, string typeName )
        {
            // Allow only the known types used in application manager client calls.
            if ( allowedTypes.Any( entry => entry.AssemblyName == assemblyName && entry.TypeName == typeName ) )
                return null;

            throw new SecurityException( $"Type not allowed to deserialize. {typeName}" );
        }
    }
}
