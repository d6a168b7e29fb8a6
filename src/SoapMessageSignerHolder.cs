/*
 * Process-wide static slot holding the signer that the message inspector reads; the class cannot
 * be instantiated.
 */
using EsyaSOAPSignature;


public class SoapMessageSignerHolder
{
    private SoapMessageSignerHolder() { }

    public static ISoapMessageSigner SoapMessageSigner { get; set; }
}
