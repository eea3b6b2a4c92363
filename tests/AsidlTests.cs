/*
 * Checks the interface description the CLI prints for the -asidl option, and the MetaModule that
 * builds such a description from assemblies for mobile clients. The first test parses the CLI's
 * JSON output and finds interfaces by name through a local function. The second builds a
 * MetaModule directly, so a constructed generic base interface can be checked without running the
 * CLI.
 */
using System.Linq;
using BeldaRen.AirStream.Framework.Protocol.Cpp;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DeviceConnect.Tests
{
    [ClientDependency(ClientDependency.Mobile)]
    public interface ITestNameResult : IOperationResult<string>
    {
    }

    public class AsidlTests
    {
        [Fact]
        public void TheInterfaceDefinitionsDescribeWhatMobileClientsUse()
        {
            var (exitCode, output) = Cli.Run("127.0.0.1", "admin", "farm-admin-1", "-asidl");
            Assert.True(exitCode == 0, output);
            var module = JObject.Parse(output);
            // Single throws when no interface, or more than one, has the name, so each lookup also
            // checks that the name is unique in the module.
            JObject Interface(string name) => (JObject)module["Interfaces"].Single(i => (string)i["Name"] == name);

            var gateway = Interface("IAirStreamGatewayService");
            Assert.Equal("288E88C8-6926-4B93-80B4-EA82A107514C", (string)gateway["Guid"]);
            Assert.Contains("BeldaRen.AirStream.Gateway.Protocol.IDataTunnelService", gateway["BaseInterfaces"].Values<string>());
            var launch = gateway["Members"].Single(m => (int)m["Slot"] == 17);
            Assert.Equal("LaunchWebBrowser", (string)launch["Name"]);
            Assert.Equal("BeldaRen.AirStream.Gateway.Protocol.ILaunchResult", (string)launch["ReturnType"]);
            // Each parameter is flattened to name:type:default; the first parameter has no
            // default, so nothing follows its last colon.
            Assert.Equal(new[] { "vendorUniqueId:System.String:", "options:BeldaRen.AirStream.Hub.Protocol.IPropertyValue[]:null" },
                launch["Parameters"].Select(p => $"{p["Name"]}:{p["Type"]}:{p["Default"]}"));
            Assert.Equal("void", (string)Interface("IDataTunnelService")["Members"].Single(m => (string)m["Name"] == "Send")["ReturnType"]);

            var hub = Interface("IAirStreamHubService");
            Assert.Equal("BeldaRen.AirStream.Hub.Protocol.IDevice[]", (string)hub["Members"].Single(m => (string)m["Name"] == "GetAllDevices")["ReturnType"]);
            Assert.Equal("data", (string)Interface("IDevice")["Kind"]);
            Assert.Equal("System.Guid?", (string)Interface("IDevice")["Members"].Single(m => (string)m["Name"] == "RetainedById")["Type"]);
            Assert.Equal("T", (string)Interface("IOperationResult<T>")["Members"].Single()["Type"]);
            Assert.Equal(3, (int)module["Enums"].Single(e => (string)e["Name"] == "DeviceOperatingSystem")["Values"]["Android"]);

            Assert.DoesNotContain("AirStreamDeviceInformationFields", output);
        }

        [Fact]
        public void AConstructedBaseInterfaceIsDescribedByItsDefinition()
        {
            // Both assemblies are passed: the test assembly that declares ITestNameResult, and the
            // one that defines IOperationResult<>.
            var module = new MetaModule(new[] { typeof(ITestNameResult).Assembly, typeof(IOperationResult<>).Assembly }, ClientDependency.Mobile);

            Assert.Contains("BeldaRen.AirStream.Hub.Protocol.IOperationResult<System.String>", module.Interfaces.Single(i => i.Name == "ITestNameResult").BaseInterfaces);
            // Reflection names generic types with a backtick and arity, as in IOperationResult`1,
            // and no such raw name may appear among the module's interfaces.
            Assert.DoesNotContain(module.Interfaces, i => i.Name.Contains("`"));
        }
    }
}
