using ALVEDOR.Logging;
using bnNETElasticSearchManagementService.Model.ElasticSearchSettings;
using bnNETElasticSearchManagementService.Model.TcpListener;
using bnNETElasticSearchManagementService.Model.TcpListener.Enums;
using bnNETElasticSearchManagementService.Services.Contracts;
using Newtonsoft.Json;
using System;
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

        public TcpListenerService(
            ILogger logger,
            ElasticSearchSettings elasticSearchSettings,
            ITriggerService triggerService)
        {
            _logger = logger;
            _triggerService = triggerService;
            int port = int.Parse(elasticSearchSettings.TriggerListenerPort.Value);
            _tcpListener = new TcpListener(IPAddress.Any, port);
            _listenerThread = new Thread(new ThreadStart(Listen)) { IsBackground = true };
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
                    var clientHandler = _tcpListener.AcceptTcpClient();
                    var clientThread = new Thread(new ParameterizedThreadStart(HandleClient)) { IsBackground = true };
                    clientThread.Start(clientHandler);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void HandleClient(Object clientObj)
        {
            _logger.LogTrace($"{nameof(TcpListenerService)}.{nameof(HandleClient)}({clientObj}) as BackgroundThread");

            using var client = (TcpClient)clientObj;
            var stream = client.GetStream();
            var buffer = new byte[1024];
            var bytesRead = stream.Read(buffer, 0, buffer.Length);

            if (bytesRead == 0)
                return; // No data read

            var json = Encoding.UTF8.GetString(buffer, 0, bytesRead);
            var trigger = JsonConvert.DeserializeObject<DtoTrigger>(json);

            Task.Factory.StartNew(async () =>
            {
                await _triggerService.ProcessTrigger(trigger);
            });

            var responseObj = new DtoTriggerResponse()
            {
                Code = ResponseCode.Success,
            };
            var responseJson = JsonConvert.SerializeObject(responseObj);
            var responseData = Encoding.UTF8.GetBytes(responseJson);
            stream.Write(responseData, 0, responseData.Length);

            client.Close();
        }
    }
}
