/*
 * Calls the EDefterWSClient proxy for three operations. Each public method prepares its request
 * and picks a binding: MTOM for sending and receiving files, plain text for the status query. Call
 * then creates a fresh proxy and swaps its client credentials for ones holding the card's
 * certificate and the server certificate file. It runs the operation and copies the code, message
 * and attachment into a WsResult.
 */
using EsyaSOAPSignature;
using EsyaSOAPSignature.EDefterServiceReference;
using EsyaSOAPSignature.Logging;
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace EDefterWebServis
{
    /// <summary>
    /// Calls the e-ledger web service with requests signed by the smart card; a service fault is
    /// returned as a WsResult with the fault's code and message.
    /// </summary>
    public class WebServiceClient
    {
        private string EndpointAddress;
        private string ServerCertificatePath;

        public WebServiceClient(string endpointAddress, string serverCertificatePath)
        {
            this.EndpointAddress = endpointAddress;
            this.ServerCertificatePath = serverCertificatePath;
        }

        public WsResult SendDocumentFile(byte[] buffer, string fileName)
        {
            attachment documentFile = new attachment();
            documentFile.fileName = fileName;
            documentFile.binaryData = buffer;
            return Call(CustomBindingConfig.CreateMtomEncoding(), client => client.sendDocumentFile(documentFile), "SendDocumentFile");
        }

        public WsResult GetBatchStatus(string paketId)
        {
            return Call(CustomBindingConfig.CreateTextMessageEncoding(), client => client.getBatchStatus(paketId), "GetBatchStatus");
        }

        public WsResult ReceiveDocumentFile(string paketId)
        {
            return Call(CustomBindingConfig.CreateMtomEncoding(), client => client.receiveDocumentFile(paketId), "ReceiveDocumentFile");
        }

        private WsResult Call(Binding binding, Func<EDefterWSClient, wsResponse> operation, string operationName)
        {
            EDefterWSClient client = new EDefterWSClient(binding, new EndpointAddress(this.EndpointAddress));
            client.Endpoint.Behaviors.Remove<ClientCredentials>();
            // The card certificate is read from the shared card here, so the card must already be
            // logged in before any operation is called.
            client.Endpoint.Behaviors.Add(new ImplClientCredentials(Pkcs11SmartCard.GetInstance().GetCertificate(), new X509Certificate2(this.ServerCertificatePath)));

            WsResult result = new WsResult();
            try
            {
                // Exceptions other than a WSFault fault are not caught here and reach the caller.
                wsResponse response = operation(client);
                result.ResultCode = response.code;
                result.Message = response.message;
                result.Value = response.attachment;
                client.Close();
            }
            catch (FaultException<WSFault> e)
            {
                Logger.LogWsFault(e, "WebServiceClient/" + operationName);
                // The fault's own code and message fill the result, and Value stays null.
                result.ResultCode = e.Detail.code;
                result.Message = e.Detail.message;
                // Abort ends the proxy without the closing exchange that Close would make.
                client.Abort();
            }
            return result;
        }
    }
}
