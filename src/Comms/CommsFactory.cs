using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace dorvaFen.Adapter.Comms
{
    public static class CommsFactory
    {
        /// <summary>
        /// channel factory on the basicHttpBinding configured under bindingName, presenting the
        /// site certificate as client credential
        /// </summary>
        public static ChannelFactory<T> CreateFactory<T>(string bindingName, X509Certificate2 clientCertificate)
        {
            var factory = new ChannelFactory<T>(new BasicHttpBinding(bindingName));
            factory.Credentials.ClientCertificate.Certificate = clientCertificate;
            return factory;
        }
    }
}
