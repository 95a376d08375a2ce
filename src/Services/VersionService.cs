/*
 * Compares, per named entry, the version recorded locally in versions.json.config beside the
 * executing assembly with the allowed version in AddOn/ElasticSearchDeploymentConfig.json under
 * the BnWinPath directory. Both files share the DtoElasticSearchDeploymentConfig JSON shape and
 * are read again through Newtonsoft.Json on every call. VersionChanged reports whether the allowed
 * version is newer. SetNewLocalVersion copies the allowed version into the local file, so
 * afterwards VersionChanged returns false for that name until the allowed version changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using bnNETElasticSearchManagementService.Model.Versionierung;
using bnNETElasticSearchManagementService.Services.Contracts;
using ALVEDOR.Logging;
using Alvedor.bnNETServiceBasics.Settings.Contracts;
using Newtonsoft.Json;

namespace bnNETElasticSearchManagementService.Services
{
    internal class VersionService : IVersionService
    {
        private readonly string _appPath;
        private readonly ILogger _logger;

        public VersionService(IBasicServiceSettings basicServiceSettings, ILogger logger)
        {
            _appPath = basicServiceSettings.BnWinPath.Value;
            _logger = logger;
        }

        public bool DeploymentConfigExists()
        {
            return File.Exists(Path.Combine(_appPath, "AddOn", "ElasticSearchDeploymentConfig.json"));
        }

        public bool VersionChanged(string zipFile, out string version, out bool initialDeployment)
        {
            _logger.LogTrace($"{nameof(VersionService)}.{nameof(VersionChanged)}({zipFile}, out bool {nameof(initialDeployment)})");
            initialDeployment = false;

            version = string.Empty;

            var localVersion = GetLocalVersion(zipFile);
            var allowed = GetAllowedVersion(zipFile);

            // If either file has no entry for zipFile, the method returns false with version empty
            // and initialDeployment false.
            if (localVersion == null || allowed == null)
                return false;

            // A local 0.0.0 marks a first deployment: local 0.0.0 with allowed 1.0.0 returns true,
            // initialDeployment true and version "1.0.0". Local 1.2.0 with allowed 1.2.0 returns
            // false but still sets version to "1.2.0".
            initialDeployment = localVersion.Major == 0 && localVersion.Minor == 0 && localVersion.Revision == 0;
            version = allowed.ToString();
            return allowed > localVersion;
        }

        public void SetNewLocalVersion(string zipFile)
        {
            _logger.LogTrace($"{nameof(VersionService)}.{nameof(SetNewLocalVersion)}({zipFile})");

            var allowedVersion = GetAllowedVersion(zipFile);
            var configPath = Path.Combine(GetAssemblyDirectory(), "versions.json.config");
            var versionConfig = ReadJsonVersionConfig(configPath);

            var versionMappings = versionConfig.VersionMappings.ToList();

            // Only existing entries whose name matches zipFile (current culture, ignoring case)
            // change, with the fields of their Version objects overwritten in place. No entry is
            // added when none matches, and the whole file is rewritten afterwards.
            versionMappings.ForEach(m =>
            {
                if (string.Equals(m.Name, zipFile, StringComparison.CurrentCultureIgnoreCase))
                {
                    m.Version.Major = allowedVersion.Major;
                    m.Version.Minor = allowedVersion.Minor;
                    m.Version.Revision = allowedVersion.Revision;
                }
            });

            versionConfig.VersionMappings = versionMappings;

            WriteJsonVersionConfig(configPath, versionConfig);
        }

        private DtoVersion GetLocalVersion(string zipFile)
        {
            return GetVersion(Path.Combine(GetAssemblyDirectory(), "versions.json.config"), zipFile);
        }

        private DtoVersion GetAllowedVersion(string zipFile)
        {
            return GetVersion(Path.Combine(_appPath, "AddOn", "ElasticSearchDeploymentConfig.json"), zipFile);
        }

        private DtoVersion GetVersion(string pathToFile, string zipFile)
        {
            // The result is null when the deserialized config is null or no mapping name matches;
            // File.ReadAllText throws if the file itself is missing.
            var elasticDeploymentConfiguration = ReadJsonVersionConfig(pathToFile);

            return elasticDeploymentConfiguration?
                .VersionMappings
                .FirstOrDefault(v => string.Equals(v.Name, zipFile, StringComparison.CurrentCultureIgnoreCase))
                ?.Version;
        }

        private DtoElasticSearchDeploymentConfig ReadJsonVersionConfig(string pathToFile)
        {
            var json = File.ReadAllText(pathToFile);
            return JsonConvert.DeserializeObject<DtoElasticSearchDeploymentConfig>(json);
        }

        private void WriteJsonVersionConfig(string pathToFile, DtoElasticSearchDeploymentConfig config)
        {
            var json = JsonConvert.SerializeObject(config);
            File.WriteAllText(pathToFile, json);
        }

        private string GetAssemblyDirectory()
        {
            // Falls back to an empty directory, in which case Path.Combine yields the bare file
            // name, resolved against the current working directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        }
    }
}
