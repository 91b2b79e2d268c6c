using System.ServiceModel;

namespace FirstWcfServiceClientConsoleApp.localhost
{
    /// <summary>
    /// Client proxy of the service, built from a named client endpoint of the configuration.
    /// </summary>
    public class ServiceClient : ClientBase<FirstWcfService.IService>, FirstWcfService.IService
    {
        public ServiceClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public string Hello()
        {
            return Channel.Hello();
        }
    }
}
