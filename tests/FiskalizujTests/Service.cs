using FiskalizujServer;
using System;
using Xunit;

namespace FiskalizujTests
{
    /// <summary>
    /// The stand-in service on the address of App.config, for the tests of the "service" collection.
    /// </summary>
    public class Service : IDisposable
    {
        private readonly Server _server = new Server("http://localhost:5080/");

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }
}
