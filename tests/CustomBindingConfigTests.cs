/*
 * With the library's folder as the current directory, builds the MTOM binding and checks its four
 * timeouts, then restores the previous folder.
 */
using EsyaSOAPSignature;
using System;
using System.IO;
using System.ServiceModel.Channels;
using Xunit;

public class CustomBindingConfigTests
{
    [Fact]
    public void MtomBindingTakesTimeoutsFromDllConfig()
    {
        string before = AssemblyUtil.SetAssemblyPath();
        Binding binding = CustomBindingConfig.CreateMtomEncoding();
        // The folder is restored before the asserts, so a failing check does not leave later tests
        // running in the library's folder.
        Directory.SetCurrentDirectory(before);

        Assert.Equal(TimeSpan.FromMinutes(2), binding.CloseTimeout);
        Assert.Equal(TimeSpan.FromMinutes(2), binding.OpenTimeout);
        Assert.Equal(TimeSpan.FromMinutes(10), binding.ReceiveTimeout);
        Assert.Equal(TimeSpan.FromMinutes(10), binding.SendTimeout);
    }
}
