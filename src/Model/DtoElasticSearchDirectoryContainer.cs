/*
 * Wraps a single directory string passed to the constructor; only the constructor uses the private
 * setter.
 */
namespace bnNETElasticSearchManagementService.Model
{
    internal class DtoElasticSearchDirectoryContainer
    {
        internal DtoElasticSearchDirectoryContainer(string elasticSearchDirectory)
        {
            ElasticSearchDirectory = elasticSearchDirectory;
        }
        
        internal string ElasticSearchDirectory { get; private set; }
    }
}
