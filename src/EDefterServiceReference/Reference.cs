/*
 * Declares a WCF contract for three operations, each returning wsResponse and declaring WSFault as
 * its typed fault, along with the data contracts they exchange. EDefterWSClient implements the
 * same interface by passing each call unchanged to the channel that ClientBase opens for the
 * binding and endpoint given to its constructor.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace EsyaSOAPSignature.EDefterServiceReference
{
    /// <summary>
    /// Client side of the e-ledger web service: the three operations the library calls, their
    /// messages and the fault detail, written by hand like a small service reference.
    /// </summary>
    [ServiceContract(Namespace = EDefterWSClient.Namespace)]
    public interface EDefterWS
    {
        /// <summary>
        /// When the service fails with WSFault detail, the caller gets a
        /// FaultException&lt;WSFault&gt; instead of a wsResponse.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WSFault))]
        wsResponse sendDocumentFile(attachment documentFile);

        [OperationContract]
        [FaultContract(typeof(WSFault))]
        wsResponse getBatchStatus(string paketId);

        [OperationContract]
        [FaultContract(typeof(WSFault))]
        wsResponse receiveDocumentFile(string paketId);
    }

    [DataContract(Namespace = EDefterWSClient.Namespace)]
    public class attachment
    {
        [DataMember]
        public string fileName;
        [DataMember]
        public byte[] binaryData;
    }

    /// <summary>
    /// Result of an operation; attachment is filled only by receiveDocumentFile.
    /// </summary>
    [DataContract(Namespace = EDefterWSClient.Namespace)]
    public class wsResponse
    {
        [DataMember]
        public int code;
        [DataMember]
        public string message;
        [DataMember]
        public attachment attachment;
    }

    [DataContract(Namespace = EDefterWSClient.Namespace)]
    public class WSFault
    {
        [DataMember]
        public int code;
        [DataMember]
        public string message;
    }

    /// <summary>
    /// Every operation wraps the typed ClientBase channel, so the channel is created on the first
    /// call.
    /// </summary>
    public class EDefterWSClient : ClientBase<EDefterWS>, EDefterWS
    {
        /// <summary>
        /// Every contract here uses this namespace, so it qualifies every operation and element
        /// name in the messages.
        /// </summary>
        public const string Namespace = "http://edefter.gib.gov.tr/ws";

        /// <summary>
        /// Binding and address must be passed in, because this constructor takes no endpoint from
        /// configuration.
        /// </summary>
        public EDefterWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public wsResponse sendDocumentFile(attachment documentFile)
        {
            return Channel.sendDocumentFile(documentFile);
        }

        public wsResponse getBatchStatus(string paketId)
        {
            return Channel.getBatchStatus(paketId);
        }

        public wsResponse receiveDocumentFile(string paketId)
        {
            return Channel.receiveDocumentFile(paketId);
        }
    }
}
