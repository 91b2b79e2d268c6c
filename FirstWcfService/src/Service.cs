/*
 * Declares a one-operation WCF service contract whose implementation returns a fixed greeting
 * string.
 */
using System.ServiceModel;

namespace FirstWcfService
{
    [ServiceContract]
    public interface IService
    {
        /// <summary>
        /// Only methods marked OperationContract are exposed to WCF clients.
        /// </summary>
        [OperationContract]
        string Hello();
    }

    public class Service : IService
    {
        public string Hello()
        {
            return "Hello WCF";
        }
    }
}
