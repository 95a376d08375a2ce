namespace bnNETElasticSearchManagementService.Services.Contracts
{
    internal interface IVersionService
    {
        /// <summary>Ist die Deployment config verfügbar?</summary>
        /// <returns>True, False (wenn nicht)</returns>
        bool DeploymentConfigExists();

        /// <summary>
        /// Both out values are always assigned when the method returns, whether it returns true or
        /// false.
        /// </summary>
        bool VersionChanged(string zipFile, out string version, out bool initialDeployment);

        void SetNewLocalVersion(string zipFile);
    }
}
