/*
 * Builds WCF bindings for SOAP 1.2 over HTTPS. One binding uses plain UTF-8 text encoding. The
 * other uses MTOM encoding, with its quotas and size limits set in code. The MTOM binding starts
 * with fixed timeouts and takes the four timeouts of the binding named EDefterWSServiceSoapBinding
 * instead when one is found in EsyaSOAPSignature.dll.config. ResolveBinding reads that file
 * through GetBindingsSection, searches every binding type for the name, and builds the match by
 * creating its binding type and applying the configured settings.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.Text;
using System.Web;

public class CustomBindingConfig
{
    public static Binding CreateTextMessageEncoding()
    {
        CustomBinding binding = new CustomBinding();

        TextMessageEncodingBindingElement encodingElement = new TextMessageEncodingBindingElement(MessageVersion.Soap12, System.Text.Encoding.UTF8);
        // The encoding element is added before the transport because a custom binding's stack must
        // end with its transport element.
        binding.Elements.Add(encodingElement);

        

        // This transport keeps its default limits, unlike the MTOM binding, which raises
        // MaxReceivedMessageSize.
        HttpsTransportBindingElement httpsTransportBindingElement = new HttpsTransportBindingElement();
     

        binding.Elements.Add(httpsTransportBindingElement);

        return binding;

    }

    public static Binding CreateMtomEncoding()
    {
        CustomBinding binding = new CustomBinding();

        MtomMessageEncodingBindingElement mtomEncodingBindingElement = new MtomMessageEncodingBindingElement();

        mtomEncodingBindingElement.WriteEncoding = System.Text.Encoding.UTF8;
        mtomEncodingBindingElement.MessageVersion = MessageVersion.Soap12;

        // Buffer, array and name-table limits are raised to Int32.MaxValue, while depth, string
        // content and bytes per read keep small fixed limits. A reply holding a string longer than
        // 8192 characters or nested deeper than 32 levels exceeds these quotas.
        mtomEncodingBindingElement.MaxBufferSize = Int32.MaxValue;
        mtomEncodingBindingElement.ReaderQuotas.MaxDepth = 32;
        mtomEncodingBindingElement.ReaderQuotas.MaxStringContentLength = 8192;
        mtomEncodingBindingElement.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
        mtomEncodingBindingElement.ReaderQuotas.MaxBytesPerRead = 4096;
        mtomEncodingBindingElement.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;

        binding.Elements.Add(mtomEncodingBindingElement);

        HttpsTransportBindingElement httpsTransportBindingElement = new HttpsTransportBindingElement();
        // Raised so that replies larger than the transport's default received size are accepted.
        httpsTransportBindingElement.MaxReceivedMessageSize = Int32.MaxValue;

        binding.Elements.Add(httpsTransportBindingElement);

        // These defaults apply when the config file has no matching binding: close and open 1
        // minute, receive 3 minutes, send 5 minutes.
        binding.CloseTimeout = TimeSpan.Parse("00:01:00");
        binding.OpenTimeout = TimeSpan.Parse("00:01:00");
        binding.ReceiveTimeout = TimeSpan.Parse("00:03:00");
        binding.SendTimeout = TimeSpan.Parse("00:05:00");

        // Only the four timeouts are copied from the configured binding; its encoding, quotas and
        // transport settings are not used, so the in-code values above stay in effect.
        Binding configBinding = ResolveBinding("EDefterWSServiceSoapBinding");
        if (configBinding != null)
        {
            binding.CloseTimeout = configBinding.CloseTimeout;
            binding.OpenTimeout = configBinding.OpenTimeout;
            binding.ReceiveTimeout = configBinding.ReceiveTimeout;
            binding.SendTimeout = configBinding.SendTimeout;
        }

        return binding;
    }

    /// <summary>
    /// Opens the given file as a mapped exe configuration, separate from the host process's own
    /// config file, and returns its system.serviceModel bindings section.
    /// </summary>
    public static BindingsSection GetBindingsSection(string path)
    {
        ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
        filemap.ExeConfigFilename = path;

        Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);

        ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
        return serviceModel.Bindings;
    }

  


    public static Binding ResolveBinding(string name)
    {
        // Each call reopens and parses the config file; nothing is cached between calls.
        BindingsSection bindings = GetBindingsSection("EsyaSOAPSignature.dll.config");

        foreach (BindingCollectionElement bindingCollectionElement in bindings.BindingCollections)
        {
            // Every configured binding of each binding type is compared with the name.
            for (int i = 0; i < bindingCollectionElement.ConfiguredBindings.Count; i++)
            {
                // Names are compared with case-sensitive ordinal equality. The first match
                // returns, so a later binding with the same name is never reached.
                if (bindingCollectionElement.ConfiguredBindings[i].Name == name)
                {
                    IBindingConfigurationElement be = bindingCollectionElement.ConfiguredBindings[i];
                    // Activator.CreateInstance needs the binding type to have a public
                    // parameterless constructor; the configured element then copies its settings
                    // onto the new instance.
                    Binding binding = (Binding)Activator.CreateInstance(bindingCollectionElement.BindingType);
                    binding.Name = be.Name;
                    be.ApplyConfiguration(binding);
                    return binding;
                }
            }
        }
        // Null when no binding has the name; CreateMtomEncoding then keeps its default timeouts.
        return null;
    }
}
