namespace bnNETElasticSearchManagementService.Model.Versionierung
{
    /// <summary>
    /// Links a component zip name to a version.
    /// </summary>
    public class DtoVersionMapping
    {
        public string Name { get; set; }
        public DtoVersion Version { get; set; }
    }
}
