/*
 * Installs Elasticsearch, Logstash and Kibana from unpacked folders, writes their config files and
 * manages their Windows services through NSSM.
 */
using bnNETElasticSearchManagementService.Helper.Konstanten;

namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface IDeploymentService
    {
        void DeployElasticSearch(string pathToUnzip, bool initialDeployment);
        void DeployLogstash(string pathToUnzip);
        void DeployKibana(string pathToUnzip);
        void DeployConfig(string pathToUnzip);
        void DeployLogstashStaticPipelineFiles(string pathToUnzip);
        void DeployQueries(string pathToUnzip);
        void DeployTemplates(string pathToUnzip);
        void DeployTools(string pathToUnzip);
        /// <summary>
        /// Service control reports success as a bool instead of an exception.
        /// </summary>
        bool TryStartService(string serviceName);
        bool TryStopService(string serviceName);
        bool TryRestartService(string serviceName);
        bool ServiceRunning(string serviceName);
        /// <summary>
        /// Defaults to automatic start and an empty CPU affinity.
        /// </summary>
        void UpdateNssmForService(string serviceName, string serviceStartType = NssmServiceStartType.Automatisch, string cpuAffinity = "");
        void FillElasticSearchConfigFiles();
        void FillLogstashConfigFiles();
        void FillKibanaConfigFiles();
        void CheckAndUpdateResourceSettingsForServices();
    }
}
