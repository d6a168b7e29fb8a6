/*
 * Replaces an endpoint's client credentials. The signing certificate becomes the client
 * certificate and is also handed to a message inspector that is added to each client runtime the
 * behavior is applied to. The server certificate becomes the default service certificate.
 * CloneCore carries both certificates into clones through the protected copy constructor.
 */
using EsyaSOAPSignature.Logging;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

public class ImplClientCredentials : ClientCredentials
{
    private X509Certificate2 SignCertificate = null;
    private X509Certificate2 ServerCertificate = null;

    public ImplClientCredentials()
        : base()
    {

    }

    /// <summary>
    /// Either certificate may be null; both are stored as given without any check.
    /// </summary>
    public ImplClientCredentials(X509Certificate2 signCertificate, X509Certificate2 serverCertificate)
        : base()
    {
        this.SignCertificate = signCertificate;
        this.ServerCertificate = serverCertificate;

        this.ClientCertificate.Certificate = this.SignCertificate;
        this.ServiceCertificate.DefaultCertificate = this.ServerCertificate;

    }

    /// <summary>
    /// Copy constructor used by CloneCore; the clone keeps the signing and server certificates.
    /// </summary>
    protected ImplClientCredentials(ImplClientCredentials other) : base(other)
    {
        this.SignCertificate = other.SignCertificate;
        this.ServerCertificate = other.ServerCertificate;
    }

    public override void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
        // The base behavior is applied first; the inspector is then appended after any inspectors
        // already registered on the runtime.
        base.ApplyClientBehavior(endpoint, clientRuntime);

        ImplClientMessageInspector clientInspector = new ImplClientMessageInspector(this.SignCertificate);

        clientRuntime.MessageInspectors.Add(clientInspector);
    }

    public override SecurityTokenManager CreateSecurityTokenManager()
    {
        return base.CreateSecurityTokenManager();
    }

    protected override ClientCredentials CloneCore()
    {
        return new ImplClientCredentials(this);
    }
}
