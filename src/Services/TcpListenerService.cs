/*
 * Accepts TCP connections on the trigger port, reads one JSON DtoTrigger from each client, runs it
 * through the trigger service and writes a JSON DtoTriggerResponse back. A single background
 * thread accepts clients and starts a new background thread per connection. Trigger processing is
 * serialized through _triggerLock, so connections may read in parallel but triggers never run at
 * the same time. Background threads do not keep the process alive.
 */
using ALVEDOR.Logging;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Model.TcpListener;
using bnNETElasticSearchManagementService.Model.TcpListener.Enums;
using bnNETElasticSearchManagementService.Services.Contracts;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace bnNETElasticSearchManagementService.Services
{
    internal class TcpListenerService : ITcpListenerService
    {
        private readonly ILogger _logger;
        private readonly ITriggerService _triggerService;
        private readonly TcpListener _tcpListener;
        private readonly Thread _listenerThread;
        private readonly object _triggerLock = new object();

        public TcpListenerService(
            ILogger logger,
            ElasticSearchSettings elasticSearchSettings,
            ITriggerService triggerService)
        {
            _logger = logger;
            _triggerService = triggerService;
            // int.Parse throws on an invalid or empty port, so a bad setting fails construction
            // here.
            int port = int.Parse(elasticSearchSettings.TriggerListenerPort.Value);
            // IPAddress.Any listens on every network interface.
            _tcpListener = new TcpListener(IPAddress.Any, port);
            // The thread is created once; a Thread cannot be started a second time, so after it
            // has ended StartListening would throw ThreadStateException.
            _listenerThread = new Thread(Listen) { IsBackground = true };
        }

        public void StartListening()
        {
            _logger.LogTrace($"{nameof(TcpListenerService)}.{nameof(StartListening)}()");
            if (_listenerThread.IsAlive)
                return;
            _listenerThread.Start();
        }

        private void Listen()
        {
            _logger.LogTrace($"{nameof(TcpListenerService)}.{nameof(Listen)}() as BackgroundThread");
            try
            {
                _tcpListener.Start();
                while (true)
                {
                    // Blocks until a client connects; the loop ends only through an exception, for
                    // example when the listener fails to start on a port already in use.
                    var clientHandler = _tcpListener.AcceptTcpClient();
                    var clientThread = new Thread(HandleClient) { IsBackground = true };
                    clientThread.Start(clientHandler);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void HandleClient(object clientObj)
        {
            _logger.LogTrace($"{nameof(TcpListenerService)}.{nameof(HandleClient)}({clientObj}) as BackgroundThread");

            // The using disposes the client on every exit path, including the early return for a
            // missing trigger.
            using var client = (TcpClient)clientObj;
            var stream = client.GetStream();
            // The response defaults to Success and becomes Error only if reading or processing
            // throws; the exception message is then sent back to the client.
            var responseObj = new DtoTriggerResponse()
            {
                Code = ResponseCode.Success,
            };
            try
            {
                // Reads one whole JSON object, however long it is and in how many parts it arrives.
                var trigger = JsonSerializer.CreateDefault().Deserialize<DtoTrigger>(new JsonTextReader(new StreamReader(stream)));

                if (trigger == null)
                    return; // No data read

                // One trigger at a time, and the answer follows its work.
                lock (_triggerLock)
                    _triggerService.ProcessTrigger(trigger).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                responseObj.Code = ResponseCode.Error;
                responseObj.Response = ex.Message;
            }

            var responseJson = JsonConvert.SerializeObject(responseObj);
            var responseData = Encoding.UTF8.GetBytes(responseJson);
            try
            {
                // The StreamReader above was not disposed, so the network stream is still open
                // here. A write failure is only logged, since the trigger has already been
                // processed.
                stream.Write(responseData, 0, responseData.Length);
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, ex.Message);
            }

            client.Close();
        }
    }
}
