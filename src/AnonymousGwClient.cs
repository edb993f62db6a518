/*
 * Wraps the instrument gateway API for a call that sends no instrument token: it fetches the list
 * of supported file extensions and returns the base client's result unchanged.
 */
using System.Collections.Generic;
using Brimerel.ApiClientBase;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.ApiClient;

namespace Brimerel.AgentApiClient
{
    public class AnonymousGwClient : ApiClientBaseClass
    {
        private readonly ISimpleAgentLogger _simpleAgentLogger;
        private readonly System.Func<bool> _isNetworkAvailable;

        /// <summary>
        /// The base address gets "/gw/inst/" appended, so "fileextension/filetypes" resolves
        /// beneath that prefix.
        /// </summary>
        public AnonymousGwClient(string baseUri, ISimpleAgentLogger simpleAgentLogger, string serviceId, System.Func<bool> isNetworkAvailable, ClientInfo clientInfo)
            : base(baseUri + "/gw/inst/", serviceId, clientInfo)
        {
            IsGatewayClient = true;
            _simpleAgentLogger = simpleAgentLogger;
            _isNetworkAvailable = isNetworkAvailable;
        }

        public BaseResult<List<FileExtension>> GetFileExtensions()
        {
            return SendGetRequest<List<FileExtension>>("fileextension/filetypes");
        }
    }
}
