/*
 * Root shape of both version JSON files: named version mappings.
 */
using System.Collections.Generic;

namespace bnNETElasticSearchManagementService.Model.Versionierung
{
    public class DtoElasticSearchDeploymentConfig
    {
        public IEnumerable<DtoVersionMapping> VersionMappings { get; set; }
    }
}
